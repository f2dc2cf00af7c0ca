/*
 * Supplies the venue page's fixed picker option lists, a label-to-category table for documents,
 * and two row types that hold preformatted display values. The two lookups read per-venue booking
 * totals and last booking dates from dictionaries keyed by venue Id. Those dictionaries belong to
 * the rest of the page class and must be filled before the lookups give real figures. A venue with
 * no entry reads as zero bookings and DateTime.MinValue.
 */
using CyroTec.Data;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CyroTec.Pages;

public sealed partial class VenuesPage : Page
{
    private static readonly string[] Salutes = ["", "Mr", "Mrs", "Miss", "Ms", "Dr", "Rev"];
    private static readonly string[] Regions = ["London", "South", "South East", "South West",
        "Home Counties", "East Anglia", "Midlands", "North East", "North West", "Scotland", "Wales"];
    private static readonly string[] BreakOptions = ["None", "One", "Two", "Three"];
    private static readonly string[] Styles = ["Across the Board", "Modern", "Traditional"];
    private static readonly string[] Types = ["Open", "Public tickets", "Private Event"];
    private static readonly string[] Payments = ["Bank", "PayPal", "Cash on the night"];
    /// <summary>
    /// Pairs each shown label with its DocumentCategory, so the text can differ from the enum name,
    /// as with the tax form entry.
    /// </summary>
    private static readonly (string Label, DocumentCategory Cat)[] DocCategories =
    [
        ("Contract", DocumentCategory.Contract),
        ("Rider", DocumentCategory.Rider),
        ("Insurance", DocumentCategory.Insurance),
        ("W-Form / Tax", DocumentCategory.TaxForm),
        ("Press Kit", DocumentCategory.PressKit),
        ("Photo", DocumentCategory.Photo),
        ("Poster", DocumentCategory.Poster),
        ("Other", DocumentCategory.Other),
    ];

    private int GetVenueBookingCount(Venue v) => _venueBookingCounts.GetValueOrDefault(v.Id, 0);
    /// <summary>
    /// A venue with no recorded booking gets DateTime.MinValue rather than null, which is earlier
    /// than any real booking date.
    /// </summary>
    private DateTime GetVenueLastBookingDate(Venue v) => _venueLastBookingDates.GetValueOrDefault(v.Id, DateTime.MinValue);
    /// <summary>
    /// One venue list entry with precomputed values; the badge stays collapsed and opacity stays
    /// full unless the initializer sets them.
    /// </summary>
    private sealed class VenueListRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string City { get; init; } = "";
        public string BadgeLabel { get; init; } = "";
        public Visibility BadgeVisibility { get; init; } = Visibility.Collapsed;
        /// <summary>
        /// Has no usable default, so whoever builds a row must set it.
        /// </summary>
        public Brush BadgeBrush { get; init; } = null!;
        public double Opacity { get; init; } = 1.0;
        public int BookingCount { get; init; }
        public bool IsArchived { get; init; }
    }
    /// <summary>
    /// One booking shown under a venue, with every field already formatted as text; the fee
    /// defaults to £0 and the status colour to gray.
    /// </summary>
    private sealed class VenueBookingRow
    {
        public string DateText { get; init; } = "";
        public string ArtisteName { get; init; } = "";
        public string EventName { get; init; } = "";
        public string FeeText { get; init; } = "£0";
        public string StatusText { get; init; } = "";
        public string StatusGlyph { get; init; } = "\uE8BD";
        public Brush StatusColour { get; init; } = new SolidColorBrush(Colors.Gray);
    }
}
