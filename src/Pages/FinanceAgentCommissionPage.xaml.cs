/*
 * Shows confirmed and completed bookings with their commission status, and lets the user record
 * commission as received, either one booking at a time or in bulk. LoadData fills _allBookings
 * once, with band and venue attached. UpdateSummary and ApplyFilter both read that list, and
 * ApplyFilter turns it into CommissionRow items that hold the same Booking objects. Each edit
 * opens a new database context, finds the booking by Id and saves it. The change is then copied
 * onto the cached Booking, and the summary, list and details are redrawn without a reload. In
 * windows under 900 wide the page shows only the list or only the details, and it returns to the
 * XAML wide layout saved in the constructor otherwise.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyroTec.Pages;

public sealed partial class FinanceAgentCommissionPage : Page
{
    /// <summary>
    /// Loaded by LoadData and edited only through its entries afterwards, so the summary and every
    /// filter pass see saved changes without a database reload.
    /// </summary>
    private List<Booking> _allBookings = new();
    /// <summary>
    /// Null in bulk mode and after going back to the list, and the paid toggle and date handlers do
    /// nothing while it is null.
    /// </summary>
    private Booking? _selectedBooking;
    /// <summary>
    /// Set while LoadDetails writes the date picker, so CommissionPaidDatePicker_DateChanged
    /// returns without treating that write as a user edit.
    /// </summary>
    private bool _suppressDateEvents;
    /// <summary>
    /// Set around code that changes the paid toggle, so CommissionPaidCheckBox_Click ignores those
    /// changes and does not ask for confirmation again or save.
    /// </summary>
    private bool _suppressToggleEvents;
    private static readonly SolidColorBrush OverdueBrush = new(Windows.UI.Color.FromArgb(0x20, 0xD3, 0x2F, 0x2F));
    private static readonly SolidColorBrush TransparentBrush = new(Colors.Transparent);
    /// <summary>
    /// These five hold the layout from the XAML before any narrow-mode change, so RestoreWideLayout
    /// can put it back exactly.
    /// </summary>
    private GridLength _wideMasterWidth;
    private GridLength _wideDetailWidth;
    private Thickness _wideMasterMargin;
    private Thickness _wideDetailMargin;
    private Visibility _wideBackVisibility;

    public FinanceAgentCommissionPage()
    {
        InitializeComponent();
        // Read before ShowDetailsPanel or HideDetailsPanel can overwrite these values, because the
        // narrow branches replace widths, margins and visibility.
        _wideMasterWidth = MasterColumn.Width;
        _wideDetailWidth = DetailColumn.Width;
        _wideMasterMargin = MasterPanel.Margin;
        _wideDetailMargin = DetailPanel.Margin;
        _wideBackVisibility = BackToListButton.Visibility;
        // LoadData is async void, so the constructor does not wait for it, and its own catch shows
        // any load failure.
        LoadData();
    }

    private async void LoadData()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Collapsed;

            // Each operation opens its own context and disposes it at the end of the block, so the
            // cached bookings are not tracked by any context.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Band and Venue are loaded eagerly because search, row text and details read their
            // names after the context is gone. The newest event comes first, and filtering keeps
            // that order.
            _allBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Where(b => b.Status == BookingStatus.Confirmed || b.Status == BookingStatus.Completed)
                .OrderByDescending(b => b.EventDate)
                .ToListAsync();

            // The summary always counts the whole loaded set, whatever filter or search is
            // applied.
            UpdateSummary();
            ApplyFilter();

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Visible;
            await ShowErrorDialog("Failed to load commissions", ex.Message);
        }
    }

    private void UpdateSummary()
    {
        if (SummaryText == null) return;

        // For example, 3 bookings with 1 overdue and unpaid commissions of 200 and 50 give "3
        // bookings, 1 overdue, £250.00 outstanding".
        int total = _allBookings.Count;
        int overdue = _allBookings.Count(b => b.IsCommissionOverdue);
        decimal outstanding = _allBookings.Where(b => !b.CommissionPaid && b.HasCommission).Sum(b => b.CommissionAmount);
        SummaryText.Text = $"{total} booking{(total == 1 ? "" : "s")}, {overdue} overdue, " +
                           $"£{outstanding:N2} outstanding";
        MainWindow.UpdateStatusDetail(SummaryText.Text);
    }

    private void ApplyFilter()
    {
        // Returns when any of these controls does not exist yet, so event handlers that fire
        // during page setup cannot fail.
        if (PaymentsListView == null || SearchBox == null || StatusFilterCombo == null) return;

        string searchText = SearchBox.Text?.Trim() ?? "";
        int selectedStatus = StatusFilterCombo.SelectedIndex;

        IEnumerable<Booking> filtered = _allBookings;

        // Index 1 shows overdue rows, 2 shows unpaid rows that have a commission, and 3 shows paid
        // rows. Index 0, -1 or any other value shows every booking.
        switch (selectedStatus)
        {
            case 1: filtered = filtered.Where(b => b.IsCommissionOverdue); break;
            case 2: filtered = filtered.Where(b => !b.CommissionPaid && b.HasCommission); break;
            case 3: filtered = filtered.Where(b => b.CommissionPaid); break;
        }

        // Search is a case-insensitive substring match on event, band or venue name, and a missing
        // name counts as empty text.
        if (!string.IsNullOrWhiteSpace(searchText))
            filtered = filtered.Where(b =>
                (b.EventName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Band?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (b.Venue?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));

        // Each row keeps a reference to its cached Booking, so the edit handlers change
        // _allBookings directly through row.Source.
        var rows = filtered.Select(b => new CommissionRow
        {
            Id = b.Id,
            EventName = b.EventName,
            SubLine = $"{b.Band?.Name ?? "?"} @ {b.Venue?.Name ?? "?"} · {b.EventDate:dd MMM yyyy}",
            CommissionFormatted = b.HasCommission ? $"£{b.CommissionAmount:N2}" : "N/A",
            IsOverdue = b.IsCommissionOverdue,
            RowBrush = b.IsCommissionOverdue ? OverdueBrush : TransparentBrush,
            Source = b
        }).ToList();

        PaymentsListView.ItemsSource = rows;
    }

    private void StatusFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e) => ApplyFilter();

    // ── Bulk mode ────────────────────────────────────────────────────────
    private void BulkModeToggle_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = BulkModeToggle.IsChecked == true;
        PaymentsListView.SelectionMode = enabled ? ListViewSelectionMode.Multiple : ListViewSelectionMode.Single;
        BulkActionBar.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // Switching the mode either way clears the single selection and the details, and turning
        // bulk mode off also clears the multi-selection.
        if (!enabled)
        {
            PaymentsListView.SelectedItems.Clear();
            _selectedBooking = null;
            HideDetailsPanel();
        }
        else
        {
            _selectedBooking = null;
            HideDetailsPanel();
        }
        UpdateBulkSelectionText();
    }

    private void UpdateBulkSelectionText()
    {
        if (BulkSelectionText == null) return;
        int count = PaymentsListView.SelectedItems.Count;
        BulkSelectionText.Text = $"{count} selected";
        // The button needs at least one selected row, and BulkMarkCommissionPaid_Click then
        // narrows the selection to unpaid rows that have a commission.
        BulkCommissionPaidButton.IsEnabled = count > 0;
    }

    // ── Single-selection details ─────────────────────────────────────────
    private void PaymentsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // In bulk mode a selection change only updates the count and never opens details.
        if (PaymentsListView.SelectionMode == ListViewSelectionMode.Multiple)
        {
            UpdateBulkSelectionText();
            return;
        }

        // A null selection, such as after going back to the list, leaves the details panel
        // unchanged.
        if (PaymentsListView.SelectedItem is CommissionRow row)
        {
            _selectedBooking = row.Source;
            LoadDetails(row.Source);
            ShowDetailsPanel();
        }
    }

    /// <summary>
    /// Fills the panel from the cached Booking only, with no database read.
    /// </summary>
    private void LoadDetails(Booking booking)
    {
        DetailArtisteText.Text = booking.Band?.Name ?? "Unknown";
        DetailVenueText.Text = booking.Venue?.Name ?? "Unknown";
        DetailEventNameText.Text = booking.EventName;
        DetailDateText.Text = booking.EventDate.ToString("dddd dd MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        DetailFeeText.Text = $"£{booking.AgreedFee:N2}";
        // A flat commission above zero is shown in place of the percentage: a flat of 150 shows
        // "Flat £150.00", and otherwise a percent of 12.5 shows "12.5%".
        DetailCommissionPercentText.Text = booking.CommissionFlat > 0
            ? $"Flat £{booking.CommissionFlat:N2}"
            : $"{booking.CommissionPercent:N1}%";
        DetailCommissionAmountText.Text = $"£{booking.CommissionAmount:N2}";

        _suppressToggleEvents = true;
        CommissionPaidCheckBox.IsOn = booking.CommissionPaid;
        _suppressToggleEvents = false;
        // The picker shows a date only when the booking is paid and a paid date exists, and it is
        // blanked otherwise.
        _suppressDateEvents = true;
        if (booking.CommissionPaid && booking.CommissionPaidDate.HasValue)
        {
            CommissionPaidDatePicker.Date = new DateTimeOffset(booking.CommissionPaidDate.Value);
            CommissionPaidDatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            CommissionPaidDatePicker.Date = null;
            CommissionPaidDatePanel.Visibility = Visibility.Collapsed;
        }
        _suppressDateEvents = false;

        if (booking.IsCommissionOverdue)
        {
            // Counts from seven days after the event: for an event on 1 March, 1 March plus 7 is 8
            // March, so on 10 March this shows "2 days overdue".
            int daysOverdue = (DateTime.Today - booking.EventDate.Date.AddDays(7)).Days;
            OverdueWarningText.Text = $"Commission is {daysOverdue} day{(daysOverdue == 1 ? "" : "s")} overdue";
            OverdueWarningBorder.Visibility = Visibility.Visible;
            // Requires a WarningBrush resource that is a SolidColorBrush, or the cast throws.
            CommissionBorder.BorderBrush = (SolidColorBrush)Application.Current.Resources["WarningBrush"];
            CommissionBorder.BorderThickness = new Thickness(1);
        }
        else
        {
            OverdueWarningBorder.Visibility = Visibility.Collapsed;
            CommissionBorder.BorderBrush = null;
            CommissionBorder.BorderThickness = new Thickness(0);
        }
    }

    private async void CommissionPaidCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressToggleEvents || _selectedBooking == null) return;
        // The switch already shows the new state, so reading it gives the value the user asked
        // for.
        bool isPaid = CommissionPaidCheckBox.IsOn;
        string message = isPaid
            ? "Mark commission as received? (Date defaults to today.)"
            : "Mark commission as not received? This will clear the received date.";

        // If the user answers No, the switch goes back to its old state with the suppress flag
        // set, so the revert does not run this handler again.
        if (!await ConfirmAsync("Commission Payment", message))
        {
            _suppressToggleEvents = true;
            CommissionPaidCheckBox.IsOn = !isPaid;
            _suppressToggleEvents = false;
            return;
        }

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            // The booking is found again by Id in the new context, because the cached object is
            // not tracked by any context.
            var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
            if (booking == null) return;

            booking.CommissionPaid = isPaid;
            // Marking as paid stores the current local date and time, and marking as unpaid clears
            // the date.
            booking.CommissionPaidDate = isPaid ? DateTime.Now : null;
            await context.SaveChangesAsync();

            // The saved values are copied onto the cached booking so the summary, the list and the
            // overdue checks reflect the change.
            _selectedBooking.CommissionPaid = isPaid;
            _selectedBooking.CommissionPaidDate = booking.CommissionPaidDate;
            // LoadDetails sets the controls under the suppress flags, so redrawing does not start
            // another save.
            LoadDetails(_selectedBooking);
            UpdateSummary();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Update Failed", ex.Message);
        }
    }

    /// <summary>
    /// Saves only a date the user picks in the picker. Clearing the picker is ignored, and the paid
    /// flag is never changed here.
    /// </summary>
    private async void CommissionPaidDatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        if (_suppressDateEvents || _selectedBooking == null) return;
        if (!args.NewDate.HasValue) return;
        // DateTimeOffset.DateTime drops the offset and keeps the date and time as picked.
        var newDate = args.NewDate.Value.DateTime;

        try
        {
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;
            var booking = await context.Bookings.FindAsync(_selectedBooking.Id);
            if (booking == null) return;

            booking.CommissionPaidDate = newDate;
            await context.SaveChangesAsync();

            _selectedBooking.CommissionPaidDate = newDate;
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Update Failed", ex.Message);
        }
    }

    // ── Bulk mark paid ───────────────────────────────────────────────────
    private async void BulkMarkCommissionPaid_Click(object sender, RoutedEventArgs e)
    {
        // Paid rows and rows without a commission are skipped, so the confirmation count and total
        // cover only the rows that will change.
        var selected = PaymentsListView.SelectedItems.OfType<CommissionRow>()
            .Where(r => !r.Source.CommissionPaid && r.Source.HasCommission)
            .ToList();
        if (selected.Count == 0)
        {
            await ShowErrorDialog("Nothing to update", "All selected bookings either have no commission or are already marked as received.");
            return;
        }

        // For example, two rows with commissions of 120 and 80 ask to mark "2 bookings" for
        // £200.00 in total.
        decimal total = selected.Sum(r => r.Source.CommissionAmount);
        string message = $"Mark {selected.Count} booking{(selected.Count == 1 ? "" : "s")} " +
                         $"as commission received (£{total:N2} total) with today's date?";
        if (!await ConfirmAsync("Bulk Commission Payment", message)) return;

        try
        {
            List<int> ids;
            // The context is disposed before the list is refreshed and the success dialog is
            // shown.
            using (var context = DatabaseService.Instance.GetContext())
            {
                if (context == null) return;

                ids = selected.Select(r => r.Source.Id).ToList();
                // Entity Framework turns ids.Contains into a single query that loads all chosen
                // bookings at once.
                var bookings = await context.Bookings.Where(b => ids.Contains(b.Id)).ToListAsync();

                foreach (var bk in bookings)
                {
                    bk.CommissionPaid = true;
                    bk.CommissionPaidDate = DateTime.Now;
                }
                await context.SaveChangesAsync();

                // Only rows whose booking was found and saved are copied onto the cache, each with
                // the date that was saved for it.
                foreach (var row in selected)
                {
                    var bk = bookings.FirstOrDefault(b => b.Id == row.Source.Id);
                    if (bk != null)
                    {
                        row.Source.CommissionPaid = true;
                        row.Source.CommissionPaidDate = bk.CommissionPaidDate;
                    }
                }
            }

            UpdateSummary();
            ApplyFilter();
            // Runs after the refresh so the count and the button state match the list's current
            // selection.
            UpdateBulkSelectionText();
            await ShowSuccessDialog("Bulk Update Complete",
                $"{selected.Count} commission{(selected.Count == 1 ? "" : "s")} marked as received.");
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Bulk Update Failed", ex.Message);
        }
    }

    // ── Master/detail visibility ────────────────────────────────────────
    private bool IsNarrowMode()
    {
        var window = ((App)Application.Current).Window;
        // A missing window counts as wide, and narrow means a window narrower than 900.
        return window != null && window.Bounds.Width < 900;
    }

    private void ShowDetailsPanel()
    {
        EmptyState.Visibility = Visibility.Collapsed;
        DetailsScrollViewer.Visibility = Visibility.Visible;

        // In narrow mode the list is collapsed and the details take the full width, and the back
        // button is the way to return to the list.
        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Collapsed;
            MasterColumn.Width = new GridLength(0);
            DetailPanel.Visibility = Visibility.Visible;
            DetailColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Visible;
        }
        else
        {
            RestoreWideLayout();
        }
    }

    private void RestoreWideLayout()
    {
        MasterPanel.Visibility = Visibility.Visible;
        MasterColumn.Width = _wideMasterWidth;
        MasterPanel.Margin = _wideMasterMargin;
        DetailPanel.Visibility = Visibility.Visible;
        DetailColumn.Width = _wideDetailWidth;
        DetailPanel.Margin = _wideDetailMargin;
        BackToListButton.Visibility = _wideBackVisibility;
    }

    private void HideDetailsPanel()
    {
        // The empty-state placeholder takes the place of the details in both layouts.
        EmptyState.Visibility = Visibility.Visible;
        DetailsScrollViewer.Visibility = Visibility.Collapsed;

        if (IsNarrowMode())
        {
            MasterPanel.Visibility = Visibility.Visible;
            MasterColumn.Width = new GridLength(1, GridUnitType.Star);
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailColumn.Width = new GridLength(0);
            MasterPanel.Margin = new Thickness(0);
            BackToListButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            RestoreWideLayout();
        }
    }

    private void BackToListButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection fires SelectionChanged with no item, which that handler ignores,
        // so the details are cleared here.
        PaymentsListView.SelectedItem = null;
        _selectedBooking = null;
        HideDetailsPanel();
    }

    // ── Dialogs ──────────────────────────────────────────────────────────
    private async System.Threading.Tasks.Task ShowErrorDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
        };
        await dialog.ShowAsync();
    }

    private async System.Threading.Tasks.Task ShowSuccessDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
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
            XamlRoot = XamlRootHelper.Get(this)
        };
        var result = await dialog.ShowAsync();
        // Only Yes returns true, and dismissing the dialog any other way counts as No.
        return result == ContentDialogResult.Primary;
    }

    // ── Shell navigation ─────────────────────────────────────────────────
    private void NavPill_Click(object sender, RoutedEventArgs e)
    {
        // The toggle's string Tag is the key passed to MainWindow for navigation, and a sender
        // without one does nothing.
        if (sender is ToggleButton tb && tb.Tag is string tag)
            MainWindow.NavigateToTag(this, tag);
    }

    // ── Accelerators ──────────────────────────────────────────────────────
    private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        args.Handled = true;
    }

    private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Acts only while details are open, and otherwise the key press stays unhandled.
        if (DetailsScrollViewer.Visibility == Visibility.Visible)
        {
            BackToListButton_Click(this, new RoutedEventArgs());
            args.Handled = true;
        }
    }

    /// <summary>
    /// Holds one list row's display values, set by ApplyFilter, together with the Booking it came
    /// from. Source is always set there, so the null! default is never seen.
    /// </summary>
    private class CommissionRow
    {
        public int Id { get; init; }
        public string EventName { get; init; } = "";
        public string SubLine { get; init; } = "";
        public string CommissionFormatted { get; init; } = "";
        public bool IsOverdue { get; init; }
        public SolidColorBrush RowBrush { get; init; } = new(Colors.Transparent);
        public Booking Source { get; init; } = null!;
    }
}
