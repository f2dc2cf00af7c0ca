/*
 * Sends the Terms of Business email to the selected artiste and records that it was sent. The
 * click handler first checks that a saved band is selected, that email is configured and that the
 * band has an address, and asks for confirmation. It then reloads the band by Id from a new
 * database context, sends the email, and saves the sent flag and date. Finally it mirrors that
 * state onto the page's selected band and its form controls.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;
using ListBox = Microsoft.UI.Xaml.Controls.ListBox;
using Point = Windows.Foundation.Point;
using VisualStateManager = Microsoft.UI.Xaml.VisualStateManager;

namespace CyroTec.Pages
{
    /// <summary>
    /// Artistes/Bands page
    /// </summary>
    public sealed partial class BandsPage : Page
    {
        private async void SendTobButton_Click(object sender, RoutedEventArgs e)
        {
            // A new band has no stored row yet, so there would be nothing to look up by Id below.
            if (_selectedBand == null || _isNewBand)
                return;

            if (!EmailService.Instance.IsConfigured())
            {
                var configDialog = new ContentDialog
                {
                    Title = "Email Not Configured",
                    Content = "SMTP settings have not been configured yet.\n\nWould you like to go to Settings now to enter your email server details?",
                    PrimaryButtonText = "Go to Settings",
                    CloseButtonText = "Cancel",
                    XamlRoot = this.XamlRoot,
                    DefaultButton = ContentDialogButton.Primary
                };

                // Either answer ends the handler here, so after configuring settings the user must
                // press the button again.
                if (await configDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    Frame?.Navigate(typeof(SettingsPage));
                }
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedBand.Email))
            {
                await ShowErrorDialog("No Email Address", "This artiste does not have an email address on file.\n\nPlease add one in the Email field above before sending Terms of Business.");
                return;
            }

            string message = $"Send Terms of Business to {_selectedBand.Email}?";
            // The earlier send date is mentioned only when both the flag and the date are set; a
            // flag without a date gives the plain prompt.
            if (_selectedBand.TobSent && _selectedBand.TobSentDate.HasValue)
            {
                message += $"\n\nNote: TOB was previously sent on {_selectedBand.TobSentDate.Value:dd MMM yyyy}.";
            }

            var confirmDialog = new ContentDialog
            {
                Title = "Send Terms of Business",
                Content = message,
                PrimaryButtonText = "Send",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null)
                    return;

                // The band is loaded inside this context so the changes below are tracked and
                // written by SaveChangesAsync; if the row no longer exists, the handler returns
                // silently.
                var band = await context.Bands.FindAsync(_selectedBand.Id);
                if (band == null)
                    return;

                // The flag and date are set only after the send returns; if it throws, the catch
                // shows the message and nothing is saved.
                await EmailService.Instance.SendTermsOfBusinessAsync(band);

                band.TobSent = true;
                band.TobSentDate = DateTime.Now;
                await context.SaveChangesAsync();

                // Copying the new state onto the in-memory selection and the controls keeps the
                // form in step with the database without reloading it.
                _selectedBand.TobSent = true;
                _selectedBand.TobSentDate = DateTime.Now;
                TobSentCheckBox.IsOn = true;
                TobSentDatePicker.IsEnabled = true;
                TobSentDatePicker.Date = new DateTimeOffset(DateTime.Now);

                await ShowSuccessDialog("TOB Sent", $"Terms of Business sent successfully to {band.Email}.");
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Send Failed", ex.Message);
            }
        }

        private enum SortMode { Alphabetical, MostRecent, MostUsed }
    }
}
