/*
 * Shows database statistics and moves data between the app's database and files. On construction
 * it loads the record count of each of seven tables, plus the database path and size. Bands,
 * venues and sub-agents can be exported to and imported from CSV. The Excel and Access services
 * export all tables at once. Each handler picks a folder or file, opens its own short-lived
 * context from DatabaseService, and reports through success or error dialogs. CSV text goes out
 * through EscapeCsv, and comes back in through JoinQuotedLines and ParseCsvLine. Each import
 * copies the database file first, then matches rows by id and then by case-insensitive name before
 * a single save.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

/// <summary>
/// Backup page for CSV export functionality.
/// </summary>
public sealed partial class BackupPage : Page
{
    public BackupPage()
    {
        // Must run before LoadDatabaseInfo, which writes to the named controls that the XAML
        // creates here.
        InitializeComponent();
        // LoadDatabaseInfo is async void, so the constructor returns before any count is loaded;
        // the loading panel covers the wait until the first await completes.
        LoadDatabaseInfo();
    }

    /// <summary>
    /// Shows the loading panel, queries the counts one after another, fills the text blocks, then
    /// swaps the panels back. Exceptions cannot escape an async void method, so every failure ends
    /// in the catch, which restores the panels and shows the message.
    /// </summary>
    private async void LoadDatabaseInfo()
    {
        try
        {
            // The content is hidden first so that partly filled text blocks from the queries below
            // are never shown.
            LoadingPanel.Visibility = Visibility.Visible;
            ContentScrollViewer.Visibility = Visibility.Collapsed;

            // The using declaration disposes the context when the method ends. A null context
            // means the service could not provide one, and the method stops before any count is
            // queried.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Get record counts
            var bandsCount = await context.Bands.CountAsync();
            // Counts are awaited one at a time because a single DbContext does not allow
            // overlapping asynchronous operations.
            var venuesCount = await context.Venues.CountAsync();
            var bookingsCount = await context.Bookings.CountAsync();
            var subAgentsCount = await context.SubAgents.CountAsync();
            var accountsCount = await context.NominalAccounts.CountAsync();
            var costEntriesCount = await context.CostEntries.CountAsync();
            var eventsCount = await context.Events.CountAsync();

            // A count of 12 is shown as "12 records"; each table has its own text block.
            BandsCountText.Text = $"{bandsCount} records";
            VenuesCountText.Text = $"{venuesCount} records";
            BookingsCountText.Text = $"{bookingsCount} records";
            SubAgentsCountText.Text = $"{subAgentsCount} records";
            AccountsCountText.Text = $"{accountsCount} records";
            CostEntriesCountText.Text = $"{costEntriesCount} records";
            EventsCountText.Text = $"{eventsCount} records";

            // Database file location
            var dbPath = AppPaths.DatabasePath;
            // The path is shown even when no file exists there yet; the branch below reports that
            // case.
            DatabasePathText.Text = dbPath;

            // File size
            if (File.Exists(dbPath))
            {
                var fileInfo = new FileInfo(dbPath);
                // The byte length is converted to kilobytes. For example, 1,536,000 bytes gives
                // 1500.0, and the N2 format shows it with two decimals and the current culture's
                // separators, such as "1,500.00 KB".
                var sizeKb = (double)fileInfo.Length / 1024;
                DatabaseSizeText.Text = $"{sizeKb:N2} KB";
            }
            else
            {
                // This message is shown when the file is absent, for example before the database
                // has been created.
                DatabaseSizeText.Text = "Database not found";
            }

            BackupsFolderText.Text = AppPaths.BackupsFolder;
            // These refresh steps run after the path fields are set and before the content is
            // revealed, so an exception in any of them lands in the catch below.
            RefreshBackupRestoreInfo();
            RefreshOneDriveSyncInfo();
            RefreshSyncStatus();

            // This is reached only when every step above succeeded; the catch covers the failure
            // path.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The panels are restored before the dialog so that the page is not left on the
            // loading view behind it.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
            await ShowErrorDialog("Error loading database info", ex.Message);
        }
    }

    /// <summary>
    /// The folder is picked before the button is disabled, so cancelling the picker leaves the
    /// button enabled. Rows are ordered by name. Text fields are wrapped in quotes and their inner
    /// quotes are doubled. Id and IsActive are written bare; IsActive comes out as "True" or
    /// "False", which the import compares case-insensitively with "true".
    /// </summary>
    private async void ExportBandsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            // Disabling the button stops a second click from starting a parallel export while this
            // one awaits.
            ExportBandsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Every band is loaded into memory at once, and the CSV is built as a single string.
            var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            // The header order fixes the positions the band import reads: 0 Id, 1 Name, 2 Email, 3
            // Phone, 4 Notes, 5 IsActive, 6 CreatedDate.
            csv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");

            foreach (var band in bands)
            {
                // A band with Id 4, Name `The "Reds"` and no email becomes `4,"The
                // ""Reds""","",...,True,"…"`. EscapeCsv turns null into an empty string, so every
                // quoted field is present.
                csv.AppendLine($"{band.Id},\"{EscapeCsv(band.Name)}\",\"{EscapeCsv(band.Email)}\",\"{EscapeCsv(band.Phone)}\",\"{EscapeCsv(band.Notes)}\",{band.IsActive},\"{band.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            // The name carries only the date, and OpenIfExists reuses a file created earlier the
            // same day. WriteTextAsync then replaces that file's whole content with this export.
            var savedFile = await folder.CreateFileAsync($"Bands_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            // The StringBuilder contents, with the leading BOM character, become the file's text.
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            // The button is re-enabled before the dialog, so it is usable while the dialog is
            // open.
            ExportBandsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {bands.Count} bands to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            // The button is re-enabled here too, because the failure may have happened after it
            // was disabled.
            ExportBandsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Follows the band export step for step, with twelve venue columns in place of seven.
    /// </summary>
    private async void ExportVenuesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportVenuesButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var venues = await context.Venues.OrderBy(v => v.Name).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            // Positions the venue import relies on: 0 Id, 1 Name, 2 Address, 3 City, 4 Region, 5
            // PostCode, 6 Email, 7 Phone, 8 ContactPerson, 9 Notes, 10 IsActive, 11 CreatedDate.
            csv.AppendLine("Id,Name,Address,City,Region,PostCode,Email,Phone,ContactPerson,Notes,IsActive,CreatedDate");

            foreach (var venue in venues)
            {
                csv.AppendLine($"{venue.Id},\"{EscapeCsv(venue.Name)}\",\"{EscapeCsv(venue.Address)}\",\"{EscapeCsv(venue.City)}\",\"{EscapeCsv(venue.Region)}\",\"{EscapeCsv(venue.PostCode)}\",\"{EscapeCsv(venue.Email)}\",\"{EscapeCsv(venue.Phone)}\",\"{EscapeCsv(venue.ContactPerson)}\",\"{EscapeCsv(venue.Notes)}\",{venue.IsActive},\"{venue.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            // As with bands, a second export on the same day writes into the same file.
            var savedFile = await folder.CreateFileAsync($"Venues_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportVenuesButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {venues.Count} venues to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportVenuesButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Uses the same seven-column layout as the band export, so the sub-agent import reads the same
    /// positions.
    /// </summary>
    private async void ExportSubAgentsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportSubAgentsButton.IsEnabled = false;
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var subAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
            var csv = new StringBuilder();
            // UTF-8 BOM for Excel compatibility
            csv.Append('\uFEFF');
            // Column positions match the sub-agent import: 0 Id, 1 Name, 2 Email, 3 Phone, 4
            // Notes, 5 IsActive, 6 CreatedDate.
            csv.AppendLine("Id,Name,Email,Phone,Notes,IsActive,CreatedDate");

            foreach (var subAgent in subAgents)
            {
                csv.AppendLine($"{subAgent.Id},\"{EscapeCsv(subAgent.Name)}\",\"{EscapeCsv(subAgent.Email)}\",\"{EscapeCsv(subAgent.Phone)}\",\"{EscapeCsv(subAgent.Notes)}\",{subAgent.IsActive},\"{subAgent.CreatedDate:yyyy-MM-dd HH:mm:ss}\"");
            }

            // As with bands, a second export on the same day writes into the same file.
            var savedFile = await folder.CreateFileAsync($"SubAgents_Export_{DateTime.Now:yyyy-MM-dd}.csv", CreationCollisionOption.OpenIfExists);
            await FileIO.WriteTextAsync(savedFile, csv.ToString());

            ExportSubAgentsButton.IsEnabled = true;
            await ShowSuccessDialog("Export Complete", $"Exported {subAgents.Count} sub-agents to:\n{savedFile.Path}");
        }
        catch (Exception ex)
        {
            ExportSubAgentsButton.IsEnabled = true;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Unlike the CSV exports, this one never reuses an existing file; GetUniqueFilePath picks a
    /// free name. The Excel service builds the whole workbook and returns the total number of
    /// records written.
    /// </summary>
    private async void ExportAllExcelButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAllExcelButton.IsEnabled = false;
            // The shared progress panel is also used by the Access export; its text names which
            // export is running.
            BulkExportProgressText.Text = "Exporting all to Excel...";
            BulkExportProgressPanel.Visibility = Visibility.Visible;

            // If the dated workbook already exists, the path becomes "Full_Export_….xlsx" with "
            // (2)", " (3)" and so on before the extension.
            var savePath = GetUniqueFilePath(
                System.IO.Path.Combine(folder.Path, $"Full_Export_{DateTime.Now:yyyy-MM-dd}.xlsx"));

            // The service receives a full file system path rather than a StorageFolder, so
            // folder.Path must be usable as an ordinary path.
            var totalRecords = await ExcelExportService.Instance.ExportAllToExcelAsync(savePath);

            ExportAllExcelButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            // The worksheet count in the message is fixed at 7 when any records were exported, and
            // 0 otherwise; it is not read back from the workbook.
            await ShowSuccessDialog("Excel Export Complete",
                $"Exported {totalRecords} total records across {(totalRecords > 0 ? 7 : 0)} worksheets to:\n{savePath}");
        }
        catch (Exception ex)
        {
            ExportAllExcelButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Runs like the Excel export, but the target path is not made unique here. The service returns
    /// the path it actually created, and the dialog shows that path rather than savePath.
    /// </summary>
    private async void ExportAllAccessButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await PickFolderAsync();
            if (folder == null) return;

            ExportAllAccessButton.IsEnabled = false;
            BulkExportProgressText.Text = "Exporting all to Access...";
            BulkExportProgressPanel.Visibility = Visibility.Visible;

            var savePath = System.IO.Path.Combine(folder.Path, $"Full_Export_{DateTime.Now:yyyy-MM-dd}.accdb");

            // The tuple carries the record total and the created file's path; only createdPath is
            // shown to the user.
            var (totalRecords, createdPath) = await AccessExportService.Instance.ExportAllToAccessAsync(savePath);

            ExportAllAccessButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowSuccessDialog("Access Export Complete",
                $"Exported {totalRecords} total records across 7 tables to:\n{createdPath}");
        }
        catch (Exception ex)
        {
            ExportAllAccessButton.IsEnabled = true;
            BulkExportProgressPanel.Visibility = Visibility.Collapsed;
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Creates a timestamped backup of the current database before an import operation.
    /// Safe to call even if no database exists yet (no-op in that case).
    /// </summary>
    private static string? CreateBackupBeforeImport()
    {
        // A null return tells the import handlers to report "(no database existed)" instead of a
        // backup name.
        string sourcePath = AppPaths.DatabasePath;
        if (!File.Exists(sourcePath))
            return null;

        // CreateDirectory does nothing when the folder already exists, so the call is repeated on
        // every backup.
        Directory.CreateDirectory(AppPaths.BackupsFolder);
        // The stamp has second resolution and no separators that are invalid in file names, giving
        // names such as events_backup_<date>_<HHmmss>.db.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        string backupPath = Path.Combine(AppPaths.BackupsFolder, $"events_backup_{timestamp}.db");

        // Overwrite=true since timestamps are unique to the second.
        File.Copy(sourcePath, backupPath, true);
        // Callers show only the file name part of this path in their success message.
        return backupPath;
    }

    /// <summary>
    /// Reads the chosen CSV and rejoins records that span lines. It requires a header plus at least
    /// one row before making a backup, so an empty file leaves no backup behind. Every change is
    /// only staged in the context until the single SaveChangesAsync at the end. An exception before
    /// that point writes nothing, although the backup file already exists.
    /// </summary>
    private async void ImportBandsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            // ReadLinesAsync splits on line breaks, so JoinQuotedLines puts quoted fields that
            // contained newlines back together before parsing.
            var lines = JoinQuotedLines(await FileIO.ReadLinesAsync(file));
            // A count below two means an empty file or a header with no data rows.
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            // The backup is taken before the context is opened, so the copy reflects the database
            // before this import.
            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            // A null context aborts after the backup has been made but before any row is touched.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing bands by id AND by name as fallback
            var existingBands = await context.Bands.ToListAsync();
            // Ids are primary keys, so ToDictionary cannot meet a duplicate key here.
            var byId = existingBands.ToDictionary(b => b.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingBands
                .GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,Name,Email,Phone,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            // Starts at 1 to skip the header. The header's content is never checked; every row is
            // read by position alone.
            for (int i = 1; i < lines.Count; i++)
            {
                // Each record may hold embedded newlines from JoinQuotedLines; ParseCsvLine keeps
                // them inside the quoted field.
                string[] columns = ParseCsvLine(lines[i]);
                // Fewer than two columns means the row has no Name field, as with a blank line,
                // which parses to one empty column.
                if (columns.Length < 2) { skipped++; continue; }

                // Only Name is trimmed, so " Reds " still matches "reds" through the
                // case-insensitive lookup; the other columns are stored exactly as parsed.
                string name = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }

                // A blank or non-numeric id, such as "" or "new", sends the row down the name
                // path. byName holds only the rows loaded before the loop, so rows added in this
                // pass are not matched by later lines.
                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        // A name match keeps the stored Name and CreatedDate. A CSV that stops
                        // before a column sets that field, and Email above, to null.
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        // Only "true" in any letter case counts as active, so "True" from the
                        // export works, while "1" or "yes" become false. A missing column defaults
                        // to active.
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                        // Stamped in UTC on every merged or updated row, whether or not any value
                        // actually changed.
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No Id is set, so the database assigns one. CreatedDate is parsed with
                        // the current culture and falls back to the current UTC time when it is
                        // absent or unparseable.
                        var band = new Band
                        {
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Add only tracks the entity; nothing reaches the database until
                        // SaveChangesAsync after the loop.
                        context.Bands.Add(band);
                        inserted++;
                    }
                    // Skips the id-based matching below, which needs a parsed id.
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.Name         = name;
                    // An id match also overwrites Name, so a CSV can rename a band; CreatedDate is
                    // left as stored.
                    existing.Email        = columns.Length > 2 ? columns[2] : null;
                    existing.Phone        = columns.Length > 3 ? columns[3] : null;
                    existing.Notes        = columns.Length > 4 ? columns[4] : null;
                    existing.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                    existing.LastModifiedUtc = DateTime.UtcNow;
                    // Updated rows have their fields overwritten in full, with missing trailing
                    // columns becoming null, as in the name-match branch.
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        // This path is reached when the CSV id is numeric but unknown. The name
                        // match wins, and the CSV id is ignored for this row.
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var band = new Band
                        {
                            Id          = id,
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // The row is inserted with the CSV's own id. For example, id 50 named
                        // "Blue", where neither id 50 nor "Blue" exists, becomes a new row with Id
                        // 50, and it is counted as duplicated rather than new.
                        context.Bands.Add(band);
                        duplicated++;
                    }
                }
            }

            // Commits every staged insert and update in one call once the whole file has been
            // processed.
            await context.SaveChangesAsync();

            // The "Imported" total adds new, updated and merged but leaves out duplicated rows.
            // For example, 3 new, 2 updated, 1 merged and 1 duplicated reports "Imported 6".
            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} bands:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            // Reached for parse, backup or save failures alike. If the failure came after the
            // backup, that backup file remains on disk.
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    /// <summary>
    /// Matches rows like the band import: id first, then case-insensitive name, then insertion. The
    /// venue columns sit at the positions the venue export writes.
    /// </summary>
    private async void ImportVenuesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = JoinQuotedLines(await FileIO.ReadLinesAsync(file));
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing venues by id AND by name as fallback.
            var existingVenues = await context.Venues.ToListAsync();
            // Keyed by primary key, so the ids here are unique.
            var byId = existingVenues.ToDictionary(v => v.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingVenues
                .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,Name,Address,City,Region,PostCode,Email,Phone,
            //   ContactPerson,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                if (columns.Length < 2) { skipped++; continue; }

                // The venue name is trimmed before both the empty check and the name lookup.
                string venueName = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(venueName)) { skipped++; continue; }

                // A blank or non-numeric id takes the name path, exactly as in the band import.
                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(venueName, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Address      = columns.Length > 2 ? columns[2] : null;
                        // Each field reads its own fixed position and falls back to null when the
                        // row is too short, as Address does above.
                        existingByName.City         = columns.Length > 3 ? columns[3] : null;
                        existingByName.Region       = columns.Length > 4 ? columns[4] : null;
                        existingByName.PostCode     = columns.Length > 5 ? columns[5] : null;
                        existingByName.Email        = columns.Length > 6 ? columns[6] : null;
                        existingByName.Phone        = columns.Length > 7 ? columns[7] : null;
                        existingByName.ContactPerson = columns.Length > 8 ? columns[8] : null;
                        existingByName.Notes        = columns.Length > 9 ? columns[9] : null;
                        // IsActive sits at position 10 for venues. Only "true" in any case is
                        // active, and a missing column defaults to true.
                        existingByName.IsActive     = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : true;
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // The database assigns the Id. CreatedDate comes from position 11, or the
                        // current UTC time when it is missing or unparseable.
                        var venue = new Venue
                        {
                            Name        = venueName,
                            Address     = columns.Length > 2 ? columns[2] : null,
                            City        = columns.Length > 3 ? columns[3] : null,
                            Region      = columns.Length > 4 ? columns[4] : null,
                            PostCode    = columns.Length > 5 ? columns[5] : null,
                            Email       = columns.Length > 6 ? columns[6] : null,
                            Phone       = columns.Length > 7 ? columns[7] : null,
                            ContactPerson = columns.Length > 8 ? columns[8] : null,
                            Notes       = columns.Length > 9 ? columns[9] : null,
                            IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 11 && DateTime.TryParse(columns[11], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Tracked only; counted as new.
                        context.Venues.Add(venue);
                        inserted++;
                    }
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.Name   = venueName;
                    // The preceding line renames the venue on an id match. Every other field is
                    // overwritten from the CSV, while CreatedDate is kept.
                    existing.Address     = columns.Length > 2 ? columns[2] : null;
                    existing.City        = columns.Length > 3 ? columns[3] : null;
                    existing.Region       = columns.Length > 4 ? columns[4] : null;
                    existing.PostCode     = columns.Length > 5 ? columns[5] : null;
                    existing.Email       = columns.Length > 6 ? columns[6] : null;
                    existing.Phone       = columns.Length > 7 ? columns[7] : null;
                    existing.ContactPerson = columns.Length > 8 ? columns[8] : null;
                    existing.Notes       = columns.Length > 9 ? columns[9] : null;
                    existing.IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : true;
                    existing.LastModifiedUtc = DateTime.UtcNow;
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(venueName, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Address      = columns.Length > 2 ? columns[2] : null;
                        // Reached when the id is numeric but unknown; the existing venue with that
                        // name absorbs the row, and the CSV id is ignored.
                        existingByName.City         = columns.Length > 3 ? columns[3] : null;
                        existingByName.Region       = columns.Length > 4 ? columns[4] : null;
                        existingByName.PostCode     = columns.Length > 5 ? columns[5] : null;
                        existingByName.Email        = columns.Length > 6 ? columns[6] : null;
                        existingByName.Phone        = columns.Length > 7 ? columns[7] : null;
                        existingByName.ContactPerson = columns.Length > 8 ? columns[8] : null;
                        existingByName.Notes        = columns.Length > 9 ? columns[9] : null;
                        existingByName.IsActive     = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : true;
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var venue = new Venue
                        {
                            Id          = id,
                            Name        = venueName,
                            Address     = columns.Length > 2 ? columns[2] : null,
                            City        = columns.Length > 3 ? columns[3] : null,
                            Region      = columns.Length > 4 ? columns[4] : null,
                            PostCode    = columns.Length > 5 ? columns[5] : null,
                            Email       = columns.Length > 6 ? columns[6] : null,
                            Phone       = columns.Length > 7 ? columns[7] : null,
                            ContactPerson = columns.Length > 8 ? columns[8] : null,
                            Notes       = columns.Length > 9 ? columns[9] : null,
                            IsActive    = columns.Length > 10 ? string.Equals(columns[10], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 11 && DateTime.TryParse(columns[11], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Inserted with the CSV id and counted as duplicated, as in the band
                        // import.
                        context.Venues.Add(venue);
                        duplicated++;
                    }
                }
            }

            // One save covers the whole file.
            await context.SaveChangesAsync();

            // As with bands, the duplicated count is excluded from the "Imported" total.
            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} venues:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the band import line for line. The sub-agent export uses the same seven-column
    /// layout, so the same positions apply.
    /// </summary>
    private async void ImportSubAgentsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var file = await PickOpenFileAsync();
            if (file == null) return;

            var lines = JoinQuotedLines(await FileIO.ReadLinesAsync(file));
            if (lines.Count < 2)
            {
                await ShowErrorDialog("Import Failed", "CSV file appears empty or has no data rows.");
                return;
            }

            string? backup = CreateBackupBeforeImport();
            string backupName = backup == null ? "(no database existed)" : Path.GetFileName(backup);

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Look up existing sub-agents by id AND by name as fallback.
            var existingSubAgents = await context.SubAgents.ToListAsync();
            // Primary keys make these dictionary keys unique.
            var byId = existingSubAgents.ToDictionary(s => s.Id);
            // Name lookup — case-insensitive; first match wins.
            var byName = existingSubAgents
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Header is lines[0]. Columns: Id,Name,Email,Phone,Notes,IsActive,CreatedDate
            int inserted = 0, updated = 0, merged = 0, skipped = 0, duplicated = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                string[] columns = ParseCsvLine(lines[i]);
                if (columns.Length < 2) { skipped++; continue; }

                // Trimmed so that name matching ignores surrounding spaces.
                string name = columns.Length > 1 ? columns[1].Trim() : "";
                if (string.IsNullOrEmpty(name)) { skipped++; continue; }

                // A blank or non-numeric id goes to the name-lookup path.
                if (!int.TryParse(columns[0], out int id))
                {
                    // No ID — look up existing row by name before inserting.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        // Only a case-insensitive "true" is active; a missing column defaults to
                        // active.
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // The database assigns the Id; CreatedDate falls back to the current UTC
                        // time when position 6 is missing or unparseable.
                        var subAgent = new SubAgent
                        {
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        context.SubAgents.Add(subAgent);
                        inserted++;
                    }
                    continue;
                }

                // Id parsed — check if row already exists by id
                if (byId.TryGetValue(id, out var existing))
                {
                    // Id match — update existing row.
                    existing.Name         = name;
                    // The preceding line renames the record on an id match; CreatedDate is
                    // untouched.
                    existing.Email        = columns.Length > 2 ? columns[2] : null;
                    existing.Phone        = columns.Length > 3 ? columns[3] : null;
                    existing.Notes        = columns.Length > 4 ? columns[4] : null;
                    existing.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                    existing.LastModifiedUtc = DateTime.UtcNow;
                    updated++;
                }
                else
                {
                    // Id not found — check by name as fallback.
                    if (byName.TryGetValue(name, out var existingByName))
                    {
                        // Name match with valid id — apply CSV columns onto existing row.
                        existingByName.Email        = columns.Length > 2 ? columns[2] : null;
                        // The numeric id is unknown, but the name matches, so the existing record
                        // is updated and the CSV id is ignored.
                        existingByName.Phone        = columns.Length > 3 ? columns[3] : null;
                        existingByName.Notes        = columns.Length > 4 ? columns[4] : null;
                        existingByName.IsActive     = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true;
                        existingByName.LastModifiedUtc = DateTime.UtcNow;
                        merged++;
                    }
                    else
                    {
                        // No id match, no name match — insert preserving id.
                        var subAgent = new SubAgent
                        {
                            Id          = id,
                            Name        = name,
                            Email       = columns.Length > 2 ? columns[2] : null,
                            Phone       = columns.Length > 3 ? columns[3] : null,
                            Notes       = columns.Length > 4 ? columns[4] : null,
                            IsActive    = columns.Length > 5 ? string.Equals(columns[5], "true", StringComparison.OrdinalIgnoreCase) : true,
                            CreatedDate = columns.Length > 6 && DateTime.TryParse(columns[6], out DateTime cd) ? cd : DateTime.UtcNow
                        };
                        // Inserted with the CSV id and counted as duplicated.
                        context.SubAgents.Add(subAgent);
                        duplicated++;
                    }
                }
            }

            // A single save commits everything staged above.
            await context.SaveChangesAsync();

            await ShowSuccessDialog("Import Complete",
                $"Imported {inserted + updated + merged} sub-agents:\n• {inserted} new\n• {updated} updated\n• {merged} merged (name match)\n• {skipped} skipped\n• {duplicated} duplicated (new row, no name match)\n• Backup saved as {backupName}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Import Failed", ex.Message);
        }
    }

    /// <summary>
    /// Returns the given path if no file already exists there; otherwise returns a path with a
    /// (2), (3), ... suffix before the extension so existing files are never overwritten.
    /// </summary>
    private static string GetUniqueFilePath(string filePath)
    {
        // Returns the input path unchanged when nothing exists there.
        if (!File.Exists(filePath)) return filePath;
        // GetDirectoryName can return null, for example for a root path; the empty string makes
        // the candidates relative.
        string dir = Path.GetDirectoryName(filePath) ?? "";
        string name = Path.GetFileNameWithoutExtension(filePath);
        string ext = Path.GetExtension(filePath);
        int n = 2;
        string candidate;
        // Numbering starts at 2. If "X.xlsx" and "X (2).xlsx" both exist, the loop returns "X
        // (3).xlsx".
        do { candidate = Path.Combine(dir, $"{name} ({n}){ext}"); n++; }
        while (File.Exists(candidate));
        return candidate;
    }

    /// <summary>
    /// Only doubles embedded quotes, so a value like `5" vinyl` becomes `5"" vinyl`. The caller
    /// must wrap the result in quotes, which keeps commas and line breaks inside one field. Null
    /// and empty both give an empty string.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        return value.Replace("\"", "\"\"");
    }

    private static string FormatDateTimeOrEmpty(DateTime? dateTime)
    {
        // Uses the same pattern as the CSV exports' CreatedDate column; a null value yields an
        // empty field.
        return dateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
    }

    /// <summary>
    /// Joins each line to the one before while that one holds an open quoted field, so a quoted
    /// field may contain line breaks.
    /// </summary>
    private static List<string> JoinQuotedLines(IEnumerable<string> lines)
    {
        // Each entry becomes one logical CSV record for ParseCsvLine.
        var records = new List<string>();
        foreach (var line in lines)
        {
            // An odd quote count in the record built so far means a quoted field is still open.
            // For example, `3,"Line one` has one quote, so the next line, `two",x`, is appended
            // after "\n", and the total of two quotes closes it. Escaped "" pairs add two and
            // leave the parity unchanged.
            if (records.Count > 0 && records[^1].Count(c => c == '"') % 2 != 0) records[^1] += "\n" + line;
            else records.Add(line);
        }
        return records;
    }

    /// <summary>
    /// Splits one record into fields with a two-state scanner that tracks whether it is inside
    /// quotes. The quote characters themselves are dropped, and values are not trimmed.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var current = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // Inside quotes, "" stands for one literal quote; i++ skips the second character
                // so it does not toggle the state.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote opens or closes quoting, including one that appears in the
                    // middle of unquoted text.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                // Only a comma outside quotes ends a field, so `"A, B"` stays one field.
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The final field is added after the loop. `7,"A, B",,x` gives ["7", "A, B", "", "x"], a
        // trailing comma yields an empty last field, and an empty line yields one empty field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
