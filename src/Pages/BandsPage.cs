/*
 * Adds three actions to the band page: adding a photo, sending a one-off text or WhatsApp message,
 * and restoring an archived band. Each one returns at once when _selectedBand is null and reports
 * any exception through ShowErrorDialog. A picked photo is copied on a background thread, either
 * into the primary photo folder or into the alternates folder depending on whether a primary photo
 * already exists, and is then mirrored to cloud storage. Messaging checks, in order, the Twilio
 * setup, the phone number and the user's dialog input before sending. Restoring loads the band
 * again by Id, sets IsActive and reloads the list.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CyroTec.Pages;

public sealed partial class BandsPage
{
    // ==========================================
    // MULTIPLE PHOTO FUNCTIONALITY
    // ==========================================

    /// <summary>
    /// Adds a new photo to the selected band. Copies the file into the primary photo
    /// folder if no primary exists yet (also mirroring to GCS), otherwise
    /// adds to Alt Photos.
    /// </summary>
    private async Task PickAndAddPhoto()
    {
        if (_selectedBand == null) return;

        var picker = new FileOpenPicker();
        // In a WinUI desktop app a FileOpenPicker has to be tied to the window handle before it
        // can be shown; these two lines do that.
        var hwnd = WindowNative.GetWindowHandle(((App)Application.Current).Window);
        InitializeWithWindow.Initialize(picker, hwnd);

        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".gif");
        picker.FileTypeFilter.Add(".bmp");
        picker.FileTypeFilter.Add(".webp");

        var file = await picker.PickSingleFileAsync();
        // A null file means the user cancelled the picker, so nothing is copied.
        if (file == null) return;

        try
        {
            // A null result means the band has no primary photo yet, so the picked file becomes
            // the primary. The original file name is kept, so a file of the same name already in
            // the folder is replaced.
            if (AppPaths.GetBandPhotoPath(_selectedBand.Name) == null)
            {
                // No primary photo — copy this one as the primary (overwrite)
                var photoFolder = AppPaths.GetBandPhotoFolder(_selectedBand.Name);
                var destPath = Path.Combine(photoFolder, file.Name);

                // Large file support: StorageFile.CopyAndReplaceAsync() can fail silently
                // for files >100MB. Use stream-based copy with 64KB buffer instead.
                await Task.Run(() =>
                {
                    const int bufferSize = 65536;
                    var destFile = new FileInfo(destPath);
                    // Clearing attributes such as read-only lets FileMode.Create overwrite an
                    // existing file of the same name.
                    if (destFile.Exists)
                        destFile.Attributes = FileAttributes.Normal;

                    // GetResult blocks, but only the thread-pool thread started by Task.Run, not
                    // the UI thread.
                    using var source = file.OpenStreamForReadAsync().GetAwaiter().GetResult();
                    using var dest = new FileStream(destPath, FileMode.Create,
                        FileAccess.Write, FileShare.None, bufferSize);
                    source.CopyTo(dest);
                });

                // Mirror to GCS also
                PhotoStorageService.Instance.MirrorPhotoToCloudAsync(_selectedBand.Name, destPath, isAlt: false);
            }
            else
            {
                // Primary exists — add to alts
                var altsFolder = AppPaths.GetBandPhotoAltsFolder(_selectedBand.Name);
                // Same copy as the primary branch, but the target is the alternates folder and the
                // mirror call passes isAlt: true.
                var destPath = Path.Combine(altsFolder, file.Name);

                await Task.Run(() =>
                {
                    const int bufferSize = 65536;
                    var destFile = new FileInfo(destPath);
                    if (destFile.Exists)
                        destFile.Attributes = FileAttributes.Normal;

                    using var source = file.OpenStreamForReadAsync().GetAwaiter().GetResult();
                    using var dest = new FileStream(destPath, FileMode.Create,
                        FileAccess.Write, FileShare.None, bufferSize);
                    source.CopyTo(dest);
                });

                // Mirror to GCS also
                PhotoStorageService.Instance.MirrorPhotoToCloudAsync(_selectedBand.Name, destPath, isAlt: true);
            }

            // Runs after either branch so the photo button shows the new primary or alternate.
            UpdatePhotoButtonState();
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Add Photo Failed", ex.Message);
        }
    }

    // ==========================================
    // COMMUNICATION HELPERS
    // ==========================================

    /// <summary>
    /// Opens a modal dialog that lets the user pick SMS/WhatsApp and type a free-text
    /// message, then sends to the selected artiste.
    /// </summary>
    private async void HandleCommunicationAsync(object sender, RoutedEventArgs e)
    {
        if (_selectedBand == null) return;

        // Checked before the phone number so an unconfigured service fails first, even for a band
        // with a valid number.
        if (!TwilioService.Instance.IsConfigured())
        {
            await ShowErrorDialog("Twilio Not Configured",
                "Please configure your Twilio settings first.\n\nGo to Settings.");
            return;
        }

        var rawPhone = PhoneTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(rawPhone))
        {
            await ShowErrorDialog("No Phone Number",
                "This artiste has no phone number. Please add one first.");
            return;
        }

        // NormaliseToE164 returns null for input it can't parse. A number that parses but is not a
        // mobile is also rejected, since only mobiles can take SMS or WhatsApp.
        var normalised = PhoneHelper.NormaliseToE164(rawPhone);
        if (normalised == null || !PhoneHelper.IsMobile(normalised))
        {
            await ShowErrorDialog("Invalid Number",
                $"The phone number could not be recognised as a UK mobile number.\n\n" +
                $"SMS and WhatsApp can only be sent to mobile numbers (07xxx...).");
            return;
        }

        // --- Dialog UI: channel picker + free-text body ---
        var channelCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new ComboBoxItem { Content = "SMS", Tag = (int)MessageChannel.SMS },
                new ComboBoxItem { Content = "WhatsApp", Tag = (int)MessageChannel.WhatsApp }
            },
            SelectedIndex = _selectedBand.PreferredContact == ContactPreference.WhatsApp ? 1 : 0
        };

        // A fixed height of 120 together with AcceptsReturn allows a multi-line message body.
        var bodyBox = new TextBox
        {
            PlaceholderText = "Type your message...",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120
        };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = $"To: {_selectedBand.Name} ({PhoneHelper.FormatForDisplay(normalised)})",
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
        });
        content.Children.Add(channelCombo);
        content.Children.Add(bodyBox);

        var dialog = new ContentDialog
        {
            Title = "Send Message",
            Content = content,
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Helpers.XamlRootHelper.Get(this)
        };

        // Cancel or closing the dialog returns without sending anything.
        var dialogResult = await dialog.ShowAsync();
        if (dialogResult != ContentDialogResult.Primary) return;

        var body = bodyBox.Text?.Trim();
        // An empty or whitespace-only body also returns quietly, with no dialog shown.
        if (string.IsNullOrWhiteSpace(body)) return;

        // Each item's Tag holds its channel as a boxed int. Only a tag whose text is "1" picks
        // WhatsApp; any other tag, or no selection, falls back to SMS.
        var channel = channelCombo.SelectedItem is ComboBoxItem ci && ci.Tag?.ToString() == "1"
            ? MessageChannel.WhatsApp
            : MessageChannel.SMS;

        // Disabling the button during the await stops a second send from being started. The
        // finally block turns it back on whether the send succeeds or fails.
        SendMessageButton.IsEnabled = false;
        try
        {
            await TwilioService.Instance.SendAdHocAsync(
                normalised, _selectedBand.Name, body, channel);
            // The channel enum's name appears in the message, for example "SMS sent to ...".
            await ShowSuccessDialog("Message Sent", $"{channel} sent to {PhoneHelper.FormatForDisplay(normalised)}.");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Send Failed", ex.Message);
        }
        finally
        {
            SendMessageButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Prompts for confirmation and restores the selected archived band to active status.
    /// </summary>
    private async Task PerformRestoreAsync()
    {
        if (_selectedBand == null) return;

        var dialog = new ContentDialog
        {
            Title = "Restore Artiste",
            Content = $"Restore '{_selectedBand.Name}' to active status?\n\n" +
                      "They will appear in active lists and be available for new bookings.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        try
        {
            // A new context is made for this single update and disposed when the try block ends.
            using var context = DatabaseService.Instance.GetContext();

            // FindAsync looks up the band by primary key. If the row has been deleted since it was
            // selected, the method returns with no message.
            var band = await context.Bands.FindAsync(_selectedBand.Id);
            if (band == null) return;

            // Only IsActive is changed, so SaveChangesAsync writes just that column for this band.
            band.IsActive = true;
            await context.SaveChangesAsync();

            // Reloading the list moves the band back among active bands, and the details panel is
            // hidden afterwards.
            LoadBands();
            HideDetailsPanel();

            // The name comes from the row just loaded from the database, not from _selectedBand.
            await ShowSuccessDialog("Restored", $"'{band.Name}' has been restored to active status.");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Restore Failed", ex.Message);
        }
    }
}
