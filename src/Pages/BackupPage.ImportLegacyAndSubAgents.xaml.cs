/*
 * Two click handlers import CSV data into the database. The legacy handler uses the picked file
 * only to find its folder. It checks that all five expected CSV files are there, shows their row
 * counts for confirmation, and takes a backup. It then runs LegacyImportService on a background
 * thread with existing data cleared and reports counts and warnings. The sub-agent handler reads
 * one CSV, filters rows, shows a preview, takes a backup, then saves the new rows in one call.
 * Both refresh the database info after writing and report any exception in an error dialog.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    private async void ImportLegacyData_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await this.PickOpenFileAsync();
            if (file == null) return;

            // Only the folder of the picked file matters; the file's own name is not used further.
            var folderPath = Path.GetDirectoryName(file.Path)!;
            var legacyFiles = new[] { "agents.csv", "subagents.csv", "artistes.csv", "venues.csv", "bookings.csv" };
            // The check runs before any dialog or write, so one missing file stops the whole
            // import and all missing names are listed together.
            var missingFiles = legacyFiles.Where(f => !File.Exists(Path.Combine(folderPath, f))).ToList();
            if (missingFiles.Count > 0)
            {
                await this.ShowErrorDialog(
                    "Missing Files",
                    $"The following legacy CSV files were not found in {folderPath}:\n\n" +
                    string.Join("\n", missingFiles.Select(f => $"  • {f}")));
                return;
            }

            // One line per file is subtracted for the header, so a file of 101 physical lines is
            // shown as 100 rows.
            var rowCounts = legacyFiles
                .Select(f => (Name: f, Count: File.ReadAllLines(Path.Combine(folderPath, f)).Length - 1))
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"Folder: {folderPath}\n");
            foreach (var (name, count) in rowCounts)
                sb.AppendLine($"  • {name}: {count} rows");
            sb.AppendLine();
            sb.AppendLine("This will REPLACE all existing data (bands, venues, sub-agents, bookings).");
            sb.AppendLine("A backup will be created first.");

            // Cancel is the default button, so pressing Enter does not start the replacing import.
            var confirmDialog = new ContentDialog
            {
                Title = "Import Legacy Data",
                Content = new TextBlock
                {
                    Text = sb.ToString().TrimEnd(),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Helpers.XamlRootHelper.Get(this)
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            // The backup runs before the controls change and before the import; if it returns null
            // the import still proceeds and the summary simply omits the backup line.
            var backupPath = CreateBackupBeforeImport();

            ImportLegacyDataButton.IsEnabled = false;
            LegacyImportProgressPanel.Visibility = Visibility.Visible;

            // Task.Run keeps the UI thread responsive during the import; LogLegacy is handed to
            // the service as its logging delegate.
            ImportResult result = await Task.Run(() => LegacyImportService.ImportLegacyDataAsync(folderPath, clearExisting: true, LogLegacy));

            ImportLegacyDataButton.IsEnabled = true;
            LegacyImportProgressPanel.Visibility = Visibility.Collapsed;

            LoadDatabaseInfo();

            var summarySb = new StringBuilder();
            summarySb.AppendLine($"Sub-Agents: {result.SubAgentsImported}");
            summarySb.AppendLine($"Bands: {result.BandsImported}");
            summarySb.AppendLine($"Venues: {result.VenuesImported}");
            summarySb.AppendLine($"Bookings: {result.BookingsImported}");
            summarySb.AppendLine($"Booking Sub-Agents: {result.BookingSubAgentsImported}");

            if (result.Warnings.Count > 0)
            {
                summarySb.AppendLine($"\nWarnings ({result.Warnings.Count}):");
                // At most ten warnings are listed: with 25 warnings the dialog shows ten and then
                // "... and 15 more".
                foreach (var warning in result.Warnings.Take(10))
                    summarySb.AppendLine($"  • {warning}");
                if (result.Warnings.Count > 10)
                    summarySb.AppendLine($"  ... and {result.Warnings.Count - 10} more");
            }

            if (backupPath != null)
                summarySb.AppendLine($"\nBackup saved: {Path.GetFileName(backupPath)}");

            await this.ShowSuccessDialog("Legacy Import Complete", summarySb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            // A throw can occur after the button was disabled and the progress panel shown, so
            // both are restored here too.
            ImportLegacyDataButton.IsEnabled = true;
            LegacyImportProgressPanel.Visibility = Visibility.Collapsed;

            // The message includes up to two levels of inner exception; deeper ones are not shown.
            var errorMsg = ex.Message;
            if (ex.InnerException != null) errorMsg += "\n\nInner: " + ex.InnerException.Message;
            if (ex.InnerException?.InnerException != null) errorMsg += "\n\nInner2: " + ex.InnerException.InnerException.Message;

            await this.ShowErrorDialog("Legacy Import Failed", errorMsg);
        }
    }

    private async void ImportSubAgentsCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Open file picker
            var file = await this.PickOpenFileAsync();

            if (file == null) return;

            // Read all lines from CSV with proper async/await
            var content = await FileIO.ReadTextAsync(file);
            // Lines pass through JoinQuotedLines before trimming; Trim also removes the '\r' left
            // by CRLF endings, and blank lines are dropped.
            var lines = JoinQuotedLines(content.Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

            // A header plus at least one data row is required.
            if (lines.Count < 2)
            {
                await this.ShowErrorDialog("Invalid File", "The CSV file is empty or invalid.");
                return;
            }

            // Create fresh DbContext for import
            using var db = CyroTec.Services.DatabaseService.Instance.GetContext();
            // A null context ends the handler without any dialog.
            if (db == null)
            {
                return;
            }

            // Existing names are loaded once and compared ignoring case, so "Acme" in the file
            // matches "ACME" in the database.
            var existingNames = (await db.SubAgents.Select(s => s.Name).ToListAsync())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var subAgents = new List<SubAgent>();
            int duplicates = 0;
            int errors = 0;

            // Starting at 1 skips the header row; column 0 of each row is never read.
            for (int i = 1; i < lines.Count; i++)
            {
                var parts = ParseCsvLine(lines[i]);

                // Rows with fewer than nine fields count as errors, while extra fields beyond the
                // ninth are ignored.
                if (parts.Length < 9) { errors++; continue; }

                // Skip agents whose name already exists — show in preview, not silently ignored
                if (existingNames.Contains(parts[1]))
                {
                    duplicates++;
                    continue;
                }

                var subAgent = new SubAgent
                {
                    Name = parts[1],
                    ContactPerson = parts[2],
                    Email = parts[3],
                    Phone = parts[4],
                    Address = parts[5],
                    Notes = parts[6],
                    IsActive = ParseBool(parts[7]),
                    CreatedDate = ParseDateTime(parts[8])
                };

                subAgents.Add(subAgent);
            }

            // Declining the preview returns before the backup and before anything is written.
            var ok = await this.ShowImportPreviewAsync("sub-agents", subAgents.Count, duplicates, errors, file.Name);
            if (!ok) return;

            // Backup before writing so the pre-import state is always recoverable
            var backupPath = CreateBackupBeforeImport();

            // All accepted rows are added and saved in a single SaveChangesAsync call.
            db.SubAgents.AddRange(subAgents);
            await db.SaveChangesAsync();

            LoadDatabaseInfo();

            var message = $"Imported {subAgents.Count} sub-agents from {file.Name}";
            if (duplicates > 0)
                message += $"\nSkipped {duplicates} duplicates (matched by name)";
            if (backupPath != null)
                message += $"\n\nBackup saved: {Path.GetFileName(backupPath)}";

            await this.ShowSuccessDialog("Import Complete", message);
        }
        catch (Exception ex)
        {
            // Only the top-level exception message is shown here, unlike the legacy handler.
            await this.ShowErrorDialog("Import Failed", ex.Message);
        }
    }
}
