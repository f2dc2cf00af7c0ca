namespace CyroTec.Helpers;

/// <summary>
/// Brand colours as named constants.
/// </summary>
internal static class BrandColors
{
    /// <summary>
    /// Hex strings in "#rrggbb" form; Primary and GradientEnd are the two ends of one gradient.
    /// </summary>
    public const string Primary = "#667eea";   // purple-blue
    public const string GradientEnd = "#764ba2";   // purple
    public const string InvoiceAccent = "#FF5722";   // orange
    public const string PosterGold = "#FFD700";   // gold
    /// <summary>
    /// Kept dark so that PosterGold and the light grey text colours read against it.
    /// </summary>
    public const string PosterBackground = "#1a1a2e";   // dark navy
    public const string PosterFooter = "#000000";   // black
    public const string PosterTextLight = "#dddddd";   // light grey
    public const string PosterTextMuted = "#cccccc";   // muted grey
}
