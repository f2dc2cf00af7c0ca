/*
 * An entity for the agent's review of one performance, tied to its booking by BookingId.
 */
namespace CyroTec.Models;

/// <summary>The agent's review of a performance, one per booking.</summary>
public class BookingReview
{
    public int Id { get; set; }
    public int BookingId { get; set; }
    public Booking Booking { get; set; } = null!;
    /// <summary>
    /// Defaults to Average unless a rating is set.
    /// </summary>
    public PerformanceRating Rating { get; set; } = PerformanceRating.Average;
    public string AudienceReaction { get; set; } = string.Empty;
    public string Professionalism { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool WouldBookAgain { get; set; }
    public DateTime ReviewDate { get; set; }

    /// <summary>
    /// A new random SyncId identifies the row apart from the database Id; LastModifiedUtc starts at
    /// the creation time.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
