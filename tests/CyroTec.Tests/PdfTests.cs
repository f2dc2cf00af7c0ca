using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using UglyToad.PdfPig;

namespace CyroTec.Tests;

public class PdfTests
{
    /// <summary>The text of every page, read back from the PDF.</summary>
    internal static string[] PdfPages(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.GetPages().Select(p => p.Text).ToArray();
    }

    internal static string PdfText(string path) => string.Join("\n", PdfPages(path));

    /// <summary>A booking saved through the app's models, read back with what the documents print.</summary>
    internal static Booking NewBooking(string eventName, DateTime date)
    {
        using var ctx = TestDatabase.Context();
        var booking = new Booking
        {
            BandId = ctx.Bands.First().Id, VenueId = ctx.Venues.First().Id, EventDate = date, EventName = eventName,
            StartTime = new(20, 0, 0), EndTime = new(23, 0, 0), AgreedFee = 1234m, CommissionPercent = 10m,
            Status = BookingStatus.Confirmed, InvoiceNumber = "INV-" + Guid.NewGuid().ToString("N")[..8],
        };
        ctx.Bookings.Add(booking);
        ctx.SaveChanges();
        return ctx.Bookings.AsNoTracking().Include(b => b.Band).Include(b => b.Venue).Include(b => b.BookingSubAgents)
                  .Single(b => b.Id == booking.Id);
    }

    /// <summary>A PNG drawn with SkiaSharp, for the logo and the poster photo.</summary>
    internal static string NewPng(string name)
    {
        var path = Path.Combine(TestEnvironment.Root, name + ".png");
        using var bitmap = new SKBitmap(40, 30);
        bitmap.Erase(SKColors.OrangeRed);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void An_invoice_holds_its_number_artiste_venue_amounts_and_the_logo()
    {
        var agent = AgentSettings.Load();
        var logoPath = agent.LogoPath;
        agent.LogoPath = NewPng("logo");
        agent.Save();
        try
        {
            var booking = NewBooking("Invoice night", DateTime.Today.AddDays(20));
            var path = PdfService.Instance.GenerateInvoice(booking);

            Assert.StartsWith(AppPaths.InvoicesFolder, path);
            var text = PdfText(path);
            Assert.Contains($"No. {booking.InvoiceNumber}", text);
            Assert.Contains(booking.Band.Name, text);
            Assert.Contains(booking.Venue.Name, text);
            Assert.Contains($"£{1234m:N2}", text);
            Assert.Contains($"£{123.4m:N2}", text);
            using var pdf = PdfDocument.Open(path);
            Assert.NotEmpty(pdf.GetPage(1).GetImages());
        }
        finally
        {
            agent.LogoPath = logoPath;
            agent.Save();
        }
    }

    [Fact]
    public void A_booking_confirmation_holds_the_booking()
    {
        var booking = NewBooking("Confirmation night", DateTime.Today.AddDays(21));
        var text = PdfText(PrintService.Instance.GenerateBookingConfirmation(booking));
        Assert.Contains("BOOKING CONFIRMATION", text);
        Assert.Contains($"BK-{booking.Id}", text);
        Assert.Contains(booking.Band.Name, text);
        Assert.Contains(booking.Venue.Name, text);
        Assert.Contains("Confirmation night", text);
    }

    [Fact]
    public void An_availability_report_lists_its_rows_and_tallies()
    {
        var rows = new List<PrintService.PrintAvailabilityRow>
        {
            new() { Name = "Avail Band", Genre = "Country", Fee = "£500", Region = "North", Status = "Available" },
            new() { Name = "Booked Band", Genre = "Rock", Fee = "£700", Region = "South", Status = "Booked" },
        };
        var text = PdfText(PrintService.Instance.GenerateAvailabilityReport(new DateTime(2030, 5, 4), rows, "All regions"));
        Assert.Contains("2 artistes checked — 1 available, 0 busy, 1 booked, 0 not connected", text);
        Assert.Contains("Avail Band", text);
        Assert.Contains("Booked Band", text);
    }

    [Fact]
    public void A_financial_report_holds_its_figures_costs_and_overdue_payments()
    {
        var data = new PrintService.FinancialReportData
        {
            FromDate = new DateTime(2030, 1, 1), ToDate = new DateTime(2099, 1, 1), CommissionEarned = 4321m,
            TotalCosts = 321m, NetProfit = 4000m,
            CostBreakdown = { new() { AccountName = "Fuel costs", Total = 321m } },
            OverduePayments = { new() { ArtisteName = "Late Band", VenueName = "Late Venue", EventDate = new DateTime(2030, 2, 2), Amount = 99m, DaysOverdue = 12 } },
        };
        var path = PrintService.Instance.GenerateFinancialReport(data);
        Assert.Contains("_to_AllTime_", path);
        var text = PdfText(path);
        Assert.Contains("Period: All Time", text);
        Assert.Contains("Fuel costs", text);
        Assert.Contains("Late Band", text);
        Assert.Contains("4,321", text);
    }

    [Fact]
    public void The_terms_of_business_are_made_once_and_kept_when_present()
    {
        _ = TestDatabase.Db;
        var path = TobGenerator.GetTobPdfPath();
        if (File.Exists(path)) File.Delete(path);

        TobGenerator.EnsureTobExists();
        Assert.Contains(AgentSettings.Load().Name, PdfText(path));

        var made = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, made);
        TobGenerator.EnsureTobExists();
        Assert.Equal(made, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public void The_user_guide_is_generated_with_numbered_pages()
    {
        _ = TestDatabase.Db;
        var path = Path.Combine(TestEnvironment.Root, "UserGuide.pdf");
        UserGuideGenerator.Generate(path);

        var pages = PdfPages(path);
        Assert.True(pages.Length > 17);
        Assert.Contains("User Guide", pages[0]);
        Assert.Contains($"Page 2 of {pages.Length}", pages[1]);
    }
}
