/*
 * Builds a dashboard of booking statistics, an upcoming-bookings list and a recent-activity list,
 * then wires its cards and buttons to navigation. LoadDashboardData runs each query in turn on one
 * database context and writes the results into the page's text blocks and lists. It runs on
 * construction, every five minutes while the page is loaded, and from the refresh button.
 * RefreshUpcomingBookings is called by the full load, which lends it the open context, and also
 * runs alone with its own context when the range combo box changes. Some navigation handlers set a
 * static field on the target page type before navigating.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CyroTec.Pages;

public sealed partial class DashboardPage : Page
{
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set to true only after a load succeeds. Until then each load shows the loading panel and
    /// hides the content, so later timer refreshes update the page without flashing. A failed first
    /// load leaves it false, so the next attempt shows the spinner again.
    /// </summary>
    private bool _initialLoadComplete;

    public DashboardPage()
    {
        InitializeComponent();

        // Set up timer for 5-minute refresh interval
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        // The handler is async void and catches all of its own exceptions, so a failing tick only
        // opens the error bar.
        _refreshTimer.Tick += (_, _) => LoadDashboardData();

        // Start timer when page is loaded and stop when unloaded
        Loaded += (_, _) => _refreshTimer.Start();
        // Stopping on Unloaded means no queries run while the page is off screen; Loaded starts
        // the timer again.
        Unloaded += (_, _) => _refreshTimer.Stop();

        // Starts the first load before Loaded fires; the call returns at its first await and the
        // rest runs on the UI thread.
        LoadDashboardData();
    }

    /// <summary>
    /// Every exception from the queries, including those from RefreshUpcomingBookings, lands in the
    /// catch below, which shows placeholders instead of partial figures.
    /// </summary>
    private async void LoadDashboardData()
    {
        try
        {
            if (!_initialLoadComplete)
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ContentScrollViewer.Visibility = Visibility.Collapsed;
            }

            // The context lives until the method ends, so it stays open while
            // RefreshUpcomingBookings borrows it.
            using var context = DatabaseService.Instance.GetContext();
            
            // Calculate financial year boundaries
            var today = DateTime.Today;
            // The financial year starts on 1 April: a day in February gives a start on 1 April of
            // the previous year, and fyEnd, one year later, is an exclusive bound.
            var fyStart = today.Month >= 4 
                ? new DateTime(today.Year, 4, 1) 
                : new DateTime(today.Year - 1, 4, 1);
            var fyEnd = fyStart.AddYears(1);

            // Total Bookings (all time)
            int totalBookings = await context.Bookings.CountAsync();
            // N0 adds group separators from the current culture, so 1234 shows as "1,234" where
            // the comma is the separator.
            TotalBookingsText.Text = totalBookings.ToString("N0");

            // Active Artistes count
            int activeBandsCount = await context.Bands
                .CountAsync(b => b.IsActive);
            ActiveBandsText.Text = activeBandsCount.ToString("N0");

            // Active Venues count
            int activeVenuesCount = await context.Venues
                .CountAsync(v => v.IsActive);
            ActiveVenuesText.Text = activeVenuesCount.ToString("N0");

            // Commission This Financial Year
            var commissionBookingsThisFY = await context.Bookings
                .Where(b => b.EventDate >= fyStart && b.EventDate < fyEnd
                         && b.Status != BookingStatus.Cancelled 
                         && b.Status != BookingStatus.Rescheduled
                         && (b.CommissionPercent > 0 || b.CommissionFlat > 0))
                .ToListAsync();

            // The sum runs in memory over the loaded list, so CommissionAmount is read from each
            // entity after loading and is not translated into SQL.
            decimal commissionThisFY = commissionBookingsThisFY.Sum(b => b.CommissionAmount);
            CommissionThisFYText.Text = $"£{commissionThisFY:N2}";

            // Awaiting Confirmation (Provisional bookings)
            int awaitingConfirmation = await context.Bookings
                .CountAsync(b => b.Status == BookingStatus.Provisional);
            AwaitingConfirmationText.Text = awaitingConfirmation.ToString("N0");

            // Outstanding Commission (no sub-agent assigned)
            var unpaidCommissionBookings = await context.Bookings
                .Include(b => b.BookingSubAgents)
                .Where(b => !b.CommissionPaid
                         && b.Status != BookingStatus.Cancelled
                         && b.Status != BookingStatus.Rescheduled
                         && (b.CommissionPercent > 0 || b.CommissionFlat > 0))
                .ToListAsync();

            // Only bookings with no sub-agent rows count here; the Include loads those rows so the
            // count is taken over them.
            decimal outstandingCommission = unpaidCommissionBookings
                .Where(b => b.BookingSubAgents.Count == 0)
                .Sum(b => b.CommissionAmount);
            OutstandingCommissionText.Text = $"£{outstandingCommission:N2}";

            // Venue Fees Outstanding (not yet paid to artiste, has an assigned artiste)
            var venueUnpaidBookings = await context.Bookings
                .Include(b => b.BookingSubAgents)
                .Where(b => !b.VenuePaidArtiste
                         && b.BookingSubAgents.Any()
                         && b.Status != BookingStatus.Cancelled
                         && b.Status != BookingStatus.Rescheduled
                         && b.EventDate < DateTime.Today)
                .ToListAsync();

            // Counts only past events that have at least one sub-agent and no venue payment to the
            // artiste, and adds up AgreedFee rather than commission.
            decimal venueFeesOutstanding = venueUnpaidBookings.Sum(b => b.AgreedFee);
            VenueFeesOutstandingText.Text = $"£{venueFeesOutstanding:N2}";

            // This Month Bookings (1st to end of month)
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);
            // First of the month inclusive to first of next month exclusive; AddMonths rolls
            // December over into January of the next year.
            var firstOfNextMonth = firstOfMonth.AddMonths(1);
            int thisMonthBookings = await context.Bookings
                .CountAsync(b => b.EventDate >= firstOfMonth && b.EventDate < firstOfNextMonth
                             && b.Status != BookingStatus.Cancelled
                             && b.Status != BookingStatus.Rescheduled);
            ThisMonthBookingsText.Text = thisMonthBookings.ToString("N0");

            // Overdue Payments (completed, not paid to artiste, date has passed)
            int overduePayments = await context.Bookings
                .CountAsync(b => !b.VenuePaidArtiste
                             && b.Status == BookingStatus.Completed
                             && b.EventDate < DateTime.Today);
            // Unlike the venue-fees figure, this counts only Completed bookings and needs no
            // sub-agent.
            OverduePaymentsText.Text = overduePayments.ToString("N0");

            // Passing the open context means RefreshUpcomingBookings will not dispose it, and its
            // errors propagate to this method's catch.
            await RefreshUpcomingBookings(context);

            // Recent Activity
            var recentBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .OrderByDescending(b => b.EnquiryDate)
                .Take(50)
                .ToListAsync();

            // The database picks the 50 newest bookings by enquiry date, then they are reordered
            // in memory by latest status date and cut to 10. A booking outside those 50 newest
            // enquiries never appears, even if it was confirmed or cancelled recently.
            var sortedActivity = recentBookings
                .OrderByDescending(b => GetMostRecentStatusDate(b))
                .Take(10)
                .ToList();

            if (sortedActivity.Any())
            {
                // BookingId is kept on the row so RecentActivity_ItemClick can ask the bookings
                // page to select it.
                RecentActivityListView.ItemsSource = sortedActivity.Select(b => new RecentActivityRow
                {
                    BookingId = b.Id,
                    IconGlyph = GetActivityGlyph(b.Status),
                    IconBrush = GetActivityBrush(b.Status),
                    Description = GetActivityDescription(b),
                    RelativeTime = GetRelativeTimeAgo(GetMostRecentStatusDate(b))
                }).ToList();
                RecentActivityListView.Visibility = Visibility.Visible;
                NoRecentActivity.Visibility = Visibility.Collapsed;
            }
            else
            {
                RecentActivityListView.Visibility = Visibility.Collapsed;
                NoRecentActivity.Visibility = Visibility.Visible;
            }

            // Reached only when every query succeeded; this is the one place the loading flag
            // becomes true.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
            _initialLoadComplete = true;

            // HH gives 24-hour time, so a refresh at half past two in the afternoon shows "Updated
            // 14:30".
            LastUpdatedText.Text = $"Updated {DateTime.Now:HH:mm}";
            LastUpdatedText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The content is shown even on failure so the error bar and the placeholder values are
            // visible.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;

            ErrorInfoBar.Message = $"Could not load dashboard data: {ex.Message}";
            ErrorInfoBar.IsOpen = true;

            TotalBookingsText.Text = "--";
            ActiveBandsText.Text = "--";
            ActiveVenuesText.Text = "--";
            CommissionThisFYText.Text = "£--";
            AwaitingConfirmationText.Text = "--";
            OutstandingCommissionText.Text = "£--";
            VenueFeesOutstandingText.Text = "£--";
            ThisMonthBookingsText.Text = "--";
            OverduePaymentsText.Text = "--";

            // Both lists switch to their empty-state panels so no stale rows from an earlier load
            // remain.
            UpcomingBookingsListView.Visibility = Visibility.Collapsed;
            NoUpcomingBookings.Visibility = Visibility.Visible;
            RecentActivityListView.Visibility = Visibility.Collapsed;
            NoRecentActivity.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// LoadDashboardData is async void and cannot be awaited, so the button is disabled for a fixed
    /// second rather than until the load ends.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        LoadDashboardData();

        await Task.Delay(1000);
        RefreshButton.IsEnabled = true;
    }

    private void NewBookingButton_Click(object sender, RoutedEventArgs e)
    {
        // The static flag is set before Navigate so it is already in place when the new page
        // instance is created.
        BookingsPage.OpenNewOnNextLoad = true;
        Frame?.Navigate(typeof(BookingsPage));
    }

    private void NewArtisteButton_Click(object sender, RoutedEventArgs e)
    {
        BandsPage.OpenNewOnNextLoad = true;
        Frame?.Navigate(typeof(BandsPage));
    }

    private void NewVenueButton_Click(object sender, RoutedEventArgs e)
    {
        VenuesPage.OpenNewOnNextLoad = true;
        Frame?.Navigate(typeof(VenuesPage));
    }

    /// <summary>
    /// Total bookings and awaiting confirmation both lead to the same page with no filter passed.
    /// </summary>
    private void TotalBookings_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    private void ActiveArtistes_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BandsPage));
    }

    private void ActiveVenues_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(VenuesPage));
    }

    private void CommissionThisFY_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(FinanceReportsPage));
    }

    private void AwaitingConfirmation_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    private void OutstandingCommission_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(FinanceAgentCommissionPage));
    }

    private void VenueFeesOutstanding_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(FinanceArtisteFeesPage));
    }

    private void ThisMonthBookings_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(DiaryPage));
    }

    private void OverduePayments_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsOverduePage));
    }

    /// <summary>
    /// Only a Border sender gets the hover dimming; any other sender is ignored.
    /// </summary>
    private void Card_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Border card)
        {
            card.Opacity = 0.8;
        }
    }

    private void Card_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Border card)
        {
            card.Opacity = 1.0;
        }
    }

    /// <summary>
    /// UpcomingBookingRow carries no booking id, so this only opens the bookings page.
    /// </summary>
    private void UpcomingBookings_ItemClick(object sender, ItemClickEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    /// <summary>
    /// The selection id is set only for a RecentActivityRow; navigation happens in every case.
    /// </summary>
    private void RecentActivity_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RecentActivityRow row)
        {
            BookingsCurrentPage.SelectBookingIdOnNextLoad = row.BookingId;
        }
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    private void ViewAllUpcoming_Click(object sender, RoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    private void ViewAllActivity_Click(object sender, RoutedEventArgs e)
    {
        Frame?.Navigate(typeof(BookingsCurrentPage));
    }

    /// <summary>
    /// Index 4 maps to -1, which RefreshUpcomingBookings treats as no upper date limit. Any other
    /// index, including -1 when nothing is selected, falls back to 30 days.
    /// </summary>
    private int GetSelectedUpcomingDays()
    {
        // UpcomingRangeComboBox can be null during InitializeComponent
        // because SelectionChanged fires before the matching Connect() call.
        if (UpcomingRangeComboBox == null) return 30;

        return UpcomingRangeComboBox.SelectedIndex switch
        {
            0 => 7,
            1 => 30,
            2 => 90,
            3 => 180,
            4 => -1,
            _ => 30
        };
    }

    /// <summary>
    /// The optional context is borrowed, not owned; only a context created here is disposed in the
    /// finally block.
    /// </summary>
    private async Task RefreshUpcomingBookings(EventsDbContext? existingContext = null)
    {
        // Allow reusing an open context (e.g. from LoadDashboardData) to avoid
        // re-entering SQLite. Create our own context only when called standalone.
        bool ownsContext = existingContext == null;
        var context = existingContext ?? DatabaseService.Instance.GetContext();

        try
        {
            int days = GetSelectedUpcomingDays();

            // Only Confirmed or Provisional bookings from today onward are listed.
            var query = context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Where(b => b.EventDate >= DateTime.Today
                         && (b.Status == BookingStatus.Confirmed
                          || b.Status == BookingStatus.Provisional));

            // The end bound is inclusive: with 7 days, an event exactly seven days from today is
            // still listed.
            if (days > 0)
            {
                query = query.Where(b => b.EventDate <= DateTime.Today.AddDays(days));
            }

            // Sorted soonest first and capped at 20, so the "all" range still shows only the
            // nearest 20 events.
            var upcoming = await query
                .OrderBy(b => b.EventDate)
                .Take(20)
                .ToListAsync();

            if (upcoming.Any())
            {
                // Invariant culture keeps month abbreviations in English whatever the system
                // culture is. N0 rounds the fee to whole pounds, and a missing band or venue shows
                // as an empty string.
                UpcomingBookingsListView.ItemsSource = upcoming.Select(b => new UpcomingBookingRow
                {
                    DayNumber = b.EventDate.Day.ToString(),
                    MonthAbbr = b.EventDate.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture),
                    EventName = b.EventName,
                    BandName = b.Band?.Name ?? "",
                    VenueName = b.Venue?.Name ?? "",
                    Status = b.Status.ToString(),
                    Fee = $"£{b.AgreedFee:N0}",
                    RelativeTime = GetRelativeDayLabel(b.EventDate)
                }).ToList();
                UpcomingBookingsListView.Visibility = Visibility.Visible;
                NoUpcomingBookings.Visibility = Visibility.Collapsed;
            }
            else
            {
                UpcomingBookingsListView.Visibility = Visibility.Collapsed;
                NoUpcomingBookings.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            if (ownsContext)
            {
                context.Dispose();
            }
        }
    }

    /// <summary>
    /// SelectionChanged can fire while InitializeComponent is still running, before the list
    /// exists. Errors are swallowed, which leaves the previous list in place.
    /// </summary>
    private async void UpcomingRangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (UpcomingBookingsListView == null) return;
        try { await RefreshUpcomingBookings(); } catch { /* silent */ }
    }

    /// <summary>
    /// Uses whole days between dates. 10 days gives "Next week", and 20 days gives 20 / 7 = 2 by
    /// integer division, so "In 2 weeks". Its caller passes only dates from today onward.
    /// </summary>
    private static string GetRelativeDayLabel(DateTime eventDate)
    {
        var days = (eventDate.Date - DateTime.Today).Days;
        return days switch
        {
            0 => "Today",
            1 => "Tomorrow",
            >= 2 and < 7 => $"In {days} days",
            >= 7 and < 14 => "Next week",
            _ => $"In {days / 7} weeks"
        };
    }

    /// <summary>
    /// 90 minutes is past the minutes branch but under two hours, so "1 hour ago". 10 days gives
    /// "Last week", and 30 days gives 30 / 7 rounded down, so "4 weeks ago". A timestamp in the
    /// future gives a negative difference, which returns "Just now".
    /// </summary>
    private static string GetRelativeTimeAgo(DateTime timestamp)
    {
        var diff = DateTime.Now - timestamp;

        if (diff.TotalMinutes < 1)
            return "Just now";
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 2)
            return "1 hour ago";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours} hours ago";
        if (diff.TotalDays < 2)
            return "Yesterday";
        if (diff.TotalDays < 7)
            return $"{(int)diff.TotalDays} days ago";
        if (diff.TotalDays < 14)
            return "Last week";
        return $"{(int)(diff.TotalDays / 7)} weeks ago";
    }

    /// <summary>
    /// Takes the latest of the non-null dates among enquiry, confirmation and cancellation; if none
    /// remain, Max yields null and the enquiry date is used. Completion and rescheduling add no
    /// date, so such bookings sort by their confirmation or enquiry date.
    /// </summary>
    private static DateTime GetMostRecentStatusDate(Booking b)
    {
        // Use the most recent status change timestamp
        var dates = new[] { b.EnquiryDate, b.ConfirmedDate, b.CancelledDate };
        return dates.Where(d => d != null).Max() ?? b.EnquiryDate;
    }

    /// <summary>
    /// Statuses not listed get the bare event name with no prefix.
    /// </summary>
    private static string GetActivityDescription(Booking b)
    {
        return b.Status switch
        {
            BookingStatus.Confirmed => $"Booking confirmed — {b.EventName}",
            BookingStatus.Enquiry => $"New enquiry — {b.EventName}",
            BookingStatus.Cancelled => $"Booking cancelled — {b.EventName}",
            BookingStatus.Completed => $"Booking completed — {b.EventName}",
            BookingStatus.Provisional => $"Provisional booking — {b.EventName}",
            BookingStatus.Rescheduled => $"Booking rescheduled — {b.EventName}",
            _ => b.EventName
        };
    }

    /// <summary>
    /// Statuses not listed fall back to the final glyph.
    /// </summary>
    private static string GetActivityGlyph(BookingStatus status)
    {
        return status switch
        {
            BookingStatus.Confirmed => "\uE73E",   // CheckMark
            BookingStatus.Enquiry => "\uE8BD",
            BookingStatus.Cancelled => "\uE711",     // Cancel
            BookingStatus.Completed => "\uE8FB",
            BookingStatus.Provisional => "\uE823",
            BookingStatus.Rescheduled => "\uE8AB",
            _ => "\uE787"                              // Calendar
        };
    }

    /// <summary>
    /// Confirmed and Completed share a brush key, as do Enquiry and the default case.
    /// </summary>
    private SolidColorBrush GetActivityBrush(BookingStatus status)
    {
        string key = status switch
        {
            BookingStatus.Confirmed => "StatusBrush",
            BookingStatus.Enquiry => "DashboardBrush",
            BookingStatus.Cancelled => "WarningBrush",
            BookingStatus.Completed => "StatusBrush",
            BookingStatus.Provisional => "InvoicesBrush",
            BookingStatus.Rescheduled => "BookingsBrush",
            _ => "DashboardBrush"
        };

        // Falls back to gray when the key is missing from the application resources or does not
        // hold a SolidColorBrush.
        if (Application.Current.Resources.TryGetValue(key, out var brush)
            && brush is SolidColorBrush scb)
            return scb;

        return new SolidColorBrush(Colors.Gray);
    }
}
