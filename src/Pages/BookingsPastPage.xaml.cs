/*
 * Shows completed bookings, newest event first, as a searchable list with a detail pane for the
 * selected one. LoadData queries the database once into _allBookings, and ApplyFilter turns that
 * list into display rows. Selecting a row finds the matching Booking, fills the detail fields and
 * then loads its performance review. The two payment toggles ask for confirmation, save through
 * PatchBookingAsync and rebuild the list so the payment badge updates. _suppressEvents is shared
 * by the detail and review loaders and the toggle handlers, so that setting controls from code
 * does not count as a user edit.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyroTec.Pages;

public sealed partial class BookingsPastPage : Page
{
    /// <summary>
    /// Completed bookings, with Band and Venue loaded, newest event first; the only source for
    /// filtering and for finding the booking behind a selected row.
    /// </summary>
    private List<Booking> _allBookings = new();
    /// <summary>
    /// The same instance held in _allBookings, so a saved change applied to it also shows in the
    /// list after the next ApplyFilter.
    /// </summary>
    private Booking? _selectedBooking;
    /// <summary>
    /// Stays false until the query has filled _allBookings, so search and filtering do nothing
    /// before then.
    /// </summary>
    private bool _dataLoaded = false;
    /// <summary>
    /// While true, the payment toggle handlers return at once; it is set around every place where
    /// code writes the toggles.
    /// </summary>
    private bool _suppressEvents = false;

    public BookingsPastPage()
    {
        InitializeComponent();
        // LoadData is async void, so the constructor returns before the query ends and the loading
        // panel stays up until it does.
        LoadData();
    }

    // ===== NAV PILL =====
    private void NavPill_Click(object sender, RoutedEventArgs e)
    {
        // Only toggle buttons with a string Tag navigate; any other sender is ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton btn && btn.Tag is string tag)
        {
            MainWindow.NavigateToTag(this, tag);
        }
    }

    // ===== DATA =====
    private async void LoadData()
    {
        // Cleared first so a reload blocks filtering until fresh data has arrived.
        _dataLoaded = false;
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            // With no context the method returns here, leaving the loading panel visible and
            // _dataLoaded false.
            if (context == null) return;

            _allBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Where(b => b.Status == BookingStatus.Completed)
                .OrderByDescending(b => b.EventDate)
                .ToListAsync();

            _dataLoaded = true;

            // Reapplies any text already typed in the search box, so a reload keeps the current
            // filter.
            ApplyFilter(SearchBox?.Text ?? string.Empty);

            // Picks the wording by count, e.g. 0 gives "No completed bookings" and 7 gives "7
            // completed bookings".
            SubtitleText.Text = _allBookings.Count switch
            {
                0 => "No completed bookings",
                1 => "1 completed booking",
                _ => $"{_allBookings.Count} completed bookings"
            };
            MainWindow.UpdateStatusDetail(SubtitleText.Text);

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure both panels are reset before the dialog, so the page is never left on the
            // spinner.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
            await ShowDialog("Load Error", ex.Message);
        }
    }

    private void ApplyFilter(string search)
    {
        // BookingsListView is checked because this can run before the named XAML elements exist.
        if (!_dataLoaded || BookingsListView == null) return;

        // Matching ignores case and looks at band, venue and event names; "jazz" matches a band
        // called "Jazz Trio". Blank or whitespace-only text keeps the full list.
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _allBookings
            : _allBookings.Where(b =>
                (b.Band?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (b.Venue?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                b.EventName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

        // Each Booking becomes a BookingRow of ready-made strings and a brush; a missing band or
        // venue shows a placeholder name instead.
        var rows = filtered.Select(b => new BookingRow
        {
            Id = b.Id,
            ArtisteName = b.Band?.Name ?? "Unknown Artiste",
            VenueName = b.Venue?.Name ?? "Unknown Venue",
            EventName = b.EventName,
            DayNumber = b.EventDate.Day.ToString(),
            MonthAbbr = b.EventDate.ToString("MMM", CultureInfo.InvariantCulture).ToUpper(),
            PaymentLabel = PaymentStatusLabel(b),
            PaymentBackground = PaymentStatusBrush(b)
        }).ToList();

        // Setting a fresh list rebuilds every row, which is how payment changes reach the badges.
        BookingsListView.ItemsSource = rows;

        if (ListCountText != null)
        {
            int total = _allBookings.Count;
            int shown = filtered.Count;
            // The plural follows the total, not the shown count: 1 of 5 gives "Showing 1 of 5
            // bookings".
            ListCountText.Text = !string.IsNullOrWhiteSpace(search)
                ? $"Showing {shown} of {total} booking{(total == 1 ? "" : "s")}"
                : $"{total} booking{(total == 1 ? "" : "s")}";
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins, so "No Commission" and then "Overdue" take
    /// priority over the paid states.
    /// </summary>
    private static string PaymentStatusLabel(Booking b)
    {
        if (!b.HasCommission) return "No Commission";
        if (b.IsCommissionOverdue) return "Overdue";
        if (b.CommissionPaid && b.VenuePaidArtiste) return "Paid";
        if (b.CommissionPaid) return "Comm. Paid";
        return "Pending";
    }

    /// <summary>
    /// Follows the same order as PaymentStatusLabel; "Paid" and "Comm. Paid" share the same green,
    /// grey means no commission and orange means pending.
    /// </summary>
    private static SolidColorBrush PaymentStatusBrush(Booking b)
    {
        if (!b.HasCommission) return new SolidColorBrush(Microsoft.UI.Colors.Gray);
        if (b.IsCommissionOverdue) return new SolidColorBrush(ColorHelper.FromArgb(255, 211, 47, 47));
        if (b.CommissionPaid && b.VenuePaidArtiste) return new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 16));
        if (b.CommissionPaid) return new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 16));
        return new SolidColorBrush(ColorHelper.FromArgb(255, 202, 80, 16));
    }

    // ===== SEARCH =====
    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
    {
        // Text changes that happen before loading finishes are ignored; LoadData applies the box
        // text itself once the data is in.
        if (!_dataLoaded) return;
        ApplyFilter(SearchBox.Text);
    }

    // ===== SELECT =====
    private void BookingsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BookingsListView.SelectedItem is BookingRow row)
        {
            // The row carries only the Id, so the full Booking is looked up in _allBookings; if no
            // match is found, the detail pane is left unchanged.
            _selectedBooking = _allBookings.FirstOrDefault(b => b.Id == row.Id);
            if (_selectedBooking != null)
            {
                ShowDetail(_selectedBooking);
                ShowDetailsPanel();
            }
        }
    }

    private void ShowDetail(Booking b)
    {
        // Held while the toggles are set to this booking's values, so the Click handlers do not
        // treat the load as a user change.
        _suppressEvents = true;

        ArtisteText.Text = b.Band?.Name ?? "Unknown Artiste";
        VenueText.Text = b.Venue?.Name ?? "Unknown Venue";
        EventNameText.Text = b.EventName;
        EventDateText.Text = b.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture);
        ArrivalTimeText.Text = FormatTime(b.ArrivalTime);
        StartTimeText.Text = FormatTime(b.StartTime);
        EndTimeText.Text = FormatTime(b.EndTime);
        AgreedFeeText.Text = $"£{b.AgreedFee:N2}";
        // A flat commission above zero is shown instead of the percentage, e.g. "Flat £50.00";
        // otherwise the percentage is shown with no decimals.
        CommissionPercentText.Text = b.CommissionFlat > 0
            ? $"Flat £{b.CommissionFlat:N2}"
            : $"{b.CommissionPercent:N0}%";
        CommissionAmountText.Text = $"£{b.CommissionAmount:N2}";

        OverdueWarningText.Visibility = b.IsCommissionOverdue ? Visibility.Visible : Visibility.Collapsed;

        CommissionPaidCheckBox.IsOn = b.CommissionPaid;
        // A date is shown only when the flag is set and a date is stored.
        CommissionPaidDateText.Text = (b.CommissionPaid && b.CommissionPaidDate.HasValue)
            ? $"Received {b.CommissionPaidDate.Value:dd MMM yyyy}" : string.Empty;

        VenuePaidCheckBox.IsOn = b.VenuePaidArtiste;
        VenuePaidDateText.Text = (b.VenuePaidArtiste && b.VenuePaidDate.HasValue)
            ? $"Paid {b.VenuePaidDate.Value:dd MMM yyyy}" : string.Empty;

        // Notes
        if (!string.IsNullOrWhiteSpace(b.Notes))
        {
            NotesText.Text = b.Notes;
            NotesBorder.Visibility = Visibility.Visible;
        }
        else
        {
            NotesBorder.Visibility = Visibility.Collapsed;
        }

        // Cleared before LoadReview, which sets and clears the flag again itself after its own
        // query.
        _suppressEvents = false;

        // Load existing review
        LoadReview(b.Id);
    }

    /// <summary>
    /// Adds the time of day to today's midnight so DateTime formatting can be used: 19:30 becomes
    /// "7:30 PM" under the current culture.
    /// </summary>
    private static string FormatTime(TimeSpan ts)
    {
        return DateTime.Today.Add(ts).ToString("h:mm tt");
    }

    // ===== PAYMENT TOGGLES =====
    private async void CommissionPaidCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // IsOn already holds the new state when this runs, so paid is the value the user is asking
        // for.
        if (_suppressEvents || _selectedBooking == null) return;

        bool paid = CommissionPaidCheckBox.IsOn;
        string msg = paid
            ? "Mark commission as received? This will record today's date."
            : "Mark commission as not received? This will clear the received date.";

        var confirm = await ConfirmAsync("Commission Payment", msg);
        if (!confirm)
        {
            // On "No" the toggle is put back under suppression, so the reset does not reopen the
            // dialog.
            _suppressEvents = true;
            CommissionPaidCheckBox.IsOn = !paid;
            _suppressEvents = false;
            return;
        }

        await PatchBookingAsync(b =>
        {
            // The date is only stamped when the flag changes from unpaid to paid, so an earlier
            // received date is kept; setting it to unpaid clears the date.
            if (paid && !b.CommissionPaid)
                b.CommissionPaidDate = DateTime.Now;
            else if (!paid)
                b.CommissionPaidDate = null;

            b.CommissionPaid = paid;
        });

        // Shows today's date rather than re-reading the stored one.
        CommissionPaidDateText.Text = paid ? $"Received {DateTime.Now:dd MMM yyyy}" : string.Empty;
        // Overdue status can depend on the commission flag, so the warning is checked again after
        // the patch.
        OverdueWarningText.Visibility = _selectedBooking.IsCommissionOverdue ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilds the rows so the payment badge for this booking reflects the change.
        ApplyFilter(SearchBox.Text);
    }

    private async void VenuePaidCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents || _selectedBooking == null) return;

        bool paid = VenuePaidCheckBox.IsOn;
        string msg = paid
            ? "Mark venue as having paid the artiste? This will record today's date."
            : "Mark venue payment as not received? This will clear the payment date.";

        var confirm = await ConfirmAsync("Venue Payment", msg);
        if (!confirm)
        {
            _suppressEvents = true;
            VenuePaidCheckBox.IsOn = !paid;
            _suppressEvents = false;
            return;
        }

        await PatchBookingAsync(b =>
        {
            // Same rule as the commission toggle: the date is stamped only on a change to paid and
            // cleared when unpaid.
            if (paid && !b.VenuePaidArtiste)
                b.VenuePaidDate = DateTime.Now;
            else if (!paid)
                b.VenuePaidDate = null;

            b.VenuePaidArtiste = paid;
        });

        VenuePaidDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
        ApplyFilter(SearchBox.Text);
    }

    /// <summary>
    /// Applies one change to a freshly loaded copy of the selected booking, saves it, and only then
    /// applies the same change to the in-memory instance. The list therefore changes only if the
    /// save succeeds. The target is captured first so a change of selection during the await cannot
    /// redirect the second patch.
    /// </summary>
    private async System.Threading.Tasks.Task PatchBookingAsync(Action<Booking> patch)
    {
        if (_selectedBooking == null) return;
        var target = _selectedBooking;
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var b = await context.Bookings.FindAsync(target.Id);
            // A booking that no longer exists in the database is skipped without a message.
            if (b == null) return;
            patch(b);
            await context.SaveChangesAsync();

            patch(target);
        }
        catch (Exception ex)
        {
            await ShowDialog("Save Error", ex.Message);
        }
    }

    private void OpenFullRecordButton_Click(object sender, RoutedEventArgs e)
    {
        // The id goes into a static on BookingsPage before navigating; with nothing selected it is
        // null.
        BookingsPage.SelectBookingIdOnNextLoad = _selectedBooking?.Id;
        Frame?.Navigate(typeof(BookingsPage));
    }

    // ===== REVIEW =====
    private async void LoadReview(int bookingId)
    {
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // A booking has at most one review, found by BookingId; with none, the form gets blank
            // defaults.
            var review = await context.BookingReviews
                .FirstOrDefaultAsync(r => r.BookingId == bookingId);

            _suppressEvents = true;

            if (review != null)
            {
                // The combo index is the rating minus one, so a rating of 1 is the first item;
                // SaveReviewButton_Click applies the reverse mapping.
                ReviewRatingCombo.SelectedIndex = (int)review.Rating - 1;
                ReviewAudienceTextBox.Text = review.AudienceReaction;
                ReviewProfessionalismTextBox.Text = review.Professionalism;
                ReviewNotesTextBox.Text = review.Notes;
                ReviewWouldBookAgainCheck.IsOn = review.WouldBookAgain;
                SaveReviewButtonText.Text = "Update Review";
            }
            else
            {
                ReviewRatingCombo.SelectedIndex = 2; // Default to Average
                ReviewAudienceTextBox.Text = string.Empty;
                ReviewProfessionalismTextBox.Text = string.Empty;
                ReviewNotesTextBox.Text = string.Empty;
                ReviewWouldBookAgainCheck.IsOn = true;
                SaveReviewButtonText.Text = "Save Review";
            }

            _suppressEvents = false;
        }
        catch
        {
            // Review data not available, use defaults
            ReviewRatingCombo.SelectedIndex = 2;
            ReviewAudienceTextBox.Text = string.Empty;
            ReviewProfessionalismTextBox.Text = string.Empty;
            ReviewNotesTextBox.Text = string.Empty;
            ReviewWouldBookAgainCheck.IsOn = true;
            SaveReviewButtonText.Text = "Save Review";
        }
    }

    /// <summary>
    /// Updates the review for the selected booking if one exists, otherwise adds a new one; both
    /// paths set ReviewDate to now and trim the text fields.
    /// </summary>
    private async void SaveReviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooking == null) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var existingReview = await context.BookingReviews
                .FirstOrDefaultAsync(r => r.BookingId == _selectedBooking.Id);

            // Index plus one turns the combo position back into the rating, e.g. index 2 gives
            // rating 3.
            var rating = (PerformanceRating)(ReviewRatingCombo.SelectedIndex + 1);
            var audience = ReviewAudienceTextBox.Text.Trim();
            var professionalism = ReviewProfessionalismTextBox.Text.Trim();
            var notes = ReviewNotesTextBox.Text.Trim();
            var wouldBookAgain = ReviewWouldBookAgainCheck.IsOn;

            if (existingReview != null)
            {
                existingReview.Rating = rating;
                existingReview.AudienceReaction = audience;
                existingReview.Professionalism = professionalism;
                existingReview.Notes = notes;
                existingReview.WouldBookAgain = wouldBookAgain;
                existingReview.ReviewDate = DateTime.Now;
            }
            else
            {
                var review = new BookingReview
                {
                    BookingId = _selectedBooking.Id,
                    Rating = rating,
                    AudienceReaction = audience,
                    Professionalism = professionalism,
                    Notes = notes,
                    WouldBookAgain = wouldBookAgain,
                    ReviewDate = DateTime.Now
                };
                context.BookingReviews.Add(review);
            }

            await context.SaveChangesAsync();

            // After a save a review exists, so the button switches to the update label.
            SaveReviewButtonText.Text = "Update Review";
            await ShowDialog("Review Saved", $"Performance review saved.\nRating: {rating}");
        }
        catch (Exception ex)
        {
            await ShowDialog("Save Review Failed", ex.Message);
        }
    }

    // ===== RESPONSIVE =====
    private bool IsNarrowMode()
    {
        // Reads the app's main window; with no window the page treats itself as wide.
        var window = ((App)Microsoft.UI.Xaml.Application.Current).Window;
        if (window == null) return false;
        // Narrow means less than 900 wide; only then are list and detail shown one at a time.
        return window.Bounds.Width < 900;
    }

    private void ShowDetailsPanel()
    {
        EmptyState.Visibility = Visibility.Collapsed;
        DetailsScrollViewer.Visibility = Visibility.Visible;

        // In wide mode both columns stay as they are and only the detail content is swapped in.
        if (IsNarrowMode())
        {
            // Collapses the list column to zero width and gives the detail column all the space,
            // with a back button to return.
            MasterPanel.Visibility = Visibility.Collapsed;
            MasterColumn.Width = new GridLength(0);
            DetailPanel.Visibility = Visibility.Visible;
            DetailColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Visible;
        }
    }

    private void HideDetailsPanel()
    {
        EmptyState.Visibility = Visibility.Visible;
        DetailsScrollViewer.Visibility = Visibility.Collapsed;

        // The reverse of ShowDetailsPanel: in narrow mode the list gets the full width again and
        // the detail column is hidden.
        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Visible;
            MasterColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailColumn.Width = new GridLength(0);
            MasterPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Collapsed;
        }
    }

    private void BackToListButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection lets the same row be chosen again later.
        BookingsListView.SelectedItem = null;
        _selectedBooking = null;
        HideDetailsPanel();
    }

    // ===== DIALOGS =====
    private async System.Threading.Tasks.Task ShowDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };
        await dialog.ShowAsync();
    }

    private async System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };
        // Only "Yes" returns true; "No", Escape or Enter (the default button) return false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // ===== NON-XAML TYPES =====
    private sealed class BookingRow
    {
        /// <summary>
        /// Links a row back to its Booking in _allBookings when it is selected.
        /// </summary>
        public int Id { get; init; }
        public string ArtisteName { get; init; } = string.Empty;
        public string VenueName { get; init; } = string.Empty;
        public string EventName { get; init; } = string.Empty;
        public string DayNumber { get; init; } = string.Empty;
        public string MonthAbbr { get; init; } = string.Empty;
        public string PaymentLabel { get; init; } = string.Empty;
        public SolidColorBrush PaymentBackground { get; init; } = new(Microsoft.UI.Colors.Gray);
    }

    // ===== KEYBOARD ACCELERATORS =====
    private void FocusSearchAccelerator_Invoked(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        args.Handled = true;
    }

    private void BackToListAccelerator_Invoked(
        Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Acts only while a booking's details are shown; otherwise the key is left unhandled for
        // other handlers.
        if (DetailsScrollViewer.Visibility == Visibility.Visible)
        {
            BackToListButton_Click(this, new RoutedEventArgs());
            args.Handled = true;
        }
    }
}
