using CyroTec.Helpers;
using CyroTec.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using SkiaSharp;

namespace CyroTec.Services;

/// <summary>
/// Generates one-page A4 event posters as PDF files using QuestPDF.
/// <para>
/// Layout (top → bottom):
/// <list type="bullet">
///   <item><description>Artist promo photo (fills entire A4 page) under a semi-transparent black overlay</description></item>
///   <item><description>Top zone: "LIVE MUSIC", venue name, address, date, times</description></item>
///   <item><description>Centre zone: event name, artist, genre, ticket prices</description></item>
///   <item><description>Brand-black footer bar (108 px): venue contact left, brand right with logo</description></item>
/// </list>
/// </para>
/// <para>
/// Poster text and photo may be edited manually via <see cref="PosterOverrides"/>.
/// </para>
/// </summary>
public class PosterService
{
    private static PosterService _instance;
    private static readonly object _lock = new object();

    private static int _fontsRegistered;

    public static PosterService Instance
    {
        get
        {
            lock (_lock)
            {
                // The lock makes sure only one instance, and so one font registration, is created
                // when first accessed from several threads.
                if (_instance == null)
                    _instance = new PosterService();
                return _instance;
            }
        }
    }

    private PosterService()
    {
        RegisterFonts();
    }

    /// <summary>
    /// Register every TTF/OTF font shipped with the app so QuestPDF can find them by
    /// family name (e.g. "Playfair Display", "Segoe UI").
    /// </summary>
    private static void RegisterFonts()
    {
        // Only the first caller gets past this check, so fonts are registered once per process
        // even if instances race.
        if (Interlocked.CompareExchange(ref _fontsRegistered, 1, 0) != 0)
            return;

        try
        {
            var fontsFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            // When the fonts folder is missing, no fonts are registered, and text falls back
            // through the chain set in DefaultTextStyle.
            if (!Directory.Exists(fontsFolder))
                return;

            foreach (var file in Directory.GetFiles(fontsFolder, "*.ttf")
                                          .Concat(Directory.GetFiles(fontsFolder, "*.otf")))
            {
                using var stream = File.OpenRead(file);
                // QuestPDF registers each face under the family name inside the file, which is the
                // name FontFamily looks up later. Registration happens before any poster is built,
                // because the layout refers to families by name.
                FontManager.RegisterFont(stream);
            }
        }
        catch (Exception)
        {
            // Non-fatal: QuestPDF will fall back to the platform default typeface.
        }
    }

    /// <summary>
    /// Generate a PDF poster for the booking.
    /// </summary>
    /// <param name="booking">The booking to generate a poster for.</param>
    /// <param name="overrides">
    /// Optional per-booking overrides — let the user tweak text and pick
    /// a different photo without touching the booking or venue record.
    /// Missing fields fall back to the booking/venue values.
    /// </param>
    /// <returns>The path to the generated PDF file.</returns>
    public string GeneratePoster(Booking booking, PosterOverrides? overrides = null)
    {
        var pdfFileName = GetPosterFileName(booking);
        var pdfPath = Path.Combine(AppPaths.PostersFolder, pdfFileName);

        // Photo — overridable per booking, otherwise the band's stored photo
        // from PhotoStorageService.
        string? photoPath = overrides?.PhotoPath is { } ovr && File.Exists(ovr)
            ? ovr
            : booking.Band != null
                ? PhotoStorageService.Instance.ResolvePhotoPath(booking.Band.Name)
                : null;
        // The path is checked again because the resolved band photo may be null or may point to a
        // file that is gone.
        var hasPhoto = photoPath is not null && File.Exists(photoPath);

        var logoBytes = BrandingHelper.GetLogoBytes();
        var agent = AgentSettings.Load();

        // ── Resolve poster text from overrides or booking ──
        var venueName   = overrides?.VenueName   ?? booking.Venue?.Name?.Trim().ToUpperInvariant() ?? "VENUE TBA";
        // The invariant culture keeps day and month names in English whatever the machine's locale
        // is, for example "SATURDAY 8 APRIL 2026".
        var eventDate   = overrides?.EventDate   ?? booking.EventDate.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
        var artisteName = overrides?.ArtisteName ?? booking.Band?.Name ?? "TBA";
        var eventName   = overrides?.EventName   ?? booking.EventName ?? "LIVE MUSIC";
        var genre       = overrides?.Genre       ?? booking.Band?.Genre;
        // The hh\:mm format needs the colon escaped, because ArrivalTime, StartTime and EndTime
        // are formatted as TimeSpan values, for example "Doors 19:30  ·  Music 20:00 – 23:00".
        var times       = overrides?.Times       ?? $"Doors {booking.ArrivalTime:hh\\:mm}  ·  Music {booking.StartTime:hh\\:mm} – {booking.EndTime:hh\\:mm}";
        var venuePhone  = overrides?.VenuePhone  ?? booking.Venue?.VenuePhone?.Trim();
        var venueEmail  = overrides?.VenueEmail  ?? booking.Venue?.Email?.Trim();
        var venueAddr   = overrides?.VenueAddress ?? FormatVenueAddress(booking.Venue);

        // Venue ticket prices — let the user override per-poster, otherwise
        // fall back to whatever the booking has set.
        decimal ticketPrice     = overrides?.TicketPrice     ?? booking.TicketPrice;
        decimal memberPrice     = overrides?.MemberPrice     ?? booking.MemberPrice;
        decimal concessionPrice = overrides?.ConcessionPrice ?? booking.ConcessionPrice;

        // Agent contact block IS overridable — use the user's stored name + details.
        string agentName    = overrides?.AgentName    ?? agent.Name;
        string agentPhone   = overrides?.AgentPhone   ?? agent.Phone;
        string agentEmail   = overrides?.AgentEmail   ?? agent.Email;
        string agentWebsite = overrides?.AgentWebsite ?? agent.Website;

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                // Each family that cannot supply a glyph passes it to the next one, so characters
                // such as · and – still render if a display font lacks them.
                page.DefaultTextStyle(x => x.FontFamily("Playfair Display").Fallback(f => f.FontFamily("Segoe UI").Fallback(ff => ff.FontFamily("Segoe UI Symbol"))));

                page.Content().Layers(layers =>
                {
                    // ── Photo background layer ────────────────────────────
                    // The photo is drawn directly onto QuestPDF's
                    // DrawOnCanvas layer (SkiaSharp under the hood). Overlays are
                    // added on top by separate layers.
                    layers.Layer().Element(bg =>
                    {
                        if (hasPhoto)
                        {
                            bg.Canvas((canvas, size) =>
                            {
                                using var bitmap = SKBitmap.Decode(photoPath);
                                // A file that exists but cannot be decoded leaves this layer
                                // empty, without the fallback colour.
                                if (bitmap is null) return;

                                // Centre-crop the photo to fill the full A4
                                // page while preserving aspect ratio.
                                var scaleX = size.Width / bitmap.Width;
                                var scaleY = size.Height / bitmap.Height;
                                // Taking the larger scale makes the photo cover the whole page,
                                // and the overflow is cropped evenly on both sides. For a
                                // 1000×1000 photo on A4 (about 595×842 pt), scaleX is 0.595 and
                                // scaleY is 0.842, so the scale is 0.842. The photo is drawn
                                // 842×842 at x = -123.5, trimming about 123 pt from each side.
                                var scale  = Math.Max(scaleX, scaleY);

                                var drawW = bitmap.Width * scale;
                                var drawH = bitmap.Height * scale;
                                // x or y is negative on the axis that overflows, which centres the
                                // crop.
                                var x = (size.Width - drawW) / 2f;
                                var y = (size.Height - drawH) / 2f;

                                using var paint = new SKPaint
                                {
                                    IsAntialias = true,
                                    FilterQuality = SKFilterQuality.High
                                };
                                canvas.DrawBitmap(bitmap,
                                    new SKRect(x, y, x + drawW, y + drawH), paint);
                            });
                        }
                        else
                        {
                            // With no usable photo path, a solid dark background stands in for the
                            // photo.
                            bg.Background("#1a1a2e");
                        }
                    });

                    // Semi-transparent black overlay — darkens the photo so
                    // text stays readable without hiding the image.
                    layers.Layer().Element(overlay =>
                    {
                        overlay.Canvas((canvas, size) =>
                        {
                            // Alpha 120 of 255 darkens the photo by about 47%. When there is no
                            // photo, this overlay also sits over the plain background colour.
                            using var paint = new SKPaint { Color = new SKColor(0, 0, 0, 120) };
                            canvas.DrawRect(0, 0, size.Width, size.Height, paint);
                        });
                    });

                    // ══ TOP ZONE ════════════════════════════════════════════
                    // "LIVE MUSIC" header, venue name, address, date, and times
                    layers.Layer().AlignTop()
                          .Element(topZone =>
                          {
                              topZone
                                  .PaddingTop(30)
                                  .PaddingHorizontal(40)
                                  .Column(top =>
                                  {
                                      // Header: "LIVE MUSIC"
                                      top.Item().AlignCenter()
                                          .Text("LIVE MUSIC")
                                          .FontFamily("Ranger Eastwood").FontSize(14).Bold()
                                          .FontColor("#FFD700");

                                      // Venue name
                                      top.Item().PaddingTop(12).AlignCenter()
                                          .Text(venueName).FontSize(26).Bold().FontColor("#ffffff");

                                      // Venue address (if available)
                                      if (!string.IsNullOrEmpty(venueAddr))
                                      {
                                          top.Item().PaddingTop(4).AlignCenter()
                                              .Text(venueAddr)
                                              .FontSize(10).FontColor("#dddddd");
                                      }

                                      // Divider line
                                      top.Item().PaddingVertical(10).PaddingHorizontal(100)
                                          .LineHorizontal(1).LineColor("#FFD700");

                                      // Date and times
                                      top.Item().AlignCenter()
                                          .Text(eventDate).FontSize(20).Bold().FontColor("#ffffff");

                                      top.Item().PaddingTop(4).AlignCenter()
                                          .Text(times).FontSize(12).FontColor("#dddddd");
                                  });
                          });

                    // ══ CENTRE ZONE — event name + artist + ticket prices ═
                    layers.Layer().AlignBottom()
                          .Element(centreZone =>
                          {
                              centreZone
                                  .PaddingBottom(300)
                                  .PaddingHorizontal(30)
                                  .Column(centre =>
                                  {
                                      // Event name
                                      centre.Item().AlignCenter()
                                          .Text(eventName.ToUpperInvariant())
                                          .FontFamily("Ranger Eastwood").FontSize(19).Bold()
                                          .FontColor("#FFD700");

                                      // Artist name — larger
                                      centre.Item().PaddingTop(6).AlignCenter()
                                          .Text(artisteName)
                                          .FontFamily("Ranger Eastwood").FontSize(62).Bold()
                                          .FontColor("#ffffff");

                                      // Genre
                                      if (!string.IsNullOrEmpty(genre))
                                      {
                                          centre.Item().PaddingTop(4).AlignCenter()
                                              .Text(genre).FontSize(13).FontColor("#cccccc").Italic();
                                      }

                                      // Ticket prices — only shown when the venue has priced tickets
                                      if (ticketPrice > 0)
                                      {
                                          centre.Item().PaddingTop(16).AlignCenter()
                                              .Text(text =>
                                              {
                                                  text.Span("TICKETS ").FontSize(13).Bold().FontColor("#FFD700");
                                                  text.Span(FormatPrice(ticketPrice)).FontSize(13).Bold().FontColor("#ffffff");
                                                  if (memberPrice > 0)
                                                      text.Span("   ·   Members " + FormatPrice(memberPrice))
                                                          .FontSize(11).FontColor("#dddddd");
                                                  if (concessionPrice > 0)
                                                      text.Span("   ·   Concessions " + FormatPrice(concessionPrice))
                                                          .FontSize(11).FontColor("#dddddd");
                                              });
                                      }
                                  });
                          });

                    // ══ FOOTER BAR ══════════════════════════════════════════
                    // Venue contact left | brand + logo right (108px high)
                    layers.PrimaryLayer().AlignBottom()
                          .Element(footerZone =>
                    {
                        footerZone
                            .Height(108)
                            .Background("#000000")
                            .PaddingVertical(10).PaddingHorizontal(28)
                            .Row(footer =>
                            {
                                // Venue contact — left
                                footer.RelativeItem().AlignLeft().AlignMiddle().Column(left =>
                                {
                                    // The footer always shows the stored venue name, not the
                                    // uppercased or overridden one from the top zone. It is empty
                                    // when there is no venue.
                                    left.Item()
                                        .Text(booking.Venue?.Name ?? "")
                                        .FontSize(17).Bold()
                                        .FontColor("#ffffff");

                                    if (!string.IsNullOrWhiteSpace(venuePhone))
                                        left.Item().PaddingTop(2).Text(text =>
                                        {
                                            text.Span("Tel: ").FontSize(12).FontColor("#FFD700");
                                            text.Span(venuePhone).FontSize(12).FontColor("#ffffff");
                                        });

                                    if (!string.IsNullOrWhiteSpace(venueEmail))
                                        left.Item().PaddingTop(1).Text(text =>
                                        {
                                            text.Span("Email: ").FontSize(12).FontColor("#FFD700");
                                            text.Span(venueEmail).FontSize(12).FontColor("#ffffff");
                                        });
                                });

                                // Brand + logo — right-aligned to sit flush with the page edge
                                footer.ConstantItem(260).AlignRight().AlignMiddle().Row(brand =>
                                {
                                    brand.RelativeItem().AlignRight().AlignMiddle().Column(agentCol =>
                                    {
                                        agentCol.Item().AlignRight()
                                            .Text(agentName).FontSize(13).Bold().FontColor("#ffffff");

                                        if (!string.IsNullOrWhiteSpace(agentPhone))
                                            agentCol.Item().PaddingTop(1).AlignRight().Text(text =>
                                            {
                                                text.Span("Tel: ").FontSize(11).FontColor("#FFD700");
                                                text.Span(agentPhone).FontSize(11).FontColor("#ffffff");
                                            });

                                        if (!string.IsNullOrWhiteSpace(agentEmail))
                                            agentCol.Item().PaddingTop(1).AlignRight()
                                                .Text(agentEmail).FontSize(11).FontColor("#dddddd");

                                        if (!string.IsNullOrWhiteSpace(agentWebsite))
                                            agentCol.Item().PaddingTop(1).AlignRight()
                                                .Text(agentWebsite).FontSize(11).FontColor("#dddddd");
                                    });

                                    // Without logo bytes, the agent column takes the full 260 pt
                                    // brand area.
                                    if (logoBytes != null)
                                    {
                                        brand.ConstantItem(43).PaddingLeft(10).AlignMiddle()
                                            .Image(logoBytes).FitArea();
                                    }
                                });
                            });
                    });
                });
            });
        });

        // Replace any existing poster; use a timestamped name if it is locked
        if (File.Exists(pdfPath))
        {
            // Deleting first means a poster that is open in a viewer, and so locked, does not stop
            // generation. The fallback name keeps the Poster_{id}_{yyyyMMdd} prefix with an extra
            // _HHmmss part, so CleanupExpiredPosters still reads the date from the third part and
            // sweeps these files too. GetPosterPath only looks for the untimestamped name, so it
            // does not find a fallback file.
            try { File.Delete(pdfPath); } catch (IOException) { pdfPath = Path.Combine(AppPaths.PostersFolder, $"Poster_{booking.Id}_{booking.EventDate:yyyyMMdd}_{DateTime.Now:HHmmss}.pdf"); }
        }

        document.GeneratePdf(pdfPath);
        return pdfPath;
    }

    /// <summary>
    /// Gets the file path of an existing poster for the booking, if it exists.
    /// </summary>
    /// <param name="booking">The booking to check.</param>
    /// <returns>The poster file path, or <see langword="null"/> if no poster exists.</returns>
    public string? GetPosterPath(Booking booking)
    {
        var pdfFileName = GetPosterFileName(booking);
        var pdfPath = Path.Combine(AppPaths.PostersFolder, pdfFileName);

        if (!File.Exists(pdfPath))
            return null;

        return pdfPath;
    }

    /// <summary>
    /// Deletes all poster PDFs whose embedded date (format <c>Poster_{id}_{yyyyMMdd}.pdf</c>)
    /// is before today. Silent on failure so a locked file or permission issue
    /// doesn't block app start.
    /// </summary>
    public void CleanupExpiredPosters()
    {
        try
        {
            if (!Directory.Exists(AppPaths.PostersFolder))
                return;

            var today = DateTime.Today;
            foreach (var path in Directory.GetFiles(AppPaths.PostersFolder, "Poster_*.pdf"))
            {
                try
                {
                    var nameStem = Path.GetFileNameWithoutExtension(path); // Poster_42_20260408
                    // Splitting on '_' gives "Poster", id and date, plus the time for timestamped
                    // fallback names. Only parts[2] is read, so both name forms are dated the same
                    // way.
                    var parts = nameStem.Split('_');
                    // Files matching Poster_*.pdf with fewer than three parts, or with a third
                    // part that does not parse as yyyyMMdd, are left alone rather than deleted.
                    if (parts.Length < 3) continue;

                    if (!DateTime.TryParseExact(parts[2], "yyyyMMdd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var eventDate))
                        continue;

                    // The comparison is against midnight today, so a poster for today's gig is
                    // kept until the next day.
                    if (eventDate < today)
                        File.Delete(path);
                }
                catch
                {
                    // Skip individual failures; keep going.
                }
            }
        }
        catch
        {
            // Non-fatal — retention sweep is best-effort.
        }
    }

    /// <summary>
    /// Load saved per-booking poster overrides, or <see langword="null"/> if
    /// the user hasn't edited this poster before.
    /// </summary>
    public PosterOverrides? LoadOverrides(int bookingId)
    {
        var path = GetOverridesPath(bookingId);
        if (!File.Exists(path))
            return null;

        try
        {
            var json = File.ReadAllText(path);
            // A file holding the JSON literal null also yields null, which is treated the same as
            // having no overrides.
            return JsonSerializer.Deserialize<PosterOverrides>(json);
        }
        catch
        {
            // An unreadable or malformed overrides file is treated as no overrides, so the poster
            // is rebuilt from the booking values.
            return null;
        }
    }

    /// <summary>
    /// Save per-booking poster overrides so the next regeneration reuses
    /// the same hand-tweaked values.
    /// </summary>
    public void SaveOverrides(int bookingId, PosterOverrides overrides)
    {
        try
        {
            var json = JsonSerializer.Serialize(overrides, new JsonSerializerOptions { WriteIndented = true });
            // This overwrites any earlier overrides for the booking. It writes into the posters
            // folder, which is only checked for existence during the cleanup sweep.
            File.WriteAllText(GetOverridesPath(bookingId), json);
        }
        catch (Exception)
        {
            // Swallow — poster generation shouldn't fail just because the
            // override file couldn't be written.
        }
    }

    private static string GetOverridesPath(int bookingId)
        => Path.Combine(AppPaths.PostersFolder, $"PosterData_{bookingId}.json");

    private static string GetPosterFileName(Booking booking)
    {
        var dateStr = booking.EventDate.ToString("yyyyMMdd");
        // The id and event date together make the name. A booking whose date changes gets a new
        // file, and the old one is left for the cleanup sweep.
        return $"Poster_{booking.Id}_{dateStr}.pdf";
    }

    private static string FormatPrice(decimal price)
    {
        // Show "£" + no decimal for whole numbers, two decimals otherwise.
        return price == Math.Floor(price) ? $"£{price:0}" : $"£{price:0.00}";
    }

    /// <summary>Combine address, city, and postcode into one line, skipping empty fields.</summary>
    public static string FormatVenueAddress(Venue? venue)
    {
        if (venue is null) return string.Empty;
        // Empty parts are skipped so no stray commas appear. An address of "1 High St", a null
        // city and "AB1 2CD" become "1 High St, AB1 2CD". A venue with none of these gives an
        // empty string, which hides the address line on the poster.
        return string.Join(", ", new[] { venue.Address?.Trim(), venue.City?.Trim(), venue.PostCode?.Trim() }
                                       .Where(p => !string.IsNullOrEmpty(p)));
    }

}
