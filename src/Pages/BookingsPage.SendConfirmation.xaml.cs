/*
 * Handles the send-confirmation button on the bookings page. It reloads the selected booking with
 * its band and venue, then picks the recipient from the venue's preferred contact. It asks the
 * user to confirm before passing the booking to the messaging helper. The helper's returned text,
 * or any exception message, is shown in a dialog.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using CyroTec.Models;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using CyroTec.Data;
using CyroTec.Services;
using CyroTec.Helpers;
using System.Threading.Tasks;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        // =====================================================================
        // Send Confirmation
        // =====================================================================

        private async void SendConfirmation_Click(object sender, RoutedEventArgs e)
        {
            // With no booking selected, the click does nothing.
            if (_selectedBooking == null) return;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                // The lookup by Id includes Band and Venue so the messaging call receives both.
                // The context is disposed when the method exits.
                var fullBooking = await context.Bookings.Include(b => b.Band).Include(b => b.Venue)
                    .FirstOrDefaultAsync(b => b.Id == _selectedBooking.Id);
                // If the booking is missing or has no venue, the method ends silently.
                if (fullBooking?.Venue == null) return;

                var pref = fullBooking.Venue.PreferredContact;
                // Any preference other than Email uses the phone branch. If normalising returns
                // null, the raw phone string is formatted instead.
                var recipient = pref == ContactPreference.Email
                    ? fullBooking.Venue.Email
                    : PhoneHelper.FormatForDisplay(PhoneHelper.NormaliseToE164(fullBooking.Venue.Phone) ?? fullBooking.Venue.Phone);

                var confirmDialog = new ContentDialog
                {
                    Title = "Send Booking Confirmation",
                    Content = $"Send a booking confirmation via {pref} to {recipient}?",
                    PrimaryButtonText = "Send",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                // Cancel or any other close leaves nothing sent.
                if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

                // The returned string becomes the success dialog's body.
                var result = await MessagingHelper.SendBookingConfirmationToVenueAsync(fullBooking);
                await ShowSuccessDialog("Confirmation Sent", result);
            }
            catch (Exception ex) { await ShowErrorDialog("Send Failed", ex.Message); }
        }
    }
}
