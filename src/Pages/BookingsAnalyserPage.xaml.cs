/*
 * Builds a bookings analytics page: every booking is loaded once, with its band, venue and
 * sub-agent links, into memory. A date range, set by the pickers or by preset buttons, is then
 * applied to that list in memory. RefreshAnalytics recomputes every figure, list and chart from
 * the filtered list. Its financial-year summary, FY chart and year-on-year comparison always use
 * the full list and ignore the range. Drill-down dialogs reuse the filtered list, so they show the
 * same bookings the lists were counted from. The CSV export re-reads the text already on screen,
 * so it reflects the last refresh rather than querying again.
 */
using System.Globalization;
using System.Text;
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CyroTec.Pages;

public sealed partial class BookingsAnalyserPage : Page
{
    /// <summary>
    /// Every booking from the last load. The date filter reads from it, and it is the only source
    /// for the financial-year summary and the year-on-year data, which ignore the date range.
    /// </summary>
    private List<Booking> _allBookings = [];
    /// <summary>
    /// The bookings that passed the date range in the last RefreshAnalytics. The drill-down
    /// handlers query this list so a dialog matches the row that was clicked.
    /// </summary>
    private List<Booking> _filteredBookings = [];

    /// <summary>
    /// While true, DateFilter_DateChanged skips its refresh. Code that sets both pickers sets this
    /// first, so the two assignments do not each trigger a full recompute; it then calls
    /// RefreshAnalytics once itself.
    /// </summary>
    private bool _suppressDateEvents;

    public BookingsAnalyserPage()
    {
        InitializeComponent();
        // LoadAnalyserData is async void, so the constructor returns before the query finishes and
        // the page first shows the loading panel.
        LoadAnalyserData();
    }

    private void NavPill_Click(object sender, RoutedEventArgs e)
    {
        // Each navigation pill carries its destination in Tag; a sender without a string Tag is
        // ignored.
        if (sender is ToggleButton { Tag: string destination })
            MainWindow.NavigateToTag(this, destination);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadAnalyserData();

    private async void LoadAnalyserData()
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentScrollViewer.Visibility = Visibility.Collapsed;

            // The context is disposed when this method ends. A null context ends the load before
            // any query runs.
            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // The Includes are needed because RefreshAnalytics and the drill-downs read Band.Name,
            // Band.Genre, Venue.Name and BookingSubAgents.Count after this context is gone.
            // Without them those navigations would not be loaded.
            _allBookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .Include(b => b.BookingSubAgents)
                .ToListAsync();

            // With no bookings, RefreshAnalytics is never called, so the figures keep whatever
            // text they already had and only the informational bar explains why.
            if (_allBookings.Count == 0)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentScrollViewer.Visibility = Visibility.Visible;
                ErrorInfoBar.Message = "No bookings found. Add some bookings to see analytics.";
                ErrorInfoBar.Severity = InfoBarSeverity.Informational;
                ErrorInfoBar.Title = "No Data";
                ErrorInfoBar.IsOpen = true;
                return;
            }

            // Each load resets the range to all time. The flag stops each null assignment from
            // raising its own refresh before the single call below.
            _suppressDateEvents = true;
            FromDatePicker.Date = null;
            ToDatePicker.Date = null;
            _suppressDateEvents = false;

            RefreshAnalytics();

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any exception from the query or from RefreshAnalytics lands here; its message is
            // shown in the bar and the content is revealed anyway.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
            ErrorInfoBar.Message = ex.Message;
            ErrorInfoBar.IsOpen = true;
        }
    }

    private void DateFilter_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        // Ignores date changes made by code under the flag, and changes made before any bookings
        // exist.
        if (_suppressDateEvents || _allBookings.Count == 0) return;
        RefreshAnalytics();
    }

    private void AllTimeFilter_Click(object sender, RoutedEventArgs e)
    {
        _suppressDateEvents = true;
        FromDatePicker.Date = null;
        ToDatePicker.Date = null;
        _suppressDateEvents = false;
        if (_allBookings.Count > 0) RefreshAnalytics();
    }

    private void ThisFyFilter_Click(object sender, RoutedEventArgs e)
    {
        // The financial year starts on 1 April. For example, on 15 Feb 2025 the month is below 4,
        // so fyStart is 1 Apr 2024.
        var fyStart = DateTime.Today.Month >= 4
            ? new DateTime(DateTime.Today.Year, 4, 1)
            : new DateTime(DateTime.Today.Year - 1, 4, 1);
        // The end is the inclusive last day (31 Mar 2025 in that example), because
        // RefreshAnalytics adds a day to the To date itself.
        var fyEnd = fyStart.AddYears(1).AddDays(-1);
        _suppressDateEvents = true;
        FromDatePicker.Date = new DateTimeOffset(fyStart);
        ToDatePicker.Date = new DateTimeOffset(fyEnd);
        _suppressDateEvents = false;
        if (_allBookings.Count > 0) RefreshAnalytics();
    }

    private void LastFyFilter_Click(object sender, RoutedEventArgs e)
    {
        var currentFyStart = DateTime.Today.Month >= 4
            ? new DateTime(DateTime.Today.Year, 4, 1)
            : new DateTime(DateTime.Today.Year - 1, 4, 1);
        // The previous year is the year before the current start. On 15 Feb 2025 this gives 1 Apr
        // 2023 to 31 Mar 2024.
        var fyStart = currentFyStart.AddYears(-1);
        var fyEnd = currentFyStart.AddDays(-1);
        _suppressDateEvents = true;
        FromDatePicker.Date = new DateTimeOffset(fyStart);
        ToDatePicker.Date = new DateTimeOffset(fyEnd);
        _suppressDateEvents = false;
        if (_allBookings.Count > 0) RefreshAnalytics();
    }

    private void Last12MonthsFilter_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        // One day after the same date a year ago, so with today inclusive the span is exactly
        // twelve months. For example, 15 Jun 2025 gives 16 Jun 2024 to 15 Jun 2025.
        var start = today.AddMonths(-12).AddDays(1);
        _suppressDateEvents = true;
        FromDatePicker.Date = new DateTimeOffset(start);
        ToDatePicker.Date = new DateTimeOffset(today);
        _suppressDateEvents = false;
        if (_allBookings.Count > 0) RefreshAnalytics();
    }

    // -- Analytics pivot --

    private void RefreshAnalytics()
    {
        // With no bookings there is nothing to show and the UI is left as it is.
        if (_allBookings.Count == 0) return;

        // The null-conditional reads cover calls made before the named pickers exist; an unset
        // picker yields null, meaning that bound is open.
        var fromDate = FromDatePicker?.Date?.DateTime;
        var pickedToDate = ToDatePicker?.Date?.DateTime;
        // The To bound becomes midnight after the picked day and is used as exclusive. For
        // example, a pick of 31 Mar 2025 gives 1 Apr 2025 00:00, so an event at 20:00 on 31 Mar
        // still passes.
        var toDate = pickedToDate?.Date.AddDays(1);
        // hasFilter is true when either bound is set. It decides the range label, the chart window
        // and the monthly header.
        bool hasFilter = fromDate.HasValue || pickedToDate.HasValue;

        // -- Filter bookings --
        IEnumerable<Booking> query = _allBookings.AsEnumerable();
        // Either bound can be open; with both unset every booking passes.
        if (fromDate.HasValue) query = query.Where(b => b.EventDate >= fromDate.Value);
        if (toDate.HasValue) query = query.Where(b => b.EventDate < toDate.Value);
        var filtered = query.ToList();
        // Stored for the drill-down handlers, which run later against this same subset.
        _filteredBookings = filtered;

        // Update date range label
        if (DateRangeLabel != null)
        {
            if (!hasFilter)
            {
                // The all-time label counts _allBookings, which equals the filtered count here
                // because nothing was filtered out.
                DateRangeLabel.Text = $"All time — {_allBookings.Count} bookings";
            }
            else
            {
                // The label shows the picked To date, not the exclusive bound computed above.
                // Dates use the invariant culture so month abbreviations do not vary with the
                // user's locale.
                var fromStr = fromDate?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "earliest";
                var toStr = pickedToDate?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "latest";
                DateRangeLabel.Text = $"{fromStr} – {toStr} — {filtered.Count} bookings";
            }
        }

        // -- Booking Value vs Commission --
        var bookingValue = filtered
            .Where(b => b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled)
            .Sum(b => b.AgreedFee);
        // The headline booking value leaves out cancelled and rescheduled bookings. Most other
        // figures below count every status.
        TotalBookingValueText.Text = $"£{bookingValue:N0}";

        // -- Commission Metrics --
        var withCommission = filtered.Where(b => b.HasCommission).ToList();
        // The commission total counts only bookings flagged HasCommission, whatever their status.
        var totalCommission = withCommission.Sum(b => b.CommissionAmount);

        // Financial year start (April 1)
        var today = DateTime.Today;
        // This is the current financial year from today's date, independent of the picked range.
        // The "this FY" figure is therefore the overlap of the range and the current year.
        var fyStart = today.Month >= 4
            ? new DateTime(today.Year, 4, 1)
            : new DateTime(today.Year - 1, 4, 1);
        // This end is exclusive (1 April of the next year), unlike the inclusive end the preset
        // buttons compute.
        var fyEnd = fyStart.AddYears(1);

        var commissionThisYear = withCommission
            .Where(b => b.EventDate >= fyStart && b.EventDate < fyEnd).Sum(b => b.CommissionAmount);
        // The average is over commission-bearing bookings only. An empty set shows 0 instead of
        // letting Average throw.
        var avgCommission = withCommission.Count > 0 ? withCommission.Average(b => b.CommissionAmount) : 0m;

        var commissionReceived = withCommission.Where(b => b.CommissionPaid).Sum(b => b.CommissionAmount);
        // Counts as overdue only unpaid commission on completed bookings with no sub-agents, whose
        // event date is before today.
        var commissionOverdue = withCommission
            .Where(b => !b.CommissionPaid && b.BookingSubAgents.Count == 0
                        && b.Status == BookingStatus.Completed && b.EventDate < DateTime.Today)
            .Sum(b => b.CommissionAmount);
        // Sub-agent bookings are tracked the other way round. The sum is the full agreed fee of
        // past, live bookings where the venue has not yet paid the artiste.
        var venueFeesOverdue = filtered
            .Where(b => !b.VenuePaidArtiste && b.BookingSubAgents.Count > 0
                        && b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled
                        && b.EventDate < DateTime.Today)
            .Sum(b => b.AgreedFee);
        // "Not yet due" is unpaid commission that the booking's own IsCommissionOverdue does not
        // flag; it is computed separately from the overdue sum above.
        var commissionNotYetDue = withCommission
            .Where(b => !b.CommissionPaid && !b.IsCommissionOverdue).Sum(b => b.CommissionAmount);

        // Commission figures use two decimals while the booking value above is rounded to whole
        // pounds.
        TotalRevenueText.Text = $"£{totalCommission:N2}";
        RevenueThisYearText.Text = $"£{commissionThisYear:N2}";
        AverageFeeText.Text = $"£{avgCommission:N2}";
        CommissionEarnedText.Text = $"£{commissionReceived:N2}";
        CommissionOverdueText.Text = $"£{commissionOverdue:N2}";
        VenueFeesOverdueText.Text = $"£{venueFeesOverdue:N2}";
        CommissionNotYetDueText.Text = $"£{commissionNotYetDue:N2}";

        // -- Commission by Month --
        DateTime chartStart, chartEnd;
        // With a range, the chart runs from the From date, or failing that the earliest filtered
        // event, or failing that today. It ends at the picked To date or now.
        if (hasFilter)
        {
            chartStart = fromDate ?? (filtered.Count > 0 ? filtered.Min(b => b.EventDate) : DateTime.Today);
            // The loop's exclusive end is the first of the month after the picked date, so the
            // month holding that date is charted.
            chartEnd = pickedToDate ?? DateTime.Now;
            // Both ends are snapped to month starts, and the end moves one month on so the loop
            // bound is exclusive. For example, 15 Feb to 10 May 2024 gives 1 Feb to 1 Jun 2024,
            // which is four bars.
            chartStart = new DateTime(chartStart.Year, chartStart.Month, 1);
            chartEnd = new DateTime(chartEnd.Year, chartEnd.Month, 1).AddMonths(1);
        }
        else
        {
            // With no range, the chart shows the current month and the eleven before it. In June
            // 2025 that is 1 Jul 2024 up to, but not including, 1 Jul 2025.
            var now = DateTime.Now;
            chartStart = new DateTime(now.Year, now.Month, 1).AddMonths(-11);
            chartEnd = new DateTime(now.Year, now.Month, 1).AddMonths(1);
        }

        // This counts whole months between the two month starts. For example, 1 Jan 2020 to 1 Jan
        // 2025 gives 60, which the cap cuts back to start at 1 Jan 2023. A From date after the To
        // date makes it negative and the loop yields no months.
        var totalMonths = (chartEnd.Year - chartStart.Year) * 12 + (chartEnd.Month - chartStart.Month);
        // The chart is capped at the last 24 months before chartEnd; earlier months in the filter
        // still count in the totals but get no bar or row.
        if (totalMonths > 24)
            chartStart = chartEnd.AddMonths(-24);

        var monthlyRows = new List<MonthlyRevenueRow>();
        var chartData = new List<(string Label, decimal Value)>();
        var highlightIndex = -1;
        var currentMonth = DateTime.Now;
        // currentMonth is read once so every iteration compares against the same month.
        for (var m = chartStart; m < chartEnd; m = m.AddMonths(1))
        {
            var mEnd = m.AddMonths(1);
            // Each month's bookings are taken from the filtered list, so a month that starts
            // before the From date or ends after the To date only holds the in-range part.
            var monthBookings = filtered.Where(b => b.EventDate >= m && b.EventDate < mEnd).ToList();
            var rowCount = monthBookings.Count;
            // Per-month value and commission sum every booking in the month with no status or
            // HasCommission condition, unlike the headline figures.
            var rowBookingValue = monthBookings.Sum(b => b.AgreedFee);
            var rowRevenue = monthBookings.Sum(b => b.CommissionAmount);
            // highlightIndex stays -1 when the current month lies outside the chart, and then no
            // bar is emphasised.
            var isCurrentMonth = m.Year == currentMonth.Year && m.Month == currentMonth.Month;
            if (isCurrentMonth) highlightIndex = chartData.Count;

            monthlyRows.Add(new MonthlyRevenueRow
            {
                MonthLabel = m.ToString("MMM yyyy", CultureInfo.InvariantCulture),
                BookingCount = rowCount.ToString(),
                BookingValue = $"£{rowBookingValue:N0}",
                Commission = $"£{rowRevenue:N2}",
                FontWeight = isCurrentMonth ? FontWeights.Bold : FontWeights.Normal
            });
            // Bar labels carry only the month abbreviation, so across a year boundary two bars can
            // share a label. The table row keeps the year.
            chartData.Add((m.ToString("MMM", CultureInfo.InvariantCulture), rowRevenue));
        }
        // The MonthLabel format must stay "MMM yyyy" in the invariant culture, because the month
        // drill-down parses it back with that exact format.
        MonthlyRevenueListView.ItemsSource = monthlyRows;
        // The header shows the last charted month, one before the exclusive end, and the start
        // after any 24-month cap.
        if (MonthlyHeaderText != null)
            MonthlyHeaderText.Text = hasFilter
                ? $"Commission by Month ({chartStart:MMM yyyy} – {chartEnd.AddMonths(-1):MMM yyyy})"
                : "Commission by Month (Last 12 Months)";
        // The chart is drawn from chartData in the same order as the table rows, so bar i and row
        // i describe the same month.
        RenderBarChart(MonthlyChartGrid, chartData, highlightIndex);

        // -- Financial Year Summary --
        var currentFyStartYear = DateTime.Today.Month >= 4
            ? DateTime.Today.Year : DateTime.Today.Year - 1;

        // The financial-year summary groups _allBookings, not the filtered list, so the date range
        // never changes it. Cancelled and rescheduled bookings are dropped before grouping.
        var yearlyRows = _allBookings
            .Where(b => b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled)
            .GroupBy(b => b.EventDate.Month >= 4 ? b.EventDate.Year : b.EventDate.Year - 1)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // The key is the year in which that booking's financial year began. For example,
                // an event on 10 Feb 2025 groups under 2024.
                var yearBookings = g.ToList();
                var yearWithCommission = yearBookings.Where(b => b.HasCommission).ToList();
                var commissionDue = yearWithCommission.Sum(b => b.CommissionAmount);
                var commissionPaid = yearWithCommission.Where(b => b.CommissionPaid).Sum(b => b.CommissionAmount);
                // Outstanding is commission due minus commission paid, both over HasCommission
                // bookings only; fees include every remaining booking.
                var outstanding = commissionDue - commissionPaid;
                // FyLabel pairs the start year with the last two digits of the next year: 2024
                // gives "2024-25", and 2099 gives "2099-00".
                return new YearlyRevenueRow
                {
                    FyLabel = $"{g.Key}-{(g.Key + 1) % 100:D2}",
                    BookingCount = yearBookings.Count.ToString(),
                    TotalFees = $"£{yearBookings.Sum(b => b.AgreedFee):N0}",
                    CommissionDue = $"£{commissionDue:N2}",
                    CommissionPaid = $"£{commissionPaid:N2}",
                    Outstanding = $"£{outstanding:N2}",
                    FontWeight = g.Key == currentFyStartYear ? FontWeights.Bold : FontWeights.Normal
                };
            }).ToList();
        // The current financial year's row is bolded through the FontWeight property on the row.
        YearlyRevenueListView.ItemsSource = yearlyRows;

        // This call must come before the FY chart, because it rebuilds _fyDataList, which the
        // chart reads next. Calling it later would chart the previous refresh's data.
        PopulateYoyComboBox();

        // FY commission bar chart (shows all FYs)
        var fyChartData = _fyDataList
            .Select(f => ($"{f.FyStartYear}-{(f.FyStartYear + 1) % 100:D2}", f.CommissionDue))
            .ToList();
        // Highlight the latest FY (last bar)
        var fyChartHighlight = fyChartData.Count > 0 ? fyChartData.Count - 1 : -1;
        // The last bar is the latest year that has bookings, which is not necessarily the current
        // financial year.
        RenderBarChart(FyChartGrid, fyChartData, fyChartHighlight);

        // -- Top Artistes --
        var topArtistes = filtered
            .Where(b => b.Band != null && b.HasCommission)
            .GroupBy(b => b.Band!.Name)
            .Select(g => new
            {
                Name = g.Key,
                Count = g.Count(),
                Commission = g.Sum(b => b.CommissionAmount),
                AvgCommission = g.Average(b => b.CommissionAmount)
            })
            .OrderByDescending(x => x.Commission)
            .Take(10)
            .ToList();
        // Artistes are grouped by band name, so bands sharing a name merge into one row, and the
        // drill-down matches by name the same way. Rank comes from position after sorting by total
        // commission, keeping the top ten.
        TopArtistesListView.ItemsSource = topArtistes.Select((a, idx) => new TopArtisteRow
        {
            Rank = $"#{idx + 1}",
            Name = a.Name,
            BookingCount = a.Count.ToString(),
            TotalCommission = $"£{a.Commission:N2}",
            AvgCommission = $"£{a.AvgCommission:N2}"
        }).ToList();

        // -- Top Venues --
        var topVenues = filtered
            .Where(b => b.Venue != null && b.HasCommission)
            .GroupBy(b => b.Venue!.Name)
            .Select(g => new
            {
                Name = g.Key,
                Count = g.Count(),
                Commission = g.Sum(b => b.CommissionAmount),
                AvgCommission = g.Average(b => b.CommissionAmount)
            })
            .OrderByDescending(x => x.Commission)
            .Take(10)
            .ToList();
        // Venues are built the same way as artistes: grouped by name, averaged over
        // commission-bearing bookings, ranked by total commission and cut to ten.
        TopVenuesListView.ItemsSource = topVenues.Select((v, idx) => new TopVenueRow
        {
            Rank = $"#{idx + 1}",
            Name = v.Name,
            BookingCount = v.Count.ToString(),
            TotalCommission = $"£{v.Commission:N2}",
            AvgCommission = $"£{v.AvgCommission:N2}"
        }).ToList();

        // -- Status Breakdown --
        EnquiryCountText.Text = filtered.Count(b => b.Status == BookingStatus.Enquiry).ToString();
        // Each status count is taken over the filtered list, so the six counts add up to the
        // filtered total.
        ProvisionalCountText.Text = filtered.Count(b => b.Status == BookingStatus.Provisional).ToString();
        ConfirmedCountText.Text = filtered.Count(b => b.Status == BookingStatus.Confirmed).ToString();
        CompletedCountText.Text = filtered.Count(b => b.Status == BookingStatus.Completed).ToString();
        CancelledCountText.Text = filtered.Count(b => b.Status == BookingStatus.Cancelled).ToString();
        RescheduledCountText.Text = filtered.Count(b => b.Status == BookingStatus.Rescheduled).ToString();

        // -- Booking Patterns --
        var busiestMonth = filtered
            .GroupBy(b => b.EventDate.Month)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        // The busiest month groups by month number across all years. OrderByDescending is stable,
        // so on a tie the month met first in the filtered list wins. The name uses the current
        // culture, unlike the invariant labels elsewhere.
        BusiestMonthText.Text = busiestMonth != null
            ? $"{CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(busiestMonth.Key)} ({busiestMonth.Count()})"
            : "--";

        var busiestDay = filtered
            .GroupBy(b => b.EventDate.DayOfWeek)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        // DayOfWeek is an enum, so the key prints as its English member name.
        BusiestDayText.Text = busiestDay != null
            ? $"{busiestDay.Key} ({busiestDay.Count()})"
            : "--";

        // Only bookings whose enquiry date is strictly before the event count. Same-day and
        // inverted dates are left out rather than lowering the average.
        var leadTimes = filtered
            .Where(b => b.EnquiryDate < b.EventDate)
            .Select(b => (b.EventDate - b.EnquiryDate).TotalDays)
            .ToList();
        // The average is rounded to whole days; with no qualifying booking the label shows "--".
        AvgLeadTimeText.Text = leadTimes.Count > 0
            ? $"{leadTimes.Average():N0} days"
            : "--";

        // Bookings without a band or with a blank genre are skipped, so the top genre only
        // reflects named genres.
        var topGenre = filtered
            .Where(b => b.Band != null && !string.IsNullOrWhiteSpace(b.Band.Genre))
            .GroupBy(b => b.Band!.Genre)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        TopGenreText.Text = topGenre != null ? $"{topGenre.Key} ({topGenre.Count()})" : "--";

        // This total leaves out cancelled and rescheduled bookings, so it can be below the
        // filtered count in the range label.
        var totalBookings = filtered.Count(b => b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled);
        TotalBookingsText.Text = totalBookings.ToString("N0");

        // Bookings This FY — within the chosen date range, excludes cancelled/rescheduled
        var patternFyStart = DateTime.Today.Month >= 4
            ? new DateTime(DateTime.Today.Year, 4, 1)
            : new DateTime(DateTime.Today.Year - 1, 4, 1);
        var patternFyEnd = patternFyStart.AddYears(1);
        // This counts the overlap of the picked range and the current financial year. A range that
        // ends before 1 April of this year gives 0.
        var fyBookings = filtered.Count(b =>  b.EventDate >= patternFyStart
                                          && b.EventDate < patternFyEnd
                                          && b.Status != BookingStatus.Cancelled
                                          && b.Status != BookingStatus.Rescheduled);
        // The value is formatted with N0, so large counts gain a group separator.
        BookingsThisFYText.Text = fyBookings.ToString("N0");
    }

    // ---- Year-on-Year Commission Comparison ----

    private List<YoyFyData> _fyDataList = [];

    /// <summary>
    /// Rebuilds the year-on-year list from _allBookings and refills the selector. RefreshAnalytics
    /// calls it before drawing the FY chart from the same list.
    /// </summary>
    private void PopulateYoyComboBox()
    {
        // The grouping matches the yearly summary (1 April start years, cancelled and rescheduled
        // dropped), so both views show the same per-year figures. The list is sorted by start
        // year.
        _fyDataList = _allBookings
            .Where(b => b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.Rescheduled)
            .GroupBy(b => b.EventDate.Month >= 4 ? b.EventDate.Year : b.EventDate.Year - 1)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var all = g.ToList();
                var withComm = all.Where(b => b.HasCommission).ToList();
                return new YoyFyData
                {
                    FyStartYear = g.Key,
                    BookingCount = all.Count,
                    TotalFees = all.Sum(b => b.AgreedFee),
                    CommissionDue = withComm.Sum(b => b.CommissionAmount),
                    CommissionPaid = withComm.Where(b => b.CommissionPaid).Sum(b => b.CommissionAmount)
                };
            })
            .ToList();

        // Clearing removes the old pairs, which also clears the selection, so the selection
        // handler's guards have to cope with index -1.
        YoyComboBox.Items.Clear();
        // A comparison needs two years. The placeholder is selected before the box is disabled,
        // and UpdateYoyComparison's bound check rejects index 0 when fewer than two years exist.
        if (_fyDataList.Count < 2)
        {
            YoyComboBox.Items.Add("Not enough data (need 2+ financial years)");
            YoyComboBox.SelectedIndex = 0;
            YoyComboBox.IsEnabled = false;
            ClearYoyGrid();
            return;
        }

        // The box is enabled before the selection is set below, because the selection handler
        // ignores a disabled box.
        YoyComboBox.IsEnabled = true;
        // Pairs are adjacent entries in the list, not adjacent calendar years: if 2022 has no
        // bookings, 2021 is paired with 2023. With n years there are n-1 items, and item i
        // compares entries i and i+1.
        for (var i = 0; i < _fyDataList.Count - 1; i++)
        {
            var y1 = _fyDataList[i].FyStartYear;
            var y2 = _fyDataList[i + 1].FyStartYear;
            YoyComboBox.Items.Add($"{y1}-{(y1 + 1) % 100:D2}  vs  {y2}-{(y2 + 1) % 100:D2}");
        }
        // The latest pair is selected by default, which runs the comparison through the selection
        // handler.
        YoyComboBox.SelectedIndex = YoyComboBox.Items.Count - 1;
    }

    private void YoyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the placeholder state and the empty selection left by Items.Clear.
        if (YoyComboBox.SelectedIndex < 0 || !YoyComboBox.IsEnabled) return;
        UpdateYoyComparison();
    }

    private void UpdateYoyComparison()
    {
        var idx = YoyComboBox.SelectedIndex;
        // Index i needs entry i+1 as well, so the last valid index is Count-2.
        if (idx < 0 || idx >= _fyDataList.Count - 1) return;

        var fy1 = _fyDataList[idx];
        var fy2 = _fyDataList[idx + 1];

        YoyHeader1.Text = $"{fy1.FyStartYear}-{(fy1.FyStartYear + 1) % 100:D2}";
        YoyHeader2.Text = $"{fy2.FyStartYear}-{(fy2.FyStartYear + 1) % 100:D2}";

        // Averages are per booking in the year. Average commission divides by all bookings,
        // including those without commission. For example, £20,000 over 40 bookings gives £500.00.
        var avgFee1 = fy1.BookingCount > 0 ? fy1.TotalFees / fy1.BookingCount : 0m;
        var avgFee2 = fy2.BookingCount > 0 ? fy2.TotalFees / fy2.BookingCount : 0m;
        var avgComm1 = fy1.BookingCount > 0 ? fy1.CommissionDue / fy1.BookingCount : 0m;
        var avgComm2 = fy2.BookingCount > 0 ? fy2.CommissionDue / fy2.BookingCount : 0m;

        YoyBookings1.Text = fy1.BookingCount.ToString();
        YoyBookings2.Text = fy2.BookingCount.ToString();
        // The integer counts convert implicitly to decimal for SetChangeText.
        SetChangeText(YoyBookingsChange, fy1.BookingCount, fy2.BookingCount);

        YoyFees1.Text = $"£{fy1.TotalFees:N0}";
        YoyFees2.Text = $"£{fy2.TotalFees:N0}";
        SetChangeText(YoyFeesChange, fy1.TotalFees, fy2.TotalFees);

        YoyCommDue1.Text = $"£{fy1.CommissionDue:N2}";
        YoyCommDue2.Text = $"£{fy2.CommissionDue:N2}";
        SetChangeText(YoyCommDueChange, fy1.CommissionDue, fy2.CommissionDue);

        YoyCommPaid1.Text = $"£{fy1.CommissionPaid:N2}";
        YoyCommPaid2.Text = $"£{fy2.CommissionPaid:N2}";
        SetChangeText(YoyCommPaidChange, fy1.CommissionPaid, fy2.CommissionPaid);

        YoyAvgFee1.Text = $"£{avgFee1:N2}";
        YoyAvgFee2.Text = $"£{avgFee2:N2}";
        SetChangeText(YoyAvgFeeChange, avgFee1, avgFee2);

        YoyAvgComm1.Text = $"£{avgComm1:N2}";
        YoyAvgComm2.Text = $"£{avgComm2:N2}";
        SetChangeText(YoyAvgCommChange, avgComm1, avgComm2);
    }

    /// <summary>
    /// Writes the change from oldVal to newVal as a signed percentage, with a colour and an arrow.
    /// </summary>
    private static void SetChangeText(TextBlock tb, decimal oldVal, decimal newVal)
    {
        // A percentage of a zero base is undefined, so the text shows a dash when both are zero
        // and "N/A" when only the old value is zero.
        if (oldVal == 0)
        {
            tb.Text = newVal == 0 ? "—" : "N/A";
            tb.Foreground = new SolidColorBrush(Colors.Gray);
            return;
        }

        // For example, 200 to 250 gives 50 / 200 * 100 = 25, shown as "+25.0% ▲" in green. 250 to
        // 200 gives -20.0% in red.
        var pct = (newVal - oldVal) / oldVal * 100;
        if (pct == 0)
        {
            tb.Text = "—";
            tb.Foreground = new SolidColorBrush(Colors.Gray);
        }
        else if (pct > 0)
        {
            tb.Text = $"+{pct:N1}% ▲";
            tb.Foreground = new SolidColorBrush(Colors.Green);
        }
        else
        {
            tb.Text = $"{pct:N1}% ▼";
            tb.Foreground = new SolidColorBrush(Colors.Red);
        }
    }

    /// <summary>
    /// Rebuilds a simple bar chart in code: one column per data point, with bars in a star row and
    /// labels in an auto row. Bar height is the value's share of the largest value.
    /// </summary>
    private static void RenderBarChart(Grid chartGrid, List<(string Label, decimal Value)> data, int highlightIndex = -1)
    {
        // Children and both definition collections are cleared first, so redrawing into the same
        // grid leaves no stale bars or columns behind.
        chartGrid.Children.Clear();
        chartGrid.ColumnDefinitions.Clear();
        chartGrid.RowDefinitions.Clear();

        // With no data the grid stays empty, as happens for a reversed date range.
        if (data.Count == 0) return;

        chartGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        chartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < data.Count; i++)
            chartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A maximum of zero or less is replaced by 1, so the division below cannot hit zero and
        // non-positive bars get no height.
        var maxVal = data.Max(d => d.Value);
        if (maxVal <= 0) maxVal = 1;

        // The 24 units held back leave room for the label row. The height is floored at 40 so bars
        // stay visible in a short grid.
        var availableHeight = chartGrid.Height - 24;
        if (availableHeight < 40) availableHeight = 40;

        // The two bar brushes share a colour; normal bars are partly transparent and the
        // highlighted bar is opaque.
        var normalBrush = new SolidColorBrush(ColorHelper.FromArgb(160, 102, 126, 234));
        var highlightBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 102, 126, 234));
        var labelBrush = new SolidColorBrush(ColorHelper.FromArgb(180, 128, 128, 128));

        for (var i = 0; i < data.Count; i++)
        {
            var (label, value) = data[i];
            var isHighlight = i == highlightIndex;
            // For example, with a maximum of 2000, a value of 500 and 176 units of height, the
            // fraction is 0.25 and the bar is 44 units tall.
            var barFraction = maxVal > 0 ? (double)(value / maxVal) : 0;
            var barHeight = barFraction * availableHeight;

            var col = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0)
            };

            // Only positive values get a caption. Values of 1000 and over are shown in thousands,
            // so 1500 becomes "£1.5k".
            if (value > 0)
            {
                col.Children.Add(new TextBlock
                {
                    Text = value >= 1000 ? $"£{value / 1000:N1}k" : $"£{value:N0}",
                    FontSize = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = isHighlight ? highlightBrush : labelBrush,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }

            // Positive values get at least 3 units of height so tiny amounts stay visible. Zero or
            // negative values get a zero-height bar.
            col.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Height = Math.Max(barHeight, value > 0 ? 3 : 0),
                Fill = isHighlight ? highlightBrush : normalBrush,
                RadiusX = 3,
                RadiusY = 3
            });

            // The bar stack is bottom-aligned in row 0 so bars grow upward from a common baseline.
            Grid.SetRow(col, 0);
            Grid.SetColumn(col, i);
            chartGrid.Children.Add(col);

            // The highlighted label gets its own opaque brush in the bar colour, in semibold.
            var lbl = new TextBlock
            {
                Text = label,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = isHighlight ? new SolidColorBrush(ColorHelper.FromArgb(255, 102, 126, 234)) : labelBrush,
                FontWeight = isHighlight ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Each label sits in row 1 of the same column, under its bar.
            Grid.SetRow(lbl, 1);
            Grid.SetColumn(lbl, i);
            chartGrid.Children.Add(lbl);
        }
    }

    // ---- Drill-Down and Export ----

    private async void MonthlyRevenueListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked month is found by parsing the row's label back into a date. A label that
        // does not parse closes nothing and shows nothing.
        if (e.ClickedItem is not MonthlyRevenueRow row) return;
        if (!DateTime.TryParseExact(row.MonthLabel, "MMM yyyy", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var monthStart)) return;
        var monthEnd = monthStart.AddMonths(1);
        // The month's bookings come from the filtered list, so edge months only show in-range
        // events, as in the row's counts. They are listed in date order.
        var bookings = _filteredBookings
            .Where(b => b.EventDate >= monthStart && b.EventDate < monthEnd)
            .OrderBy(b => b.EventDate)
            .ToList();
        await ShowDrillDownAsync($"Bookings in {row.MonthLabel}", bookings);
    }

    private async void TopArtistesListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Artiste rows are matched by band name, mirroring the grouping, and listed newest first.
        if (e.ClickedItem is not TopArtisteRow row) return;
        var bookings = _filteredBookings
            .Where(b => b.Band != null && b.Band.Name == row.Name)
            .OrderByDescending(b => b.EventDate)
            .ToList();
        await ShowDrillDownAsync($"Bookings for {row.Name}", bookings);
    }

    private async void TopVenuesListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not TopVenueRow row) return;
        // Venue rows are matched by venue name and listed newest first, like the artiste
        // drill-down.
        var bookings = _filteredBookings
            .Where(b => b.Venue != null && b.Venue.Name == row.Name)
            .OrderByDescending(b => b.EventDate)
            .ToList();
        await ShowDrillDownAsync($"Bookings at {row.Name}", bookings);
    }

    /// <summary>
    /// Shows a modal list of the given bookings with a count and commission summary. Each entry
    /// shows band, venue, date, fee, commission and status.
    /// </summary>
    private async Task ShowDrillDownAsync(string title, List<Booking> bookings)
    {
        var content = new StackPanel { Spacing = 4, MinWidth = 420 };

        // An empty list shows a single grey message instead of the summary and the scroll area.
        if (bookings.Count == 0)
        {
            content.Children.Add(new TextBlock { Text = "No bookings found.", Foreground = new SolidColorBrush(Colors.Gray) });
        }
        else
        {
            // The summary counts only commission-bearing bookings, while each entry below prints
            // its CommissionAmount regardless.
            var totalComm = bookings.Where(b => b.HasCommission).Sum(b => b.CommissionAmount);
            content.Children.Add(new TextBlock
            {
                Text = $"{bookings.Count} booking{(bookings.Count == 1 ? "" : "s")}  —  £{totalComm:N2} commission",
                Foreground = new SolidColorBrush(Colors.Gray),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var bookingsPanel = new StackPanel { Spacing = 6 };
            // A thin divider is added after every entry; the last one is removed after the loop so
            // nothing trails the final booking.
            foreach (var b in bookings)
            {
                var bookingEntry = new StackPanel { Spacing = 2 };
                bookingEntry.Children.Add(new TextBlock
                {
                    Text = $"{b.Band?.Name ?? "Unknown"} at {b.Venue?.Name ?? "Unknown"}",
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                bookingEntry.Children.Add(new TextBlock
                {
                    Text = $"{b.EventDate:dd MMM yyyy}   ·   £{b.AgreedFee:N2}   ·   Commission: £{b.CommissionAmount:N2}   ·   {b.Status}",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    TextWrapping = TextWrapping.Wrap
                });
                bookingsPanel.Children.Add(bookingEntry);
                bookingsPanel.Children.Add(new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(ColorHelper.FromArgb(40, 128, 128, 128)),
                    Margin = new Thickness(0, 2, 0, 2)
                });
            }

            if (bookingsPanel.Children.Count > 0)
                bookingsPanel.Children.RemoveAt(bookingsPanel.Children.Count - 1);

            // The list is capped at 400 units tall and scrolls beyond that, keeping the dialog
            // within the window for large groups.
            var scroll = new ScrollViewer
            {
                MaxHeight = 400,
                Content = bookingsPanel
            };
            content.Children.Add(scroll);
        }

        // The XamlRoot comes from this page's element tree so the dialog opens over the right
        // window.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "Close",
            XamlRoot = XamlRootHelper.Get(this)
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Asks for a save location, then writes the CSV built from what is on screen. Picker
    /// cancellation ends silently, and write failures are reported in a dialog.
    /// </summary>
    private async void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        // With no bookings loaded, the on-screen figures were never computed, so export stops here
        // with a notice.
        if (_allBookings.Count == 0)
        {
            var noDataDialog = new ContentDialog
            {
                Title = "No Data",
                Content = "No bookings to export. Add some bookings to see analytics.",
                CloseButtonText = "OK",
                XamlRoot = XamlRootHelper.Get(this)
            };
            await noDataDialog.ShowAsync();
            return;
        }

        var fromDate = FromDatePicker?.Date?.DateTime;
        var toDate = ToDatePicker?.Date?.DateTime;
        var hasFilter = fromDate.HasValue || toDate.HasValue;

        // The file name uses the picked dates as yyyyMMdd, for example "20240401_to_20250331". An
        // open side becomes "start" or "end".
        var rangeCsvLabel = !hasFilter
            ? "AllTime"
            : (fromDate?.ToString("yyyyMMdd") ?? "start") + "_to_" +
              (toDate?.ToString("yyyyMMdd") ?? "end");
        var fileName = $"Bookings_Analytics_{rangeCsvLabel}.csv";

        var picker = new FileSavePicker();
        // A desktop WinUI picker must be tied to a window handle before it is shown; the handle
        // comes from the app's main window.
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);
        picker.SuggestedStartLocation = PickerLocationId.Desktop;
        picker.FileTypeChoices.Add("CSV File", [".csv"]);
        picker.SuggestedFileName = fileName;

        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker.
        if (file == null) return;

        try
        {
            // The text is built only after a file is chosen; any failure building or writing it is
            // caught below.
            var csvText = BuildAnalyticsCsv(hasFilter);
            await FileIO.WriteTextAsync(file, csvText);
            var successDialog = new ContentDialog
            {
                Title = "Export Complete",
                Content = $"Analytics exported to {file.Name}",
                CloseButtonText = "OK",
                XamlRoot = XamlRootHelper.Get(this)
            };
            await successDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Export Error",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = XamlRootHelper.Get(this)
            };
            await errorDialog.ShowAsync();
        }
    }

    /// <summary>
    /// Assembles the CSV from the current on-screen text, so it matches the last RefreshAnalytics
    /// exactly. Monetary values stay as their formatted strings, such as "£1,234", and are quoted.
    /// </summary>
    private string BuildAnalyticsCsv(bool hasFilter)
    {
        var sb = new StringBuilder();
        // The date range header reuses the page label, falling back to "All time" if the label is
        // absent.
        var dateRangeHeader = DateRangeLabel?.Text ?? "All time";
        sb.AppendLine("\"Events Management Database — Bookings Analyser Export\"");
        sb.AppendLine($"\"Date range: {EscapeCsv(dateRangeHeader)}\"");
        sb.AppendLine($"\"Generated: {DateTime.Now:dd MMM yyyy HH:mm}\"");
        sb.AppendLine();

        // Summary
        sb.AppendLine("SUMMARY");
        sb.AppendLine("Metric,Value");
        // Each value is quoted because formatted amounts contain commas; EscapeCsv doubles any
        // inner quotes.
        sb.AppendLine($"\"Total Booking Value\",\"{EscapeCsv(TotalBookingValueText.Text)}\"");
        sb.AppendLine($"\"Total Commission\",\"{EscapeCsv(TotalRevenueText.Text)}\"");
        sb.AppendLine($"\"Commission This FY\",\"{EscapeCsv(RevenueThisYearText.Text)}\"");
        sb.AppendLine($"\"Avg Commission\",\"{EscapeCsv(AverageFeeText.Text)}\"");
        sb.AppendLine($"\"Commission Received\",\"{EscapeCsv(CommissionEarnedText.Text)}\"");
        sb.AppendLine($"\"Commission Outstanding\",\"{EscapeCsv(CommissionOverdueText.Text)}\"");
        sb.AppendLine($"\"Venue Fees Outstanding\",\"{EscapeCsv(VenueFeesOverdueText.Text)}\"");
        sb.AppendLine($"\"Not Yet Due\",\"{EscapeCsv(CommissionNotYetDueText.Text)}\"");
        sb.AppendLine();

        // Monthly
        if (MonthlyRevenueListView.ItemsSource is IEnumerable<MonthlyRevenueRow> csvMonthlyRows)
        {
            // With a range, the section title is the on-screen monthly header, including its month
            // span; otherwise it is a fixed twelve-month title.
            sb.AppendLine(hasFilter ? $"\"{EscapeCsv(MonthlyHeaderText?.Text ?? "MONTHLY REVENUE")}\"" : "MONTHLY REVENUE (LAST 12 MONTHS)");
            sb.AppendLine("Month,Bookings,Booking Value,Commission");
            foreach (var row in csvMonthlyRows)
                sb.AppendLine($"{row.MonthLabel},{row.BookingCount},\"{EscapeCsv(row.BookingValue)}\",\"{EscapeCsv(row.Commission)}\"");
            sb.AppendLine();
        }

        // Yearly
        if (YearlyRevenueListView.ItemsSource is IEnumerable<YearlyRevenueRow> csvYearlyRows)
        {
            sb.AppendLine("FINANCIAL YEAR REVENUE");
            sb.AppendLine("Financial Year,Bookings,Total Fees,Commission Due,Commission Paid,Outstanding");
            // Each list section is written only when its ItemsSource holds the expected row type;
            // RefreshAnalytics sets each as a list of that type.
            foreach (var row in csvYearlyRows)
                sb.AppendLine($"{row.FyLabel},{row.BookingCount},\"{EscapeCsv(row.TotalFees)}\",\"{EscapeCsv(row.CommissionDue)}\",\"{EscapeCsv(row.CommissionPaid)}\",\"{EscapeCsv(row.Outstanding)}\"");
            sb.AppendLine();
        }

        // Top Artistes
        if (TopArtistesListView.ItemsSource is IEnumerable<TopArtisteRow> csvArtistes)
        {
            sb.AppendLine("TOP ARTISTES (BY COMMISSION)");
            sb.AppendLine("Rank,Name,Bookings,Total Commission,Avg Commission");
            foreach (var row in csvArtistes)
                sb.AppendLine($"{row.Rank},\"{EscapeCsv(row.Name)}\",{row.BookingCount},\"{EscapeCsv(row.TotalCommission)}\",\"{EscapeCsv(row.AvgCommission)}\"");
            sb.AppendLine();
        }

        // Top Venues
        if (TopVenuesListView.ItemsSource is IEnumerable<TopVenueRow> csvVenues)
        {
            sb.AppendLine("TOP VENUES (BY COMMISSION)");
            sb.AppendLine("Rank,Name,Bookings,Total Commission,Avg Commission");
            foreach (var row in csvVenues)
                sb.AppendLine($"{row.Rank},\"{EscapeCsv(row.Name)}\",{row.BookingCount},\"{EscapeCsv(row.TotalCommission)}\",\"{EscapeCsv(row.AvgCommission)}\"");
            sb.AppendLine();
        }

        // Status
        sb.AppendLine("STATUS BREAKDOWN");
        sb.AppendLine("Status,Count");
        // Status counts are plain integers written unquoted.
        sb.AppendLine($"Enquiry,{EnquiryCountText.Text}");
        sb.AppendLine($"Provisional,{ProvisionalCountText.Text}");
        sb.AppendLine($"Confirmed,{ConfirmedCountText.Text}");
        sb.AppendLine($"Completed,{CompletedCountText.Text}");
        sb.AppendLine($"Cancelled,{CancelledCountText.Text}");
        sb.AppendLine($"Rescheduled,{RescheduledCountText.Text}");
        sb.AppendLine();

        // Patterns
        sb.AppendLine("BOOKING PATTERNS");
        sb.AppendLine("Pattern,Value");
        // The pattern values can hold text such as "March (12)", so they are quoted and escaped
        // like the summary.
        sb.AppendLine($"\"Busiest Month\",\"{EscapeCsv(BusiestMonthText.Text)}\"");
        sb.AppendLine($"\"Busiest Day\",\"{EscapeCsv(BusiestDayText.Text)}\"");
        sb.AppendLine($"\"Avg Lead Time\",\"{EscapeCsv(AvgLeadTimeText.Text)}\"");
        sb.AppendLine($"\"Top Genre\",\"{EscapeCsv(TopGenreText.Text)}\"");
        sb.AppendLine($"\"Total Bookings\",{TotalBookingsText.Text}");
        sb.AppendLine($"\"Bookings This FY\",{BookingsThisFYText.Text}");

        return sb.ToString();
    }

    /// <summary>
    /// Doubles every double quote so a value can sit inside a quoted CSV field. The caller adds the
    /// surrounding quotes.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        // Null and empty both give an empty string, so a missing label writes an empty quoted
        // field.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace("\"", "\"\"");
    }

    /// <summary>
    /// One table row of the monthly view with values already formatted for display. The month label
    /// must stay parseable by the drill-down, and FontWeight bolds the current month.
    /// </summary>
    private sealed class MonthlyRevenueRow
    {
        public string MonthLabel { get; init; } = "";
        public string BookingCount { get; init; } = "0";
        public string BookingValue { get; init; } = "£0";
        public string Commission { get; init; } = "£0";
        public Windows.UI.Text.FontWeight FontWeight { get; init; } = FontWeights.Normal;
    }

    /// <summary>
    /// One pre-formatted financial-year summary row; FontWeight bolds the current financial year.
    /// </summary>
    private sealed class YearlyRevenueRow
    {
        public string FyLabel { get; init; } = "";
        public string BookingCount { get; init; } = "0";
        public string TotalFees { get; init; } = "£0";
        public string CommissionDue { get; init; } = "£0";
        public string CommissionPaid { get; init; } = "£0";
        public string Outstanding { get; init; } = "£0";
        public Windows.UI.Text.FontWeight FontWeight { get; init; } = FontWeights.Normal;
    }

    /// <summary>
    /// Raw per-year totals, kept as numbers so the year-on-year view can compute averages and
    /// percentage changes. The FY chart also reads CommissionDue from it.
    /// </summary>
    private sealed class YoyFyData
    {
        public int FyStartYear { get; init; }
        public int BookingCount { get; init; }
        public decimal TotalFees { get; init; }
        public decimal CommissionDue { get; init; }
        public decimal CommissionPaid { get; init; }
    }

    /// <summary>
    /// One ranked artiste row; Name is also the key the artiste drill-down matches on.
    /// </summary>
    private sealed class TopArtisteRow
    {
        public string Rank { get; init; } = "";
        public string Name { get; init; } = "";
        public string BookingCount { get; init; } = "0";
        public string TotalCommission { get; init; } = "£0";
        public string AvgCommission { get; init; } = "£0";
    }

    /// <summary>
    /// One ranked venue row; Name is also the key the venue drill-down matches on.
    /// </summary>
    private sealed class TopVenueRow
    {
        public string Rank { get; init; } = "";
        public string Name { get; init; } = "";
        public string BookingCount { get; init; } = "0";
        public string TotalCommission { get; init; } = "£0";
        public string AvgCommission { get; init; } = "£0";
    }

    /// <summary>
    /// Blanks every year-on-year cell when fewer than two financial years exist, so figures from an
    /// earlier comparison do not remain on screen.
    /// </summary>
    private void ClearYoyGrid()
    {
        YoyHeader1.Text = "—"; YoyHeader2.Text = "—";
        YoyBookings1.Text = ""; YoyBookings2.Text = "";
        YoyBookingsChange.Text = "";
        YoyFees1.Text = ""; YoyFees2.Text = "";
        YoyFeesChange.Text = "";
        YoyCommDue1.Text = ""; YoyCommDue2.Text = "";
        YoyCommDueChange.Text = "";
        YoyCommPaid1.Text = ""; YoyCommPaid2.Text = "";
        YoyCommPaidChange.Text = "";
        YoyAvgFee1.Text = ""; YoyAvgFee2.Text = "";
        YoyAvgFeeChange.Text = "";
        YoyAvgComm1.Text = ""; YoyAvgComm2.Text = "";
        YoyAvgCommChange.Text = "";
    }
}
