/*
 * Handles two actions on the bands page: opening a stored document in its default app, and
 * archiving the selected band. Opening reads a document id from the clicked button's Tag, looks up
 * that row, joins its relative path onto the app's documents folder and passes the file to the
 * system launcher. Archiving looks up _selectedBand, finds its future bookings that are not
 * cancelled and asks the user how to proceed. It then cancels those bookings, clears the band's
 * active flag, saves, and refreshes the page. Each action opens its own context and disposes it
 * when the method ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyroTec.Services;
using CyroTec.Models;
using CyroTec.Data;

namespace CyroTec.Pages
{
    public sealed partial class BandsPage : Page
    {
        // ========================================
        // DOCUMENTS
        // ========================================

        /// <summary>
        /// Opens a document file and checks for broken file path.
        /// </summary>
        private async void OpenDocument_Click(object sender, RoutedEventArgs e)
        {
            // A click whose sender is not a Button, or whose Tag is not an int, does nothing.
            if (sender is Button button && button.Tag is int documentId)
            {
                using var context = DatabaseService.Instance.GetContext();
                // A null context makes the click silently do nothing.
                if (context == null) return;

                var document = await context.Documents.FindAsync(documentId);
                if (document != null)
                {
                    // FilePath is stored relative to the documents folder; if it were already
                    // rooted, Path.Combine would return it unchanged.
                    var fullPath = System.IO.Path.Combine(
                        CyroTec.Helpers.AppPaths.DocumentsFolder,
                        document.FilePath);

                    // Checking first lets the message name the file, rather than showing the raw
                    // exception text from the lookup below.
                    if (!System.IO.File.Exists(fullPath))
                    {
                        await ShowErrorDialog("File Not Found",
                            $"The file \"{document.FileName}\" could not be found at the expected location.");
                        return;
                    }

                    try
                    {
                        // Errors while getting or launching the file are shown using the
                        // exception's message.
                        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(fullPath);
                        await Windows.System.Launcher.LaunchFileAsync(file);
                    }
                    catch (Exception ex)
                    {
                        await ShowErrorDialog("Open Failed", ex.Message);
                    }
                }
            }
        }

        // ========================================
        // STATUS / ARCHIVE ACTIONS
        // ========================================

        private async Task PerformArchiveAsync()
        {
            // With no band selected, the method returns without showing anything.
            if (_selectedBand == null) return;

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                // The band is loaded through this context so that its changes are tracked and
                // saved here; if the row is gone, the method returns silently.
                var band = await context.Bands.FindAsync(_selectedBand.Id);
                if (band == null) return;

                // Check for future bookings before archiving
                var futureBookings = await context.Bookings
                    .Include(b => b.Venue)
                    .Where(b => b.BandId == band.Id
                             && b.EventDate.Date >= DateTime.Today
                             && b.Status != BookingStatus.Cancelled)
                    .OrderBy(b => b.EventDate)
                    .ToListAsync();

                // The query compares dates only, so a booking earlier today still counts as
                // future. Venue is loaded for the text below, and the list is in date order.
                if (futureBookings.Count > 0)
                {
                    // Each line shows the short weekday, day, short month and year, then the venue
                    // and status; a missing venue shows as "Unknown".
                    var bookingList = futureBookings.Select(b =>
                        $"  {b.EventDate:ddd d MMM yyyy} — {b.Venue?.Name ?? "Unknown"} ({b.Status})"
                    ).ToList();

                    var warningPanel = new StackPanel { Spacing = 8 };
                    warningPanel.Children.Add(new TextBlock
                    {
                        Text = $"Archiving will hide '{band.Name}' from active lists.\n\n" +
                               $"The {futureBookings.Count} future booking(s) below will be automatically cancelled:",
                        TextWrapping = TextWrapping.Wrap
                    });
                    // MaxHeight keeps a long list scrollable inside the dialog.
                    warningPanel.Children.Add(new ScrollViewer
                    {
                        MaxHeight = 200,
                        Content = new TextBlock
                        {
                            Text = string.Join("\n", bookingList),
                            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }
                    });

                    // Making Cancel the default means pressing Enter does not archive.
                    var archiveDialog = new ContentDialog
                    {
                        Title = "Archive Artiste",
                        Content = warningPanel,
                        PrimaryButtonText = "Archive & Notify Venues",
                        SecondaryButtonText = "Archive Without Notifying",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };

                    var archiveResult = await archiveDialog.ShowAsync();
                    // None covers Cancel or closing the dialog; nothing has been changed yet.
                    if (archiveResult == ContentDialogResult.None) return;

                    // Both remaining choices cancel the bookings. These are tracked entities, so
                    // the next SaveChangesAsync writes the edits.
                    foreach (var booking in futureBookings)
                    {
                        booking.Status = BookingStatus.Cancelled;
                        booking.CancelledDate = DateTime.Now;
                        booking.CancelledBy = CancelledBy.Artiste;
                        booking.CancellationReason = "Artiste archived";
                    }

                    if (archiveResult == ContentDialogResult.Primary)
                    {
                        // The archive is saved before the emails go out, so venues are told only
                        // of cancellations that were stored. A failed send is shown as a warning.
                        band.IsActive = false;
                        await context.SaveChangesAsync();
                        try
                        {
                            // The same booking objects, already marked Cancelled, are passed to
                            // the email service.
                            await EmailService.Instance
                                .SendArtisteArchivedNotificationToVenuesAsync(band, futureBookings);
                        }
                        catch (Exception emailEx)
                        {
                            // A send failure does not stop the archive; the refresh and success
                            // message below still run.
                            await ShowErrorDialog("Email Warning",
                                $"The artiste was archived but some notification emails could not be sent:\n\n{emailEx.Message}");
                        }
                    }
                }
                else
                {
                    var confirmDialog = new ContentDialog
                    {
                        Title = "Archive Artiste",
                        Content = $"Archive '{band.Name}'?\n\nThey will be hidden from active lists but all booking history will be preserved.",
                        PrimaryButtonText = "Archive",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };

                    var confirmResult = await confirmDialog.ShowAsync();
                    // Only the Archive button goes on to archive.
                    if (confirmResult != ContentDialogResult.Primary) return;
                }

                band.IsActive = false;
                // The band flag and all booking cancellations are committed in one save: this
                // one, or on the notify path the one before the emails.
                await context.SaveChangesAsync();

                // This runs only after the save succeeds. A failed save jumps to the catch and
                // skips the refresh.
                LoadBands();
                HideDetailsPanel();
                await ShowSuccessDialog("Archived", $"'{band.Name}' has been archived.");
            }
            catch (Exception ex)
            {
                // Any failure is reported here, including a failed save. On the notify path, the
                // first save may already have archived the band before this point.
                await ShowErrorDialog("Archive Failed", ex.Message);
            }
        }
    }
}
