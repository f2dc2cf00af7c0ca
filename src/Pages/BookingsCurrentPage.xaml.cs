/*
 * Shows upcoming bookings as a searchable list grouped into collapsible month sections, with a
 * detail pane where the selected booking can be edited in place. LoadData queries the database
 * once into _allBookings. ApplyFilter narrows that list by search text, and BuildGroupedList turns
 * the result into Expander groups of card Borders tagged with booking ids. Tapping a card, or
 * passing an id through SelectBookingIdOnNextLoad, makes _selectedBooking point at an object
 * inside _allBookings and fills the pane through ShowDetail. Pane edits go through
 * PatchBookingAsync, which saves through a fresh database context and then repeats the change on
 * that same in-memory object, so a rebuilt list shows the new values without another query.
 */
using CyroTec.Data;
using CyroTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;
using CyroTec.Models;
using System.Globalization;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class BookingsCurrentPage : Page
    {
        /// <summary>
        /// Booking id to select once the next load finishes. Being static, it can be set before
        /// this page is constructed. LoadData clears it before selecting, so it applies to one load
        /// only.
        /// </summary>
        internal static int? SelectBookingIdOnNextLoad { get; set; }

        /// <summary>
        /// Upcoming bookings from the last successful load. It is the source for every filter pass
        /// and every id lookup, and the selected booking is one of its objects rather than a copy.
        /// </summary>
        private List<Booking> _allBookings = new();
        /// <summary>
        /// The card currently highlighted as selected. Hover handlers compare against it so they
        /// don't overwrite the selection colour. BuildGroupedList resets it because the old card is
        /// discarded.
        /// </summary>
        private Border? _selectedCard;
        private Booking? _selectedBooking;
        /// <summary>
        /// False while a query is running, so ApplyFilter and the search handler ignore input until
        /// _allBookings holds finished results.
        /// </summary>
        private bool _dataLoaded;
        /// <summary>
        /// Set while code, rather than the user, writes to the detail pane's controls. The change
        /// handlers check it so that filling the pane doesn't save values back to the database.
        /// </summary>
        private bool _suppressEvents;

        public BookingsCurrentPage()
        {
            this.InitializeComponent();
            // Starts the load without awaiting it, because a constructor can't await. LoadData
            // catches its own exceptions, since an async void method has no caller to pass them
            // to.
            LoadData();
        }

        private async void LoadData()
        {
            // Reset at the start so that a reload blocks filtering until the new list has arrived.
            _dataLoaded = false;
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentGrid.Visibility = Visibility.Collapsed;
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var today = DateTime.Today;
                // DateTime.Today is midnight, so bookings later today still count as upcoming.
                // Completed, Cancelled and Rescheduled bookings are left out, and Band and Venue
                // are loaded eagerly because cards and the pane show their names.
                _allBookings = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Where(b => b.EventDate >= today
                        && b.Status != BookingStatus.Completed
                        && b.Status != BookingStatus.Cancelled
                        && b.Status != BookingStatus.Rescheduled)
                    .OrderBy(b => b.EventDate)
                    .ToListAsync();

                _dataLoaded = true;

                // Reapplies whatever is already typed in the search box, so a reload keeps the
                // user's current filter.
                var search = SearchBox?.Text ?? string.Empty;
                ApplyFilter(search);

                // Picks singular or plural wording. For example, a count of 1 gives "1 upcoming
                // booking" and a count of 4 gives "4 upcoming bookings".
                SubtitleText.Text = _allBookings.Count == 0 ? "No upcoming bookings"
                    : _allBookings.Count == 1 ? "1 upcoming booking"
                    : $"{_allBookings.Count} upcoming bookings";

                MainWindow.UpdateStatusDetail(SubtitleText.Text);
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;

                // Runs after the list has been built, because ExpandAndSelectBooking searches the
                // built Expanders for a card with the matching Tag.
                if (SelectBookingIdOnNextLoad is int selectId)
                {
                    SelectBookingIdOnNextLoad = null;
                    ExpandAndSelectBooking(selectId);
                }
            }
            catch (Exception ex)
            {
                // Shows the content area again even on failure, so the page doesn't stay stuck
                // behind the loading indicator while the error dialog is open.
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentGrid.Visibility = Visibility.Visible;
                await ShowDialog("Load Error", ex.Message);
            }
        }

        /// <summary>
        /// Filters _allBookings by search text and rebuilds the grouped list. reselectBookingId
        /// lets callers that rebuild after an edit keep the same booking selected.
        /// </summary>
        private void ApplyFilter(string search, int? reselectBookingId = null)
        {
            // The null check covers calls made before the XAML elements exist.
            if (!_dataLoaded || GroupedBookingsPanel == null) return;

            // An empty or whitespace search reuses _allBookings itself. Otherwise a booking
            // matches when its band name, venue name or event name contains the text, ignoring
            // case. A missing Band or Venue counts as no match.
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allBookings
                : _allBookings.Where(b =>
                    (b.Band?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (b.Venue?.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || b.EventName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

            if (ListCountText != null)
            {
                var total = _allBookings.Count;
                var shown = filtered.Count;
                // The plural follows the total, not the shown count. For example, 3 matches out of
                // 12 reads "Showing 3 of 12 bookings".
                ListCountText.Text = string.IsNullOrWhiteSpace(search)
                    ? $"{total} booking{(total == 1 ? "" : "s")}"
                    : $"Showing {shown} of {total} booking{(total == 1 ? "" : "s")}";
            }

            // Groups start expanded only while a search is active, so matches are visible at once.
            // An unfiltered list starts with every month collapsed.
            var expandAll = !string.IsNullOrWhiteSpace(search);
            BuildGroupedList(filtered, expandAll, reselectBookingId);
        }

        /// <summary>
        /// Replaces all children of GroupedBookingsPanel with one Expander per calendar month. Each
        /// Expander's header carries a count badge, and its content is a StackPanel of booking
        /// cards.
        /// </summary>
        private void BuildGroupedList(List<Booking> bookings, bool expandAll, int? reselectBookingId = null)
        {
            // Clearing discards the old cards, so the selected-card reference would point at a
            // removed element and is dropped as well.
            GroupedBookingsPanel.Children.Clear();
            _selectedCard = null;

            if (bookings.Count == 0)
            {
                // With no bookings, a single centred message replaces the groups and no Expanders
                // are created.
                GroupedBookingsPanel.Children.Add(new TextBlock
                {
                    Text = "No bookings found.",
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 24, 0, 0)
                });
                return;
            }

            // Groups by year and month together, so the same month in different years forms
            // separate sections. The sections are sorted chronologically.
            var grouped = bookings
                .GroupBy(b => new { b.EventDate.Year, b.EventDate.Month })
                .OrderBy(g => g.Key.Year)
                .ThenBy(g => g.Key.Month);

            foreach (var group in grouped)
            {
                // Builds the first day of the group's month only to format it as the full month
                // name and four-digit year. The invariant culture keeps the name in English.
                var monthName = new DateTime(group.Key.Year, group.Key.Month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
                var count = group.Count();

                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(new FontIcon
                {
                    Glyph = "\uE787",
                    FontSize = 14,
                    Foreground = (Brush)Application.Current.Resources["BookingsBrush"]
                });
                header.Children.Add(new TextBlock
                {
                    Text = monthName,
                    Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
                });
                header.Children.Add(new Border
                {
                    Background = (Brush)Application.Current.Resources["BookingsBrush"],
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 2, 8, 2),
                    Child = new TextBlock
                    {
                        Text = count.ToString(),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Colors.White)
                    }
                });

                var cardsPanel = new StackPanel { Spacing = 2 };
                // Cards inside a month are sorted by event date, so the order doesn't depend on
                // the order of the list passed in.
                foreach (var b in group.OrderBy(b => b.EventDate))
                {
                    cardsPanel.Children.Add(BuildBookingCard(b));
                }

                var expander = new Expander
                {
                    Header = header,
                    Content = cardsPanel,
                    IsExpanded = expandAll,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };

                GroupedBookingsPanel.Children.Add(expander);
            }

            // Re-selects only after every group has been added, because the search walks the
            // finished panel. If the filter has hidden that booking, nothing is selected.
            if (reselectBookingId.HasValue)
                ExpandAndSelectBooking(reselectBookingId.Value);
        }

        /// <summary>
        /// Builds one clickable card with three columns: a date tile, the artiste, venue and event
        /// names, and a status badge. Tag holds the booking id so ExpandAndSelectBooking can find
        /// the card later.
        /// </summary>
        private Border BuildBookingCard(Booking booking)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Colors.Transparent),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Tag = booking.Id
            };

            var cardGrid = new Grid();
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dateBlock = new Border
            {
                Background = (Brush)Application.Current.Resources["BookingsBrush"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 12, 0),
                MinWidth = 48,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The tile shows the day number over a three-letter upper-case month
                            // from the invariant culture, for example "7" over "MAR".
                            Text = booking.EventDate.Day.ToString(),
                            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                            Foreground = new SolidColorBrush(Colors.White),
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = booking.EventDate.ToString("MMM", CultureInfo.InvariantCulture).ToUpper(),
                            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                            Foreground = new SolidColorBrush(Colors.White),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                }
            };
            Grid.SetColumn(dateBlock, 0);

            var detailStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            detailStack.Children.Add(new TextBlock
            {
                Text = booking.Band?.Name ?? "Unknown Artiste",
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
            });
            detailStack.Children.Add(new TextBlock
            {
                Text = booking.Venue?.Name ?? "Unknown Venue",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            detailStack.Children.Add(new TextBlock
            {
                Text = booking.EventName,
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            Grid.SetColumn(detailStack, 1);

            var statusBadge = new Border
            {
                Background = StatusToBrush(booking.Status),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = booking.Status.ToString(),
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = new SolidColorBrush(Colors.White)
                }
            };
            Grid.SetColumn(statusBadge, 2);

            cardGrid.Children.Add(dateBlock);
            cardGrid.Children.Add(detailStack);
            cardGrid.Children.Add(statusBadge);

            card.Child = cardGrid;

            // Hover shading is skipped for the selected card, so moving the pointer across it
            // doesn't replace its selection colour.
            card.PointerEntered += (s, e) =>
            {
                if (card != _selectedCard)
                    card.Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"];
            };
            card.PointerExited += (s, e) =>
            {
                if (card != _selectedCard)
                    card.Background = new SolidColorBrush(Colors.Transparent);
            };

            // Looks the booking up again by id in the current _allBookings instead of using the
            // object captured when the card was built. If that id is no longer in the list, the
            // tap does nothing.
            card.Tapped += (s, e) =>
            {
                var fresh = _allBookings.FirstOrDefault(x => x.Id == booking.Id);
                if (fresh != null)
                    SelectCard(card, fresh);
            };

            return card;
        }

        /// <summary>
        /// Moves the highlight from the previous card to this one, records the booking, fills the
        /// pane and reveals it. In narrow mode, revealing the pane also hides the list.
        /// </summary>
        private void SelectCard(Border card, Booking booking)
        {
            if (_selectedCard != null)
                _selectedCard.Background = new SolidColorBrush(Colors.Transparent);

            _selectedCard = card;
            card.Background = (Brush)Application.Current.Resources["SubtleFillColorTertiaryBrush"];

            _selectedBooking = booking;
            ShowDetail(booking);
            ShowDetailsPanel();
        }

        /// <summary>
        /// Finds the booking in _allBookings, then scans each Expander's StackPanel for the card
        /// whose Tag equals the id. It expands that group and selects the card. It stops at the
        /// first match and does nothing when either lookup fails.
        /// </summary>
        private void ExpandAndSelectBooking(int bookingId)
        {
            var target = _allBookings.FirstOrDefault(b => b.Id == bookingId);
            if (target == null) return;

            foreach (var child in GroupedBookingsPanel.Children)
            {
                if (child is Expander expander)
                {
                    var panel = expander.Content as StackPanel;
                    if (panel == null) continue;
                    foreach (var item in panel.Children)
                    {
                        if (item is Border card && card.Tag is int id && id == bookingId)
                        {
                            expander.IsExpanded = true;
                            SelectCard(card, target);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps Confirmed, Provisional and Enquiry to fixed opaque colours. Every other status gets
        /// gray.
        /// </summary>
        private static SolidColorBrush StatusToBrush(BookingStatus status) => status switch
        {
            BookingStatus.Confirmed => new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 16)),
            BookingStatus.Provisional => new SolidColorBrush(ColorHelper.FromArgb(255, 202, 80, 16)),
            BookingStatus.Enquiry => new SolidColorBrush(ColorHelper.FromArgb(255, 0, 120, 212)),
            _ => new SolidColorBrush(Colors.Gray)
        };

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
        {
            // Ignores typing until the first load has finished, so the filter never runs against
            // an empty, not-yet-loaded list.
            if (!_dataLoaded) return;
            ApplyFilter(SearchBox.Text);
        }

        /// <summary>
        /// Copies the booking into the pane's controls. The whole body runs under _suppressEvents
        /// so the combo boxes, number box and toggles don't treat these assignments as edits.
        /// </summary>
        private void ShowDetail(Booking b)
        {
            _suppressEvents = true;

            ArtisteText.Text = b.Band?.Name ?? "Unknown Artiste";
            VenueText.Text = b.Venue?.Name ?? "Unknown Venue";
            EventNameText.Text = b.EventName;
            // Uses the invariant culture, so day and month names stay in English whatever the
            // system language.
            EventDateText.Text = b.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture);

            ArrivalTimeText.Text = FormatTime(b.ArrivalTime);
            StartTimeText.Text = FormatTime(b.StartTime);
            EndTimeText.Text = FormatTime(b.EndTime);

            // Only Enquiry, Provisional and Confirmed have items. Any other status shows as index
            // 0. The selection handler casts the index straight back to BookingStatus, so the item
            // order and the enum values have to line up.
            StatusComboBox.SelectedIndex = b.Status switch
            {
                BookingStatus.Enquiry => 0,
                BookingStatus.Provisional => 1,
                BookingStatus.Confirmed => 2,
                _ => 0
            };
            // Uses the enum value as the item index, so the combo box items must follow the
            // EnquirySource order.
            EnquirySourceComboBox.SelectedIndex = (int)b.EnquirySource;

            // N2 gives two decimals and group separators from the current culture. For example,
            // 1234.5 shows as "£1,234.50" under a UK culture.
            AgreedFeeText.Text = $"£{b.AgreedFee:N2}";
            CommissionPercentBox.Value = (double)b.CommissionPercent;
            UpdateCommissionAmountText(b);

            CommissionPaidCheckBox.IsOn = b.CommissionPaid;
            // The received date is shown only when the booking is marked paid and a date is
            // stored. Otherwise the text is cleared, so no value is left over from a previously
            // shown booking.
            CommissionPaidDateText.Text = b.CommissionPaid && b.CommissionPaidDate.HasValue
                ? $"Received {b.CommissionPaidDate.Value:dd MMM yyyy}" : string.Empty;
            VenuePaidCheckBox.IsOn = b.VenuePaidArtiste;
            VenuePaidDateText.Text = b.VenuePaidArtiste && b.VenuePaidDate.HasValue
                ? $"Paid {b.VenuePaidDate.Value:dd MMM yyyy}" : string.Empty;

            // Notes made of whitespace only count as empty and hide the notes area.
            if (!string.IsNullOrWhiteSpace(b.Notes))
            {
                NotesText.Text = b.Notes;
                NotesBorder.Visibility = Visibility.Visible;
            }
            else
            {
                NotesBorder.Visibility = Visibility.Collapsed;
            }

            _suppressEvents = false;
        }

        private void UpdateCommissionAmountText(Booking b)
        {
            CommissionAmountText.Text = $"£{b.CommissionAmount:N2}";
        }

        /// <summary>
        /// Recomputes the commission while the percentage is being edited, before anything is
        /// saved. A zero or negative fee or percentage gives 0. For example, a fee of 500 at 12.5
        /// percent gives 62.5, shown as "£62.50".
        /// </summary>
        private void UpdateCommissionAmountText(decimal agreedFee, decimal percent)
        {
            var amount = agreedFee > 0 && percent > 0 ? Math.Round(agreedFee * percent / 100m, 2) : 0m;
            CommissionAmountText.Text = $"£{amount:N2}";
        }

        private static string FormatTime(TimeSpan ts)
        {
            // Adds the span to today's midnight to get a formattable time. For example, 19:30
            // gives "7:30 PM" in English cultures; the AM/PM designator comes from the current
            // culture.
            return DateTime.Today.Add(ts).ToString("h:mm tt");
        }

        /// <summary>
        /// Returns null when the move is allowed and a message when it isn't. Staying on the same
        /// status is always allowed. Enquiry and Provisional can move to each other, to Confirmed
        /// or to Cancelled; Confirmed only to Completed or Cancelled. Completed, Cancelled and
        /// Rescheduled are final. For example, Provisional to Completed returns the Provisional
        /// message.
        /// </summary>
        private static string? ValidateStatusTransition(BookingStatus from, BookingStatus to)
        {
            if (from == to) return null;
            return from switch
            {
                BookingStatus.Enquiry => to is BookingStatus.Provisional or BookingStatus.Confirmed or BookingStatus.Cancelled
                    ? null : "An Enquiry can only move to Provisional, Confirmed, or Cancelled.",
                BookingStatus.Provisional => to is BookingStatus.Enquiry or BookingStatus.Confirmed or BookingStatus.Cancelled
                    ? null : "A Provisional booking can only move to Enquiry, Confirmed, or Cancelled.",
                BookingStatus.Confirmed => to is BookingStatus.Completed or BookingStatus.Cancelled
                    ? null : "A Confirmed booking can only move to Completed or Cancelled.",
                BookingStatus.Completed => "A Completed booking cannot change status.",
                BookingStatus.Cancelled => "A Cancelled booking cannot change status.",
                BookingStatus.Rescheduled => "A Rescheduled booking cannot change status.",
                _ => null
            };
        }

        private async void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            // Converts the selected index straight into a status value, the reverse of the mapping
            // in ShowDetail.
            var newStatus = (BookingStatus)StatusComboBox.SelectedIndex;

            var validationError = ValidateStatusTransition(_selectedBooking.Status, newStatus);
            if (validationError != null)
            {
                // Puts the combo box back to the stored status under suppression, so reverting
                // doesn't re-enter this handler. Then it explains the refusal in the info bar
                // instead of saving.
                _suppressEvents = true;
                StatusComboBox.SelectedIndex = _selectedBooking.Status switch
                {
                    BookingStatus.Enquiry => 0,
                    BookingStatus.Provisional => 1,
                    BookingStatus.Confirmed => 2,
                    _ => 0
                };
                _suppressEvents = false;
                CalendarWarningInfoBar.Severity = InfoBarSeverity.Error;
                CalendarWarningInfoBar.Title = "Invalid Status Change";
                CalendarWarningInfoBar.Message = validationError;
                CalendarWarningInfoBar.IsOpen = true;
                return;
            }

            // ConfirmedDate is set only the first time a booking becomes Confirmed, so confirming
            // it again keeps the original date.
            await PatchBookingAsync(b =>
            {
                b.Status = newStatus;
                if (newStatus == BookingStatus.Confirmed && !b.ConfirmedDate.HasValue)
                    b.ConfirmedDate = DateTime.Now;
            });

            if (newStatus == BookingStatus.Confirmed)
            {
                try
                {
                    // Runs after the patch, so the in-memory booking sent to the calendar already
                    // carries the new status. A calendar failure leaves the saved status in place
                    // and shows only a warning.
                    await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(_selectedBooking);
                }
                catch (Exception calEx)
                {
                    CalendarWarningInfoBar.Message = "Status saved, but the Google Calendar update failed: " + calEx.Message;
                    CalendarWarningInfoBar.IsOpen = true;
                }
            }

            // Rebuilds the list so the card's status badge reflects the change, which the
            // in-memory patch already made in _allBookings. It passes the id because the rebuild
            // drops the selected card, and re-selecting refills the pane.
            ApplyFilter(SearchBox.Text, _selectedBooking?.Id);
        }

        private async void EnquirySourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var src = (EnquirySource)EnquirySourceComboBox.SelectedIndex;
            await PatchBookingAsync(b => b.EnquirySource = src);
        }

        private void CommissionPercentBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            // A cleared NumberBox reports NaN, which is treated as 0 percent.
            var pct = double.IsNaN(args.NewValue) ? 0 : args.NewValue;
            UpdateCommissionAmountText(_selectedBooking.AgreedFee, (decimal)pct);

            // The commission text updates at once. The database write is queued on the dispatcher
            // with the percentage captured now, so it happens after the current event returns.
            DispatcherQueue.TryEnqueue(async () =>
            {
                await PatchBookingAsync(b => b.CommissionPercent = (decimal)pct);
            });
        }

        /// <summary>
        /// Handles the commission toggle. The control has already changed state when this runs, so
        /// IsOn is the requested new value.
        /// </summary>
        private async void CommissionPaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = CommissionPaidCheckBox.IsOn;
            var msg = paid
                ? "Mark commission as received? This will record today's date."
                : "Mark commission as not received? This will clear the received date.";
            if (!await ConfirmAsync("Commission Payment", msg))
            {
                _suppressEvents = true;
                // The user declined, so the toggle is flipped back under suppression and nothing
                // is saved.
                CommissionPaidCheckBox.IsOn = !paid;
                _suppressEvents = false;
                return;
            }
            await PatchBookingAsync(b =>
            {
                // A date is recorded only on a change from unpaid to paid, so saving paid again
                // keeps the earlier date. Marking unpaid always clears the date.
                if (paid && !b.CommissionPaid) b.CommissionPaidDate = DateTime.Now;
                else if (!paid) b.CommissionPaidDate = null;
                b.CommissionPaid = paid;
            });
            CommissionPaidDateText.Text = paid ? $"Received {DateTime.Now:dd MMM yyyy}" : string.Empty;
        }

        /// <summary>
        /// Works the same way as the commission toggle, but for whether the venue has paid the
        /// artiste and the date of that payment.
        /// </summary>
        private async void VenuePaidCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents || _selectedBooking == null) return;
            var paid = VenuePaidCheckBox.IsOn;
            var msg = paid
                ? "Mark venue as having paid the artiste? This will record today's date."
                : "Mark venue payment as not received? This will clear the payment date.";
            if (!await ConfirmAsync("Venue Payment", msg))
            {
                _suppressEvents = true;
                VenuePaidCheckBox.IsOn = !paid;
                _suppressEvents = false;
                return;
            }
            await PatchBookingAsync(b =>
            {
                if (paid && !b.VenuePaidArtiste) b.VenuePaidDate = DateTime.Now;
                else if (!paid) b.VenuePaidDate = null;
                b.VenuePaidArtiste = paid;
            });
            VenuePaidDateText.Text = paid ? $"Paid {DateTime.Now:dd MMM yyyy}" : string.Empty;
        }

        /// <summary>
        /// Loads the selected booking by id in a new context, applies the change, saves it, and
        /// then applies the same change to the in-memory object. The change therefore runs twice,
        /// on two separate objects, and should give the same result both times. The target is
        /// captured before any await, so the booking that was selected at the start is the one
        /// updated even if the selection changes meanwhile.
        /// </summary>
        private async Task PatchBookingAsync(Action<Booking> patch)
        {
            if (_selectedBooking == null) return;
            var target = _selectedBooking;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;
                var booking = await context.Bookings.FindAsync(target.Id);
                // If the context can't be created or the row no longer exists, neither copy is
                // changed.
                if (booking == null) return;
                patch(booking);
                await context.SaveChangesAsync();

                // Reflect whatever the mutator just changed onto the in-memory
                // selection too, so the detail panel stays consistent.
                patch(target);
            }
            catch (Exception ex)
            {
                // If saving throws, the in-memory patch after SaveChangesAsync never runs, so the
                // pane and the list keep the values that were last loaded.
                await ShowDialog("Save Error", ex.Message);
            }
        }

        /// <summary>
        /// Asks for a new date and then, in one save, marks the current booking Rescheduled and
        /// adds a Confirmed copy on the new date. It then moves the calendar events and reloads the
        /// list.
        /// </summary>
        private async void RescheduleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBooking == null) return;

            var datePicker = new CalendarDatePicker
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Date = _selectedBooking.EventDate.AddDays(7)
            };

            var dialog = new ContentDialog
            {
                Title = "Reschedule Booking",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"Select the new date for:\n{_selectedBooking.EventName}\n{_selectedBooking.Band?.Name} @ {_selectedBooking.Venue?.Name}",
                            TextWrapping = TextWrapping.Wrap,
                            Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                        },
                        new TextBlock
                        {
                            Text = "A new booking will be created with all details copied. The original booking will be marked as Rescheduled.",
                            TextWrapping = TextWrapping.Wrap,
                            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                            Foreground = (Brush)Application.Current.Resources["AccentBrush"]
                        },
                        datePicker
                    }
                },
                PrimaryButtonText = "Create Rescheduled Booking",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            var newDate = datePicker.Date;
            if (!newDate.HasValue)
            {
                await ShowDialog("No Date Selected", "Please pick a date for the rescheduled booking.");
                return;
            }

            var chosenDate = newDate.Value.DateTime;

            // Compares dates only, so the same day at a different time is still refused.
            if (chosenDate.Date == _selectedBooking.EventDate.Date)
            {
                await ShowDialog("Same Date", "The new date is the same as the original. Please choose a different date.");
                return;
            }

            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;

                var original = await context.Bookings.FindAsync(_selectedBooking.Id);
                if (original == null) return;

                // Mark original as rescheduled
                original.Status = BookingStatus.Rescheduled;

                // The copy keeps the band, venue, times, fee and commission terms, but starts with
                // both payment flags cleared. RescheduledFromId links it back to the original.
                var newBooking = new Booking
                {
                    BandId = original.BandId,
                    VenueId = original.VenueId,
                    EventDate = chosenDate,
                    ArrivalTime = original.ArrivalTime,
                    StartTime = original.StartTime,
                    EndTime = original.EndTime,
                    EventName = original.EventName,
                    AgreedFee = original.AgreedFee,
                    CommissionPercent = original.CommissionPercent,
                    CommissionFlat = original.CommissionFlat,
                    CommissionPaid = false,
                    VenuePaidArtiste = false,
                    EnquirySource = original.EnquirySource,
                    Status = BookingStatus.Confirmed,
                    EnquiryDate = DateTime.Now,
                    ConfirmedDate = DateTime.Now,
                    SpecialRequirements = original.SpecialRequirements,
                    Notes = $"[Rescheduled from {original.EventDate:dd MMM yyyy}]\n{original.Notes}".Trim(),
                    RescheduledFromId = original.Id
                };

                context.Bookings.Add(newBooking);
                // A single SaveChangesAsync writes both the status change on the original and the
                // insert of the copy.
                await context.SaveChangesAsync();

                // Push to Google Calendar: delete the original's events and
                // create events for the new date.
                try
                {
                    // The new booking's Band and Venue are filled in before the calendar push so
                    // the event has names to show. They are looked up by the ids of the selected
                    // booking, which the copy shares.
                    newBooking.Band = (await context.Bands.FindAsync(_selectedBooking.BandId))!;
                    newBooking.Venue = (await context.Venues.FindAsync(_selectedBooking.VenueId))!;

                    await GoogleCalendarService.Instance.RemoveBookingFromCalendarsAsync(_selectedBooking);
                    await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(newBooking);
                }
                catch (Exception calEx)
                {
                    // A calendar failure doesn't undo the database changes. It only shows a
                    // warning.
                    CalendarWarningInfoBar.Message = "Booking rescheduled, but the Google Calendar update failed: " + calEx.Message;
                    CalendarWarningInfoBar.IsOpen = true;
                }

                await ShowDialog("Rescheduled",
                    $"A new booking has been created for {chosenDate:dddd dd MMMM yyyy}.\n\n" +
                    $"The original ({_selectedBooking.EventDate:dd MMM yyyy}) has been marked as Rescheduled.");

                // Not awaited. The reload runs while the pane closes, and its query now leaves out
                // the original because it is Rescheduled.
                LoadData();
                HideDetailsPanel();
            }
            catch (Exception ex)
            {
                await ShowDialog("Reschedule Failed", ex.Message);
            }
        }

        private void OpenFullRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same one-shot static handoff on the target page that this page reads in
            // LoadData. A null id means no preselection.
            BookingsPage.SelectBookingIdOnNextLoad = _selectedBooking?.Id;
            Frame?.Navigate(typeof(BookingsPage));
        }

        /// <summary>
        /// Reloads the booking with its Sessions as well as Band and Venue, asks PrintService for a
        /// confirmation file, and opens that file with the system's default handler for its type.
        /// </summary>
        private async void PrintConfirmationButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBooking == null) return;
            try
            {
                using var context = DatabaseService.Instance.GetContext();
                if (context == null) return;
                var booking = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Include(b => b.Sessions)
                    .FirstOrDefaultAsync(b => b.Id == _selectedBooking.Id);
                if (booking == null) return;

                var path = PrintService.Instance.GenerateBookingConfirmation(booking);
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                await Launcher.LaunchFileAsync(file);
            }
            catch (Exception ex)
            {
                await ShowDialog("Print Error", $"Failed to generate the booking confirmation:\n{ex.Message}");
            }
        }

        private void NavPill_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the sender is a ToggleButton carrying a string Tag.
            if (sender is ToggleButton tb && tb.Tag is string tag)
                MainWindow.NavigateToTag(this, tag);
        }

        /// <summary>
        /// Treats the app window as narrow below 900 units wide. If the window isn't available, the
        /// page is treated as wide.
        /// </summary>
        private bool IsNarrowMode()
        {
            var window = ((App)Application.Current).Window;
            if (window == null)
                return false;
            return window.Bounds.Width < 900;
        }

        /// <summary>
        /// Always swaps the empty placeholder for the details. In narrow mode it also collapses the
        /// list column to zero width and gives the pane the full width, with a button to return.
        /// </summary>
        private void ShowDetailsPanel()
        {
            EmptyState.Visibility = Visibility.Collapsed;
            DetailsScrollViewer.Visibility = Visibility.Visible;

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

        /// <summary>
        /// Reverses ShowDetailsPanel. In narrow mode the list takes the full width again and the
        /// back button is hidden.
        /// </summary>
        private void HideDetailsPanel()
        {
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
        }

        /// <summary>
        /// Clears the highlight and both selection fields before hiding the pane, so no later edit
        /// handler can act on a booking that is no longer shown.
        /// </summary>
        private void BackToListButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCard != null)
                _selectedCard.Background = new SolidColorBrush(Colors.Transparent);
            _selectedCard = null;
            _selectedBooking = null;
            HideDetailsPanel();
        }

        /// <summary>
        /// Shows a dialog with a single OK button. XamlRoot is set because a ContentDialog needs it
        /// to know where to display.
        /// </summary>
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

        /// <summary>
        /// Returns true only when the primary Yes button is pressed. Closing the dialog any other
        /// way counts as No.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                PrimaryButtonText = "Yes",
                CloseButtonText = "No",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }

        private void FocusSearchAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            SearchBox.Focus(FocusState.Programmatic);
            args.Handled = true;
        }

        /// <summary>
        /// Acts only while the details are visible. Otherwise the key is left unhandled so other
        /// handlers can still respond to it.
        /// </summary>
        private void BackToListAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            if (DetailsScrollViewer.Visibility == Visibility.Visible)
            {
                BackToListButton_Click(this, new RoutedEventArgs());
                args.Handled = true;
            }
        }
    }
}
