/*
 * Handles two destructive actions on the bands page: deleting one document and deleting the
 * selected artiste. Each asks for confirmation in a ContentDialog, opens a short-lived context
 * from DatabaseService, removes the database row and the related file or folder under AppPaths,
 * then refreshes the page's lists. Artiste deletion first looks for bookings and, if any exist,
 * refuses and offers archiving instead. Both read the page's shared _selectedBand field and show
 * exceptions through ShowErrorDialog.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CyroTec.Pages;

public sealed partial class BandsPage : Page
{
    private async void DeleteDocument_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button must carry the document's Id as an int in its Tag; any other sender
        // or Tag makes the click do nothing.
        if (sender is not Button btn || btn.Tag is not int documentId) return;

        var confirm = new ContentDialog
        {
            Title = "Delete Document",
            Content = "Delete this document? The file will be permanently removed.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        // Close is the default button, so pressing Enter or dismissing the dialog cancels rather
        // than deletes.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            var document = await context.Documents.FindAsync(documentId);

            if (document != null)
            {
                // The stored FilePath is joined onto the documents folder, so it is treated as a
                // path relative to that folder.
                var fullPath = Path.Combine(AppPaths.DocumentsFolder, document.FilePath);
                // The file on disk is removed before the row; a missing file is skipped so the row
                // can still be deleted.
                if (File.Exists(fullPath)) File.Delete(fullPath);
                context.Documents.Remove(document);
                await context.SaveChangesAsync();
                // Reloads the document list of the currently selected band so the removed entry
                // disappears.
                if (_selectedBand != null) LoadDocuments(_selectedBand.Id);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Delete Failed", ex.Message);
        }
    }

    /// <summary>
    /// Runs in three stages: a bookings check that can end the method, a confirmation dialog, then
    /// the delete itself, each in its own context.
    /// </summary>
    private async void PerformSafeDeleteAsync(object sender, RoutedEventArgs e)
    {
        if (_selectedBand == null) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            var bookings = await context.Bookings
                .Include(b => b.Venue)
                .Where(b => b.BandId == _selectedBand.Id)
                .OrderBy(b => b.EventDate)
                .ToListAsync();

            if (bookings.Count > 0)
            {
                // Bookings dated from midnight today onward count as future; every other booking
                // falls into the past list.
                var futureBookings = bookings.Where(b => b.EventDate >= DateTime.Today).ToList();
                var pastBookings = bookings.Except(futureBookings).ToList();

                var detailLines = new List<string>();
                if (futureBookings.Count > 0)
                {
                    detailLines.Add($"FUTURE ({futureBookings.Count}):");
                    foreach (var b in futureBookings)
                        detailLines.Add($"  {b.EventDate:ddd d MMM yyyy} — {b.Venue?.Name ?? "Unknown venue"} ({b.Status})");
                }
                if (pastBookings.Count > 0)
                {
                    detailLines.Add($"\nPAST / OTHER ({pastBookings.Count}):");
                    // Bookings are sorted by EventDate ascending, so TakeLast keeps the ten most
                    // recent past ones; with 14 past bookings, ten lines are shown followed by
                    // "... and 4 more".
                    foreach (var b in pastBookings.TakeLast(10))
                        detailLines.Add($"  {b.EventDate:ddd d MMM yyyy} — {b.Venue?.Name ?? "Unknown venue"} ({b.Status})");
                    if (pastBookings.Count > 10)
                        detailLines.Add($"  ... and {pastBookings.Count - 10} more");
                }

                var details = string.Join("\n", detailLines);
                var infoDialog = new ContentDialog
                {
                    Title = "Cannot Delete Artiste",
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = $"This artiste has {bookings.Count} booking(s) and cannot be permanently deleted.", TextWrapping = TextWrapping.Wrap },
                            new ScrollViewer
                            {
                                MaxHeight = 250,
                                Content = new TextBlock { Text = details, FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap }
                            },
                            new TextBlock
                            {
                                Text = "You can archive this artiste instead to hide them from active lists while preserving booking history.",
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                            }
                        }
                    },
                    PrimaryButtonText = "Archive Instead",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                // Choosing "Archive Instead" hands off to PerformArchiveAsync; either way the
                // artiste is not deleted.
                if (await infoDialog.ShowAsync() == ContentDialogResult.Primary)
                    await PerformArchiveAsync();
                return;
            }
        }
        catch (Exception ex)
        {
            // A failure while checking bookings stops the method, so no delete is attempted
            // without the check.
            await ShowErrorDialog("Error", $"Could not check related records: {ex.Message}");
            return;
        }

        // Reached only when the artiste has no bookings.
        var confirmDialog = new ContentDialog
        {
            Title = "Delete Artiste",
            Content = $"Are you sure you want to permanently delete '{_selectedBand.Name}'?\n\nThis cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            // The band is looked up again by Id in a new context; if the row no longer exists,
            // nothing is removed and no message is shown.
            var band = await context.Bands.FindAsync(_selectedBand.Id);

            if (band != null)
            {
                context.Bands.Remove(band);
                await context.SaveChangesAsync();
                // The folder is deleted only after the database row, so a failed save keeps the files.
                var folderPath = Path.Combine(AppPaths.ArtisteDocumentsFolder, band.Id.ToString());
                // Removes the artiste's document folder, named by the band Id, together with
                // everything inside it.
                if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
                // Reloads the band list and hides the details panel, since the selected artiste no
                // longer exists.
                LoadBands();
                HideDetailsPanel();
                await ShowSuccessDialog("Deleted", "Artiste deleted successfully.");
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Delete Failed", ex.Message);
        }
    }
}
