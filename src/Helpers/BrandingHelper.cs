using System;
using System.IO;

namespace CyroTec.Helpers;

internal static class BrandingHelper
{
    /// <summary>
    /// Attempts to load the configured agent logo from disk.
    /// Priority: user-configured LogoPath → bundled nortatra-logo5.png.
    /// Returns null bytes if no logo is found.
    /// </summary>
    public static byte[]? GetLogoBytes()
    {
        try
        {
            // Settings are reloaded on every call, so a changed logo path takes effect without
            // restart.
            var agent = Services.AgentSettings.Load();

            // A configured path that no longer exists falls back to the bundled logo rather than
            // failing.
            if (!string.IsNullOrWhiteSpace(agent.LogoPath) && File.Exists(agent.LogoPath))
                return File.ReadAllBytes(agent.LogoPath);

            var appLogo = Path.Combine(AppContext.BaseDirectory, "Assets", "nortatra-logo5.png");
            if (File.Exists(appLogo))
                return File.ReadAllBytes(appLogo);
        }
        catch (Exception)
        {
            // Logo is optional; don't crash if unavailable
        }
        // Also reached after any read or settings error, since the catch swallows it.
        return null;
    }

    /// <summary>
    /// Returns an HTML &lt;img&gt; tag with the logo embedded as a base64 data URI,
    /// ready to drop into any HTML email body. Returns an empty string if no logo
    /// is available so the caller can still produce a valid HTML document.
    /// </summary>
    /// <param name="maxWidth">Maximum display width in pixels (default 200).</param>
    public static string GetLogoBase64Html(int maxWidth = 200)
    {
        try
        {
            var agent = Services.AgentSettings.Load();

            string? logoPath = null;
            if (!string.IsNullOrWhiteSpace(agent.LogoPath) && File.Exists(agent.LogoPath))
                logoPath = agent.LogoPath;
            else
            {
                var appLogo = Path.Combine(AppContext.BaseDirectory, "Assets", "nortatra-logo5.png");
                if (File.Exists(appLogo))
                    logoPath = appLogo;
            }

            if (logoPath == null) return string.Empty;

            var bytes = File.ReadAllBytes(logoPath);
            var ext   = Path.GetExtension(logoPath).ToLowerInvariant();
            // Only PNG and JPEG are mapped; any other extension is labelled image/png regardless
            // of its real format.
            var mime  = ext switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "image/png" };
            var b64   = Convert.ToBase64String(bytes);
            // Agent name is inserted into the alt attribute without HTML escaping.
            var name  = !string.IsNullOrWhiteSpace(agent.Name) ? agent.Name : "Logo";

            return $"<img src=\"data:{mime};base64,{b64}\" alt=\"{name}\" " +
                   $"style=\"max-width:{maxWidth}px; height:auto;\" />";
        }
        catch (Exception)
        {
            // Empty string on any failure, so email building continues without a logo.
            return string.Empty;
        }
    }
}
