/*
 * An entity for one numbered set of a booking's performance, with its start and end times.
 */
namespace CyroTec.Models;

/// <summary>One set of a booking's performance.</summary>
public class BookingSession
{
    public int Id { get; set; }
    public int BookingId { get; set; }
    public Booking Booking { get; set; } = null!;
    public int SetNumber { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }

    /// <summary>
    /// Each new instance gets its own Guid, so every session has an identity outside the database
    /// Id.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
