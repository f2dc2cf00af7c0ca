/*
 * Drives the editing side of the bookings page: a rebuildable list of set rows with time pickers,
 * a search filter over the bookings list, selection handling that protects unsaved edits, filling
 * or resetting the details form, and the list/detail switch on narrow windows. Set rows live in
 * _currentSessions, and each rebuild creates new pickers and stores them on their rows.
 * SyncSessionPickerValues copies picker times back into the rows and is called before the list is
 * changed, so edits survive a rebuild. Loading and clearing the form raise suppression flags so
 * that programmatic control changes do not count as user edits, then reset _hasUnsavedChanges.
 * Moving away from the form goes through ConfirmDiscardChanges, which can stop the move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyroTec.Helpers;
using CyroTec.Models;

namespace CyroTec.Pages
{
    public sealed partial class BookingsPage : Page
    {
        // ── Sessions panel ───────────────────────────────────────────────────

        private void RefreshSessionsPanel()
        {
            // Returns early when either control is not yet available, so the method can be called
            // without throwing.
            if (SessionsPanel == null || NoSessionsText == null) return;

            // The panel is rebuilt from nothing each time, and the old pickers are discarded with
            // it. Any times typed into them are lost unless SyncSessionPickerValues ran first.
            SessionsPanel.Children.Clear();

            // An empty list shows only the placeholder text and adds no rows.
            if (_currentSessions.Count == 0)
            {
                NoSessionsText.Visibility = Visibility.Visible;
                return;
            }

            NoSessionsText.Visibility = Visibility.Collapsed;

            foreach (var row in _currentSessions)
            {
                // Five columns hold the label, start picker, arrow, end picker and delete button.
                // The two star columns split the remaining width equally between the pickers.
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var setLabel = new TextBlock
                {
                    Text              = $"Set {row.SetNumber}",
                    Style             = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(setLabel, 0);

                var startPicker = new TimePicker
                {
                    Time                = row.StartTime,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin              = new Thickness(0, 0, 6, 0)
                };
                // The row keeps its picker so SyncSessionPickerValues can read the user's edit
                // later. row.StartTime itself is not updated until that sync runs.
                row.StartPicker = startPicker;
                Grid.SetColumn(startPicker, 1);

                var arrow = new TextBlock
                {
                    Text              = "→",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 6, 0)
                };
                Grid.SetColumn(arrow, 2);

                var endPicker = new TimePicker
                {
                    Time                = row.EndTime,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin              = new Thickness(0, 0, 8, 0)
                };
                row.EndPicker = endPicker;
                Grid.SetColumn(endPicker, 3);

                // The Tag carries the row itself, so the delete handler removes it by reference
                // rather than by index.
                var deleteBtn = new Button
                {
                    Content           = new FontIcon { Glyph = "\uE74D", FontSize = 12 },
                    Padding           = new Thickness(6),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag               = row
                };
                deleteBtn.Click += DeleteSetButton_Click;
                Grid.SetColumn(deleteBtn, 4);

                grid.Children.Add(setLabel);
                grid.Children.Add(startPicker);
                grid.Children.Add(arrow);
                grid.Children.Add(endPicker);
                grid.Children.Add(deleteBtn);

                SessionsPanel.Children.Add(grid);
            }
        }

        private void AddSetButton_Click(object sender, RoutedEventArgs e)
        {
            // Sync must come first, because RefreshSessionsPanel recreates the pickers from the
            // row values and would otherwise revert any unsynced edits.
            SyncSessionPickerValues();

            // The first set starts at the main start time. Each later set starts 15 minutes after
            // the previous set's end, wrapped within one day by taking the ticks modulo a day. For
            // example, an end of 23:50 gives 24:05, which wraps to 00:05.
            TimeSpan startTime = _currentSessions.Count == 0
                ? StartTimePicker.Time
                : TimeSpan.FromTicks(_currentSessions.Last().EndTime.Add(TimeSpan.FromMinutes(15)).Ticks % TimeSpan.TicksPerDay);

            // SetNumber is count + 1, which keeps numbering contiguous. The Id is 0, unlike rows
            // loaded from booking.Sessions, which keep their stored Id. EndTime is one hour after
            // the start and wraps the same way, so a start of 23:30 ends at 00:30.
            var newRow = new SessionRow
            {
                Id        = 0,
                SetNumber = _currentSessions.Count + 1,
                StartTime = startTime,
                EndTime   = TimeSpan.FromTicks(startTime.Add(TimeSpan.FromHours(1)).Ticks % TimeSpan.TicksPerDay)
            };

            _currentSessions.Add(newRow);
            RefreshSessionsPanel();
        }

        private void DeleteSetButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a SessionRow is handled; any other sender is ignored.
            if (sender is Button button && button.Tag is SessionRow row)
            {
                SyncSessionPickerValues();
                // After the removal the remaining rows are renumbered 1..n. Deleting set 2 of
                // three turns the old set 3 into set 2.
                _currentSessions.Remove(row);
                for (int i = 0; i < _currentSessions.Count; i++)
                    _currentSessions[i].SetNumber = i + 1;
                RefreshSessionsPanel();
            }
        }

        /// <summary>
        /// Copies each row's picker times into its StartTime and EndTime. A row that has no picker
        /// yet keeps its stored times.
        /// </summary>
        private void SyncSessionPickerValues()
        {
            foreach (var row in _currentSessions)
            {
                if (row.StartPicker != null) row.StartTime = row.StartPicker.Time;
                if (row.EndPicker   != null) row.EndTime   = row.EndPicker.Time;
            }
        }

        // ── Nav pill ─────────────────────────────────────────────────────────

        private void NavPill_Click(object sender, RoutedEventArgs e)
        {
            // The toggle button's string Tag selects the destination that is passed to
            // MainWindow.NavigateToTag.
            if (sender is Microsoft.UI.Xaml.Controls.Primitives.ToggleButton button && button.Tag is string tag)
                MainWindow.NavigateToTag(this, tag);
        }

        // ── List filter and selection ────────────────────────────────────────

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Null text is treated as empty, and surrounding spaces are trimmed before matching.
            var searchText = SearchBox.Text?.Trim() ?? "";
            var totalCount = _allBookings.Count;

            // A blank search shows the full list. The label pluralises, giving "1 booking" but "3
            // bookings".
            if (string.IsNullOrWhiteSpace(searchText))
            {
                BookingsListView.ItemsSource = _allBookings;
                if (ListCountText != null)
                    ListCountText.Text = $"{totalCount} booking{(totalCount == 1 ? "" : "s")}";
            }
            else
            {
                // This is a case-insensitive substring match against the event name, band name,
                // venue name or status name. Missing names become empty strings, so they never
                // match a non-empty search. For example, "conf" matches any booking whose status
                // is Confirmed.
                var filtered = _allBookings.Where(b =>
                    (b.EventName ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (b.Band?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (b.Venue?.Name ?? "").Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    b.Status.ToString().Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                BookingsListView.ItemsSource = filtered;
                // Pluralisation follows the total, not the filtered count, giving for example
                // "Showing 1 of 5 bookings".
                if (ListCountText != null)
                    ListCountText.Text = $"Showing {filtered.Count} of {totalCount} booking{(totalCount == 1 ? "" : "s")}";
            }
        }

        private async void BookingsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that leaves nothing selected is ignored, so clearing the
            // selection in code does not reload the form.
            if (BookingsListView.SelectedItem is Booking booking)
            {
                // Check for unsaved changes before switching
                if (_hasUnsavedChanges)
                {
                    var proceed = await ConfirmDiscardChanges();
                    if (!proceed)
                    {
                        // User chose to stay: restore the previous selection
                        BookingsListView.SelectionChanged -= BookingsListView_SelectionChanged;
                        // The handler is detached while the old item is reselected. Otherwise this
                        // method would run again for that change and ask a second time.
                        BookingsListView.SelectedItem = _selectedBooking;
                        BookingsListView.SelectionChanged += BookingsListView_SelectionChanged;
                        return;
                    }
                }

                // Loading the details clears the dirty flag, so the newly selected booking starts
                // with no unsaved changes.
                _selectedBooking = booking;
                _isNewBooking = false;
                LoadBookingDetails(booking);
                ShowDetailsPanel();
            }
        }

        // ── Details panel ────────────────────────────────────────────────────

        private void LoadBookingDetails(Booking booking)
        {
            // While this flag is set, assigning values to the controls below is not recorded as a
            // user edit. It is lowered again near the end.
            _suppressDirtyTracking = true;

            EventNameTextBox.Text = booking.EventName;

            // The venue is matched by Id. An unknown VenueId selects nothing.
            var selectedVenue = _allVenues.FirstOrDefault(v => v.Id == booking.VenueId);
            VenueComboBox.SelectedItem = selectedVenue;
            // The band list is rebuilt for this venue before the band is chosen, because the band
            // is looked up among that list's items.
            RefreshBandComboBox(selectedVenue, false);

            var bandItems = (BandComboBox.ItemsSource as List<BandDistanceItem>);
            // If ItemsSource is not a List<BandDistanceItem>, or the band is not in it, no band is
            // selected.
            BandComboBox.SelectedItem = bandItems?.FirstOrDefault(x => x.Band.Id == booking.BandId);

            EventDatePicker.Date  = booking.EventDate;
            ArrivalTimePicker.Time = booking.ArrivalTime;
            StartTimePicker.Time   = booking.StartTime;
            EndTimePicker.Time     = booking.EndTime;

            // The stored status is kept apart from the combo box, which the user can change.
            _originalStatus = booking.Status;
            // The index cast assumes the combo items follow the BookingStatus declaration order.
            StatusComboBox.SelectedIndex = (int)booking.Status;

            // Commission events are suppressed only around the four fee and commission fields.
            _suppressCommissionEvents = true;
            AgreedFeeBox.Value          = (double)booking.AgreedFee;
            DepositBox.Value            = (double)booking.Deposit;
            CommissionPercentBox.Value  = (double)booking.CommissionPercent;
            CommissionFlatBox.Value     = (double)booking.CommissionFlat;
            _suppressCommissionEvents   = false;
            TicketPriceBox.Value        = (double)booking.TicketPrice;
            MemberPriceBox.Value        = (double)booking.MemberPrice;
            ConcessionPriceBox.Value    = (double)booking.ConcessionPrice;
            CommissionPaidCheckBox.IsOn = booking.CommissionPaid;
            VenuePaidArtistCheckBox.IsOn = booking.VenuePaidArtiste;

            EnquirySourceComboBox.SelectedIndex = (int)booking.EnquirySource;
            SpecialRequirementsTextBox.Text = booking.SpecialRequirements;
            NotesTextBox.Text               = booking.Notes;

            // Sessions are copied into editable rows ordered by set number. Panel edits change
            // these copies, not the booking's session objects.
            _currentSessions = booking.Sessions
                .OrderBy(s => s.SetNumber)
                .Select(s => new SessionRow
                {
                    Id        = s.Id,
                    SetNumber = s.SetNumber,
                    StartTime = s.StartTime,
                    EndTime   = s.EndTime
                })
                .ToList();
            RefreshSessionsPanel();

            LoadReviewSection(booking);

            DeleteButton.Visibility = Visibility.Visible;
            _suppressDirtyTracking = false;
            // The dirty flag is cleared last, after suppression ends, so nothing set during
            // loading survives.
            _hasUnsavedChanges = false;
        }

        private void ClearForm()
        {
            // The form is reset to the defaults for a new booking: date a week from now, arrival
            // at 18:00, start at 19:30, end at 23:00, and a ticket price of 10.
            _suppressDirtyTracking = true;

            EventNameTextBox.Text = string.Empty;
            VenueComboBox.SelectedItem = null;
            RefreshBandComboBox(null, false);
            BandComboBox.SelectedItem = null;
            if (DistanceText != null)
                DistanceText.Visibility = Visibility.Collapsed;
            EventDatePicker.Date   = DateTimeOffset.Now.AddDays(7);
            ArrivalTimePicker.Time = new TimeSpan(18, 0, 0);
            StartTimePicker.Time   = new TimeSpan(19, 30, 0);
            EndTimePicker.Time     = new TimeSpan(23, 0, 0);
            // A null original status means the form has no stored status to compare against.
            _originalStatus        = null;
            StatusComboBox.SelectedIndex = 0;
            _suppressCommissionEvents = true;
            AgreedFeeBox.Value         = 0;
            DepositBox.Value           = 0;
            CommissionPercentBox.Value = 0;
            CommissionFlatBox.Value    = 0;
            _suppressCommissionEvents  = false;
            TicketPriceBox.Value       = 10;
            MemberPriceBox.Value       = 0;
            ConcessionPriceBox.Value   = 0;
            CommissionPaidCheckBox.IsOn  = false;
            VenuePaidArtistCheckBox.IsOn = false;
            EnquirySourceComboBox.SelectedIndex = 0;
            SpecialRequirementsTextBox.Text = string.Empty;
            NotesTextBox.Text               = string.Empty;
            // Emptying the rows makes the rebuild show the "no sessions" placeholder.
            _currentSessions.Clear();
            RefreshSessionsPanel();
            ReviewSection.Visibility  = Visibility.Collapsed;
            DeleteButton.Visibility   = Visibility.Collapsed;
            ClearValidationErrors();
            _suppressDirtyTracking = false;
            _hasUnsavedChanges = false;
        }

        private void ClearValidationErrors()
        {
            EventNameErrorText.Visibility  = Visibility.Collapsed;
            BandErrorText.Visibility       = Visibility.Collapsed;
            VenueErrorText.Visibility      = Visibility.Collapsed;
            EventDateErrorText.Visibility  = Visibility.Collapsed;
            TimeOrderErrorText.Visibility  = Visibility.Collapsed;
            StatusErrorText.Visibility     = Visibility.Collapsed;
        }

        // Clear inline error on any validation field change
        private void EventNameTextBox_ValidationClear(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            // The error text is collapsed only when it is showing. The null check covers events
            // raised before the control exists.
            if (EventNameErrorText != null && EventNameErrorText.Visibility == Visibility.Visible)
                EventNameErrorText.Visibility = Visibility.Collapsed;
        }

        private void VenueComboBox_ValidationClear(object sender, SelectionChangedEventArgs e)
        {
            if (VenueErrorText != null && VenueErrorText.Visibility == Visibility.Visible)
                VenueErrorText.Visibility = Visibility.Collapsed;
            // A venue change also rebuilds the band options, this time passing true, and refreshes
            // the distance text.
            var selectedVenue = VenueComboBox.SelectedItem as Venue;
            RefreshBandComboBox(selectedVenue, true);
            UpdateDistanceText();
        }

        private void StatusComboBox_ValidationClear(object sender, SelectionChangedEventArgs e)
        {
            if (StatusErrorText != null && StatusErrorText.Visibility == Visibility.Visible)
                StatusErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null when the move is allowed, and otherwise returns a message for the user.
        /// Keeping the same status is always allowed because it is checked first. Enquiry and
        /// Provisional can move to each other. Confirmed can only go forward to Completed or be
        /// cancelled, so Confirmed to Provisional returns a message. Completed, Cancelled and
        /// Rescheduled accept no change, and values not listed here are allowed.
        /// </summary>
        private static string? ValidateStatusTransition(BookingStatus from, BookingStatus to)
        {
            if (from == to) return null;
            return from switch
            {
                BookingStatus.Enquiry     => to is BookingStatus.Provisional or BookingStatus.Confirmed or BookingStatus.Cancelled
                                                 ? null : "An Enquiry can only move to Provisional, Confirmed, or Cancelled.",
                BookingStatus.Provisional => to is BookingStatus.Enquiry or BookingStatus.Confirmed or BookingStatus.Cancelled
                                                 ? null : "A Provisional booking can only move to Enquiry, Confirmed, or Cancelled.",
                BookingStatus.Confirmed   => to is BookingStatus.Completed or BookingStatus.Cancelled
                                                 ? null : "A Confirmed booking can only move to Completed or Cancelled.",
                BookingStatus.Completed   => "A Completed booking cannot change status.",
                BookingStatus.Cancelled   => "A Cancelled booking cannot change status.",
                BookingStatus.Rescheduled => "A Rescheduled booking cannot change status.",
                _                         => null
            };
        }

        // ── Master-detail panel transitions ──────────────────────────────────

        private bool IsNarrowMode()
        {
            // A window narrower than 900 counts as narrow. With no window, the wide layout is
            // assumed.
            var window = (Application.Current as App)?.Window;
            if (window == null) return false;
            return window.Bounds.Width < 900;
        }

        private void ShowDetailsPanel()
        {
            EmptyState.Visibility       = Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Visibility.Visible;
            ActionBar.Visibility        = Visibility.Visible;

            // In wide mode only the details content is shown. In narrow mode the list column is
            // collapsed to zero width, and the back button replaces it.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Collapsed;
                MasterColumn.Width     = new GridLength(0);
                DetailPanel.Visibility = Visibility.Visible;
                DetailColumn.Width     = new GridLength(1, GridUnitType.Star);
                DetailPanel.Margin     = new Thickness(0);
                BackToListButton.Visibility = Visibility.Visible;
            }
        }

        private void HideDetailsPanel()
        {
            EmptyState.Visibility       = Visibility.Visible;
            DetailsScrollViewer.Visibility = Visibility.Collapsed;
            ActionBar.Visibility        = Visibility.Collapsed;

            // This reverses the narrow-mode swap: the list takes the full width and the detail
            // column collapses.
            if (IsNarrowMode())
            {
                MasterPanel.Visibility = Visibility.Visible;
                MasterColumn.Width     = new GridLength(1, GridUnitType.Star);
                DetailPanel.Visibility = Visibility.Collapsed;
                DetailColumn.Width     = new GridLength(0);
                MasterPanel.Margin     = new Thickness(0);
                BackToListButton.Visibility = Visibility.Collapsed;
            }
        }

        private async void BackToListButton_Click(object sender, RoutedEventArgs e)
        {
            // The details stay open when ConfirmDiscardChanges returns false.
            var proceed = await ConfirmDiscardChanges();
            if (!proceed) return;

            _hasUnsavedChanges = false;
            // Clearing SelectedItem raises SelectionChanged with no item, which the selection
            // handler ignores.
            BookingsListView.SelectedItem = null;
            _selectedBooking = null;
            HideDetailsPanel();
        }

        private async void AddBookingButton_Click(object sender, RoutedEventArgs e)
        {
            var proceed = await ConfirmDiscardChanges();
            if (!proceed) return;

            // The new-booking flag is set before the form is cleared and shown. Focus then goes to
            // the event name so the user can start typing.
            _isNewBooking = true;
            _selectedBooking = null;
            BookingsListView.SelectedItem = null;
            ClearForm();
            ShowDetailsPanel();
            EventNameTextBox.Focus(FocusState.Programmatic);
        }
    }
}
