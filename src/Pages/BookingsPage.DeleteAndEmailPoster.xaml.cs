/*
 * Adds the booking page's confirmation-driven actions: asking whether to discard unsaved edits,
 * deleting the selected booking, and emailing a gig poster to a venue. Each action shows a
 * ContentDialog first and only proceeds on the primary button. Deletion works through a fresh
 * database context looked up by the selected booking's Id, then refreshes the list and hides the
 * details panel. Emailing checks SMTP configuration and the venue address before confirming, then
 * builds an HTML message from agent settings and booking fields and sends it with the poster file
 * attached.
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
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        /// <summary>
        /// Resolves to true straight away when nothing is unsaved; otherwise only the Discard
        /// button yields true, and Go Back or closing the dialog yields false.
        /// </summary>
        private async Task<bool> ConfirmDiscardChanges()
        {
            if (_hasUnsavedChanges)
            {
                var dialog = new ContentDialog
                {
                    Title = "Unsaved Changes",
                    Content = "You have unsaved changes. Do you want to discard them?",
                    PrimaryButtonText = "Discard",
                    CloseButtonText = "Go Back",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            return true;
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // With no booking selected the handler returns before any dialog appears.
            if (_selectedBooking == null) return;

            var dialog = new ContentDialog
            {
                Title = "Delete Booking",
                Content = $"Are you sure you want to delete the booking '{_selectedBooking.EventName}'?\n\nThis action cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRootHelper.Get(this)
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            // Being an async void event handler, it catches every exception here so failures
            // surface as an error dialog.
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                // The row is fetched again by Id in this new context; if it no longer exists,
                // nothing is removed and no dialog is shown.
                var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
                if (booking != null)
                {
                    context.Bookings.Remove(booking);
                    await context.SaveChangesAsync();
                    // The list is reloaded only after the save succeeds, so it reflects the
                    // deletion before the panel closes and success is reported.
                    LoadBookings();
                    HideDetailsPanel();
                    await ShowSuccessDialog("Success", "Booking deleted successfully!");
                }
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Delete Failed", ex.Message);
            }
        }

        private async Task EmailPoster(Booking fullBooking, string posterPath)
        {
            // Check if email is configured
            if (!EmailService.Instance.IsConfigured())
            {
                await ShowErrorDialog("Email Not Configured", "Please configure your SMTP email settings first.\n\nGo to Settings (gear icon in the navigation).");
                return;
            }

            // Check if venue has email
            if (string.IsNullOrWhiteSpace(fullBooking.Venue?.Email))
            {
                await ShowErrorDialog("No Venue Email", "The selected venue does not have an email address.\n\nPlease add one in the Venues section first.");
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Email Gig Poster",
                Content = $"Send the gig poster to {fullBooking.Venue.Email}?",
                PrimaryButtonText = "Send",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRootHelper.Get(this)
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            try
            {
                var settings = AgentSettings.Load();

                // The dd MMM yyyy format gives a two-digit day, a three-letter month and a
                // four-digit year in brackets after the event name.
                var subject = $"Gig Poster – {fullBooking.EventName} ({fullBooking.EventDate:dd MMM yyyy})";
                // Text fields from settings and the booking are HTML-encoded before insertion,
                // while dates and times are written as formatted values; a missing band shows as
                // TBA, a blank signature name leaves just the agent name as the sign-off, and the
                // tagline with its dash appears only when it is not blank.
                var body = $@"
<html><body style='font-family: Arial, sans-serif; color: #333;'>
<div style='max-width:600px; margin:0 auto;'>
  <div style='background:#667eea; padding:16px; border-radius:8px 8px 0 0; text-align:center;'>
    <h2 style='color:white; margin:0;'>{System.Net.WebUtility.HtmlEncode(settings.Name)}</h2>
  </div>
  <div style='background:#f9f9f9; padding:24px; border:1px solid #e0e0e0;'>
    <p>Dear {System.Net.WebUtility.HtmlEncode(fullBooking.Venue.ContactPerson)},</p>
    <p>Please find attached the gig poster for the upcoming event:</p>
    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Detail</th>
        <th style='padding:8px; text-align:left;'>Information</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Event</strong></td>
        <td style='padding:8px;'>{System.Net.WebUtility.HtmlEncode(fullBooking.EventName)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Artiste</strong></td>
        <td style='padding:8px;'>{System.Net.WebUtility.HtmlEncode(fullBooking.Band?.Name ?? "TBA")}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Date</strong></td>
        <td style='padding:8px;'>{fullBooking.EventDate:dddd, dd MMMM yyyy}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Times</strong></td>
        <td style='padding:8px;'>Doors: {fullBooking.ArrivalTime:hh\:mm} | Music: {fullBooking.StartTime:hh\:mm} – {fullBooking.EndTime:hh\:mm}</td>
      </tr>
    </table>
    <p>Please feel free to print and display this poster to promote the event.</p>
    {(string.IsNullOrWhiteSpace(settings.SignatureName)
        ? $"<p>{System.Net.WebUtility.HtmlEncode(settings.Name)}</p>"
        : $"<p>Kind regards,<br/><strong>{System.Net.WebUtility.HtmlEncode(settings.SignatureName)}</strong><br/>{System.Net.WebUtility.HtmlEncode(settings.Name)}</p>")}
  </div>
  <div style='background:#667eea; padding:12px; border-radius:0 0 8px 8px; text-align:center;'>
    <p style='color:white; margin:0; font-size:12px;'>{System.Net.WebUtility.HtmlEncode(settings.Name)}{(string.IsNullOrWhiteSpace(settings.Tagline) ? "" : $" &ndash; {System.Net.WebUtility.HtmlEncode(settings.Tagline)}")}</p>
  </div>
</div>
</body></html>";

                // The contact person is passed as the recipient display name alongside the
                // address, and posterPath is handed over as the attachment.
                await EmailService.Instance.SendEmailAsync(
                    fullBooking.Venue.Email,
                    fullBooking.Venue.ContactPerson,
                    subject,
                    body,
                    posterPath);

                await ShowSuccessDialog("Poster Emailed", $"Gig poster sent to {fullBooking.Venue.Email}.");
            }
            catch (Exception ex)
            {
                // Failures from loading settings, building the message or sending it all end here,
                // with the exception message shown beneath the summary line.
                await ShowErrorDialog("Email Failed", $"Failed to send poster email:\n{ex.Message}");
            }
        }
    }
}
