/*
 * Handles two venue form actions: sending an ad hoc SMS or WhatsApp message to the selected
 * venue's contact, and opening the typed address in a Google Maps search. Sending runs its checks
 * in order: a venue must be selected, Twilio must be configured, and the phone box must be
 * non-empty and normalise to an E.164 mobile number. Each failure shows an error dialog and stops,
 * except a missing venue, which returns silently. A dialog then collects the channel and text, and
 * TwilioService.SendAdHocAsync sends them while the Send button is disabled.
 */
using CyroTec.Helpers;
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace CyroTec.Pages;

public sealed partial class VenuesPage : Page
{
    private enum SortMode { Alphabetical, MostRecent, MostUsed }

    private async void OnSendMessage(object sender, RoutedEventArgs e)
    {
        if (_selectedVenue is null) return;

        if (!TwilioService.Instance.IsConfigured())
        {
            await ShowErrorDialog("Twilio Not Configured",
                "Please configure your Twilio settings first.\n\nGo to Settings.");
            return;
        }

        // Use the phone number shown in the venue form
        string rawPhone = PhoneTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(rawPhone))
        {
            await ShowErrorDialog("No Phone Number",
                "This venue contact has no phone number. Please add one first.");
            return;
        }

        // A null result means the text could not be normalised; that case and a non-mobile number
        // end with the same error dialog.
        string? to = PhoneHelper.NormaliseToE164(rawPhone);
        if (to is null || !PhoneHelper.IsMobile(to))
        {
            await ShowErrorDialog("Invalid Number",
                "The phone number could not be recognised as a UK mobile number.\n\n" +
                "SMS and WhatsApp can only be sent to mobile numbers (07xxx...).");
            return;
        }

        // Channel picker inside the dialog
        var channelPicker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // After the dialog, only an item whose Tag string is "1" selects WhatsApp; any other tag,
        // or no selection, falls back to SMS.
        channelPicker.Items.Add(new ComboBoxItem { Content = "SMS", Tag = (int)MessageChannel.SMS });
        channelPicker.Items.Add(new ComboBoxItem { Content = "WhatsApp", Tag = (int)MessageChannel.WhatsApp });
        // Index 1 is the WhatsApp item, chosen only when the venue prefers WhatsApp; every other
        // preference starts on SMS.
        channelPicker.SelectedIndex = _selectedVenue.PreferredContact == ContactPreference.WhatsApp ? 1 : 0;

        var msgBox = new TextBox
        {
            PlaceholderText = "Type your message...",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120,
        };

        var sp = new StackPanel { Spacing = 12 };
        sp.Children.Add(new TextBlock
        {
            Text = $"To: {_selectedVenue.ContactPerson} at {_selectedVenue.Name} ({PhoneHelper.FormatForDisplay(to)})",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
        });
        sp.Children.Add(channelPicker);
        sp.Children.Add(msgBox);

        var dialog = new ContentDialog
        {
            Title = "Send Message",
            Content = sp,
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRootHelper.Get(this),
        };

        // Cancelling ends here with no message, and so does an empty or whitespace-only message,
        // without any feedback.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (string.IsNullOrWhiteSpace(msgBox.Text)) return;

        var chTag = (channelPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var channel = chTag == "1" ? MessageChannel.WhatsApp : MessageChannel.SMS;

        // Disabling the button blocks a second send while this one is awaited; finally re-enables
        // it whether the send succeeds or throws.
        SendMessageButton.IsEnabled = false;
        try
        {
            // The recipient name is the venue name rather than the contact person shown in the
            // dialog, and the body is trimmed.
            await TwilioService.Instance.SendAdHocAsync(
                toNumber: to,
                toName: _selectedVenue.Name,
                body: msgBox.Text.Trim(),
                channel: channel);

            await ShowSuccessDialog("Message Sent",
                $"{channel} sent to {PhoneHelper.FormatForDisplay(to)}.");
        }
        catch (Exception ex)
        {
            // Any exception from the send is reported only by its Message text.
            await ShowErrorDialog("Send Failed", ex.Message);
        }
        finally
        {
            SendMessageButton.IsEnabled = true;
        }
    }

    private async void OnShowMap(object sender, RoutedEventArgs e)
    {
        var addr = new[]
        {
            AddressTextBox.Text.Trim(),
            CityTextBox.Text.Trim(),
            PostCodeTextBox.Text.Trim()
        };

        // Blank parts are skipped so no stray commas appear; "1 High St", "" and "AB1 2CD" join to
        // "1 High St, AB1 2CD".
        var fullAddress = string.Join(", ", addr.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (string.IsNullOrWhiteSpace(fullAddress))
        {
            await ShowErrorDialog("Show Map", "Please enter an address first.");
            return;
        }

        // EscapeDataString percent-encodes spaces and commas so the whole address stays one query
        // value: "1 High St, AB1" becomes "1%20High%20St%2C%20AB1".
        var encoded = Uri.EscapeDataString(fullAddress);
        // The URL is handed to whatever app the system uses for https links, usually the default
        // browser.
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri($"https://www.google.com/maps/search/?api=1&query={encoded}"));
    }
}
