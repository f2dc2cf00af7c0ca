/*
 * Builds a profit summary for a chosen period from every booking and cost entry, shows it on the
 * page and prints it on request. LoadData fetches all bookings, with band and venue, and all cost
 * entries, then passes them to the static BuildReport, which does all the filtering and arithmetic
 * in memory. ShowReport formats the result, and the same report object is kept in _report for
 * PrintButton_Click. A change to either date picker reloads the report once the period is valid;
 * _suppressEvents keeps the constructor's default period from triggering those handlers.
 */
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using FinancialReportData = CyroTec.Services.PrintService.FinancialReportData;

namespace CyroTec.Pages;

/// <summary>
/// Income, costs, profit and overdue commission for a From/To period, printed through
/// PrintService.GenerateFinancialReport.
/// </summary>
public sealed partial class FinanceReportsPage : Page
{
    /// <summary>
    /// Null until a load succeeds, so printing does nothing before then.
    /// </summary>
    private FinancialReportData? _report;
    /// <summary>
    /// True only while the constructor sets the default dates.
    /// </summary>
    private bool _suppressEvents;

    public FinanceReportsPage()
    {
        InitializeComponent();

        // The period starts as the current financial year, 1 April to 31 March, as on the
        // Dashboard.
        var today = DateTime.Today;
        // For example, a day in February gives 1 April of the previous year, and the end date
        // becomes the following 31 March.
        var fyStart = today.Month >= 4 ? new DateTime(today.Year, 4, 1) : new DateTime(today.Year - 1, 4, 1);
        _suppressEvents = true;
        FromDatePicker.Date = fyStart;
        ToDatePicker.Date = fyStart.AddYears(1).AddDays(-1);
        _suppressEvents = false;

        // The picker events were suppressed, so the first report is loaded explicitly here.
        LoadData();
    }

    // ===== DATA =====
    private async void LoadData()
    {
        // The method returns without loading if either date is missing.
        if (FromDatePicker.Date == null || ToDatePicker.Date == null) return;
        var from = FromDatePicker.Date.Value.Date;
        var to = ToDatePicker.Date.Value.Date;

        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ContentScrollViewer.Visibility = Visibility.Collapsed;

            using var context = DatabaseService.Instance.GetContext();
            if (context == null) return;

            // Every booking is loaded, and the period filter is applied later in BuildReport.
            var bookings = await context.Bookings
                .Include(b => b.Band)
                .Include(b => b.Venue)
                .ToListAsync();
            var costs = await context.CostEntries
                .Include(c => c.NominalAccount)
                .ToListAsync();

            _report = BuildReport(bookings, costs, from, to);
            ShowReport(_report);

            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
            await ShowDialog("Load Failed", ex.Message);
        }
    }

    /// <summary>
    /// Bookings count when their event falls in the period (both ends included) and they are not
    /// cancelled or rescheduled. Commission earned is the commission received, outstanding the
    /// commission not yet received; costs are the entries dated in the period. Overdue payments
    /// are the unpaid commissions past their seven-day due date.
    /// </summary>
    internal static FinancialReportData BuildReport(
        IEnumerable<Booking> bookings, IEnumerable<CostEntry> costs, DateTime from, DateTime to)
    {
        var start = from.Date;
        // The end bound is exclusive and set to the day after To, so an event at any time on the
        // To date counts: a To date of 31 March gives an end of midnight on 1 April.
        var end = to.Date.AddDays(1);

        var inPeriod = bookings
            .Where(b => b.EventDate >= start && b.EventDate < end
                     && b.Status != BookingStatus.Cancelled
                     && b.Status != BookingStatus.Rescheduled)
            .ToList();
        // Only commissioned bookings take part in the commission totals, the average and the
        // overdue list.
        var withCommission = inPeriod.Where(b => b.HasCommission).ToList();

        // Costs are grouped by account name, so entries with no account fall under an empty name
        // and accounts that share a name are merged. The largest totals come first.
        var costBreakdown = costs
            .Where(c => c.Date >= start && c.Date < end)
            .GroupBy(c => c.NominalAccount?.Name ?? string.Empty)
            .Select(g => new PrintService.CostBreakdownItem { AccountName = g.Key, Total = g.Sum(c => c.Amount) })
            .OrderByDescending(c => c.Total)
            .ToList();

        // Only commission already received counts as earned and enters the net profit.
        var earned = withCommission.Where(b => b.CommissionPaid).Sum(b => b.CommissionAmount);
        var totalCosts = costBreakdown.Sum(c => c.Total);

        // ToDate reports the inclusive To date rather than the exclusive bound. The average covers
        // paid and unpaid commissions, is rounded to 2 places and is 0 when there are none.
        // DaysOverdue counts from seven days after the event date, so an event ten days ago shows
        // 3 days overdue.
        return new FinancialReportData
        {
            FromDate = start,
            ToDate = to.Date,
            CommissionEarned = earned,
            CommissionOutstanding = withCommission.Where(b => !b.CommissionPaid).Sum(b => b.CommissionAmount),
            BookingsCompleted = inPeriod.Count(b => b.Status == BookingStatus.Completed),
            AvgCommission = withCommission.Count > 0
                ? Math.Round(withCommission.Average(b => b.CommissionAmount), 2)
                : 0m,
            TotalCosts = totalCosts,
            NetProfit = earned - totalCosts,
            CostBreakdown = costBreakdown,
            OverduePayments = withCommission
                .Where(b => b.IsCommissionOverdue)
                .Select(b => new PrintService.OverduePaymentItem
                {
                    ArtisteName = b.Band?.Name ?? string.Empty,
                    VenueName = b.Venue?.Name ?? string.Empty,
                    EventDate = b.EventDate,
                    Amount = b.CommissionAmount,
                    DaysOverdue = (DateTime.Today - b.EventDate.Date.AddDays(7)).Days
                })
                .OrderByDescending(o => o.DaysOverdue)
                .ToList()
        };
    }

    private void ShowReport(FinancialReportData report)
    {
        CommissionEarnedText.Text = $"£{report.CommissionEarned:N2}";
        CommissionOutstandingText.Text = $"£{report.CommissionOutstanding:N2}";
        BookingsCompletedText.Text = report.BookingsCompleted.ToString("N0");
        AvgCommissionText.Text = $"£{report.AvgCommission:N2}";
        TotalCostsText.Text = $"£{report.TotalCosts:N2}";
        // A loss is shown as a positive amount under "Net Loss", as the printed report does.
        NetProfitLabel.Text = report.NetProfit >= 0m ? "Net Profit" : "Net Loss";
        NetProfitText.Text = $"£{Math.Abs(report.NetProfit):N2}";

        CostBreakdownListView.ItemsSource = report.CostBreakdown
            .Select(c => new CostRow { AccountName = c.AccountName, TotalLabel = $"£{c.Total:N2}" })
            .ToList();
        // Shows the placeholder text in place of an empty cost list.
        NoCostsText.Visibility = report.CostBreakdown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        OverdueListView.ItemsSource = report.OverduePayments
            .Select(o => new OverdueRow
            {
                ArtisteName = o.ArtisteName,
                VenueName = o.VenueName,
                EventDateLabel = o.EventDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
                AmountLabel = $"£{o.Amount:N2}",
                DaysOverdueLabel = $"{o.DaysOverdue} days"
            })
            .ToList();
        NoOverdueText.Visibility = report.OverduePayments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Handles both pickers. If the period is incomplete or reversed, a dialog explains why and the
    /// previous report stays on screen.
    /// </summary>
    private async void PeriodPicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        if (_suppressEvents) return;
        if (FromDatePicker.Date == null || ToDatePicker.Date == null)
        {
            await ShowDialog("Period Required", "Choose both a From and a To date.");
            return;
        }
        if (FromDatePicker.Date.Value.Date > ToDatePicker.Date.Value.Date)
        {
            await ShowDialog("Invalid Period", "The From date must not be after the To date.");
            return;
        }
        LoadData();
    }

    // ===== PRINT =====
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        try
        {
            // The generated file is opened with its default app through the launcher.
            var path = PrintService.Instance.GenerateFinancialReport(_report);
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            await ShowDialog("Print Error", $"Failed to generate the financial report:\n{ex.Message}");
        }
    }

    // ===== DIALOGS =====
    private async Task ShowDialog(string title, string message)
    {
        // The dialog needs the page's XamlRoot to be shown.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
        };
        await dialog.ShowAsync();
    }

    // ===== NON-XAML TYPES =====
    private sealed class CostRow
    {
        /// <summary>
        /// The cost breakdown lines shown on the page, already formatted as text for display.
        /// </summary>
        public string AccountName { get; init; } = string.Empty;
        public string TotalLabel { get; init; } = string.Empty;
    }

    private sealed class OverdueRow
    {
        /// <summary>
        /// Overdue payments with their dates, amounts and day counts already formatted as text for
        /// display.
        /// </summary>
        public string ArtisteName { get; init; } = string.Empty;
        public string VenueName { get; init; } = string.Empty;
        public string EventDateLabel { get; init; } = string.Empty;
        public string AmountLabel { get; init; } = string.Empty;
        public string DaysOverdueLabel { get; init; } = string.Empty;
    }
}
