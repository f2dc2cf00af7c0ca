/*
 * Lists sub-agent commission records for bookings, lets the user filter them by paid status and
 * free text, shows one record in a detail pane and toggles its paid state in the database. The
 * constructor starts an async load that caches every record, with its booking, band, venue and
 * sub-agent, in _allPayments. Filtering, the summary line and detail totals are then computed from
 * that in-memory list. Picking a row maps it back to its cached entity by Id. Marking it paid
 * saves through a fresh context and then copies the change onto the cached entity, so the detail
 * pane, the list and the summary can be refreshed without reloading.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using CyroTec.Helpers;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Pages
{
    public sealed partial class FinanceSubAgentCommissionPage : Page
    {
        /// <summary>
        /// Cache of every loaded record and the single source for filtering, totals and resolving a
        /// selected row. It starts as an empty list rather than null, so the LINQ calls over it are
        /// valid before loading finishes.
        /// </summary>
        private List<BookingSubAgent> _allPayments = new();
        /// <summary>
        /// Entity from _allPayments shown in the detail pane, or null when nothing is selected. It
        /// is the same instance held in the cache, so changing it also changes what ApplyFilter and
        /// UpdateSummary see.
        /// </summary>
        private BookingSubAgent? _selectedPayment;

        public FinanceSubAgentCommissionPage()
        {
            InitializeComponent();
            // LoadPayments is async void, so the constructor starts it without waiting and the
            // loading panel stays up until the query returns.
            LoadPayments();
        }

        #region Data Loading

        private async void LoadPayments()
        {
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                // The includes pull in band, venue and sub-agent, so names can still be read after
                // the context is disposed. Newest events come first, and ApplyFilter keeps that
                // order.
                _allPayments = await context.BookingSubAgents
                    .Include(bs => bs.Booking)
                        .ThenInclude(b => b.Band)
                    .Include(bs => bs.Booking)
                        .ThenInclude(b => b.Venue)
                    .Include(bs => bs.SubAgent)
                    .OrderByDescending(bs => bs.Booking.EventDate)
                    .ToListAsync();

                // The rows are built first and the summary second; the summary always counts the
                // whole list, not the filtered rows.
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
        /// Works from all cached records, whatever the filter. For example, fees of 100, 50 and 25
        /// with the last two unpaid give "3 commissions, 2 unpaid, £75.00 outstanding". Exactly one
        /// record drops the plural "s".
        /// </summary>
        private void UpdateSummary()
        {
            var totalRecords = _allPayments.Count;
            var unpaidCount = _allPayments.Count(p => !p.Paid);
            var totalUnpaid = _allPayments
                .Where(p => !p.Paid)
                .Sum(p => p.FeeAmount);

            SummaryText.Text = $"{totalRecords} commission{(totalRecords == 1 ? "" : "s")}, " +
                $"{unpaidCount} unpaid, " +
                $"£{totalUnpaid:N2} outstanding";
            
            // Update status bar with commission info
            MainWindow.UpdateStatusDetail(SummaryText.Text);
        }

        #endregion

        #region Filtering

        private void ApplyFilter()
        {
            // Returns without doing anything while any of the three controls is still null, so an
            // early call is harmless.
            if (SearchBox == null || FilterComboBox == null || PaymentsListView == null)
                return;

            var searchText = SearchBox.Text?.Trim() ?? "";

            // Index 1 keeps unpaid records and 2 keeps paid ones; 0, -1 (no selection) or any
            // other value keeps everything.
            var selectedFilter = FilterComboBox.SelectedIndex;

            IEnumerable<BookingSubAgent> filtered = _allPayments;

            // Apply paid filter
            switch (selectedFilter)
            {
                case 1: // Unpaid
                    filtered = filtered.Where(bs => !bs.Paid);
                    break;
                case 2: // Paid
                    filtered = filtered.Where(bs => bs.Paid);
                    break;
                default:
                    // Keep all
                    break;
            }

            // Apply search text
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // A record matches when the trimmed text occurs, ignoring case, in the event,
                // band, venue or sub-agent name. A missing name becomes "" and so never matches.
                // Whitespace-only text skips this step.
                filtered = filtered.Where(bs =>
                    (bs.Booking?.EventName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (bs.Booking?.Band?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (bs.Booking?.Venue?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (bs.SubAgent?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase));
            }

            // Create color brushes outside the loop
            var greenBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 76, 175, 80));
            var redBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 211, 47, 47));

            // ToList builds a fixed snapshot of display rows. Each row keeps the entity Id so a
            // selection can be traced back to _allPayments.
            PaymentsListView.ItemsSource = filtered.Select(bs => new SubAgentCommissionRow
            {
                Id = bs.Id,
                EventName = bs.Booking?.EventName ?? "",
                ArtisteName = bs.Booking?.Band?.Name ?? "",
                SubAgentName = bs.SubAgent?.Name ?? "",
                EventDate = bs.Booking?.EventDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "",
                FeeAmountLabel = $"£{bs.FeeAmount:N2}",
                PaidLabel = bs.Paid ? "Paid" : "Unpaid",
                PaidBackground = bs.Paid ? greenBrush : redBrush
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

        #endregion

        #region Selection & Details

        private void PaymentsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = PaymentsListView.SelectedItem as SubAgentCommissionRow;
            
            if (selectedItem != null)
            {
                // Resolves the display row to the cached entity so the detail pane and the paid
                // toggle work on the full record.
                _selectedPayment = _allPayments.FirstOrDefault(bs => bs.Id == selectedItem.Id);
                if (_selectedPayment != null)
                {
                    ShowDetails(_selectedPayment);
                }
            }
        }

        private void ShowDetails(BookingSubAgent bsa)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Visibility.Visible;
            ActionBar.Visibility = Visibility.Visible;

            // In a narrow window the list column is collapsed and the detail takes the full width
            // with a back button shown; HideDetails undoes this.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Collapsed;
                MasterColumn.Width = new GridLength(0);
                DetailPanel.Visibility = Visibility.Visible;
                DetailColumn.Width = new GridLength(1, GridUnitType.Star);
                DetailPanel.Margin = new Thickness(0);
                BackToListButton.Visibility = Visibility.Visible;
            }

            // Totals cover every cached record, not just the selected or filtered ones. For
            // example, fees of 100 and 50 with only 100 paid show 150.00, 100.00 and 50.00.
            var totalFees = _allPayments.Sum(bs => bs.FeeAmount);
            var totalPaid = _allPayments.Where(bs => bs.Paid).Sum(bs => bs.FeeAmount);
            var totalOutstanding = totalFees - totalPaid;

            TotalFeesText.Text = $"£{totalFees:N2}";
            TotalPaidText.Text = $"£{totalPaid:N2}";
            TotalOutstandingText.Text = $"£{totalOutstanding:N2}";

            EventNameText.Text = bsa.Booking?.EventName ?? "";
            BandVenueText.Text = $"{bsa.Booking?.Band?.Name ?? "Unknown"} @ {bsa.Booking?.Venue?.Name ?? "Unknown"}";
            // With no booking the null-conditional yields null, so "" is shown; the invariant
            // culture keeps English day and month names.
            EventDateText.Text = bsa.Booking?.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture) ?? "";

            SubAgentNameText.Text = bsa.SubAgent?.Name ?? "";
            SubAgentEmailText.Text = bsa.SubAgent?.Email ?? "";

            // AgreedFee is reached through a null-conditional, so a missing booking formats as an
            // empty value and the text is just "£".
            AgreedFeeText.Text = $"£{bsa.Booking?.AgreedFee:N2}";
            FeePercentLabel.Text = $"Sub-Agent Commission ({bsa.FeePercent:N1}%)";
            FeeAmountText.Text = $"£{bsa.FeeAmount:N2}";

            PaidStatusBadge.Text = bsa.Paid ? "PAID" : "UNPAID";
            PaidStatusBadge.Foreground = bsa.Paid
                ? new SolidColorBrush(Colors.Green)
                : new SolidColorBrush(Colors.OrangeRed);

            // The paid date line appears only when the record is paid and a date is stored.
            if (bsa.Paid && bsa.PaidDate.HasValue)
            {
                PaidDateText.Text = $"Paid on {bsa.PaidDate.Value:dd MMM yyyy}";
                PaidDateText.Visibility = Visibility.Visible;
            }
            else
            {
                PaidDateText.Visibility = Visibility.Collapsed;
            }

            // The label and icon name the action the button will take, the opposite of the current
            // state.
            MarkPaidText.Text = bsa.Paid ? "Mark as Unpaid" : "Mark as Paid";
            MarkPaidIcon.Glyph = bsa.Paid ? "\uE711" : "\uE73E";
        }

        /// <summary>
        /// Asks for confirmation, loads a fresh copy of the entity by Id, sets Paid and PaidDate,
        /// saves, then mirrors the result onto the cached entity. If the user answers No or the
        /// record is not found, nothing changes.
        /// </summary>
        private async void MarkPaidButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPayment == null) return;

            var markAsPaid = !_selectedPayment.Paid;
            var confirmMessage = markAsPaid
                ? $"Mark this commission to {_selectedPayment.SubAgent?.Name} as paid? This will record today's date."
                : $"Mark this commission to {_selectedPayment.SubAgent?.Name} as unpaid? This will clear the paid date.";

            if (!await ConfirmAsync("Commission Status", confirmMessage))
                return;

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var bsa = await context.BookingSubAgents.FindAsync(_selectedPayment.Id);
                if (bsa == null) return;

                bsa.Paid = markAsPaid;
                // Marking as paid stamps the current local time, and marking as unpaid clears the
                // date.
                bsa.PaidDate = markAsPaid ? DateTime.Now : null;

                await context.SaveChangesAsync();

                // The cache is updated only after SaveChangesAsync succeeds, so a failed save
                // leaves the shown data untouched and goes to the error dialog.
                _selectedPayment.Paid = markAsPaid;
                _selectedPayment.PaidDate = bsa.PaidDate;

                // ShowDetails recomputes the totals and badge, ApplyFilter rebuilds the rows so a
                // changed record can leave an Unpaid or Paid view, and UpdateSummary refreshes the
                // counts.
                ShowDetails(_selectedPayment);
                ApplyFilter();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                await ShowErrorDialog("Update Failed", ex.Message);
            }
        }

        /// <summary>
        /// Narrow means the app window is under 900 pixels wide; with no window the layout is
        /// treated as wide.
        /// </summary>
        private bool IsNarrowMode()
        {
            var window = ((App)Application.Current).Window;
            if (window == null) return false;
            return window.Bounds.Width < 900;
        }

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
            // Clearing both the list selection and _selectedPayment means the paid toggle does
            // nothing until another row is picked.
            PaymentsListView.SelectedItem = null;
            _selectedPayment = null;
            HideDetails();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Display-only row with text already formatted for binding. Id links it back to its
        /// entity. PaidBackground defaults to gray, but ApplyFilter always sets it to green or red.
        /// </summary>
        private sealed class SubAgentCommissionRow
        {
            public int Id { get; init; }
            public string EventName { get; init; } = "";
            public string ArtisteName { get; init; } = "";
            public string SubAgentName { get; init; } = "";
            public string EventDate { get; init; } = "";
            public string FeeAmountLabel { get; init; } = "";
            public string PaidLabel { get; init; } = "";
            public SolidColorBrush PaidBackground { get; init; } = new(Colors.Gray);
        }

        private async Task ShowErrorDialog(string title, string message)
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

        /// <summary>
        /// Returns true only when Yes is pressed. Making No the default button means Enter
        /// declines.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string message)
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

            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        #endregion

        #region Navigation Events

        private void NavPill_Click(object sender, RoutedEventArgs e)
        {
            // Only toggle buttons whose Tag is a string navigate; any other sender is ignored.
            if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton pill && pill.Tag is string tag)
            {
                MainWindow.NavigateToTag(this, tag);
            }
        }

        private void FocusSearchAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            SearchBox.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
            // Marking the key as handled stops it from being processed further.
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
        {
            // Acts only while the detail pane is showing; otherwise the key is left unhandled.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }

        #endregion
    }
}
