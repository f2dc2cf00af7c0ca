namespace CyroTec.Models;

/// <summary>A sub-agent's share of a booking, as a percentage of the agreed fee.</summary>
public class BookingSubAgent
{
    public int Id { get; set; }
    public int BookingId { get; set; }
    public Booking Booking { get; set; } = null!;
    public int SubAgentId { get; set; }
    public SubAgent SubAgent { get; set; } = null!;
    public decimal FeePercent { get; set; }
    public bool Paid { get; set; }
    public DateTime? PaidDate { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    public decimal FeeAmount => Math.Round((Booking?.AgreedFee ?? 0m) * FeePercent / 100m, 2);
}
