/*
 * Pairs a band with display text and an optional distance in miles.
 */
using CyroTec.Models;

namespace CyroTec.Helpers;

public sealed class BandDistanceItem
{
    public Band Band { get; set; } = null!;
    public string DisplayText { get; set; } = string.Empty;
    public double? DistanceMiles { get; set; }
}
