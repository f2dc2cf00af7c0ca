/*
 * Two click handlers import artistes and bookings from a CSV file the user picks, turning each
 * data row into a new entity. Both take the same path: read the file, rejoin quoted multi-line
 * fields, skip the header row, and parse each row with the shared parse helpers. Rows that are too
 * short are counted as malformed, and rows matching records already in the database are counted as
 * skipped. Nothing is written until the preview dialog is confirmed; then a backup is taken, the
 * new rows are added and saved through the same context, and the counts are reported. Any
 * exception ends in an error dialog.
 */
using CyroTec.Models;
using CyroTec.Services;
using Data = CyroTec.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page
    {
        /// <summary>
        /// The handler is async void, so the try/catch keeps every failure inside it and shows it
        /// as an error dialog instead of letting it escape the event.
        /// </summary>
        private async void ImportArtistes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = await PickOpenFileAsync();
                // A null file ends the import silently, with no dialog.
                if (file == null) return;

                // Splitting on '\n' and trimming removes a trailing '\r' from Windows line
                // endings. A quoted field that spans lines is joined back into one row first.
                var lines = JoinQuotedLines((await FileIO.ReadTextAsync(file)).Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                if (lines.Count < 2) { await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid."); return; }

                using var ctx = DatabaseService.Instance.GetContext();
                // The set ignores case, so a row named "the band" is skipped when "The Band"
                // already exists.
                var existingNames = (await ctx.Bands.Select(b => b.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var bandsToImport = new List<Band>();
                int skipped = 0, malformed = 0;
                // Starting at 1 skips the header; column 0 of each row is never read.
                for (int i = 1; i < lines.Count; i++)
                {
                    var v = ParseCsvLine(lines[i]);
                    // Fewer than 14 fields counts as malformed; a 15th field, when present,
                    // supplies the calendar id.
                    if (v.Length < 14) { malformed++; continue; }
                    if (existingNames.Contains(v[1])) { skipped++; continue; }
                    // An artiste type that TryParse cannot match, ignoring case, falls back to
                    // Group.
                    var band = new Band
                    {
                        Name = v[1], ArtisteType = Enum.TryParse<ArtisteType>(v[2], true, out var at) ? at : ArtisteType.Group,
                        ContactPerson = v[3], Email = v[4], Phone = v[5], Address = v[6], Genre = v[7],
                        Members = ParseInt(v[8]), StandardFee = ParseDecimal(v[9]), Equipment = v[10], Notes = v[11],
                        IsActive = ParseBool(v[12]), CreatedDate = ParseDateTime(v[13]),
                        GoogleCalendarId = v.Length > 14 ? v[14] : string.Empty
                    };
                    bandsToImport.Add(band);
                }

                var confirmed = await ShowImportPreviewAsync("artistes", bandsToImport.Count, skipped, malformed, file.Name);
                if (!confirmed) return;

                // The backup is taken only after confirmation and before anything is saved; a null
                // path just leaves the backup line out of the message.
                string? backupPath = CreateBackupBeforeImport();
                ctx.Bands.AddRange(bandsToImport);
                // All confirmed rows are inserted in a single SaveChangesAsync call.
                await ctx.SaveChangesAsync();
                LoadDatabaseInfo();

                string msg = $"Imported {bandsToImport.Count} artistes from {file.Name}";
                if (skipped > 0) msg += $"\nSkipped {skipped} duplicates (matched by name)";
                if (backupPath != null) msg += $"\n\nBackup saved: {Path.GetFileName(backupPath)}";
                await ShowSuccessDialog("Import Complete", msg);
            }
            catch (Exception ex) { await ShowErrorDialog("Import Failed", ex.Message); }
        }

        private async void ImportBookings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = await PickOpenFileAsync();
                if (file == null) return;

                var lines = JoinQuotedLines((await FileIO.ReadTextAsync(file)).Split('\n')).Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                if (lines.Count < 2) { await ShowErrorDialog("Invalid File", "The CSV file is empty or invalid."); return; }

                using var ctx = DatabaseService.Instance.GetContext();
                // Anonymous types compare by value across all their properties, so this set
                // matches a booking on event name, band, venue and date together. The lookup built
                // per row must use the same property names, order and types, or Contains never
                // matches.
                var existingLookup = (await ctx.Bookings.Select(b => new { b.EventName, b.BandId, b.VenueId, b.EventDate }).ToListAsync()).ToHashSet();

                var bookingsToImport = new List<Booking>();
                int skipped = 0, malformed = 0;
                for (int i = 1; i < lines.Count; i++)
                {
                    var v = ParseCsvLine(lines[i]);
                    // Fewer than 20 fields counts as malformed. Columns 3 and 5 are never read.
                    if (v.Length < 20) { malformed++; continue; }
                    bool hasCommissionFlat = v.Length >= 31;
                    // With 31 or more fields the row carries an extra column at index 12
                    // (CommissionFlat), so every later field shifts right by one; shorter rows use
                    // the 20-field layout with no flat commission.
                    int shift = hasCommissionFlat ? 1 : 0;
                    // The date match is exact, so the same event on another day is imported as a
                    // new booking.
                    var lookup = new { EventName = v[1], BandId = ParseInt(v[2]), VenueId = ParseInt(v[4]), EventDate = ParseDate(v[6]) };
                    if (existingLookup.Contains(lookup)) { skipped++; continue; }
                    // With 31 fields, shift is 1, so EnquiryDate comes from v[20] and
                    // GoogleArtisteEventId from v[30]. With 25 fields, shift is 0, so
                    // RefundAmount, RefundPaidDate and both Google ids are missing and take 0,
                    // null or empty defaults.
                    var booking = new Booking
                    {
                        EventName = v[1], BandId = ParseInt(v[2]), VenueId = ParseInt(v[4]), EventDate = ParseDate(v[6]),
                        StartTime = ParseTimeSpan(v[7]), EndTime = ParseTimeSpan(v[8]),
                        Status = ParseEnum<BookingStatus>(v[9]), AgreedFee = ParseDecimal(v[10]), CommissionPercent = ParseDecimal(v[11]),
                        CommissionFlat = hasCommissionFlat ? ParseDecimal(v[12]) : 0, CommissionPaid = ParseBool(v[12 + shift]), CommissionPaidDate = ParseNullableDateTime(v[13 + shift]),
                        VenuePaidArtiste = ParseBool(v[14 + shift]), VenuePaidDate = ParseNullableDateTime(v[15 + shift]),
                        EnquirySource = ParseEnum<EnquirySource>(v[16 + shift]), SpecialRequirements = v[17 + shift], Notes = v[18 + shift],
                        EnquiryDate = ParseDateTime(v[19 + shift]),
                        ConfirmedDate = ParseNullableDateTime(v.Length > 20 + shift ? v[20 + shift] : ""),
                        CancelledDate = ParseNullableDateTime(v.Length > 21 + shift ? v[21 + shift] : ""),
                        CancellationReason = v.Length > 22 + shift ? v[22 + shift] : string.Empty,
                        CancelledBy = ParseEnum<CancelledBy>(v.Length > 23 + shift ? v[23 + shift] : ""),
                        RefundPayable = v.Length > 24 + shift ? ParseBool(v[24 + shift]) : false,
                        RefundAmount = v.Length > 25 + shift ? ParseDecimal(v[25 + shift]) : 0,
                        RefundPaid = v.Length > 26 + shift ? ParseBool(v[26 + shift]) : false,
                        RefundPaidDate = ParseNullableDateTime(v.Length > 27 + shift ? v[27 + shift] : ""),
                        GoogleEventId = v.Length > 28 + shift ? v[28 + shift] : string.Empty,
                        GoogleArtisteEventId = v.Length > 29 + shift ? v[29 + shift] : string.Empty
                    };
                    bookingsToImport.Add(booking);
                }

                // The preview shows the counts of new, skipped and malformed rows; declining
                // returns before any backup or write.
                var confirmed = await ShowImportPreviewAsync("bookings", bookingsToImport.Count, skipped, malformed, file.Name);
                if (!confirmed) return;

                string? backupPath = CreateBackupBeforeImport();
                ctx.Bookings.AddRange(bookingsToImport);
                await ctx.SaveChangesAsync();
                LoadDatabaseInfo();

                string msg = $"Imported {bookingsToImport.Count} bookings from {file.Name}";
                // The skipped count covers only rows that match bookings already in the database.
                if (skipped > 0) msg += $"\nSkipped {skipped} duplicates (matched by event+artiste+venue+date)";
                if (backupPath != null) msg += $"\n\nBackup saved: {Path.GetFileName(backupPath)}";
                await ShowSuccessDialog("Import Complete", msg);
            }
            catch (Exception ex) { await ShowErrorDialog("Import Failed", ex.Message); }
        }
    }
}
