/*
 * Shows the cancelled bookings loaded from the database, filters them by search text, and lets the
 * user edit the cancellation and refund details of the selected booking. LoadData fills
 * _allBookings once, and ApplyFilter turns that list into display rows. Selecting a row finds the
 * booking again by Id, and ShowDetail copies its values into the editors. Each editor handler
 * sends one change through PatchBookingAsync, which saves it with a fresh context and then applies
 * the same change to the in-memory booking, so the badges can be refreshed without reloading.
 * _suppressEvents keeps the handlers quiet while code sets control values itself.
 */
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Pages
{
    public sealed partial class BookingsCancelledPage : Page
    {
        /// <summary>
        /// Result of the last load, kept in memory. Filtering and selection work on this list
        /// instead of querying again, and PatchBookingAsync updates its entries after a successful
        /// save.
        /// </summary>
        private List<Booking> _allBookings = new();
        /// <summary>
        /// A reference into _allBookings, so patches made to it appear in the rows the next time
        /// ApplyFilter runs. Null when nothing is selected, and every edit handler returns early
        /// then.
        /// </summary>
        private Booking? _selectedBooking;
        /// <summary>
        /// Stays false until the query has finished, so searching before the load completes does
        /// nothing.
        /// </summary>
        private bool _dataLoaded;
        /// <summary>
        /// Set while code writes control values itself (in ShowDetail, when reverting a refused
        /// toggle, or when clearing refund fields), so the change handlers do not treat those
        /// writes as user edits and save them back.
        /// </summary>
        private bool _suppressEvents;

        public BookingsCancelledPage()
        {
            InitializeComponent();
            // LoadData is async void, so the constructor returns before the query finishes, and
            // the loading panel stays up until it does.
            LoadData();
        }

        // ═══════════════════════════════════════════════════════════
        // NAV PILL CLICK
        // ═══════════════════════════════════════════════════════════

        private void NavPill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton btn && btn.Tag is string tag)
                MainWindow.NavigateToTag(this, tag);
        }

        // ═══════════════════════════════════════════════════════════
        // DATA LOADING
        // ═══════════════════════════════════════════════════════════

        private async void LoadData()
        {
            // Cleared first so that filtering is blocked during a repeat load until the new list
            // is in place.
            _dataLoaded = false;
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;

                using var context = Services.DatabaseService.Instance.GetContext();
                // With no context, the method returns with the loading panel still visible, the
                // content collapsed and _dataLoaded false.
                if (context == null) return;

                // Band and Venue are included because rows and details read their names after the
                // context is disposed. The newest cancellation comes first, and a booking with no
                // cancellation date is sorted by its enquiry date instead.
                _allBookings = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Where(b => b.Status == BookingStatus.Cancelled)
                    .OrderByDescending(b => b.CancelledDate ?? b.EnquiryDate)
                    .ToListAsync();

                _dataLoaded = true;
                // Reapplies any text already in the search box. A null SearchBox gives an empty
                // search, which shows every booking.
                ApplyFilter(SearchBox?.Text ?? string.Empty);

                // For example, 0 gives "No cancelled bookings", 1 gives "1 cancelled booking" and
                // 12 gives "12 cancelled bookings".
                SubtitleText.Text = _allBookings.Count switch
                {
                    0 => "No cancelled bookings",
                    1 => "1 cancelled booking",
                    _ => $"{_allBookings.Count} cancelled bookings"
                };
                MainWindow.UpdateStatusDetail(SubtitleText.Text);

                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On failure the content is shown with whatever _allBookings held before, and
                // because _dataLoaded is still false, searching has no effect.
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
                await ShowDialog("Load Error", ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // FILTERING & LIST
        // ═══════════════════════════════════════════════════════════

        private void ApplyFilter(string search)
        {
            if (!_dataLoaded || BookingsListView == null) return;

            // Whitespace-only or empty text uses the whole list. Otherwise the search is a
            // case-insensitive substring match on band, venue or event name, so "roy" matches a
            // venue named "Royal Hall". A missing band or venue counts as no match.
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allBookings
                : _allBookings.Where(b =>
                    (b.Band?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (b.Venue?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    b.EventName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

            // Month parts use the invariant culture, so March always shows as "MAR" whatever the
            // system language is.
            var rows = filtered.Select(b => new BookingRow
            {
                Id = b.Id,
                ArtisteName = b.Band?.Name ?? "Unknown Artiste",
                VenueName = b.Venue?.Name ?? "Unknown Venue",
                DayNumber = b.EventDate.Day.ToString(),
                MonthAbbr = b.EventDate.ToString("MMM", CultureInfo.InvariantCulture).ToUpper(),
                CancelledOnText = b.CancelledDate.HasValue
                    ? "Cancelled " + b.CancelledDate.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                    : "Cancelled (date not recorded)",
                RefundLabel = RefundBadgeLabel(b),
                RefundBackground = RefundBadgeBrush(b)
            }).ToList();

            // The rows are rebuilt on every call, which is how refund badge changes made by the
            // edit handlers reach the list.
            BookingsListView.ItemsSource = rows;

            if (ListCountText != null)
            {
                int total = _allBookings.Count;
                int showing = rows.Count;
                // With a search this shows "Showing 3 of 10 bookings", and without one it shows
                // "10 bookings". The plural follows the total, not the shown count.
                ListCountText.Text = !string.IsNullOrWhiteSpace(search)
                    ? $"Showing {showing} of {total} booking{(total == 1 ? "" : "s")}"
                    : $"{total} booking{(total == 1 ? "" : "s")}";
            }
        }

        /// <summary>
        /// Gives three states: not payable shows "No refund" whatever RefundPaid holds, paid shows
        /// "Refunded", and unpaid shows "Refund due".
        /// </summary>
        private static string RefundBadgeLabel(Booking b)
        {
            if (!b.RefundPayable) return "No refund";
            return b.RefundPaid ? "Refunded" : "Refund due";
        }

        /// <summary>
        /// Makes the same three-way choice as RefundBadgeLabel, so each label keeps its colour:
        /// grey for no refund, green for refunded, red for due.
        /// </summary>
        private static SolidColorBrush RefundBadgeBrush(Booking b)
        {
            if (!b.RefundPayable)
                return new SolidColorBrush(ColorHelper.FromArgb(255, 100, 100, 100));
            return new SolidColorBrush(b.RefundPaid
                ? ColorHelper.FromArgb(255, 16, 124, 16)
                : ColorHelper.FromArgb(255, 211, 47, 47));
        }

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            if (!_dataLoaded) return;
            ApplyFilter(SearchBox.Text);
        }

        private void BookingsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rows carry only the Id, so the full booking is looked up in _allBookings. A null
            // selection, as after clearing it, does nothing here.
            if (BookingsListView.SelectedItem is BookingRow row)
            {
                _selectedBooking = _allBookings.FirstOrDefault(b => b.Id == row.Id);
                if (_selectedBooking != null)
                {
                    ShowDetail(_selectedBooking);
                    ShowDetailsPanel();
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // DETAIL PANEL
        // ═══════════════════════════════════════════════════════════

        private void ShowDetail(Booking b)
        {
            // Setting the date, combo and number box below raises their change events, and this
            // flag makes those handlers return without saving.
            _suppressEvents = true;

            ArtisteText.Text = b.Band?.Name ?? "Unknown Artiste";
            VenueText.Text = b.Venue?.Name ?? "Unknown Venue";
            EventNameText.Text = b.EventName;
            EventDateText.Text = b.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture);
            AgreedFeeText.Text = "£" + b.AgreedFee.ToString("N2");

            // Cancellation details
            CancelledDatePicker.Date = b.CancelledDate.HasValue ? new DateTimeOffset(b.CancelledDate.Value) : null;
            // The combo items must be in the same order as the numeric values of CancelledBy,
            // because the index is cast both ways here and in
            // CancelledByComboBox_SelectionChanged.
            CancelledByComboBox.SelectedIndex = (int)b.CancelledBy;
            CancellationReasonTextBox.Text = b.CancellationReason;

            // Refund
            RefundPayableCheckBox.IsOn = b.RefundPayable;
            RefundAmountPanel.Visibility = b.RefundPayable ? Visibility.Visible : Visibility.Collapsed;
            RefundAmountBox.Value = (double)b.RefundAmount;
            CommissionPaidText.Text = b.CommissionPaid
                ? "£" + b.CommissionAmount.ToString("N2") + " received"
                : "Not yet received";
            RefundPaidCheckBox.IsOn = b.RefundPaid;
            // The paid date text is shown only when the refund is marked paid and a date is
            // stored.
            RefundPaidDateText.Text = b.RefundPaid && b.RefundPaidDate.HasValue
                                        ? "Paid " + b.RefundPaidDate.Value.ToString("dd MMM yyyy")
                                        : string.Empty;

            // Worked out from the stored values, so the warning is correct as soon as the user
            // switches to another booking.
            UpdateRefundWarning(b.RefundAmount, b.AgreedFee);

            _suppressEvents = false;
        }

        private async void CancelledDatePicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            // A cleared picker stores null. Otherwise the DateTime part of the picked
            // DateTimeOffset is saved.
            DateTime? date = args.NewDate.HasValue ? args.NewDate.Value.DateTime : null;
            await PatchBookingAsync(b => { b.CancelledDate = date; });
        }

        private async void CancelledByComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var by = (CancelledBy)CancelledByComboBox.SelectedIndex;
            await PatchBookingAsync(b => { b.CancelledBy = by; });
        }

        private async void CancellationReasonTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            // Saved when focus leaves the box, not on every keystroke, and trimmed first. Each
            // focus loss saves, even when the text is unchanged.
            var reason = CancellationReasonTextBox.Text.Trim();
            await PatchBookingAsync(b => { b.CancellationReason = reason; });
        }

        private async void RefundPayableCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;

            // IsOn already holds the new state when Click fires.
            bool payable = RefundPayableCheckBox.IsOn;
            var msg = payable
                ? "Mark a refund as payable for this cancelled booking?"
                : "Mark refund as not payable? This will clear all refund details.";

            // If the user answers No, the toggle is put back under suppression and nothing is
            // saved.
            if (!await ConfirmAsync("Refund Status", msg))
            {
                _suppressEvents = true;
                RefundPayableCheckBox.IsOn = !payable;
                _suppressEvents = false;
                return;
            }

            RefundAmountPanel.Visibility = payable ? Visibility.Visible : Visibility.Collapsed;

            await PatchBookingAsync(b =>
            {
                b.RefundPayable = payable;
                // Turning the refund off resets the amount, paid flag and paid date. Turning it on
                // changes only the flag.
                if (!payable)
                {
                    b.RefundAmount = 0;
                    b.RefundPaid = false;
                    b.RefundPaidDate = null;
                }
            });

            // Mirrors the cleared values in the controls. Suppression stops RefundAmountBox's
            // ValueChanged handler from saving 0 a second time.
            if (!payable)
            {
                _suppressEvents = true;
                RefundAmountBox.Value = 0;
                RefundPaidCheckBox.IsOn = false;
                RefundPaidDateText.Text = string.Empty;
                _suppressEvents = false;
            }

            ApplyFilter(SearchBox.Text); // refresh badge
        }

        private async void RefundAmountBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            // An empty NumberBox reports NaN, which is stored as 0.
            double amount = double.IsNaN(args.NewValue) ? 0 : args.NewValue;

            // The warning updates at once from the typed value, before the save runs.
            UpdateRefundWarning((decimal)amount, _selectedBooking.AgreedFee);

            // The save is queued on the dispatcher and is not awaited here. The captured amount
            // means each queued save writes the value from its own event.
            DispatcherQueue.TryEnqueue(async () =>
            {
                await PatchBookingAsync(b => b.RefundAmount = (decimal)amount);
            });
        }

        private void UpdateRefundWarning(decimal refundAmount, decimal agreedFee)
        {
            // A fee of zero never warns. With a fee of 500 and a refund of 600 the warning shows,
            // but with a fee of 0 and a refund of 600 it does not.
            if (refundAmount > agreedFee && agreedFee > 0)
            {
                RefundWarningText.Text = $"Warning: refund (£{refundAmount:N2}) exceeds the agreed fee (£{agreedFee:N2})";
                RefundWarningText.Visibility = Visibility.Visible;
            }
            else
            {
                RefundWarningText.Visibility = Visibility.Collapsed;
            }
        }

        private async void RefundPaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;

            bool paid = RefundPaidCheckBox.IsOn;
            var msg = paid
                ? "Mark the refund as paid? This will record today's date."
                : "Mark the refund as not paid? This will clear the payment date.";

            if (!await ConfirmAsync("Refund Payment", msg))
            {
                _suppressEvents = true;
                RefundPaidCheckBox.IsOn = !paid;
                _suppressEvents = false;
                return;
            }

            await PatchBookingAsync(b =>
            {
                // The date is set only on a change from unpaid to paid, so confirming paid again
                // keeps the earlier date.
                if (paid && !b.RefundPaid) b.RefundPaidDate = DateTime.Now;
                else if (!paid) b.RefundPaidDate = null;
                b.RefundPaid = paid;
            });

            // The label is built from the clock now, not read from the stored date.
            RefundPaidDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
            ApplyFilter(SearchBox.Text); // refresh badge
        }

        // ═══════════════════════════════════════════════════════════
        // DATABASE PATCH
        // ═══════════════════════════════════════════════════════════

        private async Task PatchBookingAsync(Action<Booking> patch)
        {
            // The selection is captured so that a change of selection during the awaits does not
            // redirect the in-memory update.
            if (_selectedBooking == null) return;
            var target = _selectedBooking;
            try
            {
                using var context = Services.DatabaseService.Instance.GetContext();
                if (context == null) return;

                // A new short-lived context is used for each patch, and the booking is loaded by
                // its key.
                var booking = await context.Bookings.FindAsync(target.Id);
                // If the booking is no longer in the database, nothing is saved or changed in
                // memory and no message is shown.
                if (booking == null) return;

                // The patch goes to the tracked entity first and reaches the in-memory copy only
                // after SaveChangesAsync succeeds. On a failed save the list data stays as it was,
                // though the control keeps the edited value.
                patch(booking);
                await context.SaveChangesAsync();
                patch(target);
            }
            catch (Exception ex)
            {
                await ShowDialog("Save Error", ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // RESPONSIVE UI HELPERS
        // ═══════════════════════════════════════════════════════════

        private void OpenFullRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // Static handoff that BookingsPage reads on its next load to preselect this booking.
            // It is null when nothing is selected.
            BookingsPage.SelectBookingIdOnNextLoad = _selectedBooking?.Id;
            Frame?.Navigate(typeof(BookingsPage));
        }

        private bool IsNarrowMode()
        {
            var window = (Application.Current as App)?.Window;
            if (window == null) return false;
            // Narrow means a window width below 900. With no window available, the wide layout is
            // assumed.
            return window.Bounds.Width < 900;
        }

        private void ShowDetailsPanel()
        {
            EmptyState.Visibility = Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Visibility.Visible;

            // In narrow mode the detail replaces the list entirely. In wide mode the columns are
            // left as they are.
            if (IsNarrowMode())
            {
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

            // Reverses the narrow-mode switch made in ShowDetailsPanel.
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
            // Clearing the selection raises SelectionChanged, but with no row selected that
            // handler does nothing.
            BookingsListView.SelectedItem = null;
            _selectedBooking = null;
            HideDetailsPanel();
        }

        // ═══════════════════════════════════════════════════════════
        // DIALOGS & KEYBOARD ACCELERATORS
        // ═══════════════════════════════════════════════════════════

        private async Task ShowDialog(string title, string message)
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
            // Only Yes counts as confirmation. No or closing the dialog returns false, and No is
            // the default button.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Acts only while a detail is showing. Otherwise the event is left unhandled.
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }

        /// <summary>
        /// Display-only projection of a booking. Id is the only link back to the Booking it came
        /// from.
        /// </summary>
        private sealed class BookingRow
        {
            public int Id { get; init; }
            public string ArtisteName { get; init; } = string.Empty;
            public string VenueName { get; init; } = string.Empty;
            public string DayNumber { get; init; } = string.Empty;
            public string MonthAbbr { get; init; } = string.Empty;
            public string CancelledOnText { get; init; } = string.Empty;
            public string RefundLabel { get; init; } = string.Empty;
            public SolidColorBrush RefundBackground { get; init; } = new(Colors.Gray);
        }
    }
}
