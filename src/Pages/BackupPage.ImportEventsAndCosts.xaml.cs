/*
 * Two click handlers import events and cost entries from a CSV file the user picks. Each reads the
 * file, joins quoted fields that span lines, drops blank lines and parses every row after the
 * header. Short rows are counted as errors, and rows whose key already exists in the database are
 * counted as duplicates. A preview then shows these counts, and nothing is written unless the user
 * confirms. After confirmation the handler takes a backup, adds all new rows, saves them in one
 * call, refreshes the page's record counts and reports the result; any exception ends in an error
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyroTec.Data;
using CyroTec.Services;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Windows.Storage.Pickers;
using Windows.Storage;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page
    {
        #region Manual Import Methods

        /// <summary>
        /// Only columns 1, 2 and 4 to 7 are read. The id in column 0 and the venue name in column 3
        /// of the events export layout are ignored, so venues are matched by id alone and the
        /// database assigns new event ids.
        /// </summary>
        private async void ImportEvents_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = await PickOpenFileAsync();
                if (file == null) return;

                var csvContent = await FileIO.ReadTextAsync(file);
                // Splitting on '\n' and then trimming removes the '\r' left by Windows line
                // endings, so CRLF and LF files parse the same way.
                var lines = JoinQuotedLines(csvContent.Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

                // A file with only a header line is rejected here, before the database is opened.
                if (lines.Count < 2)
                {
                    await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid.");
                    return;
                }

                using var context = DatabaseService.Instance.GetContext();
                // With no context the handler returns without showing any message.
                if (context == null) return;

                // Pre-load existing (EventName, VenueId, EventDate) keys so we can skip duplicates.
                var existingKeys = (await context.Events
                    .Select(ev => new { ev.EventName, ev.VenueId, ev.EventDate })
                    .ToListAsync())
                    .Select(k => (k.EventName, k.VenueId, k.EventDate))
                    .ToHashSet();

                var eventsToImport = new List<Event>();
                int duplicatesSkipped = 0;
                int errors = 0;

                for (int i = 1; i < lines.Count; i++)
                {
                    var parts = ParseCsvLine(lines[i]);
                    // Eight fields cover indices 0 to 7. Rows with fewer fields are counted and
                    // reported in the preview instead of being dropped silently.
                    if (parts.Length < 8) { errors++; continue; }

                    var eventName = parts[1];
                    var venueId = ParseInt(parts[2]);
                    var eventDate = ParseDate(parts[4]);
                    // Only rows already saved are checked, and the name comparison is
                    // case-sensitive. So two identical rows in one file are both imported, and
                    // "Gala" and "gala" at the same venue and date count as different events.
                    if (existingKeys.Contains((eventName, venueId, eventDate)))
                    {
                        duplicatesSkipped++;
                        continue;
                    }

                    var eventItem = new Event
                    {
                        EventName = eventName,
                        VenueId = venueId,
                        EventDate = eventDate,
                        Notes = parts[5],
                        AgentCollectsPayment = ParseBool(parts[6]),
                        CreatedDate = ParseDateTime(parts[7])
                    };
                    eventsToImport.Add(eventItem);
                }

                // Nothing has been written yet, so cancelling here discards the parsed rows and
                // leaves the database untouched.
                var confirmed = await ShowImportPreviewAsync("events", eventsToImport.Count, duplicatesSkipped, errors, file.Name);
                if (!confirmed) return;

                // The backup is taken after confirmation and before any insert, so it holds the
                // state before the import. A null path only removes the backup line from the
                // message.
                var backupPath = CreateBackupBeforeImport();

                context.Events.AddRange(eventsToImport);
                // All rows go in a single SaveChanges call, so if it throws, the catch below runs
                // and no row from this file is kept.
                await context.SaveChangesAsync();

                LoadDatabaseInfo();

                var message = $"Imported {eventsToImport.Count} events from {file.Name}";
                if (duplicatesSkipped > 0)
                    message += $"\nSkipped {duplicatesSkipped} duplicates (matched by name+venue+date)";
                if (backupPath != null)
                    message += $"\n\nBackup saved: {System.IO.Path.GetFileName(backupPath)}";

                await ShowSuccessDialog("Import Complete", message);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Import Failed", ex.Message);
            }
        }

        /// <summary>
        /// Account code and name in columns 2 and 3 are ignored, and each entry is linked only by
        /// the NominalAccountId in column 1.
        /// </summary>
        private async void ImportCostEntries_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = await PickOpenFileAsync();
                if (file == null) return;

                var csvContent = await FileIO.ReadTextAsync(file);
                var lines = JoinQuotedLines(csvContent.Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();

                if (lines.Count < 2)
                {
                    await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid.");
                    return;
                }

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var existingKeys = (await context.CostEntries
                    .Select(c => new { c.NominalAccountId, c.Date, c.Description, c.Amount })
                    .ToListAsync())
                    .Select(k => (k.NominalAccountId, k.Date, k.Description, k.Amount))
                    .ToHashSet();

                var entriesToImport = new List<CostEntry>();
                int duplicatesSkipped = 0;
                int skipErrors = 0;

                // Columns: ID, NominalAccountId, AccountCode, AccountName, Date, Description, Amount, Reference, Notes, CreatedDate
                for (int i = 1; i < lines.Count; i++)
                {
                    var parts = ParseCsvLine(lines[i]);
                    // Ten fields cover indices 0 to 9, matching the column list above.
                    if (parts.Length < 10) { skipErrors++; continue; }

                    // CostEntry's (NominalAccountId, Date, Description, Amount) is the closest
                    // we have to a natural key — same expense booked twice would match here.
                    var accountId = ParseInt(parts[1]);
                    var date = ParseDate(parts[4]);
                    var description = parts[5];
                    var amount = ParseDecimal(parts[6]);
                    // The parsed key must have the same element types as the projected database
                    // tuple, or Contains never matches. Description matching is case-sensitive.
                    if (existingKeys.Contains((accountId, date, description, amount)))
                    {
                        duplicatesSkipped++;
                        continue;
                    }

                    var entry = new CostEntry
                    {
                        NominalAccountId = accountId,
                        Date = date,
                        Description = description,
                        Amount = amount,
                        Reference = parts[7],
                        Notes = parts[8],
                        CreatedDate = ParseDateTime(parts[9])
                    };
                    entriesToImport.Add(entry);
                }

                var confirmed = await ShowImportPreviewAsync("cost entries", entriesToImport.Count, duplicatesSkipped, skipErrors, file.Name);
                if (!confirmed) return;

                // A null backup path does not stop the import, because the insert still goes
                // ahead.
                var backupPath = CreateBackupBeforeImport();

                context.CostEntries.AddRange(entriesToImport);
                await context.SaveChangesAsync();

                LoadDatabaseInfo();

                var message = $"Imported {entriesToImport.Count} cost entries from {file.Name}";
                if (duplicatesSkipped > 0)
                    message += $"\nSkipped {duplicatesSkipped} duplicates (matched by account+date+description+amount)";
                if (backupPath != null)
                    message += $"\n\nBackup saved: {System.IO.Path.GetFileName(backupPath)}";

                await ShowSuccessDialog("Import Complete", message);
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Import Failed", ex.Message);
            }
        }

        #endregion
    }
}
