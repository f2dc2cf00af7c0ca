/*
 * Writes each non-empty table (bands, venues, bookings, sub-agents, nominal accounts, cost
 * entries, events) to its own CSV file in a folder the user picks, then reports how many rows were
 * written in total. A single database context serves every query, and the tables are read one
 * after another in a fixed order. Each table's rows are built into one string, which is written in
 * a single call that replaces any file with the same name. The export button and progress panel
 * are switched off and on around the work, and both the success path and the catch block restore
 * them before showing a dialog.
 */
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MimeKit;
using MimeKit.Text;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using Windows.Storage;

namespace CyroTec.Pages
{
    public sealed partial class BackupPage : Page
    {
        /// <summary>
        /// Because this handler is async void, no caller can observe a failure it throws, so the
        /// whole body sits inside one try block whose catch reports the error.
        /// </summary>
        private async void ExportAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = await PickFolderAsync();

                // A cancelled picker returns here, before any UI state has changed, so there is
                // nothing to restore.
                if (folder == null) return;

                // Disabling the button while the awaits below run keeps a second click from
                // starting an overlapping export into the same folder.
                ExportAllButton.IsEnabled = false;
                BulkExportProgressText.Text = "Exporting all to CSV...";
                BulkExportProgressPanel.Visibility = Visibility.Visible;

                int exported = 0;
                // The using declaration disposes the context when the try block is left, whether
                // by finishing or by an exception.
                using var ctx = DatabaseService.Instance.GetContext();

                var bands = await ctx.Bands.OrderBy(b => b.Name).ToListAsync();
                // An empty table produces no file, so a file of that name left by an earlier
                // export stays in the folder unchanged next to the newly written ones.
                if (bands.Count > 0)
                {
                    var file = await folder.CreateFileAsync("Bands.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,Name,ArtisteType,ContactPerson,Email,Phone,Address,Genre,NumberOfMembers,StandardFee,Equipment,Notes,IsActive,CreatedDate,GoogleCalendarId");
                    // Text fields are wrapped in double quotes and passed through EscapeCsv.
                    // Numbers, enums, booleans and ids are written bare with their default string
                    // form, and dates use a fixed pattern.
                    foreach (var b in bands)
                        sb.AppendLine($"{b.Id},\"{EscapeCsv(b.Name)}\",{b.ArtisteType},\"{EscapeCsv(b.ContactPerson)}\",\"{EscapeCsv(b.Email)}\",\"{EscapeCsv(b.Phone)}\",\"{EscapeCsv(b.Address)}\",\"{EscapeCsv(b.Genre)}\",{b.Members},{b.StandardFee},\"{EscapeCsv(b.Equipment)}\",\"{EscapeCsv(b.Notes)}\",{b.IsActive},{b.CreatedDate:yyyy-MM-dd HH:mm:ss},\"{EscapeCsv(b.GoogleCalendarId)}\"");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    // The total counts data rows, not files or header lines; for example, 3 bands
                    // and 5 venues add up to 8.
                    exported += bands.Count;
                }

                var venues = await ctx.Venues.OrderBy(v => v.Name).ToListAsync();
                if (venues.Count > 0)
                {
                    var file = await folder.CreateFileAsync("Venues.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,Name,Address,City,PostCode,ContactPerson,Email,Phone,Capacity,HasPASystem,HasStage,HasParking,Facilities,VenueType,Notes,IsActive,CreatedDate");
                    foreach (var v in venues)
                        sb.AppendLine($"{v.Id},\"{EscapeCsv(v.Name)}\",\"{EscapeCsv(v.Address)}\",\"{EscapeCsv(v.City)}\",\"{EscapeCsv(v.PostCode)}\",\"{EscapeCsv(v.ContactPerson)}\",\"{EscapeCsv(v.Email)}\",\"{EscapeCsv(v.Phone)}\",{v.Capacity},{v.HasPASystem},{v.HasStage},{v.HasParking},\"{EscapeCsv(v.Facilities)}\",\"{EscapeCsv(v.VenueType)}\",\"{EscapeCsv(v.Notes)}\",{v.IsActive},{v.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += venues.Count;
                }

                // The Include calls load each booking's band and venue in the same query, so their
                // names can sit beside the ids. The null-coalescing on Band and Venue writes an
                // empty quoted field when a navigation is not set.
                var bookings = await ctx.Bookings.Include(b => b.Band).Include(b => b.Venue).OrderBy(b => b.EventDate).ToListAsync();
                if (bookings.Count > 0)
                {
                    var file = await folder.CreateFileAsync("Bookings.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,EventName,BandId,BandName,VenueId,VenueName,EventDate,StartTime,EndTime,Status,AgreedFee,CommissionPercent,CommissionFlat,CommissionPaid,CommissionPaidDate,VenuePaidArtiste,VenuePaidDate,EnquirySource,SpecialRequirements,Notes,EnquiryDate,ConfirmedDate,CancelledDate,CancellationReason,CancelledBy,RefundPayable,RefundAmount,RefundPaid,RefundPaidDate,GoogleEventId,GoogleArtisteEventId");
                    // EventDate is written as a date only, while EnquiryDate carries a full
                    // timestamp. Start and end times use the escaped hh:mm pattern, which gives
                    // values like 19:30. The paid, confirmed and cancelled dates go through
                    // FormatDateTimeOrEmpty instead of being formatted inline.
                    foreach (var b in bookings)
                        sb.AppendLine($"{b.Id},\"{EscapeCsv(b.EventName)}\",{b.BandId},\"{EscapeCsv(b.Band?.Name ?? "")}\",{b.VenueId},\"{EscapeCsv(b.Venue?.Name ?? "")}\",{b.EventDate:yyyy-MM-dd},{b.StartTime:hh\\:mm},{b.EndTime:hh\\:mm},{b.Status},{b.AgreedFee},{b.CommissionPercent},{b.CommissionFlat},{b.CommissionPaid},{FormatDateTimeOrEmpty(b.CommissionPaidDate)},{b.VenuePaidArtiste},{FormatDateTimeOrEmpty(b.VenuePaidDate)},{b.EnquirySource},\"{EscapeCsv(b.SpecialRequirements)}\",\"{EscapeCsv(b.Notes)}\",{b.EnquiryDate:yyyy-MM-dd HH:mm:ss},{FormatDateTimeOrEmpty(b.ConfirmedDate)},{FormatDateTimeOrEmpty(b.CancelledDate)},\"{EscapeCsv(b.CancellationReason)}\",{b.CancelledBy},{b.RefundPayable},{b.RefundAmount},{b.RefundPaid},{FormatDateTimeOrEmpty(b.RefundPaidDate)},\"{EscapeCsv(b.GoogleEventId)}\",\"{EscapeCsv(b.GoogleArtisteEventId)}\"");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += bookings.Count;
                }

                var subAgents = await ctx.SubAgents.OrderBy(s => s.Name).ToListAsync();
                if (subAgents.Count > 0)
                {
                    var file = await folder.CreateFileAsync("SubAgents.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,Name,ContactPerson,Email,Phone,Address,Notes,IsActive,CreatedDate");
                    foreach (var s in subAgents)
                        sb.AppendLine($"{s.Id},\"{EscapeCsv(s.Name)}\",\"{EscapeCsv(s.ContactPerson)}\",\"{EscapeCsv(s.Email)}\",\"{EscapeCsv(s.Phone)}\",\"{EscapeCsv(s.Address)}\",\"{EscapeCsv(s.Notes)}\",{s.IsActive},{s.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += subAgents.Count;
                }

                // Accounts are ordered by Code rather than by Name.
                var nominalAccounts = await ctx.NominalAccounts.OrderBy(a => a.Code).ToListAsync();
                if (nominalAccounts.Count > 0)
                {
                    var file = await folder.CreateFileAsync("NominalAccounts.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,Code,Name,Category,IsSystem,IsActive");
                    foreach (var a in nominalAccounts)
                        sb.AppendLine($"{a.Id},\"{EscapeCsv(a.Code)}\",\"{EscapeCsv(a.Name)}\",{a.Category},{a.IsSystem},{a.IsActive}");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += nominalAccounts.Count;
                }

                // Cost entries are ordered newest first. The nominal account is included so that
                // its code and name can be written next to NominalAccountId.
                var costEntries = await ctx.CostEntries.Include(c => c.NominalAccount).OrderByDescending(c => c.Date).ToListAsync();
                if (costEntries.Count > 0)
                {
                    var file = await folder.CreateFileAsync("CostEntries.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,NominalAccountId,AccountCode,AccountName,Date,Description,Amount,Reference,Notes,CreatedDate");
                    foreach (var c in costEntries)
                        sb.AppendLine($"{c.Id},{c.NominalAccountId},\"{EscapeCsv(c.NominalAccount?.Code ?? "")}\",\"{EscapeCsv(c.NominalAccount?.Name ?? "")}\",{c.Date:yyyy-MM-dd},\"{EscapeCsv(c.Description)}\",{c.Amount},\"{EscapeCsv(c.Reference)}\",\"{EscapeCsv(c.Notes)}\",{c.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += costEntries.Count;
                }

                // Events are also ordered newest first, with the venue included so its name can be
                // written.
                var events = await ctx.Events.Include(ev => ev.Venue).OrderByDescending(ev => ev.EventDate).ToListAsync();
                if (events.Count > 0)
                {
                    var file = await folder.CreateFileAsync("Events.csv", CreationCollisionOption.ReplaceExisting);
                    var sb = new StringBuilder();
                    sb.AppendLine("Id,EventName,VenueId,VenueName,EventDate,Notes,AgentCollectsPayment,CreatedDate");
                    foreach (var ev in events)
                        sb.AppendLine($"{ev.Id},\"{EscapeCsv(ev.EventName)}\",{ev.VenueId},\"{EscapeCsv(ev.Venue?.Name ?? "")}\",{ev.EventDate:yyyy-MM-dd},\"{EscapeCsv(ev.Notes)}\",{ev.AgentCollectsPayment},{ev.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                    await FileIO.WriteTextAsync(file, sb.ToString());
                    exported += events.Count;
                }

                // The UI is restored only after every table has been written. If a later table
                // fails, the files already written stay in the folder, and the catch block
                // restores the UI instead.
                ExportAllButton.IsEnabled = true;
                BulkExportProgressPanel.Visibility = Visibility.Collapsed;

                // The message shows the summed row count and the chosen folder's path.
                await ShowSuccessDialog("Export Complete",
                    $"Exported {exported} total records to {folder.Path}");
            }
            catch (Exception ex)
            {
                ExportAllButton.IsEnabled = true;
                BulkExportProgressPanel.Visibility = Visibility.Collapsed;
                // Only the exception's message reaches the user.
                await ShowErrorDialog("Export Failed", ex.Message);
            }
        }
    }
}
