/*
 * Defines two read-only row models that carry display-ready text for bookings and activity
 * entries.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CyroTec.Pages;

/// <summary>
/// Every field is a string set once through init and defaults to empty rather than null when left
/// unset.
/// </summary>
internal class UpcomingBookingRow
{
    public string DayNumber { get; init; } = "";
    public string MonthAbbr { get; init; } = "";
    public string EventName { get; init; } = "";
    public string BandName { get; init; } = "";
    public string VenueName { get; init; } = "";
    public string Status { get; init; } = "";
    public string Fee { get; init; } = "";
    public string RelativeTime { get; init; } = "";
}

internal class RecentActivityRow
{
    public string IconGlyph { get; init; } = "\uE787";
    /// <summary>
    /// Each row builds its own gray brush when none is given, so rows never share one default
    /// instance.
    /// </summary>
    public SolidColorBrush IconBrush { get; init; } = new SolidColorBrush(Microsoft.UI.Colors.Gray);
    public string Description { get; init; } = "";
    public string RelativeTime { get; init; } = "";
    /// <summary>
    /// Defaults to 0 when the initializer leaves it unset.
    /// </summary>
    public int BookingId { get; init; } = 0;
}
