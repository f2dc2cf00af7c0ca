/*
 * Restores the app's SQLite database from a backup file the user picks in the backups folder, and
 * builds the confirmation dialog shown before an import. The restore handler lists the backups,
 * asks the user to choose one, copies the current database to a timestamped safety backup, then
 * overwrites the database with the chosen file. All failures in that chain end in one error
 * dialog. The preview helper summarises the new, duplicate and invalid row counts and reports
 * whether the user chose to go ahead.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using ClosedXML.Excel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Microsoft.UI.Colors;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    #region Restore from Backup

    private async void OnRestoreFromBackup(object sender, RoutedEventArgs e)
    {
        try
        {
            var backupsDir = AppPaths.BackupsFolder;
            if (!Directory.Exists(backupsDir))
            {
                await ShowInfoDialog("No Backups", "No backups exist yet. Use \"Backup Now\" to create one first.");
                return;
            }

            // Only "*.db" files are listed, newest first; the combo box is filled in this same
            // order, so a selected index maps straight back into this list.
            var backupFiles = Directory.GetFiles(backupsDir, "*.db")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (backupFiles.Count == 0)
            {
                await ShowInfoDialog("No Backups", "No backup files found. Use \"Backup Now\" to create one first.");
                return;
            }

            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 12, 0, 0) };
            foreach (var f in backupFiles)
                combo.Items.Add($"{f.Name}  ({f.Length / 1024.0:N0} KB — {f.LastWriteTime:dd MMM yyyy HH:mm})");
            combo.SelectedIndex = 0;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Select a backup to restore. A safety backup of the current database will be created first.",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(combo);

            var dialog = new ContentDialog
            {
                Title = "Restore Database",
                Content = panel,
                PrimaryButtonText = "Restore",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRootHelper.Get(this)
            };

            // Any result other than Restore, including dismissing the dialog, returns before
            // anything on disk is touched.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            var selectedFile = backupFiles[combo.SelectedIndex];
            var dbPath = AppPaths.DatabasePath;

            // Create a safety backup of the current database
            if (File.Exists(dbPath))
            {
                Directory.CreateDirectory(AppPaths.BackupsFolder);
                // The timestamp runs to the second, so repeated restores get distinct names; the
                // file ends in ".db", so it appears in later restore lists too.
                var safetyBackupName = "events_pre_restore_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".db";
                var safetyPath = Path.Combine(AppPaths.BackupsFolder, safetyBackupName);
                await Task.Run(() =>
                {
                    try
                    {
                        using var safetyConn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}");
                        safetyConn.Open();
                        using var walCmd = safetyConn.CreateCommand();
                        // A FULL checkpoint moves pending WAL content into the main file, so the
                        // plain file copy below captures recent writes.
                        walCmd.CommandText = "PRAGMA wal_checkpoint(FULL)";
                        walCmd.ExecuteNonQuery();
                        safetyConn.Close();
                    }
                    catch { }

                    // The overwrite flag lets the copy replace an existing file of the same name.
                    File.Copy(dbPath, safetyPath, true);
                });
            }

            // Copy the selected backup over the current database
            await Task.Run(() =>
            {
                // Releases pooled connections so the WAL/SHM files are not held open.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Remove stale WAL/SHM files — the restored DB has its own
                File.Delete(dbPath + "-wal");
                File.Delete(dbPath + "-shm");
                // The chosen backup replaces the live database file in place; an exception here is
                // reported by the catch below.
                File.Copy(selectedFile.FullName, dbPath, true);
            });

            RefreshBackupRestoreInfo();

            await ShowSuccessDialog("Restore Complete",
                $"Database restored from: {selectedFile.Name}\n\n" +
                "Please restart the application for the changes to take full effect.");
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; the method returns normally after the dialog.
            await ShowErrorDialog("Restore Failed", ex.Message);
        }
    }

    #endregion

    #region Dialog Helpers

    /// <summary>
    /// Returns true only when there is at least one new record and the user presses Import; every
    /// other path returns false.
    /// </summary>
    private async Task<bool> ShowImportPreviewAsync(string fileName, int newCount, string entityType, int skippedCount, int invalidCount)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"File: {fileName}");
        sb.AppendLine();

        // Each count line is added only when non-zero, so a file with 3 new rows and no duplicates
        // shows just one bullet.
        if (newCount > 0)
            sb.AppendLine($"• {newCount} new {entityType} to import");
        if (skippedCount > 0)
            sb.AppendLine($"• {skippedCount} duplicate(s) will be skipped");
        if (invalidCount > 0)
            sb.AppendLine($"• {invalidCount} row(s) skipped (insufficient columns)");

        // With no new records, only an informational dialog is shown and no choice is offered, for
        // example 0 new and 5 skipped.
        if (newCount == 0)
        {
            sb.AppendLine("Nothing to import — all records already exist or the file contains no valid data.");
            // TrimEnd drops the trailing newline left by the last AppendLine.
            await ShowInfoDialog("Import Preview", sb.ToString().TrimEnd());
            return false;
        }

        sb.AppendLine();
        sb.AppendLine("A backup of your database will be created before importing.");

        var dialog = new ContentDialog
        {
            Title = "Import Preview",
            Content = new TextBlock { Text = sb.ToString().TrimEnd(), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRootHelper.Get(this)
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    #endregion
}
