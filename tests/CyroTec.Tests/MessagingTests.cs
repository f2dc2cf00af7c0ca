using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using CyroTec.Stubs;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using System.Security.Cryptography.X509Certificates;
using Twilio;
using Twilio.Clients;
using Twilio.Http;

namespace CyroTec.Tests;

/// <summary>
/// The SMTP and Twilio stand-ins, with the app's Smtp/Twilio settings pointing at them for the
/// class's tests; the settings categories they touch are put back as they were afterwards.
/// </summary>
public sealed class MessagingStandIns : IDisposable
{
    /// <summary>
    /// Dispose replaces every row in these categories with the saved copies, so settings that tests
    /// add or change here are rolled back.
    /// </summary>
    private static readonly string[] Categories = ["Smtp", "Twilio", "Agent"];
    /// <summary>
    /// Read with AsNoTracking, so the copies are detached and can be added again through a new
    /// context in Dispose.
    /// </summary>
    private readonly List<AppSetting> _saved;

    public SmtpStandIn Smtp { get; } = new("agent@example.org", "mail-pass");
    /// <summary>
    /// A fresh SID for each fixture: "AC" followed by the Guid's 32 hex digits in "N" format.
    /// </summary>
    public TwilioStandIn Twilio { get; } = new("AC" + Guid.NewGuid().ToString("N"), "twilio-token");

    public MessagingStandIns()
    {
        using (var ctx = TestDatabase.Context())
            _saved = ctx.AppSettings.AsNoTracking().Where(s => Categories.Contains(s.Category)).ToList();

        // The app checks the mail server's certificate as it would any other: this user trusts the stand-in's.
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
            root.Add(X509CertificateLoader.LoadCertificate(Smtp.Certificate!.RawData));

        TwilioService.Instance.SaveSettings(new TwilioSettings { AccountSid = Twilio.AccountSid, AuthToken = "twilio-token", FromNumber = "+447700900000" });
        // The Twilio library keeps calling api.twilio.com; its HTTP calls are sent to the stand-in.
        TwilioClient.Init(Twilio.AccountSid, "twilio-token");
        // The rest client's HttpClient goes through ToStandIn, so every request the Twilio library
        // builds is redirected before it leaves the process.
        TwilioClient.SetRestClient(new TwilioRestClient(Twilio.AccountSid, "twilio-token",
            httpClient: new SystemNetHttpClient(new System.Net.Http.HttpClient(new ToStandIn(Twilio.BaseAddress)))));
    }

    public void UseSmtp(string host = "127.0.0.1", int? port = null) => EmailService.Instance.SaveSettings(new SmtpSettings
    {
        Host = host, Port = port ?? Smtp.Port, Username = "agent@example.org", Password = "mail-pass",
        FromName = "Test Agency", FromEmail = "agent@example.org"
    });

    public void Dispose()
    {
        using (var ctx = TestDatabase.Context())
        {
            ctx.AppSettings.RemoveRange(ctx.AppSettings.Where(s => Categories.Contains(s.Category)));
            ctx.AppSettings.AddRange(_saved);
            ctx.SaveChanges();
        }
        // Cleared after the rows are restored, so later reads go back to the database rather than
        // to values cached during the tests.
        AppSettingsService.Instance.ClearCache();
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
            root.Remove(Smtp.Certificate!);
        Smtp.Dispose();
        Twilio.Dispose();
    }

    private sealed class ToStandIn(Uri target) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}

public class MessagingTests(MessagingStandIns standIns) : IClassFixture<MessagingStandIns>
{
    /// <summary>
    /// Takes the first booking with both a band and a venue and no sub-agents; First throws if the
    /// test database has none. The booking is untracked, so the emails and phones that tests set on
    /// it are never saved.
    /// </summary>
    private static Booking LoadBooking()
    {
        using var ctx = TestDatabase.Context();
        return ctx.Bookings.Include(b => b.Band).Include(b => b.Venue).AsNoTracking()
            .First(b => b.Band != null && b.Venue != null && !b.BookingSubAgents.Any());
    }

    private static string Unique(string who) => $"{who}-{Guid.NewGuid():N}@example.org";

    private MimeMessage ReceivedBy(string address) =>
        standIns.Smtp.Messages.Single(m => m.To.Mailboxes.Any(a => a.Address == address));

    [Fact]
    public async Task A_booking_confirmation_email_reaches_the_venue_with_the_booking_and_the_logo()
    {
        standIns.UseSmtp();
        var logo = Path.Combine(TestEnvironment.Root, "logo.png");
        // Only the exact bytes matter: the email body must embed them as a base64 PNG data URI.
        File.WriteAllBytes(logo, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
        var agent = AgentSettings.Load();
        agent.LogoPath = logo;
        agent.Save();
        var booking = LoadBooking();
        var to = booking.Venue!.Email = Unique("venue");

        await EmailService.Instance.SendBookingConfirmationAsync(booking);

        var message = ReceivedBy(to);
        Assert.Contains(booking.EventName, message.Subject);
        // Each detail is HTML-encoded before the search because the body is HTML; the fee is
        // formatted with N2 in the current culture, so 1500 would read "1,500.00" under English
        // (UK) formatting.
        foreach (var detail in new[] { booking.EventName, booking.Venue.Name, booking.Band!.Name, $"{booking.AgreedFee:N2}" })
            Assert.Contains(EmailService.HtmlEncode(detail), message.HtmlBody);
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(logo)), message.HtmlBody);
    }

    [Fact]
    public async Task An_invoice_email_carries_its_pdf()
    {
        standIns.UseSmtp();
        var pdf = Path.Combine(TestEnvironment.Root, $"Invoice-{Guid.NewGuid():N}.pdf");
        // The bytes are compared after the attachment is decoded, so the transfer encoding that
        // MimeKit chooses does not affect the result.
        File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
        var booking = LoadBooking();
        var to = booking.Band!.Email = Unique("band");

        await EmailService.Instance.SendInvoiceEmailAsync(booking, pdf);

        // Exactly one MimePart attachment must arrive, named after the file and typed
        // application/pdf.
        var part = Assert.Single(ReceivedBy(to).Attachments.OfType<MimePart>());
        Assert.Equal((Path.GetFileName(pdf), "application/pdf"), (part.FileName, part.ContentType.MimeType));
        using var content = new MemoryStream();
        part.Content.DecodeTo(content);
        Assert.Equal(File.ReadAllBytes(pdf), content.ToArray());
    }

    [Fact]
    public async Task An_email_without_an_smtp_host_or_without_starttls_is_refused()
    {
        standIns.UseSmtp(host: "");
        var booking = LoadBooking();
        booking.Venue!.Email = Unique("venue");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => EmailService.Instance.SendBookingConfirmationAsync(booking));
        Assert.StartsWith("SMTP is not configured.", ex.Message);
        Assert.DoesNotContain(standIns.Smtp.Messages, m => m.To.Mailboxes.Any(a => a.Address == booking.Venue.Email));

        // A server that offers no STARTTLS gets no login and no message.
        using var plain = new SmtpStandIn("agent@example.org", "mail-pass", startTls: false);
        standIns.UseSmtp(port: plain.Port);
        await Assert.ThrowsAnyAsync<Exception>(() => EmailService.Instance.SendBookingConfirmationAsync(booking));
        Assert.Empty(plain.Messages);
    }

    [Theory]
    [InlineData(MessageChannel.SMS, "+447700900123")]
    [InlineData(MessageChannel.WhatsApp, "whatsapp:+447700900123")]
    public async Task A_message_reaches_twilio_with_the_normalised_number_and_is_logged(MessageChannel channel, string to)
    {
        var body = "Soundcheck at seven " + Guid.NewGuid();

        var sid = await TwilioService.Instance.SendAdHocAsync("07700 900123", "Jo", body, channel);

        var sent = standIns.Twilio.Messages.Single(m => m.Body == body);
        Assert.Equal((to, sid), (sent.To, sent.Sid));
        using var ctx = TestDatabase.Context();
        var log = ctx.MessageLogs.Single(l => l.TwilioSid == sid);
        Assert.Equal((channel, "+447700900123", MessageStatus.Queued, body), (log.Channel, log.ToNumber, log.Status, log.Body));
    }

    [Theory]
    [InlineData("call me", "Cannot normalise phone number 'call me'")]
    [InlineData("020 7946 0018", "The number 020 7946 0018 is not a UK mobile number.")]
    public async Task A_number_that_is_not_a_uk_mobile_is_refused(string number, string message)
    {
        var before = standIns.Twilio.Messages.Count;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TwilioService.Instance.SendSmsAsync(number, "Jo", "Hi", "Ad-hoc"));

        Assert.StartsWith(message, ex.Message);
        Assert.Equal(before, standIns.Twilio.Messages.Count);
    }

    [Theory]
    [InlineData(ContactPreference.Email, ContactPreference.SMS, "+447700900789")]
    [InlineData(ContactPreference.WhatsApp, ContactPreference.Email, "whatsapp:+447700900456")]
    public async Task MessagingHelper_sends_by_the_preferred_contact(ContactPreference venuePref, ContactPreference bandPref, string textedTo)
    {
        standIns.UseSmtp();
        var booking = LoadBooking();
        var (venue, band) = (booking.Venue!, booking.Band!);
        (venue.PreferredContact, venue.Email, venue.Phone) = (venuePref, Unique("venue"), "07700 900456");
        (band.PreferredContact, band.Email, band.Phone) = (bandPref, Unique("band"), "07700 900789");
        // Counts taken before the calls, so Skip leaves only this test's messages. The two calls
        // must give exactly one email and one text. In the first row the venue is emailed and the
        // band texted at +447700900789; in the second the venue gets WhatsApp at
        // whatsapp:+447700900456 and the band is emailed.
        var (mails, texts) = (standIns.Smtp.Messages.Count, standIns.Twilio.Messages.Count);

        var shown = await MessagingHelper.SendBookingConfirmationToVenueAsync(booking);
        await MessagingHelper.SendCommissionReminderToArtisteAsync(booking, 10);

        var mailedTo = Assert.Single(standIns.Smtp.Messages.Skip(mails)).To.Mailboxes.Single().Address;
        Assert.Equal(venuePref == ContactPreference.Email ? venue.Email : band.Email, mailedTo);
        Assert.Equal(textedTo, Assert.Single(standIns.Twilio.Messages.Skip(texts)).To);
        // The returned text must name where the venue's confirmation went: its email address, or
        // its phone as entered.
        Assert.Contains(venuePref == ContactPreference.Email ? venue.Email : "07700 900456", shown);
    }
}

/// <summary>
/// Each row gives the E.164 result, whether it is a UK mobile and the display form; rows expecting
/// null omit the last two. For example, "+44 (0)7700-900123" drops the bracketed trunk 0 to give
/// +447700900123, displayed as "07700 900123", while "+33 1 23 45 67 89" keeps its E.164 form for
/// display.
/// </summary>
public class PhoneHelperTests
{
    [Theory]
    [InlineData("07700 900123", "+447700900123", true, "07700 900123")]
    [InlineData("+44 (0)7700-900123", "+447700900123", true, "07700 900123")]
    [InlineData("0044 7700 900123", "+447700900123", true, "07700 900123")]
    [InlineData("447700900123", "+447700900123", true, "07700 900123")]
    [InlineData("020 7946 0018", "+442079460018", false, "020 7946 0018")]
    [InlineData("01632 960123", "+441632960123", false, "01632 960123")]
    [InlineData("+33 1 23 45 67 89", "+33123456789", false, "+33123456789")]
    [InlineData("+07700 900123", null)]      // no country code starts with 0
    [InlineData("7700 900123", null)]        // neither a trunk 0 nor a country code
    [InlineData("07700 9001", null)]         // too short for a UK number
    [InlineData("+44 7700 900123 4", null)]  // too long for a UK number
    [InlineData("07700 900123 ext 4", null)]
    [InlineData("  ", null)]
    public void Numbers_read_as_E164_and_UK_mobiles_told_apart(string input, string? e164, bool mobile = false, string? display = null)
    {
        Assert.Equal(e164, PhoneHelper.NormaliseToE164(input));
        // Rows expecting null stop here, so their default mobile and display values are never
        // checked.
        if (e164 == null) return;
        Assert.Equal(mobile, PhoneHelper.IsMobile(e164));
        Assert.Equal(display, PhoneHelper.FormatForDisplay(e164));
    }
}
