/*
 * Lists confirmed and completed bookings with the net fee owed to each artiste, lets the user
 * filter and search them, and shows a fee breakdown and payment status for the selected booking.
 * LoadPayments fills _allBookings once, and ApplyFilter and UpdateSummary both read from that
 * cache. Selecting a row looks the booking up again by id, and ShowDetails fills the detail pane.
 * Status changes are saved through a fresh database context, then copied onto the cached booking,
 * and details, list and summary are redrawn without reloading from the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CyroTec.Pages;

public sealed partial class FinanceArtisteFeesPage : Page
{
    /// <summary>
    /// Cache from the last load; filtering, the summary counts and the detail-pane totals all read
    /// from it.
    /// </summary>
    private List<Booking> _allBookings = new();
    /// <summary>
    /// Booking shown in the detail pane, or null when nothing is selected; each edit handler
    /// returns early while it is null.
    /// </summary>
    private Booking? _selectedBooking;
    /// <summary>
    /// Set while code, not the user, changes the venue toggle or date picker, so their handlers
    /// return without prompting or saving.
    /// </summary>
    private bool _suppressEvents;

    /// <summary>
    /// Display-only projection for one list row; it keeps BookingId so a selected row can be
    /// matched back to its Booking in _allBookings.
    /// </summary>
    private sealed class ArtistePaymentRow
    {
        public int BookingId { get; init; }
        public string ArtisteName { get; init; } = "";
        public string EventName { get; init; } = "";
        public string VenueName { get; init; } = "";
        public string EventDate { get; init; } = "";
        public string PaymentAmountLabel { get; init; } = "";
        public string PaidLabel { get; init; } = "";
        public SolidColorBrush PaidBackground { get; init; } = new(Colors.Gray);
    }

    /// <summary>
    /// LoadPayments is async void, so the constructor returns before the bookings arrive and the
    /// loading panel covers the content meanwhile.
    /// </summary>
    public FinanceArtisteFeesPage()
    {
        InitializeComponent();
        LoadPayments();
    }

    private async void LoadPayments()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // The includes are needed because row labels, search, the fee calculation and the
            // details all read band, venue and sub-agent data; the list holds only Confirmed or
            // Completed bookings, newest event first.
            _allBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Include(b => b.BookingSubAgents)
                    .ThenInclude(bsa => bsa.SubAgent)
                .Where(b => b.Status == BookingStatus.Confirmed || b.Status == BookingStatus.Completed)
                .OrderByDescending(b => b.EventDate)
                .ToListAsync();

            ApplyFilter();
            UpdateSummary();

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
            await ShowErrorDialog("Load Failed", ex.Message);
        }
    }

    /// <summary>
    /// Net payment is the agreed fee less commission and every sub-agent fee, floored at zero; a
    /// null sub-agent collection counts as no fees. Example: 1000 agreed, 150 commission,
    /// sub-agents 100 and 50 gives 700; deductions of 1200 give 0.
    /// </summary>
    private static decimal CalculateNetPayment(Booking booking)
    {
        var subAgentTotal = booking.BookingSubAgents?.Sum(bsa => bsa.FeeAmount) ?? 0;
        return Math.Max(booking.AgreedFee - (booking.CommissionAmount + subAgentTotal), 0);
    }

    /// <summary>
    /// Counts the whole cache, not the filtered list, so search and filter never change the
    /// summary; one booking reads "1 booking (0 unpaid)".
    /// </summary>
    private void UpdateSummary()
    {
        var count = _allBookings.Count;
        var outstanding = _allBookings.Count(b => !b.ArtistePaid);
        SummaryText.Text = $"{count} booking{(count == 1 ? "" : "s")} ({outstanding} unpaid)";
    }

    private void ApplyFilter()
    {
        // Selection and text events can arrive before all of these named controls are set, so the
        // method does nothing until they exist.
        if (SearchBox == null || FilterComboBox == null || PaymentsListView == null) return;

        var searchText = SearchBox.Text?.Trim() ?? "";
        var filterIndex = FilterComboBox.SelectedIndex;

        IEnumerable<Booking> filtered = _allBookings;

        // Index 1 keeps unpaid artistes, 2 paid artistes, and 3 bookings the venue has not yet
        // paid; 0 or any other index keeps all.
        switch (filterIndex)
        {
            case 1:
                filtered = filtered.Where(b => !b.ArtistePaid);
                break;
            case 2:
                filtered = filtered.Where(b => b.ArtistePaid);
                break;
            case 3:
                filtered = filtered.Where(b => !b.VenuePaidArtiste);
                break;
        }

        // A booking matches when its event, band or venue name contains the trimmed text, ignoring
        // case; missing names are treated as empty strings.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered.Where(b =>
                (b.EventName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Band?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Venue?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));
        }

        // Both brushes are built once per call and shared by every row.
        var greenBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 76, 175, 80));
        var redBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 211, 47, 47));

        // ToList materialises the rows, so the list shows a fixed snapshot that is rebuilt on each
        // filter, search or status change.
        PaymentsListView.ItemsSource = filtered.Select(b => new ArtistePaymentRow
        {
            BookingId = b.Id,
            ArtisteName = b.Band?.Name ?? "",
            EventName = b.EventName ?? "",
            VenueName = b.Venue?.Name ?? "",
            EventDate = b.EventDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            PaymentAmountLabel = $"£{CalculateNetPayment(b):N2}",
            PaidLabel = b.ArtistePaid ? "Paid" : "Unpaid",
            PaidBackground = b.ArtistePaid ? greenBrush : redBrush
        }).ToList();
    }

    private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void PaymentsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or a non-row item changes nothing here; only the back button hides
        // the details.
        if (PaymentsListView.SelectedItem is ArtistePaymentRow row)
        {
            _selectedBooking = _allBookings.FirstOrDefault(b => b.Id == row.BookingId);
            if (_selectedBooking != null) ShowDetails(_selectedBooking);
        }
    }

    private void ShowDetails(Booking booking)
    {
        EmptyState.Visibility = Visibility.Collapsed;
        DetailsScrollViewer.Visibility = Visibility.Visible;
        ActionBar.Visibility = Visibility.Visible;

        // In a narrow window the layout collapses to one column that shows only the detail pane,
        // and the back button is offered to return.
        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Collapsed;
            MasterColumn.Width = new GridLength(0);
            DetailPanel.Visibility = Visibility.Visible;
            DetailColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Visible;
        }

        // These totals cover every cached booking, not the filtered list or the selected one.
        // Example: 3000 due with 1000 marked paid shows 2000 outstanding.
        var totalArtisteDue = _allBookings.Sum(b => CalculateNetPayment(b));
        var totalArtistePaid = _allBookings.Where(b => b.ArtistePaid).Sum(b => CalculateNetPayment(b));
        var totalOutstanding = totalArtisteDue - totalArtistePaid;

        TotalDueText.Text = $"£{totalArtisteDue:N2}";
        TotalPaidText.Text = $"£{totalArtistePaid:N2}";
        TotalOutstandingText.Text = $"£{totalOutstanding:N2}";

        ArtisteNameText.Text = booking.Band?.Name ?? "Unknown";
        ArtisteContactText.Text = booking.Band?.Email ?? "";
        EventNameText.Text = booking.EventName ?? "";
        VenueNameText.Text = booking.Venue?.Name ?? "Unknown";
        EventDateText.Text = booking.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture);

        AgreedFeeText.Text = $"£{booking.AgreedFee:N2}";

        // The label says "flat" when CommissionFlat is positive and otherwise shows
        // CommissionPercent, but the amount shown is CommissionAmount in both cases.
        if (booking.CommissionAmount > 0)
        {
            CommissionLabel.Text = booking.CommissionFlat > 0
                ? "Less: Agent Commission (flat)"
                : $"Less: Agent Commission ({booking.CommissionPercent:N1}%)";
            CommissionText.Text = $"-£{booking.CommissionAmount:N2}";
        }
        else
        {
            CommissionLabel.Text = "Less: Agent Commission";
            CommissionText.Text = "£0.00";
        }

        // Same sub-agent sum that CalculateNetPayment deducts, so the breakdown lines add up to
        // the net figure.
        var subAgentTotal = booking.BookingSubAgents?.Sum(bsa => bsa.FeeAmount) ?? 0m;
        if (subAgentTotal > 0)
        {
            SubAgentFeeRow.Visibility = Visibility.Visible;
            // A single sub-agent is shown with its name and percent; several are shown only as a
            // count.
            if (booking.BookingSubAgents?.Count == 1)
            {
                var bsa = booking.BookingSubAgents[0];
                SubAgentFeeLabel.Text = $"Less: Sub-Agent Fee ({bsa.SubAgent?.Name}, {bsa.FeePercent:N1}%)";
            }
            else if (booking.BookingSubAgents?.Count > 1)
            {
                SubAgentFeeLabel.Text = $"Less: Sub-Agent Fees ({booking.BookingSubAgents.Count} agents)";
            }
            else
            {
                SubAgentFeeLabel.Text = "Less: Sub-Agent Fee";
            }
            SubAgentFeeText.Text = $"-£{subAgentTotal:N2}";
        }
        else
        {
            SubAgentFeeRow.Visibility = Visibility.Collapsed;
        }

        var netPayment = CalculateNetPayment(booking);
        NetPaymentText.Text = $"£{netPayment:N2}";

        PaidStatusBadge.Text = booking.ArtistePaid ? "PAID" : "UNPAID";
        PaidStatusBadge.Foreground = booking.ArtistePaid
            ? new SolidColorBrush(Colors.Green)
            : new SolidColorBrush(Colors.OrangeRed);

        if (booking.ArtistePaid && booking.ArtistePaidDate.HasValue)
        {
            PaidDateText.Text = $"Paid on {booking.ArtistePaidDate.Value:dd MMM yyyy}";
            PaidDateText.Visibility = Visibility.Visible;
        }
        else
        {
            PaidDateText.Visibility = Visibility.Collapsed;
        }

        // The toggle and date picker are set under suppression so that showing a booking never
        // triggers a save or a prompt.
        _suppressEvents = true;
        VenuePaidCheckBox.IsOn = booking.VenuePaidArtiste;

        if (booking.VenuePaidArtiste && booking.VenuePaidDate.HasValue)
        {
            VenuePaidDatePicker.Date = new DateTimeOffset(booking.VenuePaidDate.Value);
            VenuePaidDatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            VenuePaidDatePicker.Date = null;
            VenuePaidDatePanel.Visibility = Visibility.Collapsed;
        }
        _suppressEvents = false;

        // Text and glyph describe the action the button will take, which is the opposite of the
        // current state.
        MarkPaidText.Text = booking.ArtistePaid ? "Mark as Unpaid" : "Mark as Paid";
        MarkPaidIcon.Glyph = booking.ArtistePaid ? "\uE711" : "\uE73E";
    }

    private async void MarkPaidButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooking == null) return;

        // Toggles the current artiste-paid state; marking as paid stamps the current local time,
        // and unpaid clears the date.
        var markAsPaid = !_selectedBooking.ArtistePaid;
        var message = markAsPaid
            ? $"Mark the payment to {_selectedBooking.Band?.Name ?? "this artiste"} as paid? This will record today's date."
            : $"Mark the payment to {_selectedBooking.Band?.Name ?? "this artiste"} as unpaid? This will clear the paid date.";

        var confirmed = await ConfirmAsync("Payment Status", message);
        if (!confirmed) return;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // The booking is fetched by id in this context instead of attaching the cached
            // instance; the cached copy changes only after the save succeeds.
            var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
            if (booking == null) return;

            booking.ArtistePaid = markAsPaid;
            booking.ArtistePaidDate = markAsPaid ? DateTime.Now : null;
            await context.SaveChangesAsync();

            _selectedBooking.ArtistePaid = markAsPaid;
            _selectedBooking.ArtistePaidDate = booking.ArtistePaidDate;

            // Details are redrawn, rows are rebuilt so the status filter is evaluated again, and
            // the unpaid count is recomputed.
            ShowDetails(_selectedBooking);
            ApplyFilter();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Update Failed", ex.Message);
        }
    }

    private async void VenuePaidCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents || _selectedBooking == null) return;

        // IsOn already holds the state the user requested when this runs.
        var isPaid = VenuePaidCheckBox.IsOn;
        var message = isPaid
            ? "Mark venue as having paid the artiste? (Date defaults to today.)"
            : "Mark venue payment as not received? This will clear the payment date.";

        var confirmed = await ConfirmAsync("Venue Payment", message);
        if (!confirmed)
        {
            // On cancel the toggle is flipped back under suppression so the revert does not
            // re-enter this handler.
            _suppressEvents = true;
            VenuePaidCheckBox.IsOn = !isPaid;
            _suppressEvents = false;
            return;
        }

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
            if (booking == null) return;

            booking.VenuePaidArtiste = isPaid;
            // As with the artiste flag, turning this on stamps the current local time, and turning
            // it off clears the date.
            booking.VenuePaidDate = isPaid ? DateTime.Now : null;
            await context.SaveChangesAsync();

            _selectedBooking.VenuePaidArtiste = isPaid;
            _selectedBooking.VenuePaidDate = booking.VenuePaidDate;

            ShowDetails(_selectedBooking);
            ApplyFilter();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Update Failed", ex.Message);
        }
    }

    private async void VenuePaidDatePicker_DateChanged(CalendarDatePicker sender,
        CalendarDatePickerDateChangedEventArgs args)
    {
        if (_suppressEvents || _selectedBooking == null) return;
        // Clearing the picker is ignored; only a newly chosen date is saved.
        if (!args.NewDate.HasValue) return;

        var newDate = args.NewDate.Value.DateTime;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
            if (booking == null) return;

            // Only the venue-paid date changes, and no other part of the page is redrawn after
            // saving.
            booking.VenuePaidDate = newDate;
            await context.SaveChangesAsync();

            _selectedBooking.VenuePaidDate = newDate;
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Update Failed", ex.Message);
        }
    }

    private bool IsNarrowMode()
    {
        // With no window available the page is treated as wide; narrow means a window width below
        // 900.
        var window = ((App)Application.Current).Window;
        if (window == null) return false;
        return window.Bounds.Width < 900;
    }

    /// <summary>
    /// Reverses the narrow-mode switch made in ShowDetails, giving the whole width back to the
    /// list.
    /// </summary>
    private void HideDetails()
    {
        EmptyState.Visibility = Visibility.Visible;
        DetailsScrollViewer.Visibility = Visibility.Collapsed;
        ActionBar.Visibility = Visibility.Collapsed;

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
        // Selection is cleared first; the selection handler ignores the resulting null item, so
        // details are not shown again.
        PaymentsListView.SelectedItem = null;
        _selectedBooking = null;
        HideDetails();
    }

    private async System.Threading.Tasks.Task ShowErrorDialog(string title, string message)
    {
        // The dialog's XamlRoot comes from XamlRootHelper, while ConfirmAsync uses the page's own
        // XamlRoot.
        var dialog = new ContentDialog { Title = title, Content = message, CloseButtonText = "OK", XamlRoot = XamlRootHelper.Get(this) };
        await dialog.ShowAsync();
    }

    private async System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message)
    {
        var dialog = new ContentDialog { Title = title, Content = message, PrimaryButtonText = "Yes", CloseButtonText = "No", DefaultButton = ContentDialogButton.Close, XamlRoot = this.XamlRoot };
        // Returns true only for Yes; No or closing the dialog gives false, and No is the default
        // button.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Navigates by the string Tag of a toggle-button pill; any other sender or a non-string tag is
    /// ignored.
    /// </summary>
    private void NavPill_Click(object sender, RoutedEventArgs e) { if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton tb && tb.Tag is string tag) MainWindow.NavigateToTag(this, tag); }

    private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        // Marked handled so the accelerator key is not processed further after focusing the search
        // box.
        args.Handled = true;
    }

    private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Acts only while details are shown; otherwise the key is left unhandled for other
        // handlers.
        if (DetailsScrollViewer.Visibility == Visibility.Visible)
        {
            BackToListButton_Click(this, new RoutedEventArgs());
            args.Handled = true;
        }
    }
}
