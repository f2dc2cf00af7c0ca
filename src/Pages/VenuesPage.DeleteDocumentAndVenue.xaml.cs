/*
 * Handles two delete actions on the venues page: removing a single document and permanently
 * deleting the selected venue. A document is removed by deleting its file from disk, then its
 * database row, then reloading the selected venue's document list. Venue deletion first queries
 * the venue's bookings; if any exist, it shows a summary and offers archiving instead, so only a
 * venue with no bookings reaches the confirmation and delete. Both handlers read the shared
 * _selectedVenue field, and each database step opens its own context from DatabaseService, which
 * is disposed at the end of its scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.EntityFrameworkCore;
using CyroTec.Models;
using CyroTec.Services;
using CyroTec.Data;
using CyroTec.Helpers;

namespace CyroTec.Pages
{
    public sealed partial class VenuesPage : Page
    {
        /// <summary>
        /// The document id comes from the button's Tag, so a click from any other sender, or a Tag
        /// that is not an int, does nothing.
        /// </summary>
        private async void DeleteDocument_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int docId)
            {
                // Making Close the default button means pressing Enter cancels rather than
                // deletes.
                var dialog = new ContentDialog
                {
                    Title = "Delete Document",
                    Content = "Delete this document? The file will be permanently removed.",
                    PrimaryButtonText = "Delete",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    try
                    {
                        using var context = DatabaseService.Instance.GetContext();
                        var doc = await context.Documents.FindAsync(docId);
                        if (doc != null)
                        {
                            // The stored FilePath is combined with AppPaths.DocumentsFolder to
                            // build the location on disk.
                            string filePath = System.IO.Path.Combine(
                                AppPaths.DocumentsFolder,
                                doc.FilePath);
                            // A file that is already missing is skipped, so the database row is
                            // still removed.
                            if (System.IO.File.Exists(filePath))
                                System.IO.File.Delete(filePath);

                            context.Documents.Remove(doc);
                            await context.SaveChangesAsync();

                            // The document list is reloaded for the currently selected venue, so
                            // the deleted entry disappears from view.
                            if (_selectedVenue != null)
                                LoadDocuments(_selectedVenue.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the file delete, the lookup or the save all end up here and
                        // are shown to the user.
                        await ShowErrorDialog("Delete Failed", ex.Message);
                    }
                }
            }
        }

        private async void DeleteVenueButton_Click(object sender, RoutedEventArgs e)
        {
            // With no venue selected there is nothing to delete.
            if (_selectedVenue == null)
                return;

            // Block deletion when the venue has bookings (including historical ones).
            // Deleting a venue with bookings would orphan those gig records; the venue
            // should be archived instead, which preserves all historical data.
            try
            {
                // A separate short-lived context is used only for the booking check and is
                // disposed when the try block ends.
                using var relCheckContext = DatabaseService.Instance.GetContext();
                // Including Band loads each artiste's name for the summary, and ordering by
                // EventDate keeps both lists chronological, so TakeLast below picks the latest
                // past bookings.
                var relatedBookings = await relCheckContext.Bookings
                    .Include(b => b.Band)
                    .Where(b => b.VenueId == _selectedVenue.Id)
                    .OrderBy(b => b.EventDate)
                    .ToListAsync();

                if (relatedBookings.Count > 0)
                {
                    // Bookings dated today count as future, because the comparison is against
                    // midnight today.
                    var futureBookings = relatedBookings.Where(b => b.EventDate >= DateTime.Today).ToList();
                    // Every booking not in the future list falls into past/other.
                    var pastBookings = relatedBookings.Except(futureBookings).ToList();

                    var summaryLines = new List<string>();
                    if (futureBookings.Count > 0)
                    {
                        summaryLines.Add($"FUTURE ({futureBookings.Count}):");
                        foreach (var b in futureBookings)
                            summaryLines.Add($"  {b.EventDate:ddd d MMM yyyy} — {b.Band?.Name ?? "Unknown artiste"} ({b.Status})");
                    }
                    if (pastBookings.Count > 0)
                    {
                        // The leading newline leaves a blank line between the future and past
                        // sections.
                        summaryLines.Add($"\nPAST / OTHER ({pastBookings.Count}):");
                        // Only the 10 most recent past bookings are listed; for example, 14 past
                        // bookings show the last 10 followed by "... and 4 more".
                        foreach (var b in pastBookings.TakeLast(10))
                            summaryLines.Add($"  {b.EventDate:ddd d MMM yyyy} — {b.Band?.Name ?? "Unknown artiste"} ({b.Status})");
                        if (pastBookings.Count > 10)
                            summaryLines.Add($"  ... and {pastBookings.Count - 10} more");
                    }

                    // The summary goes inside a ScrollViewer capped at 250 pixels, so a long
                    // future list cannot stretch the dialog.
                    string summary = string.Join("\n", summaryLines);
                    var panel = new StackPanel { Spacing = 8 };
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"This venue has {relatedBookings.Count} booking(s) and cannot be permanently deleted.",
                        TextWrapping = TextWrapping.Wrap
                    });
                    panel.Children.Add(new ScrollViewer
                    {
                        MaxHeight = 250,
                        Content = new TextBlock
                        {
                            Text = summary,
                            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }
                    });
                    panel.Children.Add(new TextBlock
                    {
                        Text = "You can archive this venue instead to hide it from active lists while preserving booking history.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                    });

                    var checkDialog = new ContentDialog
                    {
                        Title = "Cannot Delete Venue",
                        Content = panel,
                        PrimaryButtonText = "Archive Instead",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = XamlRoot
                    };

                    // Choosing Archive Instead runs the archive path, while Cancel leaves the
                    // venue untouched.
                    var result = await checkDialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        await PerformArchiveAsync();
                    }
                    // Returning here in both cases means a venue with bookings never reaches the
                    // permanent-delete dialog.
                    return;
                }
            }
            catch (Exception ex)
            {
                // If the booking check fails, deletion is abandoned rather than continuing without
                // knowing whether bookings exist.
                await ShowErrorDialog("Error", $"Could not check related records: {ex.Message}");
                return;
            }

            // This dialog is only reached when the check found no bookings for the venue.
            var deleteDialog = new ContentDialog
            {
                Title = "Delete Venue",
                Content = $"Are you sure you want to permanently delete '{_selectedVenue.Name}'?\n\nThis cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            var confirmResult = await deleteDialog.ShowAsync();
            if (confirmResult == ContentDialogResult.Primary)
            {
                try
                {
                    using var context = DatabaseService.Instance.GetContext();

                    // The venue is fetched again by id in a fresh context; if it no longer exists,
                    // nothing is removed and no message is shown.
                    var venue = await context.Venues.FindAsync(_selectedVenue.Id);
                    if (venue != null)
                    {
                        context.Venues.Remove(venue);
                        await context.SaveChangesAsync();

                        // Delete the venue's document folder recursively,
                        // so no orphaned files remain on disk after a permanent delete.
                        {
                            // The venue's files live in a subfolder named by its id under
                            // AppPaths.VenueDocumentsFolder, and the true argument removes it with
                            // all its contents.
                            var venueFolder = System.IO.Path.Combine(AppPaths.VenueDocumentsFolder, venue.Id.ToString());
                            // The folder is deleted only after the database row, so a failed save
                            // keeps the venue's files.
                            if (System.IO.Directory.Exists(venueFolder))
                                System.IO.Directory.Delete(venueFolder, true);
                        }
                        // The list is refreshed and the details panel hidden because the selected
                        // venue no longer exists.
                        LoadVenuesAsync();
                        HideDetailsPanel();
                        await ShowSuccessDialog("Deleted", "Venue deleted successfully.");
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the save or the folder delete are reported here.
                    await ShowErrorDialog("Delete Failed", ex.Message);
                }
            }
        }
    }
}
