/*
 * An entity for a venue: its address and optional coordinates, contact details, playing times,
 * facilities and budget, plus its bookings and attached documents. MessagingHelper reads
 * PreferredContact, Email, Phone and ContactPerson to send booking confirmations. DocumentsPage
 * labels an attached file with the venue's Name.
 */
namespace CyroTec.Models;

/// <summary>
/// A venue that books artistes: address, contact, playing times, facilities and budget.
/// </summary>
public class Venue
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string PostCode { get; set; } = string.Empty;
    /// <summary>
    /// Both are nullable, so a venue may have no position. GeoHelper.DistanceInMiles takes plain
    /// doubles, so both values must be present before a distance can be worked out.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Region { get; set; } = string.Empty;
    public string VenuePhone { get; set; } = string.Empty;
    public string ContactSalute { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
    public string ContactAddress { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Used by MessagingHelper for SMS or WhatsApp. It goes through PhoneHelper.NormaliseToE164,
    /// and the confirmation line shows the raw value when the number can't be read.
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    public string PhoneAlt { get; set; } = string.Empty;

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

    /// <summary>
    /// New venues start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool OnCCList { get; set; }
    /// <summary>
    /// In MessagingHelper, Email sends through EmailService; WhatsApp uses the WhatsApp channel,
    /// and any other value uses SMS.
    /// </summary>
    public ContactPreference PreferredContact { get; set; }
    public DateTime CreatedDate { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
    public long RowVersion { get; set; }

    public List<Booking> Bookings { get; set; } = new();
    public List<Document> Documents { get; set; } = new();
}
