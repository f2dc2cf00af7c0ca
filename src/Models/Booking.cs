/*
 * Holds one booking of an artiste at a venue, with its times, prices, payment flags, cancellation,
 * reminder and invoice state. Band and Venue start as null! and stay null until loaded:
 * MessagingHelper throws when Venue is missing and falls back to email when Band is missing. The
 * computed properties at the end derive commission and overdue state from the stored fields and
 * today's local date, so their values change from day to day even when no field does.
 */
namespace CyroTec.Models;

/// <summary>
/// A booking of an artiste at a venue on a date, with its fee, commission, payments and status;
/// the SyncId, LastModifiedUtc and RowVersion fields support syncing records.
/// </summary>
public class Booking
{
    public int Id { get; set; }

    public int BandId { get; set; }
    public Band Band { get; set; } = null!;
    public int VenueId { get; set; }
    public Venue Venue { get; set; } = null!;
    public int? EventId { get; set; }
    public Event? Event { get; set; }

    /// <summary>
    /// Only the date part counts in the overdue checks. For example, an event on 1 June becomes
    /// overdue from 9 June, because Today must be past 8 June.
    /// </summary>
    public DateTime EventDate { get; set; }
    public TimeSpan ArrivalTime { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public string EventName { get; set; } = string.Empty;

    public decimal AgreedFee { get; set; }
    public decimal Deposit { get; set; }
    public decimal TicketPrice { get; set; }
    public decimal MemberPrice { get; set; }
    public decimal ConcessionPrice { get; set; }

    /// <summary>
    /// A percentage, not a fraction. For example, an AgreedFee of 450 at 12.5 gives a
    /// CommissionAmount of 56.25 while CommissionFlat is 0.
    /// </summary>
    public decimal CommissionPercent { get; set; }
    /// <summary>A flat commission, used instead of the percentage when above zero.</summary>
    public decimal CommissionFlat { get; set; }
    /// <summary>
    /// IsCommissionOverdue reads this, and setting it clears the overdue state; IsBaseOverdue
    /// ignores it.
    /// </summary>
    public bool CommissionPaid { get; set; }
    public DateTime? CommissionPaidDate { get; set; }

    public bool VenuePaidArtiste { get; set; }
    public DateTime? VenuePaidDate { get; set; }
    public bool VenuePaidAgent { get; set; }
    public DateTime? VenuePaidAgentDate { get; set; }
    public bool ArtistePaid { get; set; }
    public DateTime? ArtistePaidDate { get; set; }

    public EnquirySource EnquirySource { get; set; }
    public BookingStatus Status { get; set; }
    public DateTime EnquiryDate { get; set; }
    public DateTime? ConfirmedDate { get; set; }
    public DateTime? CancelledDate { get; set; }
    public string CancellationReason { get; set; } = string.Empty;
    public CancelledBy CancelledBy { get; set; }
    public bool RefundPayable { get; set; }
    public decimal RefundAmount { get; set; }
    public bool RefundPaid { get; set; }
    public DateTime? RefundPaidDate { get; set; }

    public bool Reminder7Sent { get; set; }
    public bool Reminder14Sent { get; set; }
    public bool Reminder30Sent { get; set; }
    public DateTime? LastReminderSentDate { get; set; }
    public int? RescheduledFromId { get; set; }

    public bool InvoiceSent { get; set; }
    public DateTime? InvoiceSentDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;

    public string GoogleEventId { get; set; } = string.Empty;
    public string GoogleArtisteEventId { get; set; } = string.Empty;

    public string SpecialRequirements { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Each new instance gets a fresh Guid and its construction time, and nothing in this class
    /// moves LastModifiedUtc when a field changes.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
    public long RowVersion { get; set; }

    public List<BookingSession> Sessions { get; set; } = new();
    public List<BookingSubAgent> BookingSubAgents { get; set; } = new();
    public BookingReview? Review { get; set; }

    /// <summary>The flat commission when set, otherwise the percentage of the agreed fee.</summary>
    public decimal CommissionAmount =>
        CommissionFlat > 0 ? CommissionFlat : Math.Round(AgreedFee * CommissionPercent / 100m, 2);

    /// <summary>
    /// Either field alone makes this true, even when CommissionAmount works out to 0, as with a
    /// percentage on a zero fee.
    /// </summary>
    public bool HasCommission => CommissionPercent > 0 || CommissionFlat > 0;

    /// <summary>
    /// The list starts empty, so a booking whose sub-agents were not loaded reads as having none.
    /// </summary>
    public bool HasSubAgent => BookingSubAgents.Count > 0;

    /// <summary>Commission is due seven days after the event.</summary>
    public bool IsCommissionOverdue =>
        HasCommission && !CommissionPaid && DateTime.Today > EventDate.Date.AddDays(7);

    /// <summary>The seven-day grace after the event has passed.</summary>
    public bool IsBaseOverdue => DateTime.Today > EventDate.Date.AddDays(7);
}
