/*
 * Shows a month or week calendar of bookings in a grid and opens a detail dialog when a booking is
 * tapped. The constructor and the navigation and view-mode handlers change the displayed month or
 * week, then call LoadAndRender. LoadAndRender queries the bookings in the visible date range,
 * caches them in _bookings and _bookingLookup, and calls RenderMonthView or RenderWeekView. Those
 * build day cells and booking chips through CreateDayCell and CreateBookingChip. A tapped chip
 * carries its booking Id in Tag, which is looked up in _bookingLookup to build the dialog, and the
 * dialog's buttons can navigate to other booking pages.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyroTec.Pages
{
    public sealed partial class DiaryPage : Page
    {
        /// <summary>
        /// Navigation moves this only in whole months, so it stays on the first day of a month.
        /// Each entry point builds it at midnight.
        /// </summary>
        private DateTime _currentMonth;      // First day of displayed month
        /// <summary>
        /// Kept at midnight by GetMondayOfWeek, so AddDays steps stay aligned to week boundaries.
        /// </summary>
        private DateTime _currentWeekStart;  // Monday of displayed week
        private bool _isMonthView = true;
        /// <summary>
        /// Holds the bookings from the latest accepted load, sorted by StartTime. It is replaced
        /// wholesale on each load and never mutated in place.
        /// </summary>
        private List<Booking> _bookings = new();
        /// <summary>
        /// Maps Id to booking for BookingChip_Tapped. Chips store only the Id in Tag, so the dialog
        /// always reads the booking from the most recent load.
        /// </summary>
        private Dictionary<int, Booking> _bookingLookup = new();
        /// <summary>
        /// Incremented at the start of every load. A load whose captured value no longer matches
        /// after its await has been superseded and discards its results.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        /// Status colours are shared static brushes. Chips reuse their RGB with a low alpha for the
        /// chip background, and StatusToBrush falls back to DefaultBrush for any other status.
        /// </summary>
        private static readonly SolidColorBrush ConfirmedBrush = new(ColorHelper.FromArgb(255, 16, 124, 16));
        private static readonly SolidColorBrush ProvisionalBrush = new(ColorHelper.FromArgb(255, 202, 80, 16));
        private static readonly SolidColorBrush EnquiryBrush = new(ColorHelper.FromArgb(255, 0, 120, 212));
        private static readonly SolidColorBrush CompletedBrush = new(ColorHelper.FromArgb(255, 76, 175, 80));
        private static readonly SolidColorBrush DefaultBrush = new(Colors.Gray);

        public DiaryPage()
        {
            // InitializeComponent must run first, because the following calls write to the named
            // XAML elements.
            this.InitializeComponent();
            _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _currentWeekStart = GetMondayOfWeek(DateTime.Today);
            BuildDayHeaders();
            BuildStatusLegend();
            // Started without awaiting because a constructor cannot await. Errors are caught
            // inside LoadAndRender and shown in SubtitleText rather than escaping.
            _ = LoadAndRender();
        }

        private static DateTime GetMondayOfWeek(DateTime date)
        {
            // Distance back to Monday, with +7 keeping the result non-negative before the modulo.
            // Sunday gives (0 - 1 + 7) % 7 = 6 days back, and Monday gives 0.
            int diff = ((int)date.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            return date.AddDays(-diff).Date;
        }

        private static DateTime GetGridStartDate(DateTime firstOfMonth)
        {
            // Same Monday offset as GetMondayOfWeek. It skips .Date because callers pass a
            // first-of-month value built at midnight.
            int offset = ((int)firstOfMonth.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            return firstOfMonth.AddDays(-offset);
        }

        /// <summary>
        /// Returns an exclusive end: the day after the last grid cell. For a 31-day month starting
        /// on a Sunday, the offset is 6, totalDays = 30 + 6 + 1 = 37, weeks = ceil(37 / 7) = 6, and
        /// the end is grid start + 42 days.
        /// </summary>
        private static DateTime GetGridEndDate(DateTime firstOfMonth)
        {
            var lastDay = firstOfMonth.AddMonths(1).AddDays(-1);
            int totalDays = (lastDay - GetGridStartDate(firstOfMonth)).Days + 1;
            int weeks = (int)Math.Ceiling(totalDays / 7.0);
            return GetGridStartDate(firstOfMonth).AddDays(weeks * 7);
        }

        /// <summary>
        /// Repeats the row arithmetic of GetGridEndDate. The two must agree, or the rendered grid
        /// would show days outside the queried range with no bookings.
        /// </summary>
        private static int GetWeekRowCount(DateTime firstOfMonth)
        {
            int offset = ((int)firstOfMonth.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            var gridStart = firstOfMonth.AddDays(-offset);
            var lastDay = firstOfMonth.AddMonths(1).AddDays(-1);
            int totalDays = (lastDay - gridStart).Days + 1;
            return (int)Math.Ceiling(totalDays / 7.0);
        }

        private void BuildDayHeaders()
        {
            // Both collections are cleared first so a repeated call does not stack duplicate
            // columns and labels.
            DayHeaderGrid.ColumnDefinitions.Clear();
            DayHeaderGrid.Children.Clear();
            string[] days = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

            for (int i = 0; i < 7; i++)
            {
                DayHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                var txt = new TextBlock
                {
                    Text = days[i],
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = i >= 5
                        ? (Brush)Application.Current.Resources["BookingsBrush"]
                        : (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                };
                Grid.SetColumn(txt, i);
                DayHeaderGrid.Children.Add(txt);
            }
        }

        private void BuildStatusLegend()
        {
            // Lists only the four statuses that have their own brush.
            var items = new[]
            {
                ("Confirmed", ConfirmedBrush),
                ("Provisional", ProvisionalBrush),
                ("Enquiry", EnquiryBrush),
                ("Completed", CompletedBrush)
            };

            foreach (var (label, brush) in items)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                sp.Children.Add(new Border
                {
                    Width = 12,
                    Height = 12,
                    Background = brush,
                    CornerRadius = new CornerRadius(2),
                    VerticalAlignment = VerticalAlignment.Center
                });
                sp.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                StatusLegendPanel.Children.Add(sp);
            }
        }

        private async System.Threading.Tasks.Task LoadAndRender()
        {
            try
            {
                // The version is captured before the await so the later comparison can detect a
                // newer call made in the meantime.
                int loadVersion = ++_loadVersion;
                using var context = DatabaseService.Instance.GetContext();
                // A null context returns silently, so the previous grid and subtitle stay on
                // screen.
                if (context == null) return;

                DateTime rangeStart, rangeEnd;
                // Both branches give a half-open range [rangeStart, rangeEnd) that matches the <
                // test in the query. Month view covers the whole grid, including the leading and
                // trailing days of neighbouring months.
                if (_isMonthView)
                {
                    rangeStart = GetGridStartDate(_currentMonth);
                    rangeEnd = GetGridEndDate(_currentMonth);
                }
                else
                {
                    rangeStart = _currentWeekStart;
                    rangeEnd = _currentWeekStart.AddDays(7);
                }

                // Cancelled and Rescheduled bookings are filtered out in the database, so they
                // never reach the grid, the lookup or the booking count.
                var bookings = await context.Bookings
                    .Include(b => b.Band)
                    .Include(b => b.Venue)
                    .Where(b => b.EventDate >= rangeStart && b.EventDate < rangeEnd
                        && b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled)
                    .ToListAsync();

                // A newer load has started while this one was awaiting the query, so this result
                // is stale and must not overwrite the newer grid.
                if (loadVersion != _loadVersion) return;

                _bookings = bookings.OrderBy(b => b.StartTime).ToList();

                // ToDictionary throws on a duplicate Id. That exception would be caught below and
                // reported in the subtitle.
                _bookingLookup = _bookings.ToDictionary(b => b.Id);

                if (_isMonthView)
                    RenderMonthView();
                else
                    RenderWeekView();

                // Counts the bookings in the whole queried range. In month view this includes the
                // visible days of adjacent months.
                SubtitleText.Text = _bookings.Count == 0
                    ? "No bookings in this period"
                    : _bookings.Count == 1
                        ? "1 booking"
                        : $"{_bookings.Count} bookings";
            }
            catch (Exception ex)
            {
                // Any failure in the query or in rendering replaces the subtitle with the
                // exception message. The previous grid may already be partly rebuilt when this
                // happens.
                SubtitleText.Text = "Error loading diary: " + ex.Message;
            }
        }

        private void RenderMonthView()
        {
            CalendarGrid.Children.Clear();
            CalendarGrid.RowDefinitions.Clear();
            CalendarGrid.ColumnDefinitions.Clear();

            // Uses the invariant culture, so month names stay in English whatever the system
            // culture is.
            MonthYearTitle.Text = _currentMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

            for (int c = 0; c < 7; c++)
            {
                CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }

            int weekRows = GetWeekRowCount(_currentMonth);
            for (int r = 0; r < weekRows; r++)
            {
                // Each row is star-sized to share the height. MinHeight of 100 keeps room for
                // three chips plus the overflow line.
                CalendarGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Star),
                    MinHeight = 100
                });
            }

            var gridStart = GetGridStartDate(_currentMonth);
            // Groups by calendar day, ignoring any time part, so CreateDayCell can match on
            // date.Date. The inner sort keeps cells in StartTime order.
            var bookingsByDate = _bookings
                .GroupBy(b => b.EventDate.Date)
                .ToDictionary(g => g.Key, g => g.OrderBy(b => b.StartTime).ToList());

            for (int row = 0; row < weekRows; row++)
            {
                for (int col = 0; col < 7; col++)
                {
                    // Cell index = row * 7 + col from the Monday grid start, so each column stays
                    // on one weekday.
                    var date = gridStart.AddDays(row * 7 + col);
                    var dayCell = CreateDayCell(date, bookingsByDate, isMonthView: true);
                    Grid.SetRow(dayCell, row);
                    Grid.SetColumn(dayCell, col);
                    CalendarGrid.Children.Add(dayCell);
                }
            }
        }

        private void RenderWeekView()
        {
            CalendarGrid.Children.Clear();
            CalendarGrid.RowDefinitions.Clear();
            CalendarGrid.ColumnDefinitions.Clear();

            var weekEnd = _currentWeekStart.AddDays(6);
            // Uses the current culture, unlike the invariant month title. A week inside one month
            // prints the month once; a week crossing months prints both abbreviated months.
            MonthYearTitle.Text = _currentWeekStart.Month == weekEnd.Month
                ? $"Week of {_currentWeekStart:dd} – {weekEnd:dd MMMM yyyy}"
                : $"Week of {_currentWeekStart:dd MMM} – {weekEnd:dd MMM yyyy}";

            for (int c = 0; c < 7; c++)
            {
                CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }

            // A single tall row. MinHeight of 400 leaves room for up to ten detailed chips per
            // day.
            CalendarGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = 400
            });

            var bookingsByDate = _bookings
                .GroupBy(b => b.EventDate.Date)
                .ToDictionary(g => g.Key, g => g.OrderBy(b => b.StartTime).ToList());

            for (int col = 0; col < 7; col++)
            {
                var date = _currentWeekStart.AddDays(col);
                var dayCell = CreateDayCell(date, bookingsByDate, isMonthView: false);
                Grid.SetRow(dayCell, 0);
                Grid.SetColumn(dayCell, col);
                CalendarGrid.Children.Add(dayCell);
            }
        }

        private Border CreateDayCell(DateTime date, Dictionary<DateTime, List<Booking>> bookingsByDate, bool isMonthView)
        {
            bool isToday = date.Date == DateTime.Today;
            // Compares month and year, not the month alone, so the same month in another year
            // counts as outside.
            bool isCurrentMonth = date.Month == _currentMonth.Month && date.Year == _currentMonth.Year;

            var cell = new Border
            {
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(40, 128, 128, 128)),
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(1),
                Padding = new Thickness(4),
                Background = isToday
                    ? new SolidColorBrush(ColorHelper.FromArgb(20, 135, 100, 184))
                    : _isMonthView && !isCurrentMonth
                        ? new SolidColorBrush(ColorHelper.FromArgb(15, 128, 128, 128))
                        : new SolidColorBrush(Colors.Transparent)
            };

            var panel = new StackPanel { Spacing = 2 };

            var dateText = new TextBlock
            {
                Text = date.Day.ToString(),
                FontSize = 13,
                FontWeight = isToday ? FontWeights.Bold : FontWeights.Normal,
                Margin = new Thickness(2, 0, 0, 2)
            };

            // Today's number is drawn white inside a round badge in place of the plain text; other
            // days use the primary text brush, or a faded grey outside the month.
            if (isToday)
            {
                dateText.Foreground = new SolidColorBrush(Colors.White);
                dateText.HorizontalAlignment = HorizontalAlignment.Center;
                dateText.VerticalAlignment = VerticalAlignment.Center;
                dateText.Margin = new Thickness(0);

                var badge = new Border
                {
                    Background = (Brush)Application.Current.Resources["BookingsBrush"],
                    CornerRadius = new CornerRadius(12),
                    Width = 24,
                    Height = 24,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 2),
                    Child = dateText
                };
                panel.Children.Add(badge);
            }
            else
            {
                dateText.Foreground = _isMonthView && !isCurrentMonth
                    ? new SolidColorBrush(ColorHelper.FromArgb(100, 128, 128, 128))
                    : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
                panel.Children.Add(dateText);
            }

            if (bookingsByDate.TryGetValue(date.Date, out var dayBookings))
            {
                // Month cells show at most 3 chips and week cells 10. For example, 5 bookings in a
                // month cell give 3 chips followed by "+2 more".
                int maxVisible = isMonthView ? 3 : 10;
                int shown = 0;
                foreach (var booking in dayBookings)
                {
                    if (shown >= maxVisible)
                    {
                        var more = new TextBlock
                        {
                            Text = $"+{dayBookings.Count - shown} more",
                            FontSize = 11,
                            Foreground = (Brush)Application.Current.Resources["BookingsBrush"],
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(2, 0, 0, 0)
                        };
                        panel.Children.Add(more);
                        // Stops after adding the overflow line, so the remaining bookings get no
                        // chips.
                        break;
                    }

                    var chip = CreateBookingChip(booking, isMonthView);
                    panel.Children.Add(chip);
                    shown++;
                }
            }

            cell.Child = panel;
            return cell;
        }

        private Border CreateBookingChip(Booking booking, bool isMonthView)
        {
            var statusBrush = StatusToBrush(booking.Status);
            // The background reuses the status colour at alpha 30, and a 2-pixel left border in
            // the full colour marks the status. Tag carries only the Id, which is resolved later
            // through _bookingLookup.
            var chip = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(30, statusBrush.Color.R, statusBrush.Color.G, statusBrush.Color.B)),
                BorderBrush = statusBrush,
                BorderThickness = new Thickness(2, 0, 0, 0),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 1, 0, 0),
                Tag = booking.Id
            };

            var content = new StackPanel();

            // Month chips show the band and a short status code. Week chips add the venue, the
            // time range and the full status name.
            if (isMonthView)
            {
                content.Children.Add(new TextBlock
                {
                    Text = booking.Band?.Name ?? "Unknown",
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1
                });
                content.Children.Add(new TextBlock
                {
                    Text = StatusAbbreviation(booking.Status),
                    FontSize = 9,
                    Opacity = 0.85,
                    Foreground = statusBrush
                });
            }
            else
            {
                content.Children.Add(new TextBlock
                {
                    Text = booking.Band?.Name ?? "Unknown",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1
                });
                content.Children.Add(new TextBlock
                {
                    Text = booking.Venue?.Name ?? "Unknown",
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1
                });
                content.Children.Add(new TextBlock
                {
                    Text = FormatTime(booking.StartTime) + " – " + FormatTime(booking.EndTime),
                    FontSize = 10,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                });
                content.Children.Add(new TextBlock
                {
                    Text = booking.Status.ToString(),
                    FontSize = 10,
                    Foreground = statusBrush,
                    FontWeight = FontWeights.SemiBold
                });
            }

            chip.Child = content;

            // The fee is appended only when positive, rounded to whole pounds by N0. The dialog
            // shows two decimals instead.
            ToolTipService.SetToolTip(chip,
                $"{booking.Band?.Name}\n{booking.Venue?.Name}\n{FormatTime(booking.StartTime)} – {FormatTime(booking.EndTime)}\n{booking.Status}" +
                (booking.AgreedFee > 0 ? $" | £{booking.AgreedFee:N0}" : ""));

            chip.Tapped += BookingChip_Tapped;
            // Hover feedback dims the chip to 0.7 opacity and restores it to 1.0 when the pointer
            // leaves.
            chip.PointerEntered += (s, e) => { if (s is Border b) b.Opacity = 0.7; };
            chip.PointerExited += (s, e) => { if (s is Border b) b.Opacity = 1.0; };

            return chip;
        }

        private async void BookingChip_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Ignores a sender without an int Tag, and ignores an Id that is missing from the
            // latest lookup.
            if (sender is not Border b || b.Tag is not int bookingId) return;
            if (!_bookingLookup.TryGetValue(bookingId, out var booking)) return;

            var content = new StackPanel { Spacing = 8, MinWidth = 300 };

            // Status badge
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            statusRow.Children.Add(new Border
            {
                Background = StatusToBrush(booking.Status),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = booking.Status.ToString(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 12
                }
            });
            if (booking.AgreedFee > 0)
            {
                statusRow.Children.Add(new TextBlock
                {
                    Text = $"£{booking.AgreedFee:N2}",
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            content.Children.Add(statusRow);

            // Details
            AddDetailRow(content, "Venue", booking.Venue?.Name ?? "Unknown");
            // The Event row is added only when the event name has visible text.
            if (!string.IsNullOrWhiteSpace(booking.EventName))
                AddDetailRow(content, "Event", booking.EventName);
            AddDetailRow(content, "Date", booking.EventDate.ToString("dddd dd MMMM yyyy", CultureInfo.InvariantCulture));
            AddDetailRow(content, "Time", FormatTime(booking.StartTime) + " – " + FormatTime(booking.EndTime));

            // XamlRoot must be set for a ContentDialog to show. Close is the default, so pressing
            // Enter dismisses without navigating.
            var dlg = new ContentDialog
            {
                Title = booking.Band?.Name ?? "Unknown Artiste",
                Content = content,
                PrimaryButtonText = "View Record",
                SecondaryButtonText = "Edit All Fields",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRootHelper.Get(this)
            };

            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The static selection is set before Navigate, so the value is already in place
                // when the target page is created. If Frame is null, no navigation happens.
                BookingsCurrentPage.SelectBookingIdOnNextLoad = bookingId;
                Frame?.Navigate(typeof(BookingsCurrentPage));
            }
            else if (result == ContentDialogResult.Secondary)
            {
                BookingsPage.SelectBookingIdOnNextLoad = bookingId;
                Frame?.Navigate(typeof(BookingsPage));
            }
        }

        private static void AddDetailRow(StackPanel parent, string label, string value)
        {
            // Puts a small grey label above a bold value.
            var sp = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            sp.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Brush
            });
            sp.Children.Add(new TextBlock
            {
                Text = value,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13
            });
            parent.Children.Add(sp);
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves only the active view's position. The other view keeps its own position until
            // ViewMode_Click realigns it.
            if (_isMonthView)
                _currentMonth = _currentMonth.AddMonths(-1);
            else
                _currentWeekStart = _currentWeekStart.AddDays(-7);

            // The load is fire-and-forget. Quick repeated clicks start overlapping loads, and
            // only the most recently started one sets the grid.
            _ = LoadAndRender();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isMonthView)
                _currentMonth = _currentMonth.AddMonths(1);
            else
                _currentWeekStart = _currentWeekStart.AddDays(7);

            _ = LoadAndRender();
        }

        /// <summary>
        /// Resets both month and week positions, whichever view is active.
        /// </summary>
        private void TodayButton_Click(object sender, RoutedEventArgs e)
        {
            _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _currentWeekStart = GetMondayOfWeek(DateTime.Today);
            _ = LoadAndRender();
        }

        private void ViewMode_Click(object sender, RoutedEventArgs e)
        {
            bool wasMonth = _isMonthView;
            // Reads the radio state after the click. Re-clicking the already selected mode leaves
            // the flag unchanged and skips a reload.
            _isMonthView = MonthViewRadio.IsChecked == true;

            if (_isMonthView != wasMonth)
            {
                // Switching to week view jumps to the current week. Switching back to month view
                // takes the month of the displayed week's Monday, so a week crossing two months
                // returns to the earlier month.
                if (!_isMonthView)
                    _currentWeekStart = GetMondayOfWeek(DateTime.Today);
                else
                    _currentMonth = new DateTime(_currentWeekStart.Year, _currentWeekStart.Month, 1);

                _ = LoadAndRender();
            }
        }

        /// <summary>
        /// Cancelled, Rescheduled and any other status fall back to the grey DefaultBrush.
        /// </summary>
        private static SolidColorBrush StatusToBrush(BookingStatus status)
        {
            return status switch
            {
                BookingStatus.Confirmed => ConfirmedBrush,
                BookingStatus.Provisional => ProvisionalBrush,
                BookingStatus.Enquiry => EnquiryBrush,
                BookingStatus.Completed => CompletedBrush,
                _ => DefaultBrush
            };
        }

        /// <summary>
        /// Any status without an explicit code falls back to its enum name.
        /// </summary>
        private static string StatusAbbreviation(BookingStatus status)
        {
            return status switch
            {
                BookingStatus.Confirmed => "Conf.",
                BookingStatus.Provisional => "Prov.",
                BookingStatus.Enquiry => "Enq.",
                BookingStatus.Completed => "Done",
                BookingStatus.Cancelled => "Canc.",
                BookingStatus.Rescheduled => "Resch.",
                _ => status.ToString()
            };
        }

        private static string FormatTime(TimeSpan ts)
        {
            // The TimeSpan is added to midnight only to format it, with the AM/PM marker taken
            // from the current culture. In an English culture, 19:30 prints as "7:30 PM", and a
            // span of 24 hours or more wraps into the next day.
            return DateTime.Today.Add(ts).ToString("h:mm tt");
        }
    }
}
