/*
 * Exports nominal accounts to a CSV file and imports them back, and posts progress text to the
 * page from any thread. Export loads every account ordered by code, writes a header line, then one
 * row per account with Code and Name quoted and escaped. Import reads a picked CSV and skips its
 * header line. It drops rows with fewer than six fields and codes that already exist or repeat
 * within the file. It then shows a preview, takes a backup once confirmed, and saves all new
 * accounts in one call. Both handlers catch any exception and show it in a dialog.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page
    {
        // ─────────────────────────────────────────────────────────────
        // Database Backup & Export
        // ─────────────────────────────────────────────────────────────

        private void LogLegacy(string msg)
        {
            // TryEnqueue queues the update on the page's UI thread, so background work can call
            // this; the text changes later, not before this method returns.
            DispatcherQueue.TryEnqueue(() => LegacyImportProgressText.Text = msg);
        }

        private async void ExportNominalAccounts_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Get all nominal accounts
                List<NominalAccount> accounts;
                // The context is disposed before the save picker opens, so no database connection
                // stays open while the user chooses a file.
                using (var context = DatabaseService.Instance.GetContext())
                {
                    accounts = await context.NominalAccounts
                        .OrderBy(a => a.Code)
                        .ToListAsync();
                }

                // Checked before the picker is shown, so with no accounts no file is created.
                if (accounts.Count == 0)
                {
                    await ShowInfoDialog("No Data", "There are no nominal accounts to export.");
                    return;
                }

                // Pick save location
                var file = await PickSaveFileAsync("NominalAccounts.csv");
                if (file == null) return;

                // Build CSV content
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Id,Code,Name,Category,IsSystem,IsActive");

                foreach (var account in accounts)
                {
                    // Code and Name are wrapped in quotes after EscapeCsv, so a comma inside them
                    // stays in one field. Category and the two flags are written as their ToString
                    // text. Id is written, but the import never reads column 0.
                    sb.AppendLine($"{account.Id}," +
                        $"\"{EscapeCsv(account.Code)}\"," +
                        $"\"{EscapeCsv(account.Name)}\"," +
                        $"{account.Category}," +
                        $"{account.IsSystem}," +
                        $"{account.IsActive}");
                }

                // WriteTextAsync replaces the whole contents of the chosen file.
                await Windows.Storage.FileIO.WriteTextAsync(file, sb.ToString());

                await ShowSuccessDialog("Export Complete", $"Exported {accounts.Count} nominal accounts to {file.Name}");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Export Failed", ex.Message);
            }
        }

        private async void ImportAccountsButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                var file = await PickOpenFileAsync();
                if (file == null) return;

                var csvContent = await Windows.Storage.FileIO.ReadTextAsync(file);
                var lines = JoinQuotedLines(csvContent.Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

                if (lines.Count < 2)
                {
                    await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid.");
                    return;
                }

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // Case-insensitive, so codes "ab1" and "AB1" count as the same account.
                var existingCodes = (await context.NominalAccounts.Select(a => a.Code).ToListAsync())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var accountsToImport = new List<NominalAccount>();
                int duplicatesSkipped = 0;
                int skipErrors = 0;

                // Columns as ExportNominalAccounts_Click writes them: Id, Code, Name, Category, IsSystem, IsActive
                for (int i = 1; i < lines.Count; i++)
                {
                    var parts = ParseCsvLine(lines[i]);
                    // Fields 0 to 5 are read below, so a shorter row is counted as an error
                    // instead of throwing an index error.
                    if (parts.Length < 6) { skipErrors++; continue; }

                    var code = parts[1];
                    // Add returns false when the code is already in the set. Because each new code
                    // is also added here, a second row with code 4000 in the same file is skipped
                    // as a duplicate.
                    if (!existingCodes.Add(code))
                    {
                        duplicatesSkipped++;
                        continue;
                    }

                    accountsToImport.Add(new NominalAccount
                    {
                        Code = code,
                        Name = parts[2],
                        Category = ParseEnum<AccountCategory>(parts[3]),
                        IsSystem = ParseBool(parts[4]),
                        IsActive = ParseBool(parts[5])
                    });
                }

                var confirmed = await ShowImportPreviewAsync("nominal accounts", accountsToImport.Count, duplicatesSkipped, skipErrors, file.Name);
                if (!confirmed) return;

                // The backup is taken only after confirmation and before any row is written.
                var backupPath = CreateBackupBeforeImport();

                context.NominalAccounts.AddRange(accountsToImport);
                // All accounts are saved in one call, so a failure adds none of them and goes to
                // the Import Failed dialog.
                await context.SaveChangesAsync();

                LoadDatabaseInfo();

                var message = $"Imported {accountsToImport.Count} nominal accounts from {file.Name}";
                if (duplicatesSkipped > 0)
                    message += $"\nSkipped {duplicatesSkipped} duplicates (matched by code)";
                if (backupPath != null)
                    message += $"\n\nBackup saved: {System.IO.Path.GetFileName(backupPath)}";

                await ShowSuccessDialog("Import Complete", message);
            }
            catch (Exception ex)
            {
                // Covers failures in reading, parsing, backing up and saving alike, since nothing
                // awaits this handler.
                await ShowErrorDialog("Import Failed", ex.Message);
            }
        }
    }
}
