/*
 * Sends SMS and WhatsApp messages through the Twilio REST API and records each sent message in the
 * database. Credentials live in the "Twilio" category of AppSettingsService and are re-read on
 * every send, so saved changes apply to the next message without a restart. Every public send
 * method funnels into SendMessageAsync. That method checks the account SID, normalises the number
 * to E.164, rejects non-mobile numbers, sends, and then writes a MessageLog whose failure does not
 * change the result. The booking, reminder, ad-hoc and test helpers only compose the text and
 * choose the channel.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace CyroTec.Services;

/// <summary>
/// Holds the three credential values. They default to empty strings, so a key missing from storage
/// reads as blank rather than null.
/// </summary>
public class TwilioSettings
{
    public string AccountSid { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
    public string FromNumber { get; set; } = string.Empty;
}

public class TwilioService
{
    /// <summary>
    /// A single shared instance created on first use; the private constructor stops other code from
    /// creating more.
    /// </summary>
    private static volatile TwilioService? _instance;
    private static readonly object _lock = new();

    public static TwilioService Instance
    {
        get
        {
            // Locking on every read means that only one instance is created even when several
            // threads ask at once. After creation the lock just returns the existing object.
            lock (_lock)
            {
                _instance ??= new TwilioService();
                return _instance;
            }
        }
    }

    private TwilioService() { }

    // ─── Settings ───────────────────────────────────────────────

    public TwilioSettings LoadSettings()
    {
        var settings = new TwilioSettings();
        // A key missing from the stored category leaves the matching property empty, and
        // IsConfigured then treats that value as unset.
        var all = AppSettingsService.Instance.GetCategory("Twilio");
        if (all.TryGetValue("AccountSid", out var sid)) settings.AccountSid = sid;
        if (all.TryGetValue("AuthToken", out var token)) settings.AuthToken = token;
        if (all.TryGetValue("FromNumber", out var from)) settings.FromNumber = from;
        return settings;
    }

    public void SaveSettings(TwilioSettings settings)
    {
        // Writes all three keys together. AuthToken is the only key named in the third-argument
        // set, which singles it out from the SID and the sender number.
        AppSettingsService.Instance.SetCategory("Twilio", new Dictionary<string, string>
        {
            ["AccountSid"] = settings.AccountSid,
            ["AuthToken"] = settings.AuthToken,
            ["FromNumber"] = settings.FromNumber
        }, new HashSet<string> { "AuthToken" });
    }

    /// <summary>
    /// Requires all three values to be non-blank. It reloads the settings on each call, so it
    /// reflects the latest save.
    /// </summary>
    public bool IsConfigured()
    {
        var s = LoadSettings();
        return !string.IsNullOrWhiteSpace(s.AccountSid)
            && !string.IsNullOrWhiteSpace(s.AuthToken)
            && !string.IsNullOrWhiteSpace(s.FromNumber);
    }

    // ─── Send SMS ────────────────────────────────────────────────

    public async Task<string> SendSmsAsync(string toNumber, string toName, string body,
                                           string messageType, int? bookingId = null,
                                           CancellationToken ct = default)
    {
        return await SendMessageAsync(CyroTec.Models.MessageChannel.SMS,
                                      toNumber, toName, body, messageType, bookingId, ct);
    }

    public async Task<string> SendWhatsAppAsync(string toNumber, string toName, string body,
                                                string messageType, int? bookingId = null,
                                                CancellationToken ct = default)
    {
        return await SendMessageAsync(CyroTec.Models.MessageChannel.WhatsApp,
                                      toNumber, toName, body, messageType, bookingId, ct);
    }

    private async Task<string> SendMessageAsync(CyroTec.Models.MessageChannel channel,
                                                string toNumber, string toName, string body,
                                                string messageType, int? bookingId, CancellationToken ct)
    {
        var settings = LoadSettings();

        // This guard tests the account SID alone; IsConfigured is the method that tests all three
        // values.
        if (string.IsNullOrWhiteSpace(settings.AccountSid))
            throw new InvalidOperationException("Twilio is not configured. " +
                "Go to Settings and enter your Twilio credentials.");

        // Normalise to E.164
        var e164 = PhoneHelper.NormaliseToE164(toNumber);
        // A null result means the input could not be put into international form, and the message
        // is then neither sent nor logged.
        if (e164 == null)
            throw new InvalidOperationException(
                $"Cannot normalise phone number '{toNumber}' to international format.");

        // Only allow sending to mobile numbers
        if (!PhoneHelper.IsMobile(e164))
            throw new InvalidOperationException(
                $"The number {PhoneHelper.FormatForDisplay(e164)} is not a UK mobile number. " +
                "SMS and WhatsApp can only be sent to mobile numbers.");

        // The Twilio client is initialised with the current credentials on every send, so each
        // message uses the latest saved settings.
        TwilioClient.Init(settings.AccountSid, settings.AuthToken);

        // For WhatsApp, both the sender and the recipient carry the "whatsapp:" prefix in front of
        // the number. SMS uses the bare numbers.
        var fromAddress = channel == CyroTec.Models.MessageChannel.WhatsApp
            ? $"whatsapp:{settings.FromNumber}"
            : settings.FromNumber;

        var recipientAddress = channel == CyroTec.Models.MessageChannel.WhatsApp
            ? $"whatsapp:{e164}"
            : e164;

        // If Twilio rejects the request, the exception propagates from here, so nothing is logged
        // for a failed API call.
        var message = await MessageResource.CreateAsync(
            from: new PhoneNumber(fromAddress),
            to: new PhoneNumber(recipientAddress),
            body: body
        );

        // Logs the normalised E.164 number rather than the caller's raw input, together with the
        // status Twilio reported when the message was created.
        await LogMessageAsync(new MessageLog
        {
            TwilioSid = message.Sid ?? string.Empty,
            Channel = channel,
            ToNumber = e164,
            ToName = toName,
            Body = body,
            MessageType = messageType,
            BookingId = bookingId,
            Status = MapTwilioStatus(message.Status),
            SentDate = DateTime.Now
        });

        // Returns the Twilio message SID, or an empty string when none came back, which matches
        // the value that was logged.
        return message.Sid ?? string.Empty;
    }

    // ─── Convenience: booking confirmation SMS ───────────────────

    public async Task SendBookingConfirmationSmsAsync(
        Booking booking, string toNumber, string toName,
        CyroTec.Models.MessageChannel channel,
        CancellationToken ct = default)
    {
        // Missing band or venue data prints "TBC" instead of failing. The fee uses N2, so 1250
        // renders as 1,250.00 with the current culture's separators.
        var body = $"Hi {toName}, your booking is confirmed:\n\n" +
                   $"Event: {booking.EventName}\n" +
                   $"Artist: {booking.Band?.Name ?? "TBC"}\n" +
                   $"Venue: {booking.Venue?.Name ?? "TBC"}\n" +
                   $"Date: {booking.EventDate:ddd d MMM yyyy}\n" +
                   $"Time: {booking.StartTime:hh\\:mm} - {booking.EndTime:hh\\:mm}\n" +
                   $"Fee: £{booking.AgreedFee:N2}\n\n" +
                   $"Events Management Database";

        if (channel == CyroTec.Models.MessageChannel.WhatsApp)
            await SendWhatsAppAsync(toNumber, toName, body, "Booking Confirmation", booking.Id, ct);
        else
            await SendSmsAsync(toNumber, toName, body, "Booking Confirmation", booking.Id, ct);
    }

    // ─── Convenience: commission reminder SMS ────────────────────

    public async Task SendCommissionReminderSmsAsync(
        Booking booking, int daysOverdue,
        CyroTec.Models.MessageChannel channel,
        CancellationToken ct = default)
    {
        // The band must be loaded with the booking, because both the salutation and the phone
        // number come from it.
        if (booking.Band == null) throw new InvalidOperationException("Booking has no band data loaded.");

        // Greets the band by its moniker when one is set, otherwise by its contact person. The log
        // still records the band name as the recipient.
        var salutation = !string.IsNullOrWhiteSpace(booking.Band.Moniker)
            ? booking.Band.Moniker
            : booking.Band.ContactPerson;

        // Pluralises the day count, so 1 gives "1 day" and 3 gives "3 days".
        var body = $"Hi {salutation}, friendly reminder: commission of " +
                   $"£{booking.CommissionAmount:N2} is now {daysOverdue} day{(daysOverdue == 1 ? "" : "s")} " +
                   $"overdue for {booking.EventName} ({booking.EventDate:d MMM yyyy}).\n\n" +
                   $"Please arrange payment at your earliest convenience.\n\n" +
                   $"Events Management Database";

        // Normalises the phone here so that a missing or bad number fails early with a
        // band-specific message. The result then still passes through the normalisation and mobile
        // check in SendMessageAsync.
        var e164 = PhoneHelper.NormaliseToE164(booking.Band.Phone);
        if (e164 == null) throw new InvalidOperationException("Band has no valid phone number.");

        if (channel == CyroTec.Models.MessageChannel.WhatsApp)
            await SendWhatsAppAsync(e164, booking.Band.Name, body, "Commission Reminder", booking.Id, ct);
        else
            await SendSmsAsync(e164, booking.Band.Name, body, "Commission Reminder", booking.Id, ct);
    }

    // ─── Convenience: ad-hoc message ─────────────────────────────

    public async Task<string> SendAdHocAsync(string toNumber, string toName, string body,
        CyroTec.Models.MessageChannel channel, int? bookingId = null,
        CancellationToken ct = default)
    {
        // Unlike the booking and reminder helpers, this returns the message SID to the caller.
        if (channel == CyroTec.Models.MessageChannel.WhatsApp)
            return await SendWhatsAppAsync(toNumber, toName, body, "Ad-hoc", bookingId, ct);
        return await SendSmsAsync(toNumber, toName, body, "Ad-hoc", bookingId, ct);
    }

    // ─── Convenience: test message ───────────────────────────────

    public async Task SendTestSmsAsync(string toNumber, CancellationToken ct = default)
    {
        // Test messages always go by SMS and are not linked to a booking.
        await SendSmsAsync(toNumber, "Test", "Test message from Events Management Database app.", "Test", ct: ct);
    }

    // ─── Private Helpers ─────────────────────────────────────────

    private static async Task LogMessageAsync(MessageLog log)
    {
        // Logging runs after the message has already been sent, so any logging error is swallowed
        // and the send is still reported as successful.
        try
        {
            using var context = DatabaseService.Instance.GetContext();
            // When no context is available, the message simply goes unlogged.
            if (context == null) return;
            context.MessageLogs.Add(log);
            await context.SaveChangesAsync();
        }
        catch { /* Non-critical — don't fail the send because logging failed */ }
    }

    private static CyroTec.Models.MessageStatus MapTwilioStatus(MessageResource.StatusEnum status)
    {
        // StatusEnum is a class-based string enum in the Twilio library, so it can be null. A
        // missing status is recorded as Queued.
        if (status == null) return CyroTec.Models.MessageStatus.Queued;
        // Matches on the lowercase status string, and any value not listed here falls back to
        // Queued.
        return status.ToString() switch
        {
            "queued" => CyroTec.Models.MessageStatus.Queued,
            "sent" => CyroTec.Models.MessageStatus.Sent,
            "delivered" => CyroTec.Models.MessageStatus.Delivered,
            "failed" => CyroTec.Models.MessageStatus.Failed,
            "undelivered" => CyroTec.Models.MessageStatus.Undelivered,
            _ => CyroTec.Models.MessageStatus.Queued
        };
    }
}
