/*
 * Handles the poster action for the selected booking. It reloads the booking with its band and
 * venue, then branches on whether PosterService already has a poster file for it. If a poster
 * exists, a dialog offers to open it or email it to the venue, plus links that hand off to the
 * customise dialog or to a regeneration. If none exists, a dialog confirms generation and may let
 * the user pick an alternate band photo, which is written into the poster overrides. Files are
 * opened through OpenPosterFile, and any failure is reported in an error dialog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Pages;

public sealed partial class BookingsPage : Page
{
    /// <summary>
    /// The catch around the whole body keeps exceptions from escaping this async void handler,
    /// where no caller could observe them.
    /// </summary>
    private async void GeneratePoster_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooking == null) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            // The booking is reloaded rather than using _selectedBooking so that Band and Venue
            // are populated for the dialog text and the photo lookup.
            var fullBooking = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .FirstOrDefaultAsync(b => b.Id == _selectedBooking.Id);
            if (fullBooking == null) return;

            // True only when the booking has a band and AppPaths resolves a default photo for that
            // band's name; this decides between the warning text and the photo picker below.
            bool bandHasPhoto = fullBooking.Band != null && AppPaths.GetBandPhotoPath(fullBooking.Band.Name) != null;

            var existing = PosterService.Instance.GetPosterPath(fullBooking);
            if (existing != null)
            {
                var existingContent = new StackPanel { Spacing = 8 };
                existingContent.Children.Add(new TextBlock
                {
                    Text = "A gig poster already exists for this booking.",
                    TextWrapping = TextWrapping.Wrap
                });
                existingContent.Children.Add(new TextBlock
                {
                    Text = $"Event: {fullBooking.EventName}\nArtiste: {fullBooking.Band?.Name ?? "TBA"}\nVenue: {fullBooking.Venue?.Name ?? "TBA"}\nDate: {fullBooking.EventDate:dddd d MMMM yyyy}",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
                    TextWrapping = TextWrapping.Wrap
                });

                var existingDialog = new ContentDialog
                {
                    Title = "Gig Poster",
                    Content = existingContent,
                    PrimaryButtonText = "Open",
                    SecondaryButtonText = "Email to Venue",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRootHelper.Get(this)
                };

                // Edit & Regenerate — opens the override panel
                var editButton = new HyperlinkButton { Content = "Edit & Regenerate", FontSize = 12, Padding = new Thickness(0) };
                // Hide runs before the next dialog opens because WinUI allows only one
                // ContentDialog open at a time. Hiding also makes ShowAsync below return None, so
                // the outer method simply returns.
                editButton.Click += async (s, _) =>
                {
                    existingDialog.Hide();
                    await ShowCustomisePosterDialog(fullBooking);
                };

                // Regenerate with same settings
                var regenButton = new HyperlinkButton { Content = "Regenerate", FontSize = 12, Padding = new Thickness(0) };
                regenButton.Click += async (s, _) =>
                {
                    existingDialog.Hide();
                    await RegeneratePoster(fullBooking);
                };

                var linkRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
                linkRow.Children.Add(editButton);
                linkRow.Children.Add(regenButton);
                existingContent.Children.Add(linkRow);

                // Open and Email act on the existing file path. Cancel, or closing through either
                // link, yields None and falls through to the return.
                var existingResult = await existingDialog.ShowAsync();
                if (existingResult == ContentDialogResult.Primary)
                    await OpenPosterFile(existing);
                else if (existingResult == ContentDialogResult.Secondary)
                    await EmailPoster(fullBooking, existing);
                return;
            }

            // No existing poster — offer generate / customise / cancel
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text = $"Generate a gig poster for this event?\n\nEvent: {fullBooking.EventName}\nArtiste: {fullBooking.Band?.Name ?? "TBA"}\nVenue: {fullBooking.Venue?.Name ?? "TBA"}\nDate: {fullBooking.EventDate:dddd d MMMM yyyy}",
                TextWrapping = TextWrapping.Wrap
            });

            // These stay null when there is no default photo, which makes the alternate-photo step
            // after the dialog a no-op.
            ComboBox? altPhotoCombo = null;
            List<string>? altPhotoList = null;

            if (!bandHasPhoto)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "No artiste photo found — the poster will use a plain background.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else if (fullBooking.Band != null)
            {
                var defaultPhoto = AppPaths.GetBandPhotoPath(fullBooking.Band.Name);
                altPhotoList = AppPaths.GetBandAltPhotoPaths(fullBooking.Band.Name);
                if (defaultPhoto != null)
                {
                    altPhotoCombo = new ComboBox { Header = "Photo", HorizontalAlignment = HorizontalAlignment.Stretch };
                    // Index 0 is always the default photo, and index i maps to altPhotoList[i -
                    // 1]. For example, selecting the third entry (index 2) uses altPhotoList[1].
                    altPhotoCombo.Items.Add($"{Path.GetFileName(defaultPhoto)}  (default)");
                    foreach (var alt in altPhotoList)
                        altPhotoCombo.Items.Add(Path.GetFileName(alt));
                    altPhotoCombo.SelectedIndex = 0;
                    content.Children.Add(altPhotoCombo);
                }
            }

            // Customise link
            var customiseLink = new HyperlinkButton { Content = "Customise before generating", FontSize = 12, Padding = new Thickness(0) };
            // The dialog is declared before the click lambda so the closure can capture it. It is
            // assigned before ShowAsync, so it is set by the time the link can be clicked.
            ContentDialog? genDialog = null;
            customiseLink.Click += async (s, _) =>
            {
                genDialog!.Hide();
                await ShowCustomisePosterDialog(fullBooking);
            };
            content.Children.Add(customiseLink);

            genDialog = new ContentDialog
            {
                Title = "Generate Gig Poster",
                Content = content,
                PrimaryButtonText = "Generate",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRootHelper.Get(this)
            };

            var result = await genDialog.ShowAsync();
            // Cancel returns None, and so does closing through the customise link, so both end
            // here without generating.
            if (result != ContentDialogResult.Primary) return;

            // Saved overrides may be null; one is created only if an alternate photo needs
            // recording. Other saved settings are kept, and only PhotoPath is replaced.
            var overrides = PosterService.Instance.LoadOverrides(fullBooking.Id);
            if (altPhotoCombo != null && altPhotoList != null && altPhotoCombo.SelectedIndex > 0)
            {
                int altIndex = altPhotoCombo.SelectedIndex - 1;
                // Guards against a selection index that falls outside the alternate list.
                if (altIndex >= 0 && altIndex < altPhotoList.Count)
                {
                    overrides ??= new PosterOverrides();
                    overrides.PhotoPath = altPhotoList[altIndex];
                }
            }
            // The success dialog is awaited before the new file opens, so the two happen one after
            // the other.
            var outputPath = PosterService.Instance.GeneratePoster(fullBooking, overrides);
            await ShowSuccessDialog("Poster Generated", "Gig poster created successfully.");
            await OpenPosterFile(outputPath);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Poster Error", $"Failed to process gig poster:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the path to a StorageFile and launches it with its default app. Errors are shown in
    /// a dialog instead of being thrown, so callers carry on normally either way.
    /// </summary>
    private async Task OpenPosterFile(string filePath)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Open Failed", $"Could not open the poster file:\n{ex.Message}");
        }
    }
}
