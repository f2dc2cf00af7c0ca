/*
 * Exports every band and every booking from the database to CSV files the user picks. Each click
 * handler opens its own context and loads the rows in a fixed order. If there are no rows it shows
 * an info dialog; otherwise it asks for a save location, builds the whole file in memory as a
 * header line plus one line per row, and writes it in one call. Text fields are wrapped in quotes
 * after passing through EscapeCsv, other values are written bare, and any exception ends in an
 * error dialog showing its message.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    private async void ExportBands_Click(object sender, RoutedEventArgs e)
    {
        // The whole body sits in the try so that no exception escapes this async void handler,
        // whose caller cannot await it or catch it.
        try
        {
            // The context stays open until the method returns, which includes the file picker and
            // the write.
            using var context = DatabaseService.Instance.GetContext();
            var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();

            // This check comes before the picker, so the user is never asked for a file when there
            // is nothing to write.
            if (bands.Count == 0)
            {
                await ShowInfoDialog("No Data", "There are no bands to export.");
                return;
            }

            var file = await PickSaveFileAsync("Bands.csv");
            // A null file ends the export quietly, with nothing written and no dialog.
            if (file == null) return;

            var sb = new StringBuilder();
            // This header has 15 columns and matches the 15 values in each row below; the
            // NumberOfMembers column takes the Members property.
            sb.AppendLine("Id,Name,ArtisteType,ContactPerson,Email,Phone,Address,Genre,NumberOfMembers,StandardFee,Equipment,Notes,IsActive,CreatedDate,GoogleCalendarId");

            foreach (var band in bands)
            {
                // The date uses a 24-hour, culture-free pattern, for example 2024-03-05 19:30:00.
                // Interpolation formats the numbers and flags with the current culture.
                sb.AppendLine($"{band.Id}," +
                    $"\"{EscapeCsv(band.Name)}\"," +
                    $"{band.ArtisteType}," +
                    $"\"{EscapeCsv(band.ContactPerson)}\"," +
                    $"\"{EscapeCsv(band.Email)}\"," +
                    $"\"{EscapeCsv(band.Phone)}\"," +
                    $"\"{EscapeCsv(band.Address)}\"," +
                    $"\"{EscapeCsv(band.Genre)}\"," +
                    $"{band.Members}," +
                    $"{band.StandardFee}," +
                    $"\"{EscapeCsv(band.Equipment)}\"," +
                    $"\"{EscapeCsv(band.Notes)}\"," +
                    $"{band.IsActive}," +
                    $"{band.CreatedDate:yyyy-MM-dd HH:mm:ss}," +
                    $"\"{EscapeCsv(band.GoogleCalendarId)}\"");
            }

            await Windows.Storage.FileIO.WriteTextAsync(file, sb.ToString());
            // The count comes from the loaded list, so it equals the number of data lines written.
            await ShowSuccessDialog("Export Complete", $"Exported {bands.Count} bands to {file.Name}");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    private async void ExportBookings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            // Band and Venue are included so each row can carry their names without a query per
            // row.
            var bookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .OrderBy(b => b.EventDate)
                .ToListAsync();

            if (bookings.Count == 0)
            {
                await ShowInfoDialog("No Data", "There are no bookings to export.");
                return;
            }

            var file = await PickSaveFileAsync("Bookings.csv");
            if (file == null) return;

            var sb = new StringBuilder();
            // This header has 31 columns, in the same order as the values appended in the loop.
            sb.AppendLine("Id,EventName,BandId,BandName,VenueId,VenueName,EventDate,StartTime,EndTime,Status,AgreedFee," +
                "CommissionPercent,CommissionFlat,CommissionPaid,CommissionPaidDate,VenuePaidArtiste,VenuePaidDate," +
                "EnquirySource,SpecialRequirements,Notes,EnquiryDate,ConfirmedDate,CancelledDate,CancellationReason," +
                "CancelledBy,RefundPayable,RefundAmount,RefundPaid,RefundPaidDate,GoogleEventId,GoogleArtisteEventId");

            foreach (var booking in bookings)
            {
                // A missing Band or Venue gives an empty quoted name. Times are written as
                // two-digit hours and minutes, such as 09:30, because the backslash escapes the
                // colon in the format. Optional dates go through FormatDateTimeOrEmpty, while
                // EnquiryDate is always formatted directly.
                sb.AppendLine($"{booking.Id}," +
                    $"\"{EscapeCsv(booking.EventName)}\"," +
                    $"{booking.BandId}," +
                    $"\"{EscapeCsv(booking.Band?.Name ?? "")}\"," +
                    $"{booking.VenueId}," +
                    $"\"{EscapeCsv(booking.Venue?.Name ?? "")}\"," +
                    $"{booking.EventDate:yyyy-MM-dd}," +
                    $"{booking.StartTime:hh\\:mm}," +
                    $"{booking.EndTime:hh\\:mm}," +
                    $"{booking.Status}," +
                    $"{booking.AgreedFee}," +
                    $"{booking.CommissionPercent}," +
                    $"{booking.CommissionFlat}," +
                    $"{booking.CommissionPaid}," +
                    $"{FormatDateTimeOrEmpty(booking.CommissionPaidDate)}," +
                    $"{booking.VenuePaidArtiste}," +
                    $"{FormatDateTimeOrEmpty(booking.VenuePaidDate)}," +
                    $"{booking.EnquirySource}," +
                    $"\"{EscapeCsv(booking.SpecialRequirements)}\"," +
                    $"\"{EscapeCsv(booking.Notes)}\"," +
                    $"{booking.EnquiryDate:yyyy-MM-dd HH:mm:ss}," +
                    $"{FormatDateTimeOrEmpty(booking.ConfirmedDate)}," +
                    $"{FormatDateTimeOrEmpty(booking.CancelledDate)}," +
                    $"\"{EscapeCsv(booking.CancellationReason)}\"," +
                    $"{booking.CancelledBy}," +
                    $"{booking.RefundPayable}," +
                    $"{booking.RefundAmount}," +
                    $"{booking.RefundPaid}," +
                    $"{FormatDateTimeOrEmpty(booking.RefundPaidDate)}," +
                    $"\"{EscapeCsv(booking.GoogleEventId)}\"," +
                    $"\"{EscapeCsv(booking.GoogleArtisteEventId)}\"");
            }

            await Windows.Storage.FileIO.WriteTextAsync(file, sb.ToString());
            await ShowSuccessDialog("Export Complete", $"Exported {bookings.Count} bookings to {file.Name}");
        }
        catch (Exception ex)
        {
            // Any exception from the query, picker, or write lands here, and the user sees only
            // its message.
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }
}
