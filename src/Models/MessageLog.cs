/*
 * An entity recording one SMS or WhatsApp message sent through Twilio: the recipient, body,
 * channel, outcome and the booking it concerns, if any.
 */
namespace CyroTec.Models;

/// <summary>An SMS or WhatsApp message sent through Twilio.</summary>
public class MessageLog
{
    public int Id { get; set; }
    /// <summary>
    /// Empty by default until a Twilio message identifier is stored.
    /// </summary>
    public string TwilioSid { get; set; } = string.Empty;
    public MessageChannel Channel { get; set; }
    public string ToNumber { get; set; } = string.Empty;
    public string ToName { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so messages that belong to no booking can be logged as well.
    /// </summary>
    public int? BookingId { get; set; }
    public MessageStatus Status { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime SentDate { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
