/*
 * Backs up, restores and syncs the app's data from a settings page, and also holds lenient value
 * parsers used when import files are read. A local backup copies the database file into the
 * backups folder. A restore does not overwrite the live file: it stages a copy of the chosen
 * backup, records the pending restore through AppPaths, and exits the app so the restore is
 * applied on the next start. The OneDrive handlers call OneDriveSyncService, then redraw the
 * local-versus-OneDrive status labels through RefreshOneDriveSyncInfo before showing the result.
 * Cloud sync reads the API URL and key from AppSettingsService and runs SyncService.Instance.
 * Every handler reports back through the shared dialog helpers near the end of the file.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Documents;
using CyroTec.Services;
using CyroTec.Helpers;
using CyroTec.Data;
using System.IO;
using ClosedXML.Excel;
using IO = System.IO;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    // ============================================================
    // Import parsing helpers
    // ============================================================

    private static bool ParseBool(string value)
        => bool.TryParse(value, out var result) && result;

    /// <summary>
    /// Returns 0 when the input is null, empty or not an integer in the current culture, so a
    /// malformed cell imports as zero instead of stopping the import.
    /// </summary>
    private static int ParseInt(string value)
        => int.TryParse(value, out var result) ? result : 0;

    /// <summary>
    /// Returns 0m on failure. Parsing uses the current culture's decimal and group separators, so
    /// the same text can give a different value, or 0m, on a machine with other regional settings.
    /// </summary>
    private static decimal ParseDecimal(string value)
        => decimal.TryParse(value, out var result) ? result : 0m;

    /// <summary>
    /// A value that cannot be parsed becomes the current local time, including the time of day,
    /// rather than raising an error. Parsing follows the current culture's date order.
    /// </summary>
    private static DateTime ParseDateTime(string value)
        => DateTime.TryParse(value, out var result) ? result : DateTime.Now;

    /// <summary>
    /// Unlike ParseDateTime, this keeps the value empty: blank or whitespace input gives null, and
    /// so does text that is present but unparseable.
    /// </summary>
    private static DateTime? ParseNullableDateTime(string value)
    {
        // The whitespace check runs first, so "   " yields null without being handed to
        // DateTime.TryParse.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : DateTime.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Accepts only the exact four-digit-year, two-digit-month, two-digit-day form with hyphens,
    /// under the invariant culture. The result is at midnight.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        // Text with a time part, slashes or single-digit fields fails the exact match and falls
        // back to DateTime.Now, which carries the current time of day.
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var result)
                ? result
                : DateTime.Now;
    }

    /// <summary>
    /// Example: "01:30" parses as 1 hour 30 minutes. Anything unparseable becomes TimeSpan.Zero.
    /// </summary>
    private static TimeSpan ParseTimeSpan(string value)
        => TimeSpan.TryParse(value, out var result) ? result : TimeSpan.Zero;

    /// <summary>
    /// Enum.TryParse accepts member names, which are case-sensitive here, and numeric strings, so
    /// "7" succeeds even if no member has that value. On failure the result is default(T), the
    /// value 0. T must be an enum type at runtime; otherwise Enum.TryParse throws
    /// ArgumentException.
    /// </summary>
    private static T ParseEnum<T>(string value) where T : struct
        => Enum.TryParse<T>(value, out var result) ? result : default;

    // ============================================================
    // Panel 1: Local Backup
    // ============================================================

    private void RefreshBackupRestoreInfo()
    {
        // Any I/O error is swallowed, so the label keeps whatever text it showed before.
        try
        {
            if (Directory.Exists(AppPaths.BackupsFolder))
            {
                // Sorting newest first makes index 0 the latest backup. Every .db file in the
                // folder is counted, including the restore_pending_ copies that
                // RestoreDatabaseButton_Click stages there.
                var backupFiles = Directory.GetFiles(AppPaths.BackupsFolder, "*.db")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                // Example: with three .db files the label reads "3 backup(s) — latest: " followed
                // by the newest file's write time.
                LastBackupText.Text = backupFiles.Count == 0
                    ? "No backups yet"
                    : $"{backupFiles.Count} backup(s) — latest: {backupFiles[0].LastWriteTime:dd MMM yyyy HH:mm}";
            }
            else
            {
                // A missing folder is reported the same way as an empty one.
                LastBackupText.Text = "No backups yet";
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the live database file to a timestamped file in the backups folder, refreshes the
    /// summary label, then reports the file name, size and location.
    /// </summary>
    private async void BackupDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dbPath = AppPaths.DatabasePath;
            // With no database file there is nothing to copy, so the handler stops before creating
            // any folder.
            if (!File.Exists(dbPath))
            {
                await ShowInfoDialog("No Database", "The database file does not exist yet.");
                return;
            }

            // Directory.CreateDirectory does nothing when the folder already exists, so this is
            // safe to call on every backup.
            Directory.CreateDirectory(AppPaths.BackupsFolder);

            // The name has one-second resolution. Two backups in the same second produce the same
            // path, and overwrite: true makes the second replace the first.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            var backupPath = Path.Combine(AppPaths.BackupsFolder, $"events_backup_{timestamp}.db");

            // The copy runs on a worker thread so the UI stays responsive while a large file is
            // written.
            await Task.Run(() => File.Copy(dbPath, backupPath, overwrite: true));

            // Bytes divided by 1024.0 give kilobytes with a fraction; for example, 2,560 bytes
            // shows as "2.50 KB".
            var sizeKB = new FileInfo(backupPath).Length / 1024.0;
            // The label is refreshed before the dialog opens, so it already shows the new backup
            // while the dialog is up.
            RefreshBackupRestoreInfo();

            await ShowSuccessDialog("Backup Complete",
                $"Database backed up successfully.\n\n" +
                $"File: {Path.GetFileName(backupPath)}\n" +
                $"Size: {sizeKB:N2} KB\n" +
                $"Location: {AppPaths.BackupsFolder}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Backup Failed", ex.Message);
        }
    }

    /// <summary>
    /// Lists the backups, asks which one to restore, stages a copy of it and records the pending
    /// restore, then closes the app so the swap happens at the next start.
    /// </summary>
    private async void RestoreDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!Directory.Exists(AppPaths.BackupsFolder))
            {
                await ShowInfoDialog("No Backups", "No backups found. Create a backup first.");
                return;
            }

            // Uses the same newest-first ordering as RefreshBackupRestoreInfo. The combo's index
            // is later used directly on this list, so the list must stay in this order.
            var backupFiles = Directory.GetFiles(AppPaths.BackupsFolder, "*.db")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (backupFiles.Count == 0)
            {
                await ShowInfoDialog("No Backups", "No backup files found.");
                return;
            }

            var list = new StackPanel { Spacing = 8 };
            // fileNames and the text rows are filled in the same loop and the same order as
            // backupFiles. This keeps combo index N pointing at backupFiles[N].
            var fileNames = new List<string>();

            foreach (var file in backupFiles)
            {
                fileNames.Add(file.Name);
                list.Children.Add(new TextBlock
                {
                    Text = $"{file.Name}  —  {file.Length / 1024.0:N1} KB  —  {file.LastWriteTime:dd MMM yyyy HH:mm}",
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // SelectedIndex 0 preselects the newest backup.
            var combo = new ComboBox
            {
                ItemsSource = fileNames,
                SelectedIndex = 0,
                Width = 420,
                Header = "Select backup to restore"
            };

            var panel = new StackPanel { Spacing = 12 };

            panel.Children.Add(new TextBlock
            {
                Text = "⚠ WARNING: Restore will REPLACE the current database with the selected backup. The current database will be overwritten.",
                Foreground = new SolidColorBrush(Colors.OrangeRed),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(combo);

            panel.Children.Add(new ScrollViewer
            {
                MaxHeight = 200,
                Content = list
            });

            // DefaultButton is Close, so pressing Enter cancels instead of starting the restore.
            var dialog = new ContentDialog
            {
                Title = "Restore Database from Backup",
                Content = panel,
                PrimaryButtonText = "Restore",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            };

            // Cancel, Escape or any other dismissal returns here, and nothing has been written at
            // this point.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            var selectedIndex = combo.SelectedIndex;
            // The combo can report -1 when nothing is selected; this guard keeps the list lookup
            // in range.
            if (selectedIndex < 0 || selectedIndex >= backupFiles.Count)
                return;

            var selectedFile = backupFiles[selectedIndex];
            var dbPath = AppPaths.DatabasePath;

            // The live database is not touched here. The chosen backup is copied to a new staging
            // file, and AppPaths.WritePendingRestore receives the staging path and the live
            // database path. The success text says the restore is applied when the app next
            // starts.
            await Task.Run(() =>
            {
                // The name comes from the current time, so the staging file is a separate copy and
                // the chosen backup itself is left in place.
                var restorePendingPath = Path.Combine(
                    AppPaths.BackupsFolder,
                    $"restore_pending_{DateTime.Now:yyyyMMdd_HHmmss}.db");

                File.Copy(selectedFile.FullName, restorePendingPath, overwrite: true);
                AppPaths.WritePendingRestore(restorePendingPath, dbPath);
            });

            var successDialog = new ContentDialog
            {
                Title = "Restore complete",
                Content = $"Database will be restored from {selectedFile.Name} the next time the app starts.\n\nClose and reopen the app to apply the restore.",
                CloseButtonText = "Close the app",
                XamlRoot = this.Content.XamlRoot
            };

            // Whichever way this dialog is closed, the await finishes and the app exits next.
            await successDialog.ShowAsync();

            // Exiting here means the app must be reopened before the staged restore can be
            // applied, as the dialog text says.
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
        catch (Exception ex)
        {
            // A failed staging copy lands here and the app keeps running.
            await ShowErrorDialog("Restore Failed", ex.Message);
        }
    }

    private async void OpenBackupsFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first because StorageFolder.GetFolderFromPathAsync fails on a
            // path that does not exist.
            Directory.CreateDirectory(AppPaths.BackupsFolder);
            var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(AppPaths.BackupsFolder);
            await global::Windows.System.Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Open Failed", ex.Message);
        }
    }
    
    /// <summary>
    /// Switches between the available and unavailable panels. When OneDrive is found, it fills one
    /// local and one OneDrive label each for the database, documents and photos. There is no
    /// try/catch here, so callers receive any exception thrown by the service queries.
    /// </summary>
    private void RefreshOneDriveSyncInfo()
    {
        if (AppPaths.IsOneDriveAvailable)
        {
            OneDriveStatusText.Text = $"OneDrive folder: {AppPaths.OneDriveFolder}";
            OneDriveAvailablePanel.Visibility = Visibility.Visible;
            OneDriveUnavailablePanel.Visibility = Visibility.Collapsed;

            var localDb = OneDriveSyncService.GetLocalDatabaseInfo();
            // Local database text falls back to "no database" when Exists is false. The local
            // documents and photos summaries below are shown without an Exists check.
            OneDriveDbLocalText.Text = localDb.Exists ? $"Local: {localDb.DisplaySize}, {localDb.LastModified:dd MMM yyyy HH:mm}" : $"Local: no database";

            var oneDriveDb = OneDriveSyncService.GetOneDriveDatabaseInfo();
            // Each OneDrive label shows "not yet synced" when the matching OneDrive copy is
            // missing.
            OneDriveDbRemoteText.Text = oneDriveDb.Exists
                ? $"OneDrive: {oneDriveDb.DisplaySize}, {oneDriveDb.LastModified:dd MMM yyyy HH:mm}"
                : $"OneDrive: not yet synced";

            var localDocs = OneDriveSyncService.GetLocalDocumentsInfo();
            OneDriveDocsLocalText.Text = $"Local: {localDocs.Summary}";
            var oneDriveDocs = OneDriveSyncService.GetOneDriveDocumentsInfo();
            OneDriveDocsRemoteText.Text = oneDriveDocs.Exists ? $"OneDrive: {oneDriveDocs.Summary}" : $"OneDrive: not yet synced";

            var localPhotos = OneDriveSyncService.GetLocalPhotosInfo();
            OneDrivePhotosLocalText.Text = $"Local: {localPhotos.Summary}";
            var oneDrivePhotos = OneDriveSyncService.GetOneDrivePhotosInfo();
            OneDrivePhotosRemoteText.Text = oneDrivePhotos.Exists ? $"OneDrive: {oneDrivePhotos.Summary}" : $"OneDrive: not yet synced";
        }
        else
        {
            // Only the status text and the panel visibility change here; the per-item labels keep
            // their last values inside the hidden panel.
            OneDriveStatusText.Text = "OneDrive not detected";
            OneDriveAvailablePanel.Visibility = Visibility.Collapsed;
            OneDriveUnavailablePanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Pushes the database to OneDrive and redraws the status labels before showing the outcome, so
    /// the labels are current even when the sync fails. The result's Success flag chooses between
    /// the success and error dialogs, and Message supplies the text.
    /// </summary>
    private async void SyncDatabaseToOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await OneDriveSyncService.SyncDatabaseToOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
            {
                await ShowSuccessDialog("Database Synced", result.Message);
            }
            else
            {
                await ShowErrorDialog("Sync Failed", result.Message);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Sync Error", ex.Message);
        }
    }

    /// <summary>
    /// Checks availability and that a OneDrive database exists before asking for confirmation, so
    /// the user is not asked to confirm a pull that cannot happen.
    /// </summary>
    private async void PullDatabaseFromOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppPaths.IsOneDriveAvailable)
        {
            await ShowErrorDialog("Not Available", AppPaths.OneDriveUnavailableMessage);
            return;
        }

        var oneDriveDb = OneDriveSyncService.GetOneDriveDatabaseInfo();
        if (!oneDriveDb.Exists)
        {
            await ShowInfoDialog("Nothing to Pull", "No database file was found on OneDrive yet.");
            return;
        }

        var confirmPanel = new StackPanel { Spacing = 12 };
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "⚠ WARNING: Pulling the cloud database will REPLACE the current local database with the OneDrive version.",
            Foreground = new SolidColorBrush(Colors.OrangeRed),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        confirmPanel.Children.Add(new TextBlock
        {
            Text = $"OneDrive database: {oneDriveDb.DisplaySize}, {oneDriveDb.LastModified:dd MMM yyyy HH:mm}",
            TextWrapping = TextWrapping.Wrap
        });

        // Cancel is the default button, so Enter does not replace the local database.
        var confirmDialog = new ContentDialog
        {
            Title = "Pull Database from OneDrive",
            Content = confirmPanel,
            PrimaryButtonText = "Pull and Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.Content.XamlRoot
        };

        if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // Only a successful pull closes the app. On failure the app keeps running with its
            // current database.
            var result = await OneDriveSyncService.RestoreDatabaseFromOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
            {
                await ShowSuccessDialog("Database Pulled", result.Message);

                // After a database pull the app shows a restart notice and then exits, because the
                // message says other windows must reopen to pick up the pulled file. Document and
                // photo pulls do not do this.
                var restartDialog = new ContentDialog
                {
                    Title = "Restart required",
                    Content = "Reopen the app so all windows pick up the pulled database.",
                    CloseButtonText = "Close the app",
                    XamlRoot = this.Content.XamlRoot
                };

                await restartDialog.ShowAsync();
                Microsoft.UI.Xaml.Application.Current.Exit();
            }
            else
            {
                await ShowErrorDialog("Pull Failed", result.Message);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Pull Error", ex.Message);
        }
    }

    /// <summary>
    /// Same flow as the database push, but for the documents folder.
    /// </summary>
    private async void SyncDocumentsToOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await OneDriveSyncService.SyncDocumentsToOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
            {
                await ShowSuccessDialog("Documents Synced", result.Message);
            }
            else
            {
                await ShowErrorDialog("Sync Failed", result.Message);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Sync Error", ex.Message);
        }
    }

    /// <summary>
    /// Same checks and confirmation as the database pull. The warning states that local documents
    /// missing from OneDrive are deleted. On success the app stays open.
    /// </summary>
    private async void PullDocumentsFromOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppPaths.IsOneDriveAvailable)
        {
            await ShowErrorDialog("Not Available", AppPaths.OneDriveUnavailableMessage);
            return;
        }

        var oneDriveDocs = OneDriveSyncService.GetOneDriveDocumentsInfo();
        if (!oneDriveDocs.Exists)
        {
            await ShowInfoDialog("Nothing to Pull", "No documents folder was found on OneDrive yet.");
            return;
        }

        var confirmPanel = new StackPanel { Spacing = 12 };
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "⚠ WARNING: Pulling will REPLACE local documents with the OneDrive copies. Local files that don't exist on OneDrive will be deleted.",
            Foreground = new SolidColorBrush(Colors.OrangeRed),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        confirmPanel.Children.Add(new TextBlock
        {
            Text = $"OneDrive documents: {oneDriveDocs.Summary}",
            TextWrapping = TextWrapping.Wrap
        });

        var confirmDialog = new ContentDialog
        {
            Title = "Pull Documents from OneDrive",
            Content = confirmPanel,
            PrimaryButtonText = "Pull and Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.Content.XamlRoot
        };

        if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // Labels are refreshed on both outcomes before the dialog is shown.
            var result = await OneDriveSyncService.RestoreDocumentsFromOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
                await ShowSuccessDialog("Documents Pulled", result.Message);
            else
                await ShowErrorDialog("Pull Failed", result.Message);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Pull Error", ex.Message);
        }
    }
    
    /// <summary>
    /// Same flow as the database push, but for photos.
    /// </summary>
    private async void SyncPhotosToOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await OneDriveSyncService.SyncPhotosToOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
            {
                await ShowSuccessDialog("Photos Synced", result.Message);
            }
            else
            {
                await ShowErrorDialog("Sync Failed", result.Message);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Sync Error", ex.Message);
        }
    }

    /// <summary>
    /// Same checks and confirmation as the document pull, applied to the photos folder.
    /// </summary>
    private async void PullPhotosFromOneDriveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppPaths.IsOneDriveAvailable)
        {
            await ShowErrorDialog("Not Available", AppPaths.OneDriveUnavailableMessage);
            return;
        }

        var oneDrivePhotos = OneDriveSyncService.GetOneDrivePhotosInfo();
        if (!oneDrivePhotos.Exists)
        {
            await ShowInfoDialog("Nothing to Pull", "No photos folder was found on OneDrive yet.");
            return;
        }

        var confirmPanel = new StackPanel { Spacing = 12 };
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "⚠ WARNING: Pulling photos will DELETE local files that don't exist on OneDrive and replace local files with OneDrive versions where needed.",
            Foreground = new SolidColorBrush(Colors.OrangeRed),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        confirmPanel.Children.Add(new TextBlock
        {
            Text = $"OneDrive photos: {oneDrivePhotos.Summary}",
            TextWrapping = TextWrapping.Wrap
        });

        var confirmDialog = new ContentDialog
        {
            Title = "Pull Photos from OneDrive",
            Content = confirmPanel,
            PrimaryButtonText = "Pull and Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.Content.XamlRoot
        };

        if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            var result = await OneDriveSyncService.RestorePhotosFromOneDriveAsync();
            RefreshOneDriveSyncInfo();

            if (result.Success)
                await ShowSuccessDialog("Photos Pulled", result.Message);
            else
                await ShowErrorDialog("Pull Failed", result.Message);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Pull Error", ex.Message);
        }
    }
    
    /// <summary>
    /// The folder is not created first, unlike the backups folder, so a missing sync folder is
    /// reported through the error dialog.
    /// </summary>
    private async void OpenOneDriveSyncFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppPaths.IsOneDriveAvailable)
        {
            await ShowErrorDialog("Not Available", AppPaths.OneDriveUnavailableMessage);
            return;
        }

        try
        {
            var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(AppPaths.OneDriveSyncFolder);
            await global::Windows.System.Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Open Failed", ex.Message);
        }
    }
    
    /// <summary>
    /// Opens the folder that holds the live database in the system file browser. Failures are shown
    /// through the error dialog.
    /// </summary>
    private async void OpenDatabaseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(AppPaths.DatabaseFolder);
            await global::Windows.System.Launcher.LaunchFolderAsync(folder);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Open Failed", ex.Message);
        }
    }

    // ============================================================
    // Panel 5: Cloud Sync
    // ============================================================

    private void RefreshSyncStatus()
    {
        // Both settings default to an empty string. The check below treats empty and
        // whitespace-only values alike.
        var apiUrl = AppSettingsService.Instance.Get("Sync", "ApiUrl", "");
        var apiKey = AppSettingsService.Instance.Get("Sync", "ApiKey", "");

        // Sync is offered only when both the URL and the key are set. Otherwise the button is
        // disabled and the last-sync line is cleared.
        if (string.IsNullOrWhiteSpace(apiUrl) || string.IsNullOrWhiteSpace(apiKey))
        {
            SyncStatusDot.Fill = new SolidColorBrush(Colors.Gray);
            SyncStatusText.Text = "Not configured — set the API URL and API Key in Settings.";
            SyncLastSyncText.Text = "";
            SyncNowButton.IsEnabled = false;
            return;
        }

        SyncNowButton.IsEnabled = true;
        var sync = SyncService.Instance;
        // LastSyncTime decides between the synced fill and the never-synced fill, shown with a
        // prompt to run the first sync.
        if (sync.LastSyncTime.HasValue)
        {
            SyncStatusDot.Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 76, 175, 80));
            SyncStatusText.Text = "Configured and ready to sync.";
            SyncLastSyncText.Text = $"Last synced: {sync.LastSyncTime.Value:dd MMM yyyy HH:mm}";
        }
        else
        {
            SyncStatusDot.Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 152, 0));
            SyncStatusText.Text = "Configured but never synced — click Sync Now to run the first sync.";
            SyncLastSyncText.Text = "";
        }
    }

    /// <summary>
    /// The button is disabled and the progress ring started before the await, so a second click
    /// cannot start another sync while one is running. The result panel is hidden so counts from an
    /// earlier run are not left showing.
    /// </summary>
    private async void SyncNowButton_Click(object sender, RoutedEventArgs e)
    {
        SyncNowButton.IsEnabled = false;
        SyncProgressRing.IsActive = true;
        SyncResultPanel.Visibility = Visibility.Collapsed;

        try
        {
            var sync = SyncService.Instance;
            // Both the success and failure branches show the service's StatusMessage. Only success
            // shows the pulled, pushed and conflict counts.
            var success = await sync.SyncAsync();
            if (success)
            {
                SyncStatusDot.Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 76, 175, 80));
                SyncStatusText.Text = sync.StatusMessage;
                SyncLastSyncText.Text = sync.LastSyncTime.HasValue
                    ? $"Last synced: {sync.LastSyncTime.Value:dd MMM yyyy HH:mm}"
                    : "";
                SyncResultPanel.Visibility = Visibility.Visible;
                SyncPulledText.Text = $"Pulled: {sync.LastPullCount} records from cloud";
                SyncPushedText.Text = $"Pushed: {sync.LastPushCount} records to cloud";
                // Example: two conflicts read "Conflicts: 2 (desktop version kept)". A count of
                // zero reads "Conflicts: none".
                SyncConflictsText.Text = sync.LastConflicts.Count > 0
                    ? $"Conflicts: {sync.LastConflicts.Count} (desktop version kept)"
                    : "Conflicts: none";
            }
            else
            {
                // A failed run clears the last-sync line instead of keeping the previous time.
                SyncStatusDot.Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 211, 47, 47));
                SyncStatusText.Text = sync.StatusMessage;
                SyncLastSyncText.Text = "";
            }
        }
        catch (Exception ex)
        {
            // An exception uses the same fill as a failed run and shows the exception message in
            // the status line.
            SyncStatusDot.Fill = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 211, 47, 47));
            SyncStatusText.Text = $"Sync error: {ex.Message}";
            SyncLastSyncText.Text = "";
        }
        finally
        {
            // The finally block restores the ring and the button on every path, including an
            // exception.
            SyncProgressRing.IsActive = false;
            SyncNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Passes the message to Content as a plain string. The success and info helpers wrap theirs in
    /// a wrapping TextBlock. Every helper needs the page's XamlRoot, so it must be called while the
    /// page is loaded.
    /// </summary>
    private async Task ShowErrorDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = this.Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Same dialog shape as ShowInfoDialog; the two differ only in where they are called.
    /// </summary>
    private async Task ShowSuccessDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            XamlRoot = this.Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Used for checks that stop early, such as a missing file or folder, rather than for failures.
    /// </summary>
    private async Task ShowInfoDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            XamlRoot = this.Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows a confirmation dialog summarising load mode results before the import runs.
    /// Returns true if the user clicked "Import and Replace", false if they cancelled.
    /// </summary>
    private async Task<bool> ShowImportPreviewAsync(string entityType, int newCount, int skippedCount, int invalidCount, string fileName)
    {
        // Lines for zero counts are left out. Example: new 5, skipped 2, invalid 0 gives the NEW
        // line, then "2 record(s) already exist and will be skipped.", and no invalid line.
        var summaryText = $"File: {fileName}\n\n{newCount} record(s) are NEW and will be imported.";
        if (skippedCount > 0)
            summaryText += $"\n{skippedCount} record(s) already exist and will be skipped.";
        if (invalidCount > 0)
            summaryText += $"\n{invalidCount} invalid record(s) will be skipped.";

        var panel = new StackPanel { Spacing = 12 };

        panel.Children.Add(new TextBlock
        {
            Text = "⚠ WARNING: This will REPLACE all existing " + entityType + " with the imported data.",
            Foreground = new SolidColorBrush(Colors.OrangeRed),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = summaryText,
            TextWrapping = TextWrapping.Wrap
        });

        // The first character is capitalised and the rest is kept, so "records" gives "Replace All
        // Records?". An empty entityType would throw on entityType[0], so callers must pass a
        // non-empty name.
        var dialog = new ContentDialog
        {
            Title = $"Replace All {char.ToUpper(entityType[0]) + entityType[1..]}?",
            Content = panel,
            PrimaryButtonText = "Import and Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.Content.XamlRoot
        };

        // Only the "Import and Replace" button returns true. Cancel, Escape and any other
        // dismissal return false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
