/*
 * Sends HTML email over SMTP: booking confirmations, invoices, commission reminders, terms of
 * business and notices about archived artistes or venues. Server details live in the "Smtp"
 * category of AppSettingsService, and LoadSettings reads them afresh on every send, so a saved
 * change applies to the next message. Each template sender checks that the booking data it needs
 * is loaded, builds an inner HTML fragment with user text passed through HtmlEncode, and wraps it
 * with BuildEmailTemplate (branded header, grey panel, footer). It then hands the result to
 * SendEmailAsync, which opens, authenticates, sends and closes one SMTP connection per message.
 * The test mail skips the template and passes its own full page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using CyroTec.Models;

namespace CyroTec.Services
{
    /// <summary>
    /// One shared instance is reached through Instance. The class keeps no per-instance state, so
    /// every member reads its configuration at call time.
    /// </summary>
    public class EmailService
    {
        #region Singleton

        /// <summary>
        /// The getter takes _lock on every access. The first caller creates the instance, and every
        /// later caller receives that same object.
        /// </summary>
        private static volatile EmailService? _instance;
        private static readonly object _lock = new object();

        public static EmailService Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new EmailService();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The constructor is private, so the only way to get an object is through Instance.
        /// </summary>
        private EmailService() { }

        #endregion

        #region Settings

        /// <summary>
        /// Starts from SmtpSettings defaults and overwrites only the keys found in the stored
        /// category, so a missing key keeps its default. A stored port that does not parse, such as
        /// "abc", falls back to 587, the same as the default.
        /// </summary>
        public SmtpSettings LoadSettings()
        {
            var s   = new SmtpSettings();
            var cfg = AppSettingsService.Instance.GetCategory("Smtp");

            if (cfg.TryGetValue("Host",     out var host))  s.Host     = host;
            if (cfg.TryGetValue("Port",     out var port))  s.Port     = int.TryParse(port, out var p) ? p : 587;
            if (cfg.TryGetValue("Username", out var user))  s.Username = user;
            if (cfg.TryGetValue("Password", out var pass))  s.Password = pass;
            if (cfg.TryGetValue("FromName", out var fname)) s.FromName = fname;
            if (cfg.TryGetValue("FromEmail",out var femail))s.FromEmail= femail;
            // Only the exact lowercase string "true" turns SSL on; "True" or "1" leaves UseSsl
            // false. SaveSettings writes the lowercase form, so its own output reads back
            // correctly.
            if (cfg.TryGetValue("UseSsl",   out var ssl))   s.UseSsl   = ssl == "true";

            return s;
        }

        /// <summary>
        /// Replaces the whole "Smtp" category with all seven values as strings. Port goes through
        /// ToString and UseSsl is lowercased so that LoadSettings can parse them back. The trailing
        /// list passes the name "Password", which matches the dictionary key of that entry.
        /// </summary>
        public void SaveSettings(SmtpSettings settings)
        {
            // Password is stored encrypted; all others plain
            AppSettingsService.Instance.SetCategory("Smtp", new()
            {
                ["Host"]      = settings.Host,
                ["Port"]      = settings.Port.ToString(),
                ["Username"]  = settings.Username,
                ["Password"]  = settings.Password,
                ["FromName"]  = settings.FromName,
                ["FromEmail"] = settings.FromEmail,
                ["UseSsl"]    = settings.UseSsl.ToString().ToLower()
            }, [nameof(settings.Password)]);
        }

        /// <summary>
        /// Host, username, password and sender address must all be non-blank. Port, sender name and
        /// the SSL flag always have usable defaults. SendEmailAsync itself checks only the host, so
        /// it can still attempt a send when this returns false.
        /// </summary>
        public bool IsConfigured()
        {
            var s = LoadSettings();
            return !string.IsNullOrWhiteSpace(s.Host) &&
                   !string.IsNullOrWhiteSpace(s.Username) &&
                   !string.IsNullOrWhiteSpace(s.Password) &&
                   !string.IsNullOrWhiteSpace(s.FromEmail);
        }

        #endregion

        #region Send

        /// <summary>
        /// Sends one message from the stored sender to a single recipient over a new SMTP
        /// connection. It throws when no host is stored. Exceptions from connect, authenticate or
        /// send reach the caller, and the using statement disposes the client in every case.
        /// </summary>
        public async Task SendEmailAsync(string toEmail, string toName,
            string subject, string htmlBody, string? attachmentPath = null, CancellationToken ct = default)
        {
            // Settings are loaded again for each message rather than cached, so every send uses
            // what is currently saved.
            var settings = LoadSettings();
            if (string.IsNullOrWhiteSpace(settings.Host))
                throw new InvalidOperationException("SMTP is not configured. Go to Settings and enter your email server details.");

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.FromName, settings.FromEmail));
            message.To.Add(new MailboxAddress(toName, toEmail));
            message.Subject = subject;

            var builder = new BodyBuilder { HtmlBody = htmlBody };
            // The attachment is added only when a non-blank path names an existing file. Otherwise
            // the message goes without it and no error is raised.
            if (!string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath))
                builder.Attachments.Add(attachmentPath);
            // ToMessageBody takes the builder's state at this point, so the attachment has to be
            // added before this line.
            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            // UseSsl means implicit TLS from the moment of connection. Otherwise the server must
            // offer STARTTLS, so the login is never sent over an unencrypted link.
            var security = settings.UseSsl
                ? SecureSocketOptions.SslOnConnect
                : SecureSocketOptions.StartTls;
            // The same token is passed to connect, authenticate, send and disconnect, so
            // cancellation can stop the exchange at any of these steps.
            await client.ConnectAsync(settings.Host, settings.Port, security, ct);
            await client.AuthenticateAsync(settings.Username, settings.Password, ct);
            await client.SendAsync(message, ct);
            // Passing true sends QUIT before closing, so the server ends the session normally.
            await client.DisconnectAsync(true, ct);
        }

        #endregion

        #region Pre-built email templates

        /// <summary>Returns (HTML_img_tag, base64) for the branding logo, empty strings if unavailable.</summary>
        private static (string imgTag, string base64) GetLogoHtml()
        {
            // Any exception while reading or converting the logo is swallowed. The string then
            // stays empty and the header is built without an image cell.
            string logoBase64 = string.Empty;
            try
            {
                var logoBytes = CyroTec.Helpers.BrandingHelper.GetLogoBytes();
                if (logoBytes != null)
                {
                    logoBase64 = Convert.ToBase64String(logoBytes);
                }
            }
            catch { }

            // The alt text falls back to "Logo" when the agent name is blank.
            var ag = AgentSettings.Load();
            var altText = !string.IsNullOrWhiteSpace(ag.Name) ? ag.Name : "Logo";
            // The logo is embedded as a data URI in its own 40px-high table cell, so no separate
            // attachment is needed. With no logo this is an empty string and the header has only
            // the text cell.
            var imgTag = !string.IsNullOrEmpty(logoBase64)
                ? $"<td style='vertical-align:middle; padding-right:12px;'><img src='data:image/png;base64,{logoBase64}' alt='{altText}' style='height:40px;'/></td>"
                : "";

            return (imgTag, logoBase64);
        }

        /// <summary>
        /// Gradient banner showing the optional logo cell, the agent name in bold and the subtitle
        /// below it. Its rounded top corners pair with the footer's rounded bottom corners around
        /// the body panel. The subtitle is inserted as raw HTML, so callers must pass it already
        /// encoded.
        /// </summary>
        internal static string BuildNamHeader(string subtitle)
        {
            var ag = AgentSettings.Load();
            var (logoImgTag, _) = GetLogoHtml();

            return $@"
  <div style='background: linear-gradient(90deg,#667eea,#764ba2); padding:20px; border-radius:8px 8px 0 0;'>
    <table cellpadding='0' cellspacing='0' border='0'><tr>
      {logoImgTag}
      <td style='vertical-align:middle;'>
        <span style='color:white; font-size:22px; font-weight:bold;'>{ag.Name}</span><br/>
        <span style='color:rgba(255,255,255,0.85); font-size:14px;'>{subtitle}</span>
      </td>
    </tr></table>
  </div>";
        }

        /// <summary>
        /// Shows "Name – Tagline" when a tagline is set and the name alone otherwise. backgroundHex
        /// lets a caller match the footer to its own colour; the invoice passes its orange banner
        /// colour.
        /// </summary>
        internal static string BuildNamFooter(string backgroundHex = "#667eea")
        {
            var ag = AgentSettings.Load();
            var taggedLine = !string.IsNullOrWhiteSpace(ag.Tagline)
                ? ag.Name + " &ndash; " + ag.Tagline
                : ag.Name;
            return $@"<div style='background:{backgroundHex}; padding:12px; border-radius:0 0 8px 8px; text-align:center;'>
    <p style='color:white; margin:0; font-size:12px;'>{taggedLine}</p>
  </div>";
        }

        /// <summary>
        /// With a SignatureName this gives "Kind regards", the signature name in bold and the agent
        /// name on a third line. Otherwise it gives a paragraph holding only the agent name.
        /// </summary>
        private static string BuildSignatureBlock()
        {
            var ag = AgentSettings.Load();
            return !string.IsNullOrWhiteSpace(ag.SignatureName)
                ? $"<p>Kind regards,<br/><strong>{ag.SignatureName}</strong><br/>{ag.Name}</p>"
                : "<p>" + ag.Name + "</p>";
        }

        /// <summary>
        /// Places innerHtml unchanged in a centred 600px column between the header and footer. Any
        /// user text inside innerHtml must be encoded by the caller first, as each sender does with
        /// HtmlEncode.
        /// </summary>
        internal static string BuildEmailTemplate(string subtitle, string innerHtml,
            string footerColour = "#667eea")
        {
            return $@"
<html><body style='font-family: Arial, sans-serif; color: #333;'>
<div style='max-width:600px; margin:0 auto;'>

  {BuildNamHeader(subtitle)}

  <div style='background:#f9f9f9; padding:24px; border:1px solid #e0e0e0;'>
    {innerHtml}
  </div>

  {BuildNamFooter(footerColour)}

</div>
</body></html>";
        }

        /// <summary>
        /// Sends to the venue's email address with its contact person as the display name, with no
        /// attachment. Venue must be loaded. Band may be null, in which case the artist cell is
        /// empty.
        /// </summary>
        public async Task SendBookingConfirmationAsync(Booking booking, CancellationToken ct = default)
        {
            if (booking.Venue == null)
                throw new InvalidOperationException("Booking has no venue data loaded.");

            // The subject shows the event name followed by the event date in dd MMM yyyy format
            // inside parentheses.
            var subject = $"Booking Confirmation – {booking.EventName} ({booking.EventDate:dd MMM yyyy})";
            // The commission label reads "flat fee" whenever CommissionFlat is above zero;
            // otherwise it shows the percentage to one decimal, so 12.5 shows "12.5%".
            // CommissionAmount is printed as stored and is not calculated here. The special
            // requirements paragraph appears only when that text is non-blank.
            var body = $@"
    <p>Dear {HtmlEncode(booking.Venue.ContactPerson)},</p>
    <p>We are pleased to confirm the following booking:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Detail</th>
        <th style='padding:8px; text-align:left;'>Information</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Event</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.EventName)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Band / Artist</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.Band?.Name ?? "")}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Venue</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.Venue.Name)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Date</strong></td>
        <td style='padding:8px;'>{booking.EventDate:dddd, dd MMMM yyyy}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Time</strong></td>
        <td style='padding:8px;'>{booking.StartTime:hh\:mm} – {booking.EndTime:hh\:mm}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Agreed Fee</strong></td>
        <td style='padding:8px;'>&pound;{booking.AgreedFee:N2}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Agent Commission ({(booking.CommissionFlat > 0m ? "flat fee" : $"{booking.CommissionPercent:N1}%")})</strong></td>
        <td style='padding:8px;'>&pound;{booking.CommissionAmount:N2} ({(booking.CommissionPaid ? "PAID" : "OUTSTANDING")})</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Status</strong></td>
        <td style='padding:8px;'><strong style='color:#4CAF50;'>{booking.Status}</strong></td>
      </tr>
    </table>

    {(string.IsNullOrWhiteSpace(booking.SpecialRequirements) ? "" : $"<p><strong>Special Requirements:</strong><br/>{HtmlEncode(booking.SpecialRequirements)}</p>")}

    <p>If you have any questions please do not hesitate to contact us.</p>
    {BuildSignatureBlock()}";

            await SendEmailAsync(booking.Venue.Email, booking.Venue.ContactPerson, subject,
                BuildEmailTemplate("Booking Confirmation", body, "#667eea"), null, ct);
        }

        /// <summary>
        /// Requires both Venue and Band to be loaded. With a sub-agent, the invoice goes to the
        /// venue for the performance fee. Otherwise it goes to the band for the agent's commission.
        /// Both versions use the orange banner colour for the table header, the highlighted row and
        /// the footer.
        /// </summary>
        public async Task SendInvoiceEmailAsync(Booking booking, string? pdfPath = null, CancellationToken ct = default)
        {
            if (booking.Venue == null) throw new InvalidOperationException("Booking has no venue data loaded.");
            if (booking.Band  == null) throw new InvalidOperationException("Booking has no band data loaded.");

            var isSubAgent  = booking.HasSubAgent;
            var toEmail     = isSubAgent ? booking.Venue.Email         : booking.Band.Email;
            var toName      = isSubAgent ? booking.Venue.ContactPerson : booking.Band.ContactPerson;
            var dueAmount   = booking.CommissionAmount;
            // The venue version greets the venue's contact person. The band version prefers the
            // band's Moniker and uses the contact person when the Moniker is blank.
            var greetingName = isSubAgent
                ? booking.Venue.ContactPerson
                : (!string.IsNullOrWhiteSpace(booking.Band.Moniker) ? booking.Band.Moniker : booking.Band.ContactPerson);
            var banner      = "#FF5722";

            var subject = $"Invoice {booking.InvoiceNumber} – {booking.EventName} ({booking.EventDate:dd MMM yyyy})";

            // The "attached" wording depends only on pdfPath being non-null. Whether a file is
            // actually attached depends on the file-exists check in SendEmailAsync.
            var body = isSubAgent
                ? $@"
    <p>Dear {HtmlEncode(greetingName)},</p>
    <p>Please find {(pdfPath != null ? "attached the invoice" : "below the invoice details")} for the following booking:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:{banner}; color:white;'>
        <th style='padding:8px; text-align:left;'>Detail</th>
        <th style='padding:8px; text-align:left;'>Information</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Invoice No.</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.InvoiceNumber)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Event</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.EventName)}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Band / Artist</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.Band?.Name ?? "")}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Event Date</strong></td>
        <td style='padding:8px;'>{booking.EventDate:dddd, dd MMMM yyyy}</td>
      </tr>
      <tr style='background:#fff3e0;'>
        <td style='padding:8px;'><strong>Performance Fee</strong></td>
        <td style='padding:8px;'><strong style='color:{banner};'>&pound;{booking.AgreedFee:N2}</strong></td>
      </tr>
    </table>

    <p>Please arrange payment of the performance fee at your earliest convenience.</p>
    {BuildSignatureBlock()}"
                : $@"
    <p>Dear {HtmlEncode(greetingName)},</p>
    <p>Please find {(pdfPath != null ? "attached the invoice" : "below the invoice details")} for your commission on the following booking:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:{banner}; color:white;'>
        <th style='padding:8px; text-align:left;'>Detail</th>
        <th style='padding:8px; text-align:left;'>Information</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Invoice No.</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.InvoiceNumber)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Event</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.EventName)}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Venue</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.Venue?.Name ?? "")}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Event Date</strong></td>
        <td style='padding:8px;'>{booking.EventDate:dddd, dd MMMM yyyy}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Agreed Performance Fee</strong></td>
        <td style='padding:8px;'>&pound;{booking.AgreedFee:N2}</td>
      </tr>
      <tr style='background:#fff3e0;'>
        <td style='padding:8px;'><strong>Agent Commission Due ({(booking.CommissionFlat > 0m ? "flat fee" : $"{booking.CommissionPercent:N1}%")})</strong></td>
        <td style='padding:8px;'><strong style='color:{banner};'>&pound;{dueAmount:N2}</strong></td>
      </tr>
    </table>

    <p>Please remit the commission at your earliest convenience.</p>
    {BuildSignatureBlock()}";

            // The invoice number is encoded here because BuildNamHeader inserts the subtitle as
            // raw HTML.
            await SendEmailAsync(toEmail, toName, subject,
                BuildEmailTemplate($"Invoice {HtmlEncode(booking.InvoiceNumber)}", body, banner),
                pdfPath, ct);
        }

        /// <summary>
        /// Sends to the band only; Venue may be null and then shows an empty cell. daysOverdue is
        /// printed as given and is plural unless it equals 1: 1 gives "1 day", while 0 gives "0
        /// days" and 3 gives "3 days".
        /// </summary>
        public async Task SendCommissionReminderAsync(Booking booking, int daysOverdue, CancellationToken ct = default)
        {
            if (booking.Band == null)
                throw new InvalidOperationException("Booking has no band data loaded.");

            var subject = $"Commission Reminder – {booking.EventName} ({booking.EventDate:dd MMM yyyy})";
            // The greeting prefers the Moniker, but the address and display name always come from
            // Email and ContactPerson.
            var bandName = !string.IsNullOrWhiteSpace(booking.Band.Moniker) ? booking.Band.Moniker : booking.Band.ContactPerson;
            var body = $@"
    <p>Dear {HtmlEncode(bandName)},</p>
    <p>This is a friendly reminder that commission of <strong>&pound;{booking.CommissionAmount:N2}</strong>
       is now <strong>{daysOverdue} day{(daysOverdue == 1 ? "" : "s")}</strong> overdue
       for the following booking:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Detail</th>
        <th style='padding:8px; text-align:left;'>Information</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Event</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.EventName)}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Venue</strong></td>
        <td style='padding:8px;'>{HtmlEncode(booking.Venue?.Name ?? "")}</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Date</strong></td>
        <td style='padding:8px;'>{booking.EventDate:dddd, dd MMMM yyyy}</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Agreed Fee</strong></td>
        <td style='padding:8px;'>&pound;{booking.AgreedFee:N2}</td>
      </tr>
      <tr style='background:#fff3e0;'>
        <td style='padding:8px;'><strong>Commission ({(booking.CommissionFlat > 0m ? "flat fee" : $"{booking.CommissionPercent:N1}%")})</strong></td>
        <td style='padding:8px;'><strong style='color:#D32F2F;'>&pound;{booking.CommissionAmount:N2}</strong></td>
      </tr>
    </table>

    <p>Please arrange payment at your earliest convenience.</p>
    <p>If you have already paid, please accept our apologies and disregard this message.</p>
    {BuildSignatureBlock()}";

            await SendEmailAsync(booking.Band.Email, booking.Band.ContactPerson, subject,
                BuildEmailTemplate("Commission Payment Reminder", body, "#667eea"), null, ct);
        }

        /// <summary>
        /// A blank band email throws before any body is built. The PDF path from
        /// TobGenerator.GetTobPdfPath is attached only when that file exists. Otherwise the message
        /// is still sent, with no attachment.
        /// </summary>
        public async Task SendTermsOfBusinessAsync(Band band, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(band.Email))
                throw new InvalidOperationException("Band has no email address.");

            var ag = AgentSettings.Load();

            var subject = $"Terms of Business – {ag.Name}";
            var body = $@"
    <p>Dear {HtmlEncode(!string.IsNullOrWhiteSpace(band.Moniker) ? band.Moniker : band.ContactPerson)},</p>
    <p>Thank you for joining the {ag.Name} roster. We are delighted to
       have you on board and look forward to working together to secure quality bookings
       for you across the UK country music circuit.</p>

    <p>Please find attached our Terms of Business, which outline the working arrangement
       between yourself and {ag.Name}. The key points are summarised below:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Area</th>
        <th style='padding:8px; text-align:left;'>Summary</th>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Our Role</strong></td>
        <td style='padding:8px;'>We source and negotiate bookings on your behalf, handle confirmations, and manage your performance diary.</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Commission</strong></td>
        <td style='padding:8px;'>A commission percentage is agreed individually for each booking and is deducted from the agreed fee.</td>
      </tr>
      <tr style='background:#f0f0f0;'>
        <td style='padding:8px;'><strong>Payment</strong></td>
        <td style='padding:8px;'>Commission is payable to the agent within 7 days of the event date.</td>
      </tr>
      <tr>
        <td style='padding:8px;'><strong>Cancellations</strong></td>
        <td style='padding:8px;'>Reasonable notice is required for cancellations. Terms and any applicable refunds are outlined in the attached document.</td>
      </tr>
    </table>

    <p>Please take a moment to read through the attached document. If you have any questions
       or would like to discuss anything, please don't hesitate to get in touch.</p>

    {BuildSignatureBlock()}";

            var pdfPath = TobGenerator.GetTobPdfPath();

            await SendEmailAsync(band.Email, band.ContactPerson, subject,
                BuildEmailTemplate("Terms of Business", body, "#667eea"),
                File.Exists(pdfPath) ? pdfPath : null, ct);
        }

        /// <summary>
        /// Sends one email per venue, listing all of that venue's bookings from the given list.
        /// Bookings with no loaded venue or a blank venue email are dropped without notice. Sends
        /// run one after another, so an exception stops the remaining venues, while emails already
        /// sent stay sent.
        /// </summary>
        public async Task SendArtisteArchivedNotificationToVenuesAsync(
            Band band, List<Booking> futureBookings, CancellationToken ct = default)
        {
            // Grouping is by VenueId, and each group's recipient is the Venue object on its first
            // booking.
            var venueGroups = futureBookings
                .Where(b => b.Venue != null && !string.IsNullOrWhiteSpace(b.Venue.Email))
                .GroupBy(b => b.VenueId);

            foreach (var venueGroup in venueGroups)
            {
                var venue = venueGroup.First().Venue!;
                // ContactSalute is preferred for the greeting, but the display name on the address
                // always uses ContactPerson.
                var venueName = !string.IsNullOrWhiteSpace(venue.ContactSalute)
                    ? venue.ContactSalute : venue.ContactPerson;
                // Rows alternate by their index within the group: 0 is grey, 1 is white, 2 is grey
                // again.
                var bookingsHtml = string.Join("", venueGroup.Select((b, i) =>
                    $@"<tr style='background:{(i % 2 == 0 ? "#f0f0f0" : "white")}'>
                        <td style='padding:8px;'>{b.EventDate:dddd, dd MMMM yyyy}</td>
                        <td style='padding:8px;'>{HtmlEncode(b.EventName)}</td>
                        <td style='padding:8px;'>&pound;{b.AgreedFee:N2}</td>
                    </tr>"));

                var body = $@"
    <p>Dear {HtmlEncode(venueName)},</p>
    <p>We are writing to let you know that <strong>{HtmlEncode(band.Name)}</strong>
       is no longer available for bookings through our agency.</p>
    <p>The following booking{(venueGroup.Count() > 1 ? "s have" : " has")} been cancelled:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Date</th>
        <th style='padding:8px; text-align:left;'>Event</th>
        <th style='padding:8px; text-align:left;'>Fee</th>
      </tr>
      {bookingsHtml}
    </table>

    <p>We will be in touch shortly to discuss alternative artistes for
       {(venueGroup.Count() > 1 ? "these dates" : "this date")}.</p>
    <p>We apologise for any inconvenience.</p>
    {BuildSignatureBlock()}";

                // With 3 bookings the subject ends " (3 bookings affected)" and the body says
                // "bookings have" and "these dates". With 1 booking the suffix is dropped and the
                // singular wording is used.
                var subject = $"Booking Update – {band.Name} no longer available"
                    + (venueGroup.Count() > 1 ? $" ({venueGroup.Count()} bookings affected)" : "");
                await SendEmailAsync(venue.Email, venue.ContactPerson, subject,
                    BuildEmailTemplate("Booking Update", body, "#667eea"), null, ct);
            }
        }

        /// <summary>
        /// Works like the venue notice in the opposite direction. It sends one email per band,
        /// grouped by BandId, with the same filtering, row striping, pluralisation and
        /// stop-on-first-error behaviour.
        /// </summary>
        public async Task SendVenueArchivedNotificationToArtistesAsync(
            Venue venue, List<Booking> futureBookings, CancellationToken ct = default)
        {
            var bandGroups = futureBookings
                .Where(b => b.Band != null && !string.IsNullOrWhiteSpace(b.Band.Email))
                .GroupBy(b => b.BandId);

            foreach (var bandGroup in bandGroups)
            {
                // The recipient is the Band on the group's first booking. The greeting prefers the
                // Moniker and falls back to ContactPerson.
                var band = bandGroup.First().Band!;
                var bandName = !string.IsNullOrWhiteSpace(band.Moniker)
                    ? band.Moniker : band.ContactPerson;
                var bookingsHtml = string.Join("", bandGroup.Select((b, i) =>
                    $@"<tr style='background:{(i % 2 == 0 ? "#f0f0f0" : "white")}'>
                        <td style='padding:8px;'>{b.EventDate:dddd, dd MMMM yyyy}</td>
                        <td style='padding:8px;'>{HtmlEncode(b.EventName)}</td>
                        <td style='padding:8px;'>&pound;{b.AgreedFee:N2}</td>
                    </tr>"));

                var body = $@"
    <p>Dear {HtmlEncode(bandName)},</p>
    <p>We are writing to let you know that <strong>{HtmlEncode(venue.Name)}</strong>
       is no longer available for bookings through our agency.</p>
    <p>The following booking{(bandGroup.Count() > 1 ? "s have" : " has")} been cancelled:</p>

    <table style='width:100%; border-collapse:collapse; margin:16px 0;'>
      <tr style='background:#667eea; color:white;'>
        <th style='padding:8px; text-align:left;'>Date</th>
        <th style='padding:8px; text-align:left;'>Event</th>
        <th style='padding:8px; text-align:left;'>Fee</th>
      </tr>
      {bookingsHtml}
    </table>

    <p>We will be in touch shortly with further details regarding
       {(bandGroup.Count() > 1 ? "these bookings" : "this booking")}.</p>
    <p>We apologise for any inconvenience.</p>
    {BuildSignatureBlock()}";

                var subject = $"Booking Update – {venue.Name} no longer available"
                    + (bandGroup.Count() > 1 ? $" ({bandGroup.Count()} bookings affected)" : "");
                await SendEmailAsync(band.Email, band.ContactPerson, subject,
                    BuildEmailTemplate("Booking Update", body, "#667eea"), null, ct);
            }
        }

        /// <summary>
        /// Sends a complete HTML page directly without BuildEmailTemplate, and uses the address as
        /// the display name too. Any configuration problem shows up as an exception from
        /// SendEmailAsync.
        /// </summary>
        public async Task SendTestEmailAsync(string toEmail, CancellationToken ct = default)
        {
            var ag = AgentSettings.Load();
            var body = $@"
<html><body style='font-family:Arial,sans-serif;'>
<h2>Test Email &ndash; {ag.Name}</h2>
<p>If you received this, your SMTP settings are configured correctly.</p>
<p><em>{ag.Name}</em></p>
</body></html>";
            await SendEmailAsync(toEmail, toEmail, $"Test Email – {ag.Name}", body, null, ct);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and the double quote. The ampersand is replaced first so that
        /// entities added by the later replacements are not escaped again: "&lt;" becomes
        /// "&amp;lt;", not "&amp;amp;lt;". Single quotes are left unchanged, and null or empty
        /// input returns an empty string.
        /// </summary>
        internal static string HtmlEncode(string? value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        #endregion
    }

    /// <summary>
    /// Holds the SMTP connection details. These defaults are what LoadSettings leaves when a key is
    /// absent: port 587, and UseSsl false, which makes SendEmailAsync require STARTTLS.
    /// </summary>
    public class SmtpSettings
    {
        public string  Host      { get; set; } = string.Empty;
        public int     Port      { get; set; } = 587;
        public string  Username  { get; set; } = string.Empty;
        public string  Password  { get; set; } = string.Empty;
        public string  FromName  { get; set; } = "Events Management Database";
        public string  FromEmail { get; set; } = string.Empty;
        public bool    UseSsl    { get; set; }
    }
}
