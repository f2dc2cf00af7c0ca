/*
 * Holds one performing artiste or group: contact and phone details, address with optional
 * coordinates, genre, rating, region, fee levels, status flags and linked bookings and documents.
 * Data annotations limit the name, email and phone lengths and require a member count from 1 to
 * 20. Each new instance gets its own SyncId and starts LastModifiedUtc at the current UTC time,
 * while CreatedDate has no default.
 */
using System.ComponentModel.DataAnnotations;

namespace CyroTec.Models;

public class Band
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public string Moniker { get; set; } = string.Empty;
    public ArtisteType ArtisteType { get; set; } = ArtisteType.Group;
    public string ContactPerson { get; set; } = string.Empty;

    [EmailAddress]
    [StringLength(200)]
    public string Email { get; set; } = string.Empty;

    [StringLength(50)]
    public string Phone { get; set; } = string.Empty;

    [StringLength(50)]
    public string PhoneAlt { get; set; } = string.Empty;

    [StringLength(50)]
    public string PhoneEmergency { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;
    public string Town { get; set; } = string.Empty;
    public string Postcode { get; set; } = string.Empty;
    /// <summary>
    /// Latitude and Longitude are nullable, so a band with no coordinates stores null rather than
    /// zero.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Genre { get; set; } = "Classic country";

    /// <summary>
    /// Members defaults to 1, so a new band already passes this range check, while 0 or 21 would
    /// fail validation.
    /// </summary>
    [Range(1, 20)]
    public int Members { get; set; } = 1;

    public ArtisteRating Rating { get; set; } = ArtisteRating.Average;
    public string Region { get; set; } = "Nationwide";

    /// <summary>
    /// The three fees are decimal and default to 0 until set.
    /// </summary>
    public decimal StandardFee { get; set; }
    public decimal MinWeekendFee { get; set; }
    public decimal MinMidWeekFee { get; set; }

    public string PaymentDetails { get; set; } = string.Empty;
    public string Equipment { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
    public bool OnMailingList { get; set; }
    public bool IsVatRegistered { get; set; }

    public bool TobSent { get; set; }
    /// <summary>
    /// This date is nullable, so it can stay empty while TobSent is false.
    /// </summary>
    public DateTime? TobSentDate { get; set; }

    public ContactPreference PreferredContact { get; set; }

    [StringLength(256)]
    public string GoogleCalendarId { get; set; } = string.Empty;

    /// <summary>
    /// With no initialiser, CreatedDate stays at DateTime.MinValue until code assigns it.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
    public long RowVersion { get; set; }

    /// <summary>
    /// Both collections start empty, so a new band never exposes a null list.
    /// </summary>
    public List<Booking> Bookings { get; set; } = new();
    public List<Document> Documents { get; set; } = new();
}
