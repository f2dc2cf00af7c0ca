/*
 * Holds the fixed choice lists the band page offers (genres, regions, rating labels and document
 * categories) and the two row shapes its lists bind to. Each row is built once with ready-to-show
 * text, brushes and visibility, and its init-only properties cannot change after creation. The
 * badge helpers look up a band's booking count and latest booking date by its Id. A band with no
 * entry gets 0 and DateTime.MinValue.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.UI;

namespace CyroTec.Pages;

public sealed partial class BandsPage : Page
{
    /// <summary>
    /// Internal rather than private, so other types in the assembly can read this list; entries
    /// stay in the order listed.
    /// </summary>
    internal static readonly string[] DefaultGenres = { "Across the Board", "Modern", "Traditional", "Alternative Country", "Bluegrass", "Classic Country", "Country Pop", "Country Rock", "Honky Tonk", "Outlaw Country" };
    private static readonly string[] Regions = { "Nationwide", "London", "South", "South East", "South West", "Home Counties", "East Anglia", "Midlands", "North East", "North West", "Scotland", "Wales" };
    /// <summary>
    /// Six labels ordered from worst to best.
    /// </summary>
    private static readonly string[] RatingLabels = { "Dire", "If nothing else", "Average", "OK", "Good", "Recommended" };
    /// <summary>
    /// Pairs each shown label with its DocumentCategory value, so a picker can show "W-Form / Tax"
    /// while storing TaxForm.
    /// </summary>
    private static readonly (string Label, DocumentCategory Enum)[] DocCategories =
    {
        ("Contract", DocumentCategory.Contract),
        ("Rider", DocumentCategory.Rider),
        ("Insurance", DocumentCategory.Insurance),
        ("W-Form / Tax", DocumentCategory.TaxForm),
        ("Press Kit", DocumentCategory.PressKit),
        ("Photo", DocumentCategory.Photo),
        ("Other", DocumentCategory.Other),
    };

    // ── Badge helpers ─────────────────────────────────────────────────────

    /// <summary>Count of bookings for a band.</summary>
    private int BookingCount(Band b) =>
        _bandBookingCounts.GetValueOrDefault(b.Id, 0);

    /// <summary>Most-recent booking date for a band.</summary>
    private DateTime LastBookingDate(Band b) =>
        _bandLastBookingDates.GetValueOrDefault(b.Id, DateTime.MinValue);

    // ── List row ──────────────────────────────────────────────────────────

    /// <summary>
    /// Pre-computed list row passed as ItemsSource.
    /// </summary>
    private sealed class BandListRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string Genre { get; init; } = "";
        public int BookingCount { get; init; }
        public string BadgeLabel { get; init; } = "";
        /// <summary>
        /// The null! default only silences the nullable warning, so every row must set a brush when
        /// it is created or the binding receives null.
        /// </summary>
        public Brush BadgeBrush { get; init; } = null!;
        /// <summary>
        /// The badge stays hidden unless the row sets this to Visible.
        /// </summary>
        public Visibility BadgeVisibility { get; init; } = Visibility.Collapsed;
        public bool IsArchived { get; init; }
        /// <summary>
        /// Defaults to fully opaque and is not derived from IsArchived, so whoever builds a row
        /// sets both.
        /// </summary>
        public double Opacity { get; init; } = 1.0;
    }

    // ── Booking history list row (pre-formatted) ──────────────────────────────

    private sealed class BandBookingRow
    {
        public string DateText { get; init; } = "";
        public string VenueName { get; init; } = "";
        public string EventName { get; init; } = "";
        /// <summary>
        /// Shown for any row built without fee text.
        /// </summary>
        public string FeeText { get; init; } = "£0";
        public string StatusText { get; init; } = "";
        /// <summary>
        /// This glyph and the grey brush below apply when a row sets no status; each row instance
        /// creates its own grey brush.
        /// </summary>
        public string StatusGlyph { get; init; } = "\uE8BD";
        public Brush StatusColour { get; init; } = new SolidColorBrush(Colors.Gray);
    }
}
