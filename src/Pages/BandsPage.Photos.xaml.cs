/*
 * Shows the photos for the selected band. If the band already has a main photo or alternative
 * photos, the code builds a gallery dialog with thumbnails and a remove button for each photo. If
 * it has neither, it goes straight to PickAndAddPhoto. Each remove button hides the gallery, asks
 * for confirmation, deletes the file and refreshes the photo button. Removing the main photo also
 * calls PromoteFirstAltToMain. Thumbnails are decoded from disk, and any that fail to load are
 * collapsed. The file also holds a helper that asks before unsaved edits are discarded.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CyroTec.Pages;

public sealed partial class BandsPage : Page
{
    private async void PhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no band is selected or the band is still flagged as new.
        if (_selectedBand == null || _isNewBand) return;

        // Check for existing photos before prompting
        var existingPhoto = AppPaths.GetBandPhotoPath(_selectedBand.Name);
        var altPhotos = AppPaths.GetBandAltPhotoPaths(_selectedBand.Name);

        // The gallery opens when either kind of photo exists. With neither, control falls through
        // to PickAndAddPhoto at the end.
        if (existingPhoto != null || altPhotos.Count > 0)
        {
            // Build dialog content with photo(s)
            // Declared before the remove buttons so their handlers can close it before confirming.
            ContentDialog? dialog = null;
            var content = new StackPanel { Spacing = 12 };

            if (existingPhoto != null)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Main Photo (used on Gig Posters)",
                    FontWeight = FontWeights.SemiBold
                });

                // Larger thumbnail with remove button
                var photoGrid = new Grid();
                // The star column holds the thumbnail and the auto column is sized to the remove
                // button, so the button sits at the right edge.
                photoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                photoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The main photo is shown at 160 px, while alternatives use the default of 100.
                // Each thumbnail is awaited in turn, so the dialog opens only after every load has
                // been tried.
                var mainThumb = await CreatePhotoThumbnail(existingPhoto, 160);
                Grid.SetColumn(mainThumb, 0);
                photoGrid.Children.Add(mainThumb);

                var mainRemoveBtn = new Button
                {
                    Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
                    VerticalAlignment = VerticalAlignment.Top,
                    Padding = new Thickness(8)
                };
                ToolTipService.SetToolTip(mainRemoveBtn, "Remove main photo");
                var capturedMain = existingPhoto;
                // The dialog variable is assigned before ShowAsync, so by the time a click can
                // happen it refers to the open gallery.
                mainRemoveBtn.Click += async (_, _) =>
                {
                    // Only one content dialog may be open at a time, so the gallery closes first.
                    dialog?.Hide();
                    var confirm = new ContentDialog
                    {
                        Title = "Remove Photo",
                        Content = $"Remove main photo '{Path.GetFileName(capturedMain)}'?",
                        PrimaryButtonText = "Remove",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = XamlRootHelper.Get(this)
                    };
                    // Cancelling returns without reopening the gallery. The user has to press the
                    // photo button again.
                    if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
                    // Deletion errors are ignored, and the promotion and refresh still run
                    // afterwards.
                    try { if (File.Exists(capturedMain)) File.Delete(capturedMain); } catch { }
                    // The outer dialog is closed before removal; reopening it shows the current photos.
                    PromoteFirstAltToMain();
                    UpdatePhotoButtonState();
                };
                Grid.SetColumn(mainRemoveBtn, 1);
                photoGrid.Children.Add(mainRemoveBtn);

                content.Children.Add(photoGrid);
                content.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(existingPhoto),
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
            }

            if (altPhotos.Count > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = $"Alternative Photos ({altPhotos.Count})",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 0)
                });

                var altPhotosPanel = new StackPanel { Spacing = 8 };
                // One row is built per alternative, in the order GetBandAltPhotoPaths returns
                // them.
                foreach (var photo in altPhotos)
                {
                    var altRow = new Grid();
                    altRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    altRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var altInfoPanel = new StackPanel { Spacing = 2 };
                    // Alternatives use the default thumbnail size of 100, which is decoded at 200
                    // pixels wide.
                    altInfoPanel.Children.Add(await CreatePhotoThumbnail(photo));
                    altInfoPanel.Children.Add(new TextBlock
                    {
                        Text = Path.GetFileName(photo),
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                        Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                    });
                    Grid.SetColumn(altInfoPanel, 0);
                    altRow.Children.Add(altInfoPanel);

                    var altRemoveBtn = new Button
                    {
                        Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
                        VerticalAlignment = VerticalAlignment.Top,
                        Padding = new Thickness(8)
                    };
                    ToolTipService.SetToolTip(altRemoveBtn, "Remove this photo");
                    var capturedAlt = photo;
                    altRemoveBtn.Click += async (_, _) =>
                    {
                        // Only one content dialog may be open at a time, so the gallery closes first.
                        dialog?.Hide();
                        var confirm = new ContentDialog
                        {
                            Title = "Remove Photo",
                            Content = $"Remove '{Path.GetFileName(capturedAlt)}'?",
                            PrimaryButtonText = "Remove",
                            CloseButtonText = "Cancel",
                            DefaultButton = ContentDialogButton.Close,
                            XamlRoot = XamlRootHelper.Get(this)
                        };
                        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
                        try { if (File.Exists(capturedAlt)) File.Delete(capturedAlt); } catch { }
                        // Unlike removing the main photo, no promotion happens here. Only the
                        // button state is refreshed.
                        UpdatePhotoButtonState();
                    };
                    Grid.SetColumn(altRemoveBtn, 1);
                    altRow.Children.Add(altRemoveBtn);

                    altPhotosPanel.Children.Add(altRow);
                }
                content.Children.Add(altPhotosPanel);
            }

            // This footer is always added, whichever kinds of photo were listed.
            content.Children.Add(new TextBlock
            {
                Text = "Use the Add Photo button to add more photos.\nThe first photo added is used on Gig Posters by default.",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // A MaxHeight of 450 makes a long list of alternatives scroll inside the dialog
            // instead of stretching it.
            var scrollViewer = new ScrollViewer
            {
                Content = content,
                MaxHeight = 450,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // This assignment is what the remove handlers see through the closure.
            dialog = new ContentDialog
            {
                Title = "Artiste Photos",
                Content = scrollViewer,
                PrimaryButtonText = "Open Folder",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();

            // Hide() makes ShowAsync complete with None, so a remove click never reaches the
            // folder launch. It goes on to the refresh below.
            if (result == ContentDialogResult.Primary)
            {
                try
                {
                    // Opens the band's photo folder in the system file browser. Any exception from
                    // the launch is shown in an error dialog with its message.
                    await Windows.System.Launcher.LaunchFolderPathAsync(
                        AppPaths.GetBandPhotoFolder(_selectedBand.Name));
                }
                catch (Exception ex)
                {
                    await ShowErrorDialog("Open Folder Failed", ex.Message);
                }
            }

            // This runs after every way of closing the gallery, including a hide from a remove
            // button, so the button reflects any deletion.
            UpdatePhotoButtonState();
            return;
        }

        // Only reached when the band has no photos at all.
        await PickAndAddPhoto();
    }

    /// <summary>
    /// Returns true when nothing is unsaved or the user picks Discard. Go Back or dismissing the
    /// dialog gives false, so callers keep the edits.
    /// </summary>
    private async Task<bool> CheckUnsavedChanges()
    {
        if (!_hasUnsavedChanges) return true;

        var dialog = new ContentDialog
        {
            Title = "Unsaved Changes",
            Content = "You have unsaved changes. Do you want to discard them?",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Go Back",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRootHelper.Get(this)
        };
        // Because Close is the default button, pressing Enter keeps the changes instead of
        // discarding them.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Builds a square image of the given size. UniformToFill crops the photo to fill the square
    /// rather than letterboxing it.
    /// </summary>
    private static async Task<Image> CreatePhotoThumbnail(string photoPath, int size = 100)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        try
        {
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            // Only the width is set, so the decoder keeps the aspect ratio. For example, size 160
            // decodes 320 pixels wide, which is sharp on high-DPI screens without holding the
            // full-resolution bitmap.
            bitmap.DecodePixelWidth = size * 2; // Decode at 2x for sharpness
            // Opening by path throws if the file is missing or unreadable, and the catch below
            // handles that.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(photoPath);
            using var stream = await file.OpenReadAsync();
            await bitmap.SetSourceAsync(stream);
            image.Source = bitmap;
        }
        catch
        {
            // On any failure the image is collapsed instead of throwing, so the gallery still
            // opens and the filename caption still shows.
            image.Visibility = Visibility.Collapsed;
        }

        return image;
    }
}
