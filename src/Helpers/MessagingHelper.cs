using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Helpers;

/// <summary>
/// Sends a booking's messages to the venue or artiste by their preferred contact: email through
/// EmailService, SMS or WhatsApp through TwilioService.
/// </summary>
public static class MessagingHelper
{
    /// <summary>Sends the booking confirmation to the venue; returns the line the page shows.</summary>
    public static async Task<string> SendBookingConfirmationToVenueAsync(Booking booking)
    {
        var venue = booking.Venue ?? throw new InvalidOperationException("Booking has no venue data loaded.");
        if (venue.PreferredContact == ContactPreference.Email)
        {
            await EmailService.Instance.SendBookingConfirmationAsync(booking);
            return $"Booking confirmation emailed to {venue.Email}.";
        }

        await TwilioService.Instance.SendBookingConfirmationSmsAsync(booking, venue.Phone, venue.ContactPerson,
            ChannelFor(venue.PreferredContact));
        return $"Booking confirmation sent by {venue.PreferredContact} to " +
               $"{PhoneHelper.FormatForDisplay(PhoneHelper.NormaliseToE164(venue.Phone) ?? venue.Phone)}.";
    }

    /// <summary>Sends the overdue commission reminder to the booking's artiste (email when the band isn't loaded).</summary>
    public static Task SendCommissionReminderToArtisteAsync(Booking booking, int daysOverdue)
    {
        var pref = booking.Band?.PreferredContact ?? ContactPreference.Email;
        return pref == ContactPreference.Email
            ? EmailService.Instance.SendCommissionReminderAsync(booking, daysOverdue)
            : TwilioService.Instance.SendCommissionReminderSmsAsync(booking, daysOverdue, ChannelFor(pref));
    }

    private static MessageChannel ChannelFor(ContactPreference pref) =>
        pref == ContactPreference.WhatsApp ? MessageChannel.WhatsApp : MessageChannel.SMS;
}
