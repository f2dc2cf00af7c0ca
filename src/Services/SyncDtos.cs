/*
 * Defines the plain data shapes for a two-way sync. A pull response carries a server timestamp and
 * one list per entity kind, and a push request carries the same fourteen lists. A push response
 * counts created, updated and skipped rows and lists conflicts. Every entity DTO names itself with
 * a Guid SyncId, carries a LastModifiedUtc, and points at related rows through Guid properties
 * ending in SyncId. The classes hold no logic, and ApiResponse wraps any payload with a success
 * flag and an optional message.
 */
using System.Text.Json.Serialization;

namespace CyroTec.Services;

/// <summary>
/// Each list starts as an empty list, so a newly constructed response never holds a null list.
/// System.Text.Json still replaces a list with null when the JSON carries an explicit null for it.
/// </summary>
public class SyncPullResponse
{
    /// <summary>
    /// This is the only member here that is a single value rather than a list, and SyncPushRequest
    /// has no counterpart to it.
    /// </summary>
    public DateTime ServerTimestamp { get; set; }
    /// <summary>
    /// Each kind is declared after every kind whose SyncId it references. Events follow Venues, and
    /// Bookings follow Bands, Venues and Events. Booking sessions, sub-agent links, reviews,
    /// message logs and cost entries come after the rows they point to.
    /// </summary>
    public List<BandSyncDto> Bands { get; set; } = new();
    public List<VenueSyncDto> Venues { get; set; } = new();
    public List<SubAgentSyncDto> SubAgents { get; set; } = new();
    public List<NominalAccountSyncDto> NominalAccounts { get; set; } = new();
    public List<MailingTemplateSyncDto> MailingTemplates { get; set; } = new();
    public List<AppSettingSyncDto> AppSettings { get; set; } = new();
    public List<EventSyncDto> Events { get; set; } = new();
    public List<BookingSyncDto> Bookings { get; set; } = new();
    public List<BookingSessionSyncDto> BookingSessions { get; set; } = new();
    public List<BookingSubAgentSyncDto> BookingSubAgents { get; set; } = new();
    public List<BookingReviewSyncDto> BookingReviews { get; set; } = new();
    public List<MessageLogSyncDto> MessageLogs { get; set; } = new();
    public List<DocumentSyncDto> Documents { get; set; } = new();
    public List<CostEntrySyncDto> CostEntries { get; set; } = new();
}

/// <summary>
/// Mirrors the fourteen lists of SyncPullResponse with the same names and order, but has no
/// timestamp. An empty list means nothing of that kind is being sent.
/// </summary>
public class SyncPushRequest
{
    public List<BandSyncDto> Bands { get; set; } = new();
    public List<VenueSyncDto> Venues { get; set; } = new();
    public List<SubAgentSyncDto> SubAgents { get; set; } = new();
    public List<NominalAccountSyncDto> NominalAccounts { get; set; } = new();
    public List<MailingTemplateSyncDto> MailingTemplates { get; set; } = new();
    public List<AppSettingSyncDto> AppSettings { get; set; } = new();
    public List<EventSyncDto> Events { get; set; } = new();
    public List<BookingSyncDto> Bookings { get; set; } = new();
    public List<BookingSessionSyncDto> BookingSessions { get; set; } = new();
    public List<BookingSubAgentSyncDto> BookingSubAgents { get; set; } = new();
    public List<BookingReviewSyncDto> BookingReviews { get; set; } = new();
    public List<MessageLogSyncDto> MessageLogs { get; set; } = new();
    public List<DocumentSyncDto> Documents { get; set; } = new();
    public List<CostEntrySyncDto> CostEntries { get; set; } = new();
}

/// <summary>
/// Created, Updated and Skipped are independent counters, and nothing in the type ties their sum to
/// the number of rows pushed.
/// </summary>
public class SyncPushResponse
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public List<SyncConflict> Conflicts { get; set; } = new();
}

/// <summary>
/// One booking, linked to its band, venue and optional event by SyncId, with its schedule, prices,
/// payment flags and reminder state.
/// </summary>
public class BookingSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid BandSyncId { get; set; }
    public Guid VenueSyncId { get; set; }
    /// <summary>
    /// Null when the booking sits under no event. BandSyncId and VenueSyncId are non-nullable, so
    /// an unset one arrives as Guid.Empty rather than null.
    /// </summary>
    public Guid? EventSyncId { get; set; }
    /// <summary>
    /// The day and the times travel separately. A StartTime of 19:30 is a TimeSpan of 19 hours 30
    /// minutes, and the type itself does not join it to EventDate.
    /// </summary>
    public DateTime EventDate { get; set; }
    public TimeSpan ArrivalTime { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    /// <summary>
    /// Money uses decimal, so an amount such as 150.10 keeps its exact pence instead of the nearest
    /// binary fraction a double would hold.
    /// </summary>
    public decimal AgreedFee { get; set; }
    public decimal Deposit { get; set; }
    public decimal TicketPrice { get; set; }
    public decimal MemberPrice { get; set; }
    public decimal ConcessionPrice { get; set; }
    public decimal CommissionPercent { get; set; }
    public decimal CommissionFlat { get; set; }
    /// <summary>
    /// Each paid or sent flag is paired with a nullable date. The types allow a true flag with a
    /// null date, so the pair is not kept consistent here.
    /// </summary>
    public bool CommissionPaid { get; set; }
    public DateTime? CommissionPaidDate { get; set; }
    public bool VenuePaidArtiste { get; set; }
    public DateTime? VenuePaidDate { get; set; }
    public bool VenuePaidAgent { get; set; }
    public DateTime? VenuePaidAgentDate { get; set; }
    public bool ArtistePaid { get; set; }
    public DateTime? ArtistePaidDate { get; set; }
    /// <summary>
    /// EnquirySource, Status and CancelledBy are plain ints, so sender and receiver must agree on
    /// what each number means.
    /// </summary>
    public int EnquirySource { get; set; }
    public int Status { get; set; }
    public DateTime EnquiryDate { get; set; }
    public DateTime? ConfirmedDate { get; set; }
    public DateTime? CancelledDate { get; set; }
    public int CancelledBy { get; set; }
    public bool RefundPayable { get; set; }
    public decimal RefundAmount { get; set; }
    public bool RefundPaid { get; set; }
    public DateTime? RefundPaidDate { get; set; }
    /// <summary>
    /// Three separate booleans record which reminders went out, with one shared
    /// LastReminderSentDate rather than a date for each.
    /// </summary>
    public bool Reminder7Sent { get; set; }
    public bool Reminder14Sent { get; set; }
    public bool Reminder30Sent { get; set; }
    public DateTime? LastReminderSentDate { get; set; }
    public int? RescheduledFromId { get; set; }
    public bool InvoiceSent { get; set; }
    public DateTime? InvoiceSentDate { get; set; }
    /// <summary>
    /// Text fields default to string.Empty, so an untouched DTO serializes them as empty strings
    /// rather than null.
    /// </summary>
    public string EventName { get; set; } = string.Empty;
    public string CancellationReason { get; set; } = string.Empty;
    public string GoogleEventId { get; set; } = string.Empty;
    public string GoogleArtisteEventId { get; set; } = string.Empty;
    public string SpecialRequirements { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Only the booking, band and venue DTOs carry RowVersion. It passes through as a long, and
    /// this type sets no rule for how it changes.
    /// </summary>
    public long RowVersion { get; set; }
}

/// <summary>
/// One set within a booking, linked by BookingSyncId. SetNumber and the times are not checked
/// against each other or against the booking's own times.
/// </summary>
public class BookingSessionSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid BookingSyncId { get; set; }
    public int SetNumber { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
}

/// <summary>
/// Both owner links are nullable and independent, so a document may name a band, a venue, both or
/// neither.
/// </summary>
public class DocumentSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid? BandSyncId { get; set; }
    public Guid? VenueSyncId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int Category { get; set; }
    /// <summary>
    /// A long, so sizes above int's limit of 2,147,483,647 still fit.
    /// </summary>
    public long FileSize { get; set; }
    public DateTime UploadDate { get; set; }
}

/// <summary>
/// Links one booking to one sub-agent by their SyncIds. FeePercent belongs to this link and is a
/// separate field from the sub-agent's StandardFeePercent.
/// </summary>
public class BookingSubAgentSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid BookingSyncId { get; set; }
    public Guid SubAgentSyncId { get; set; }
    public decimal FeePercent { get; set; }
    public bool Paid { get; set; }
    public DateTime? PaidDate { get; set; }
}

/// <summary>
/// An event hangs under a venue through a required VenueSyncId, and bookings refer back to it
/// through their optional EventSyncId.
/// </summary>
public class EventSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid VenueSyncId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public DateTime EventDate { get; set; }
    public bool AgentCollectsPayment { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
}

public class BookingReviewSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public Guid BookingSyncId { get; set; }
    /// <summary>
    /// An unconstrained int, so nothing in this type holds it to a fixed scale. The same holds for
    /// the band's Rating.
    /// </summary>
    public int Rating { get; set; }
    public string AudienceReaction { get; set; } = string.Empty;
    public string Professionalism { get; set; } = string.Empty;
    public bool WouldBookAgain { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime ReviewDate { get; set; }
}

/// <summary>
/// A performer record keyed by SyncId, with contact details, location, fee levels, flags and a
/// calendar id.
/// </summary>
public class BandSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Moniker { get; set; } = string.Empty;
    public int ArtisteType { get; set; }
    public string ContactPerson { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string PhoneAlt { get; set; } = string.Empty;
    public string PhoneEmergency { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Town { get; set; } = string.Empty;
    public string Postcode { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a missing coordinate stays distinct from 0.0, which is a real point on the
    /// equator or the prime meridian.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Genre { get; set; } = string.Empty;
    public int Members { get; set; }
    public int Rating { get; set; }
    public string Region { get; set; } = string.Empty;
    /// <summary>
    /// The three fee figures are independent decimals, and no ordering between them is enforced
    /// here.
    /// </summary>
    public decimal StandardFee { get; set; }
    public decimal MinWeekendFee { get; set; }
    public decimal MinMidWeekFee { get; set; }
    public string PaymentDetails { get; set; } = string.Empty;
    public string Equipment { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool OnMailingList { get; set; }
    public bool IsVatRegistered { get; set; }
    public bool TobSent { get; set; }
    public DateTime? TobSentDate { get; set; }
    public int PreferredContact { get; set; }
    public string GoogleCalendarId { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// A venue keyed by SyncId, holding address, contacts, playing-time defaults, facilities and
/// budget. Events, bookings and documents point to it through VenueSyncId.
/// </summary>
public class VenueSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string PostCode { get; set; } = string.Empty;
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Region { get; set; } = string.Empty;
    public string VenuePhone { get; set; } = string.Empty;
    public string ContactSalute { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
    public string ContactAddress { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string PhoneAlt { get; set; } = string.Empty;
    /// <summary>
    /// PlayingFrom, PlayingTo, ArrivalAfter and SetUpBy are TimeSpan values with no date attached.
    /// Nothing here checks that PlayingTo falls after PlayingFrom.
    /// </summary>
    public TimeSpan PlayingFrom { get; set; }
    public TimeSpan PlayingTo { get; set; }
    public TimeSpan ArrivalAfter { get; set; }
    public TimeSpan SetUpBy { get; set; }
    public string BreaksAllowed { get; set; } = string.Empty;
    public string BreakTimes { get; set; } = string.Empty;
    public string Frequency { get; set; } = string.Empty;
    public string Style { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Payment { get; set; } = string.Empty;
    public decimal Budget { get; set; }
    public string ContractInfo { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public bool HasPASystem { get; set; }
    public bool HasStage { get; set; }
    public bool HasParking { get; set; }
    public string Facilities { get; set; } = string.Empty;
    public string VenueType { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool OnCCList { get; set; }
    public int PreferredContact { get; set; }
    public DateTime CreatedDate { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// Sub-agents are linked to bookings through BookingSubAgentSyncDto, which carries its own
/// FeePercent beside this StandardFeePercent.
/// </summary>
public class SubAgentSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
    public string Moniker { get; set; } = string.Empty;
    public decimal StandardFeePercent { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int PreferredContact { get; set; }
    public DateTime CreatedDate { get; set; }
}

/// <summary>
/// Cost entries point to these accounts through NominalAccountSyncId. Code and Name are free
/// strings, and uniqueness is not enforced here.
/// </summary>
public class NominalAccountSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Category { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; }
}

public class CostEntrySyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    /// <summary>
    /// A required Guid, so an entry always names an account. An unset value arrives as Guid.Empty.
    /// </summary>
    public Guid NominalAccountSyncId { get; set; }
    /// <summary>
    /// Date and CreatedDate are separate fields, so the date an entry applies to can differ from
    /// when the record was made.
    /// </summary>
    public DateTime Date { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// A decimal with no sign rule here, so both positive and negative amounts pass through
    /// unchanged.
    /// </summary>
    public decimal Amount { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
}

/// <summary>
/// Subject and Body are carried as plain strings. This type does no placeholder substitution or
/// formatting.
/// </summary>
public class MailingTemplateSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
}

/// <summary>
/// A record of one sent message, optionally tied to a booking.
/// </summary>
public class MessageLogSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    /// <summary>
    /// Holds the message identifier from the Twilio service as a plain string, defaulting to empty.
    /// </summary>
    public string TwilioSid { get; set; } = string.Empty;
    public int Channel { get; set; }
    public string ToNumber { get; set; } = string.Empty;
    public string ToName { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a logged message may belong to no booking. Channel and Status are plain ints,
    /// like the booking codes.
    /// </summary>
    public Guid? BookingSyncId { get; set; }
    public int Status { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime SentDate { get; set; }
}

/// <summary>
/// Category and Key together name a setting, while SyncId names the row that carries it.
/// </summary>
public class AppSettingSyncDto
{
    public Guid SyncId { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Travels beside Value, and this type neither encrypts nor decrypts Value.
    /// </summary>
    public bool IsEncrypted { get; set; }
}

/// <summary>
/// The envelope every sync endpoint answers with; Data is null when Success is false.
/// </summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    /// <summary>
    /// Nullable and set independently of Success, so a message may appear on either outcome or be
    /// absent.
    /// </summary>
    public string? Message { get; set; }
}

public class SyncStatusResponse
{
}

public class SyncConflict
{
}
