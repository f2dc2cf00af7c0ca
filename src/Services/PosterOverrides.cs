/*
 * Carries optional per-event values for poster and invoice generation. Every property defaults to
 * null, so a new instance holds no values until a caller sets them.
 */
namespace CyroTec.Services;

/// <summary>
/// Per-event override values for poster/invoice generation.
/// </summary>
public class PosterOverrides
{
    public string? PhotoPath { get; set; }
    public string? EventName { get; set; }
    public string? ArtisteName { get; set; }
    public string? VenueName { get; set; }
    public string? EventDate { get; set; }
    public string? Times { get; set; }
    public string? Genre { get; set; }
    public string? VenueAddress { get; set; }
    /// <summary>
    /// The prices are nullable decimals, so an explicit zero price stays distinct from an unset
    /// one.
    /// </summary>
    public decimal? TicketPrice { get; set; }
    public decimal? MemberPrice { get; set; }
    public decimal? ConcessionPrice { get; set; }
    public string? VenuePhone { get; set; }
    public string? VenueEmail { get; set; }
    public string? AgentName { get; set; }
    public string? AgentPhone { get; set; }
    public string? AgentEmail { get; set; }
    public string? AgentWebsite { get; set; }
}
