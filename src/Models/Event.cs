/*
 * An entity for a named event at one venue, grouping the bookings held in its Bookings list.
 */
namespace CyroTec.Models;

/// <summary>A named event at a venue that bookings can belong to.</summary>
public class Event
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public Venue Venue { get; set; } = null!;
    public string EventName { get; set; } = string.Empty;
    public DateTime EventDate { get; set; }
    public bool AgentCollectsPayment { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Starts as an empty list, so code can add to it or loop over it before EF Core loads any
    /// bookings.
    /// </summary>
    public List<Booking> Bookings { get; set; } = new();
}
