using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyroTec.Services;


namespace CyroTec.Pages;

public sealed partial class VenuesPage : Page
{
    private async void ArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedVenue == null) return;
        // The button toggles on the stored IsActive of _selectedVenue, not on the form's
        // switch: an archived venue is restored.
        if (!_selectedVenue.IsActive) { await PerformRestoreAsync(); return; }

        try
        {
            // Each click uses its own context, so all tracked changes live and die with this
            // handler.
            using var context = DatabaseService.Instance.GetContext();
            var venue = await context.Venues.FindAsync(_selectedVenue.Id);
            // The venue may have been removed since it was selected; in that case the click
            // quietly does nothing.
            if (venue == null) return;

            // Check for future bookings
            var futureBookings = await context.Bookings
                .Include(b => b.Band)
                .Where(b => b.VenueId == venue.Id
                         && b.EventDate.Date >= DateTime.Today
                         && b.Status != BookingStatus.Cancelled
                         && b.Status != BookingStatus.Completed)
                .OrderBy(b => b.EventDate)
                .ToListAsync();

            // Only live bookings count: Cancelled and Completed ones are left out so they are not
            // cancelled. Bookings dated today are included because the comparison is on the
            // date alone.
            if (futureBookings.Count > 0)
            {
                var bookingList = futureBookings
                    .Select(b => $"  {b.EventDate:ddd d MMM yyyy} — {b.Band?.Name ?? "Unknown"} ({b.Status})")
                    .ToList();

                var warningPanel = new StackPanel { Spacing = 8 };
                warningPanel.Children.Add(new TextBlock
                {
                    Text = $"Archiving will hide '{venue.Name}' from active lists.\n\n" +
                           $"The {futureBookings.Count} future booking(s) below will be automatically cancelled:",
                    TextWrapping = TextWrapping.Wrap
                });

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

                var warningDialog = new ContentDialog
                {
                    Title = "Archive Venue",
                    Content = warningPanel,
                    PrimaryButtonText = "Archive & Notify Artistes",
                    SecondaryButtonText = "Archive Without Notifying",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.XamlRoot
                };

                var warningResult = await warningDialog.ShowAsync();
                // None covers both Cancel and closing the dialog, so returning here leaves nothing
                // changed in the database.
                if (warningResult == ContentDialogResult.None) return;

                // Cancel all the bookings (common to both paths)
                foreach (var booking in futureBookings)
                {
                    // These bookings were loaded through this same context and are tracked, so
                    // these edits are written by one SaveChangesAsync below together with
                    // IsActive.
                    booking.Status = BookingStatus.Cancelled;
                    booking.CancelledDate = DateTime.Now;
                    booking.CancelledBy = CancelledBy.Venue;
                    booking.CancellationReason = "Venue archived";
                }

                if (warningResult == ContentDialogResult.Primary)
                {
                    // The archive is saved before any email goes out, so artistes are told only
                    // of cancellations that were stored.
                    venue.IsActive = false;
                    await context.SaveChangesAsync();

                    // Notify affected artistes
                    try
                    {
                        // Only the Primary choice sends notifications, and it passes the
                        // already-cancelled booking list. Both choices cancel the bookings in the
                        // same way.
                        await EmailService.Instance.SendVenueArchivedNotificationToArtistesAsync(
                            venue, futureBookings);
                    }
                    catch (Exception emailEx)
                    {
                        // A failed email is caught here so the archive is still reported; it
                        // has already been saved.
                        await ShowErrorDialog("Email Warning",
                            $"The venue was archived but some notification emails could not be sent:\n\n{emailEx.Message}");
                    }
                }
            }
            else
            {
                // No future bookings - just confirm archiving
                var confirmDialog = new ContentDialog
                {
                    Title = "Archive Venue",
                    Content = $"Archive '{venue.Name}'?\n\nIt will be hidden from active lists but all booking history will be preserved.",
                    PrimaryButtonText = "Archive",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.XamlRoot
                };

                // With no live bookings, a plain confirmation is enough before archiving.
                if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
                    return;
            }

            venue.IsActive = false;
            // Only the notify choice has written anything before this point, so any other
            // exception up to here leaves the venue and its bookings unchanged.
            await context.SaveChangesAsync();

            // The list is reloaded so the archived venue drops out of the active view.
            LoadVenuesAsync();
            HideDetailsPanel();

            await ShowSuccessDialog("Archived", $"'{venue.Name}' has been archived.");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Archive Failed", ex.Message);
        }
    }

    private async Task RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedVenue == null) return;

        var confirmDialog = new ContentDialog
        {
            Title = "Restore Venue",
            Content = $"Restore '{_selectedVenue.Name}' to active status?\n\nIt will appear in active lists and be available for new bookings.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            var venue = await context.Venues.FindAsync(_selectedVenue.Id);
            if (venue == null) return;

            venue.IsActive = true;
            await context.SaveChangesAsync();

            LoadVenuesAsync();
            HideDetailsPanel();

            await ShowSuccessDialog("Restored", $"'{venue.Name}' has been restored to active status.");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Restore Failed", ex.Message);
        }
    }

}
