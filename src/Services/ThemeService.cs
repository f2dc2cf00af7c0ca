/*
 * Keeps the application's colour themes: a fixed table of named palettes, the chosen theme name
 * stored in an INI file, and a way to push a palette into shared application brushes. A caller can
 * read the stored name with LoadTheme, pass it with a window to ApplyTheme, and call SaveTheme
 * when the choice changes. ApplyTheme resolves the name through GetThemeDefinition, which falls
 * back to Office Light for unknown names. It then sets the window content's requested theme and
 * changes the colours of brushes already held in Application.Current.Resources, so elements that
 * reference those brushes show the new colours. Instance is a lazily created single object, while
 * the table and the apply methods are static.
 */
using CyroTec.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CyroTec.Services;

public class ThemeService {
    /// <summary>
    /// Every read of Instance takes this lock, so concurrent first reads still create only one
    /// ThemeService.
    /// </summary>
    private static readonly object _lock = new();
    private static ThemeService? _instance;
    public static ThemeService Instance {
        get {
            lock (_lock) {
                _instance ??= new ThemeService();
                return _instance;
            }
        }
    }
    /// <summary>
    /// The private constructor means Instance is the only way to obtain an object.
    /// </summary>
    private ThemeService() { }

    /// <summary>
    /// This must stay a key in Themes, because GetThemeDefinition indexes Themes with it as the
    /// fallback and would throw KeyNotFoundException if it were missing.
    /// </summary>
    public const string DefaultTheme = "Office Light";

    /// <summary>
    /// This and StatusColour belong to no ThemeDefinition, so ApplyTheme never changes them.
    /// </summary>
    public const string WarningColour = "#D32F2F";

    public const string StatusColour = "#4CAF50";

    /// <summary>
    /// The path is read from AppPaths on each access, and LoadTheme and SaveTheme both use it.
    /// </summary>
    private string SettingsFilePath => AppPaths.ThemeConfigPath;

    // ── Theme Definitions ──────────────────────────────────────────
    // Title bar gradient, eight module colours, accent colour and background brushes
    public record ThemeDefinition(
        string Name,
        ElementTheme WindowTheme,
        string GradientStart,
        string GradientEnd,
        string Dashboard,
        string Bands,
        string Venues,
        string Bookings,
        string Invoices,
        string Documents,
        string SubAgents,
        string Backup,
        string Accent,
        string WindowBackground,
        string NavPaneBackground
    );

    /// <summary>
    /// The order here is the listing order, and each name has a matching key in Themes, so adding a
    /// theme means editing both.
    /// </summary>
    public static IReadOnlyList<string> ThemeNames { get; } = [
        "Office Light",
        "Nashville Nights",
        "Honky Tonk Dark",
        "Dolly Parton",
        "Tennessee Whiskey",
        "Bluegrass Summer",
        "Annie Lou Harper",
        "Outlaw Country",
        "Ryman Auditorium",
        "Cotton Eyed Joe",
        "Midnight Rodeo",
        "Sunday Gospel"
    ];

    /// <summary>
    /// Lookups use the default ordinal, case-sensitive comparer. Colours are "#RRGGBB" strings, and
    /// "Transparent" is understood only by UpdateSolidBrush, so gradient fields must stay hex.
    /// </summary>
    private static readonly Dictionary<string, ThemeDefinition> Themes = new() {
        // ── Standard ──────────────────────────────────────────────

        ["Office Light"] = new(
            Name: "Office Light",
            WindowTheme: ElementTheme.Light,
            GradientStart: "#0078D4", GradientEnd: "#106EBE",
            Dashboard: "#0078D4", Bands: "#2B88D8", Venues: "#107C10",
            Bookings: "#8764B8", Invoices: "#C55A11", Documents: "#0E8585",
            SubAgents: "#986F0B", Backup: "#CA5010",
            Accent: "#0078D4",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Nashville Nights"] = new(
            Name: "Nashville Nights",
            WindowTheme: ElementTheme.Default,
            GradientStart: "#667eea", GradientEnd: "#764ba2",
            Dashboard: "#667eea", Bands: "#2196F3", Venues: "#388E3C",
            Bookings: "#AB47BC", Invoices: "#FF5722", Documents: "#009688",
            SubAgents: "#8D6E63", Backup: "#FF9800",
            Accent: "#667eea",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Honky Tonk Dark"] = new(
            Name: "Honky Tonk Dark",
            WindowTheme: ElementTheme.Dark,
            GradientStart: "#1A1A2E", GradientEnd: "#16213E",
            Dashboard: "#00B4D8", Bands: "#48CAE4", Venues: "#52B788",
            Bookings: "#C77DFF", Invoices: "#FF9F1C", Documents: "#26A69A",
            SubAgents: "#D4A373", Backup: "#FFBF69",
            Accent: "#00B4D8",
            WindowBackground: "#0D0D1A", NavPaneBackground: "#0A0A14"),

        // ── Artist-Inspired ───────────────────────────────────────

        ["Dolly Parton"] = new(
            Name: "Dolly Parton",
            WindowTheme: ElementTheme.Default,
            GradientStart: "#FF69B4", GradientEnd: "#FFD700",
            Dashboard: "#FF1493", Bands: "#DB2777", Venues: "#B8860B",
            Bookings: "#BA55D3", Invoices: "#FF4500", Documents: "#00CED1",
            SubAgents: "#CD853F", Backup: "#FF8C00",
            Accent: "#FF1493",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Tennessee Whiskey"] = new(
            Name: "Tennessee Whiskey",
            WindowTheme: ElementTheme.Default,
            GradientStart: "#8B4513", GradientEnd: "#D2691E",
            Dashboard: "#B8860B", Bands: "#B07430", Venues: "#6B8C3A",
            Bookings: "#9C5A30", Invoices: "#D2691E", Documents: "#2E8B57",
            SubAgents: "#996633", Backup: "#DAA520",
            Accent: "#B8860B",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Bluegrass Summer"] = new(
            Name: "Bluegrass Summer",
            WindowTheme: ElementTheme.Default,
            GradientStart: "#1E90FF", GradientEnd: "#32CD32",
            Dashboard: "#1E90FF", Bands: "#0096C7", Venues: "#228B22",
            Bookings: "#9370DB", Invoices: "#B8860B", Documents: "#009688",
            SubAgents: "#8D6E63", Backup: "#FF8C00",
            Accent: "#1E90FF",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Annie Lou Harper"] = new(
            Name: "Annie Lou Harper",
            WindowTheme: ElementTheme.Dark,
            GradientStart: "#2D0A0A", GradientEnd: "#0A1A0A",
            Dashboard: "#CC3333", Bands: "#C0392B", Venues: "#6B8E23",
            Bookings: "#B8860B", Invoices: "#CD5C5C", Documents: "#4E8975",
            SubAgents: "#8B7355", Backup: "#DAA520",
            Accent: "#CC3333",
            WindowBackground: "#0F0808", NavPaneBackground: "#0A0505"),

        ["Outlaw Country"] = new(
            Name: "Outlaw Country",
            WindowTheme: ElementTheme.Dark,
            GradientStart: "#1C1C1C", GradientEnd: "#3C1518",
            Dashboard: "#E63946", Bands: "#F4A261", Venues: "#E9C46A",
            Bookings: "#E76F51", Invoices: "#F4A261", Documents: "#2A9D8F",
            SubAgents: "#D4A373", Backup: "#E9C46A",
            Accent: "#E63946",
            WindowBackground: "#121212", NavPaneBackground: "#0E0E0E"),

        ["Ryman Auditorium"] = new(
            Name: "Ryman Auditorium",
            WindowTheme: ElementTheme.Light,
            GradientStart: "#8B2500", GradientEnd: "#A0522D",
            Dashboard: "#8B2500", Bands: "#B22222", Venues: "#6B4226",
            Bookings: "#B07430", Invoices: "#D2691E", Documents: "#5F8A8B",
            SubAgents: "#8B6508", Backup: "#A0522D",
            Accent: "#8B2500",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        // ── Cultural / Event Mood ─────────────────────────────────

        ["Cotton Eyed Joe"] = new(
            Name: "Cotton Eyed Joe",
            WindowTheme: ElementTheme.Default,
            GradientStart: "#F5F5DC", GradientEnd: "#DEB887",
            Dashboard: "#8B6914", Bands: "#4682B4", Venues: "#6B8E23",
            Bookings: "#8B6914", Invoices: "#B8860B", Documents: "#3D8888",
            SubAgents: "#A0593A", Backup: "#A0522D",
            Accent: "#4682B4",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),

        ["Midnight Rodeo"] = new(
            Name: "Midnight Rodeo",
            WindowTheme: ElementTheme.Dark,
            GradientStart: "#0D0221", GradientEnd: "#0F084B",
            Dashboard: "#E040FB", Bands: "#7C4DFF", Venues: "#00E5FF",
            Bookings: "#FF4081", Invoices: "#FFAB40", Documents: "#64FFDA",
            SubAgents: "#FF6E40", Backup: "#69F0AE",
            Accent: "#E040FB",
            WindowBackground: "#080016", NavPaneBackground: "#05000F"),

        ["Sunday Gospel"] = new(
            Name: "Sunday Gospel",
            WindowTheme: ElementTheme.Light,
            GradientStart: "#FFD700", GradientEnd: "#FFA500",
            Dashboard: "#B8860B", Bands: "#B8860B", Venues: "#6B8E23",
            Bookings: "#8B4513", Invoices: "#A0652A", Documents: "#2E8B57",
            SubAgents: "#6B4226", Backup: "#D2691E",
            Accent: "#B8860B",
            WindowBackground: "Transparent", NavPaneBackground: "Transparent"),
    };

    // ── Public API ─────────────────────────────────────────────────

    public string LoadTheme() {
        // The stored value is returned unchecked against Themes, which is harmless because
        // ApplyTheme falls back for unknown names.
        if (IniConfigHelper.Read(SettingsFilePath).TryGetValue("Theme", out string? theme))
            return theme;
        return DefaultTheme;
    }

    /// <summary>
    /// The name is written as given, with no check against ThemeNames.
    /// </summary>
    public void SaveTheme(string themeName) => IniConfigHelper.Write(SettingsFilePath, [$"Theme={themeName}"]);

    /// <summary>
    /// Any missing or differently cased name, such as "office light" or "Dark", yields the Office
    /// Light definition instead of throwing.
    /// </summary>
    public static ThemeDefinition GetThemeDefinition(string name) =>
        Themes.TryGetValue(name, out var def) ? def : Themes[DefaultTheme];

    public static void ApplyTheme(string themeName, Window window) {
        var def = GetThemeDefinition(themeName);

        // The theme is set only when the window content is a FrameworkElement, and
        // ElementTheme.Default defers to the application's theme.
        if (window.Content is FrameworkElement fe)
            fe.RequestedTheme = def.WindowTheme;

        // The helpers below change the brushes stored under fixed keys in this top-level
        // dictionary, and they skip any key that is missing or holds a different brush type.
        var resources = Application.Current.Resources;

        // Only the first two gradient stops receive the title bar colours.
        UpdateGradientBrush(resources, "TitleBarGradient", def.GradientStart, def.GradientEnd);
        UpdateSolidBrush(resources, "DashboardBrush", def.Dashboard);
        UpdateSolidBrush(resources, "BandsBrush", def.Bands);
        UpdateSolidBrush(resources, "VenuesBrush", def.Venues);
        UpdateSolidBrush(resources, "BookingsBrush", def.Bookings);
        UpdateSolidBrush(resources, "InvoicesBrush", def.Invoices);
        UpdateSolidBrush(resources, "DocumentsBrush", def.Documents);
        UpdateSolidBrush(resources, "SubAgentsBrush", def.SubAgents);
        UpdateSolidBrush(resources, "BackupBrush", def.Backup);
        UpdateSolidBrush(resources, "AccentBrush", def.Accent);
        // In the light and default palettes, both background values are "Transparent", which
        // becomes alpha 0.
        UpdateSolidBrush(resources, "AppWindowBackground", def.WindowBackground);
        UpdateSolidBrush(resources, "AppNavPaneBackground", def.NavPaneBackground);

        // BrandPrimaryBrush: white in Dark themes for strong contrast,
        // dark indigo in all other themes.
        string brandPrimary = def.WindowTheme == ElementTheme.Dark ? "#FFFFFF" : "#1A237E";
        UpdateSolidBrush(resources, "BrandPrimaryBrush", brandPrimary);
    }

    // ── Private: Brush Updates ─────────────────────────────────────

    private static void UpdateSolidBrush(ResourceDictionary resources, string key, string hex) {
        // The existing brush instance is mutated rather than replaced, so elements already using
        // it update in place.
        if (resources.TryGetValue(key, out object? value) && value is SolidColorBrush brush) {
            // "Transparent" is matched without regard to case and becomes fully transparent black,
            // and every other value must be hex.
            brush.Color = hex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)
                ? Color.FromArgb(0, 0, 0, 0)
                : ParseHex(hex);
        }
    }

    private static void UpdateGradientBrush(ResourceDictionary resources, string key,
        string startHex, string endHex) {
        if (resources.TryGetValue(key, out object? value) && value is LinearGradientBrush brush) {
            // A brush with fewer than two stops is left untouched, and any stops after the second
            // keep their colours.
            if (brush.GradientStops.Count >= 2) {
                brush.GradientStops[0].Color = ParseHex(startHex);
                brush.GradientStops[1].Color = ParseHex(endHex);
            }
        }
    }

    private static Color ParseHex(string hex) {
        // Both "#0078D4" and "0078D4" are accepted.
        hex = hex.TrimStart('#');
        // Six digits are read as RGB and made fully opaque, while eight digits are read as
        // AARRGGBB.
        if (hex.Length == 6) hex = "FF" + hex;
        // Text that is not hex, such as "Transparent" passed through UpdateGradientBrush, throws a
        // FormatException here.
        uint value = Convert.ToUInt32(hex, 16);
        // Each byte is taken by shifting, so 0xFF0078D4 gives A=255, R=0, G=120 and B=212.
        return Color.FromArgb(
            (byte)((value >> 24) & 0xFF),
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF));
    }
}
