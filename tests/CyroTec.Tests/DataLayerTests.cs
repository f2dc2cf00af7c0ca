/*
 * Tests of the EF Core data layer against the shared test database. They cover the first migration
 * and seed, a second migration that must change nothing, and a booking read back with its sessions
 * and sub-agents. They also test the Booking properties that compute commission and overdue state,
 * which need no database. Other tests add rows to the same database, so counts here are lower
 * bounds or are compared before and after.
 */
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Tests;

public class DataLayerTests
{
    [Fact]
    public void A_new_database_is_migrated_and_seeded()
    {
        using var ctx = TestDatabase.Context();
        Assert.Contains(ctx.Bands, b => b.Name == "Dusty Boots");
        Assert.Contains(ctx.Venues, v => v.Name == "The Red Lion" && v.PostCode == "LS1 5DL");
        // These are lower bounds because other tests in the run add bookings and sub-agents.
        Assert.True(ctx.SubAgents.Count() >= 25);
        Assert.True(ctx.NominalAccounts.Any());
        Assert.True(ctx.Bookings.Count() > 100);
        Assert.True(ctx.BookingReviews.Any());
        // Every seeded row has a sync identity that Guid lookups find.
        var band = ctx.Bands.AsNoTracking().First();
        Assert.NotEqual(Guid.Empty, band.SyncId);
        Assert.Equal(band.Id, ctx.Bands.Single(b => b.SyncId == band.SyncId).Id);
    }

    [Fact]
    public async Task Migrating_again_changes_nothing()
    {
        // Sums four tables, each time through a fresh context, so a count never comes from
        // entities an earlier context still tracks.
        int Count() { using var c = TestDatabase.Context(); return c.Bookings.Count() + c.Bands.Count() + c.BookingSubAgents.Count() + c.BookingReviews.Count(); }
        var tag = Guid.NewGuid().ToString("N")[..8];
        using (var ctx = TestDatabase.Context())
        {
            // Postcodes entered but not yet geocoded.
            ctx.Bands.Add(new Band { Name = $"Band {tag}", Region = "London", Postcode = "E1 6AN" });
            ctx.Venues.Add(new Venue { Name = $"Venue {tag}", City = "London", PostCode = "E1 6AN" });
            ctx.SaveChanges();
        }
        var before = Count();
        // Migrating a second time must neither add nor remove rows, nor clear postcodes that have
        // no coordinates yet.
        await TestDatabase.Db.MigrateAsync();
        Assert.Equal(before, Count());
        using var read = TestDatabase.Context();
        Assert.Equal("E1 6AN", read.Bands.Single(b => b.Name == $"Band {tag}").Postcode);
        Assert.Equal("E1 6AN", read.Venues.Single(v => v.Name == $"Venue {tag}").PostCode);
    }

    [Fact]
    public void A_booking_with_sessions_and_a_sub_agent_reads_back_with_its_commission()
    {
        int id;
        using (var ctx = TestDatabase.Context())
        {
            var booking = new Booking
            {
                BandId = ctx.Bands.First().Id, VenueId = ctx.Venues.First().Id, EventDate = DateTime.Today.AddDays(30),
                EventName = "Test night", AgreedFee = 500m, CommissionPercent = 15m, Status = BookingStatus.Confirmed,
                Sessions = { new BookingSession { SetNumber = 1, StartTime = new(20, 0, 0), EndTime = new(21, 0, 0) } },
                BookingSubAgents = { new BookingSubAgent { SubAgentId = ctx.SubAgents.First().Id, FeePercent = 5m } }
            };
            ctx.Bookings.Add(booking);
            ctx.SaveChanges();
            id = booking.Id;
        }

        using var read = TestDatabase.Context();
        var b = read.Bookings.Include(x => x.Sessions).Include(x => x.BookingSubAgents).Single(x => x.Id == id);
        Assert.Single(b.Sessions);
        // Commission is 15% of 500 = 75. The sub-agent's 5% is also taken from the agreed fee, 5%
        // of 500 = 25, not from the commission, which would give 3.75.
        Assert.Equal(75m, b.CommissionAmount);
        Assert.True(b.HasSubAgent);
        Assert.Equal(25m, b.BookingSubAgents[0].FeeAmount);
    }

    /// <summary>
    /// Worked case: 12.5% of 300.10 is 37.5125, which rounds to 37.51.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 500, 0)]       // no commission
    [InlineData(12.5, 0, 300.10, 37.51)] // percentage, rounded to pence
    [InlineData(10, 80, 800, 80)]  // a flat commission wins over the percentage
    public void Commission_is_flat_when_set_otherwise_a_percentage(decimal percent, decimal flat, decimal fee, decimal expected)
    {
        var b = new Booking { CommissionPercent = percent, CommissionFlat = flat, AgreedFee = fee };
        Assert.Equal(expected, b.CommissionAmount);
        // HasCommission depends only on the percent or the flat amount being above zero, not on
        // the fee.
        Assert.Equal(percent > 0 || flat > 0, b.HasCommission);
    }

    /// <summary>
    /// A booking is due seven days after the event. At -8 days it is overdue; at -7 it is still in
    /// time. IsBaseOverdue follows the date alone, whatever the paid flag says.
    /// </summary>
    [Theory]
    [InlineData(-8, false, true)]  // past the seven days, unpaid
    [InlineData(-7, false, false)] // the seventh day is still in time
    [InlineData(-30, true, false)] // paid
    public void Commission_is_overdue_seven_days_after_the_event(int daysFromToday, bool paid, bool overdue)
    {
        var b = new Booking { EventDate = DateTime.Today.AddDays(daysFromToday), CommissionPercent = 10, AgreedFee = 100, CommissionPaid = paid };
        Assert.Equal(overdue, b.IsCommissionOverdue);
        Assert.Equal(daysFromToday < -7, b.IsBaseOverdue);
        // A booking with no commission set is never overdue, even 30 days on.
        Assert.False(new Booking { EventDate = DateTime.Today.AddDays(-30) }.IsCommissionOverdue);
    }
}
