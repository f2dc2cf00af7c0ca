/*
 * Checks FinanceReportsPage.BuildReport on bookings and costs built in memory, with no database.
 * Every booking has 10% commission and takes place at 20:00 on a day some number of days ago.
 */
using CyroTec.Models;
using CyroTec.Pages;

namespace CyroTec.Tests;

public class FinanceReportTests
{
    /// <summary>
    /// The 20:00 time puts today's booking after midnight, yet it still counts for a period that
    /// ends on Today.
    /// </summary>
    private static Booking Booking(int daysAgo, decimal fee, bool paid, BookingStatus status = BookingStatus.Completed) => new()
    {
        EventDate = DateTime.Today.AddDays(-daysAgo).AddHours(20),
        AgreedFee = fee,
        CommissionPercent = 10,
        CommissionPaid = paid,
        Status = status,
        Band = new Band { Name = "Band " + daysAgo },
        Venue = new Venue { Name = "Venue " + daysAgo }
    };

    [Fact]
    public void The_financial_report_counts_the_period_commission_costs_and_overdue_payments()
    {
        var travel = new NominalAccount { Name = "Travel" };
        var office = new NominalAccount { Name = "Office" };
        var bookings = new[]
        {
            Booking(30, 1000m, paid: true),                              // earned 100
            Booking(20, 500m, paid: false),                              // outstanding 50, 13 days overdue
            Booking(0, 300m, paid: false, BookingStatus.Confirmed),      // on the To date: outstanding 30, not yet due
            Booking(10, 900m, paid: false, BookingStatus.Cancelled),     // cancelled: left out
            Booking(90, 800m, paid: true),                               // before the period: left out
        };
        var costs = new[]
        {
            new CostEntry { NominalAccount = travel, Date = DateTime.Today.AddDays(-5), Amount = 20m },
            new CostEntry { NominalAccount = travel, Date = DateTime.Today.AddDays(-6), Amount = 15m },
            new CostEntry { NominalAccount = office, Date = DateTime.Today.AddDays(-7), Amount = 40m },
            new CostEntry { NominalAccount = office, Date = DateTime.Today.AddDays(-70), Amount = 99m },
        };

        // Worked sums: outstanding is 50+30 = 80. The average is (100+50+30)/3 = 60, taken over
        // all three bookings in the period rather than the two completed ones. Costs are 20+15+40
        // = 75, leaving out the one from 70 days ago. Net profit is earned commission minus costs,
        // 100-75 = 25.
        var report = FinanceReportsPage.BuildReport(bookings, costs, DateTime.Today.AddDays(-60), DateTime.Today);

        Assert.Equal(100m, report.CommissionEarned);
        Assert.Equal(80m, report.CommissionOutstanding);
        Assert.Equal(2, report.BookingsCompleted);
        Assert.Equal(60m, report.AvgCommission);
        Assert.Equal(75m, report.TotalCosts);
        Assert.Equal(25m, report.NetProfit);
        Assert.Equal(new[] { ("Office", 40m), ("Travel", 35m) },
            report.CostBreakdown.Select(c => (c.AccountName, c.Total)));
        var overdue = Assert.Single(report.OverduePayments);
        // An event 20 days ago, due after 7, is 13 days overdue.
        Assert.Equal(("Band 20", "Venue 20", 50m, 13), (overdue.ArtisteName, overdue.VenueName, overdue.Amount, overdue.DaysOverdue));
    }
}
