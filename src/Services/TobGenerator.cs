/*
 * Produces a branded A4 terms-of-business PDF under the app's documents folder, in a Contracts
 * subfolder, and creates it only when no file is there yet. EnsureTobExists is the entry point: it
 * resolves the path through GetTobPdfPath, creates the folder and hands off to GenerateTobPdf.
 * GenerateTobPdf loads the agent settings and logo once and lays out a header, numbered sections
 * and a page-numbered footer with QuestPDF. The three Add helpers give section titles, paragraphs
 * and bullets the same spacing and styling, so new sections should go through them.
 */
using CyroTec.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CyroTec.Services;

public static class TobGenerator
{
    /// <summary>
    /// The file name is fixed, so every call resolves to the same document and an existing copy
    /// prevents regeneration.
    /// </summary>
    private const string FileName = "Nortatra Terms of Business.pdf";

    /// <summary>
    /// Only computes the path; it neither checks that the file exists nor creates it, so call
    /// EnsureTobExists first when the file must be present.
    /// </summary>
    public static string GetTobPdfPath()
    {
        return Path.Combine(AppPaths.DocumentsFolder, "Contracts", FileName);
    }

    public static void EnsureTobExists()
    {
        var path = GetTobPdfPath();
        // An existing file is kept as it is, so later changes to agent name, tagline, signature or
        // logo only show after the PDF is deleted. The effective date printed inside likewise
        // stays the date of first generation.
        if (File.Exists(path)) return;

        // The Contracts subfolder may not exist on first run, and CreateDirectory does nothing
        // when it already does. The path ends in a file name under a folder, so GetDirectoryName
        // has a directory to return.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        GenerateTobPdf(path);
    }

    private static void GenerateTobPdf(string filePath)
    {
        // Settings and logo are read once before layout, so the header, body and footer on every
        // page use the same values.
        var agent = AgentSettings.Load();
        var logoBytes = BrandingHelper.GetLogoBytes();

        var agentName = agent.Name;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40, Unit.Point);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));

                // Header
                page.Header().PaddingBottom(10, Unit.Point).Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        // The agent name leads the header. The tagline line is added only when it
                        // has visible text, so a blank tagline leaves no empty gap.
                        col.Item().Text(agentName).FontSize(20).Bold().FontColor("#667eea");
                        if (!string.IsNullOrWhiteSpace(agent.Tagline))
                            col.Item().Text(agent.Tagline).FontSize(10).FontColor("#757575");
                    });

                    // With a logo, a slot 120pt wide and 50pt high scales the image with FitArea
                    // so it stays inside the slot. Without one, a narrower 100pt slot repeats the
                    // agent name as text, so the right side of the header is never empty.
                    if (logoBytes != null)
                    {
                        row.ConstantItem(120, Unit.Point).Height(50, Unit.Point)
                            .AlignRight().AlignMiddle()
                            .Image(logoBytes).FitArea();
                    }
                    else
                    {
                        row.ConstantItem(100, Unit.Point).Height(50, Unit.Point)
                            .AlignRight().AlignMiddle()
                            .Text(agentName).FontSize(14).Bold().FontColor("#667eea");
                    }
                });

                // Content
                page.Content().Element(content =>
                {
                    // All body content is one column. Each col.Item() stacks below the previous
                    // one, and QuestPDF flows the column onto further pages as needed while
                    // repeating the header and footer.
                    content.PaddingVertical(10, Unit.Point).Column(col =>
                    {
                        // Title
                        col.Item().PaddingBottom(6, Unit.Point)
                            .Text("TERMS OF BUSINESS").FontSize(24).Bold().FontColor("#667eea");

                        col.Item().PaddingBottom(16, Unit.Point)
                            .LineHorizontal(2).LineColor("#667eea");

                        // Uses today's date at generation time, formatted as a two-digit day, the
                        // full month name in the current culture and a four-digit year.
                        col.Item().PaddingBottom(20, Unit.Point)
                            .Text($"Effective from: {DateTime.Today:dd MMMM yyyy}")
                            .FontSize(10).FontColor("#757575");

                        // 1. Introduction
                        AddSectionTitle(col, "1. Introduction");
                        // The agent name is interpolated into the contract text here and in
                        // sections 3 and 7, so the wording matches whoever is configured.
                        AddParagraph(col, $"{agentName} (\"the Agent\") acts as a booking agent for country music artistes across the United Kingdom. " +
                            $"These Terms of Business set out the working arrangement between the Agent and the Artiste and are intended to be fair, transparent, and straightforward.");
                        AddParagraph(col, $"By accepting bookings through {agentName}, the Artiste agrees to the terms outlined in this document.");

                        // 2. Services
                        AddSectionTitle(col, "2. Services Provided");
                        AddParagraph(col, "The Agent provides the following services on behalf of the Artiste:");
                        AddBullet(col, "Sourcing and negotiating performance bookings with venues");
                        AddBullet(col, "Confirming booking details with venues and artistes");
                        AddBullet(col, "Managing the Artiste's performance diary to avoid double-bookings");
                        AddBullet(col, "Sending professional booking confirmations and invoices");
                        AddBullet(col, "Following up on outstanding payments where necessary");

                        // 3. Commission
                        AddSectionTitle(col, "3. Commission");
                        AddParagraph(col, $"In return for the services provided, the Artiste agrees to pay the Agent a commission on each booking arranged through {agentName}. " +
                            "The commission rate is agreed individually for each booking and will be clearly stated on the booking confirmation.");
                        AddParagraph(col, "Commission may be calculated as either a percentage of the agreed performance fee or as a fixed amount, as agreed between the parties. Where a flat fee is agreed, this takes priority over any percentage calculation.");

                        // 4. Payment
                        AddSectionTitle(col, "4. Payment Terms");
                        AddParagraph(col, "Commission is payable by the Artiste to the Agent within 7 days of the event date. Payment should be made by bank transfer to the account details provided separately.");
                        AddParagraph(col, "If commission has not been received within the 7-day period, the Agent may issue friendly payment reminders at 7, 14, and 30 days past the event date.");
                        AddParagraph(col, "The venue will typically pay the Artiste directly on the night of the performance. The Agent is not responsible for collecting the venue's payment to the Artiste, unless a separate arrangement has been agreed.");

                        // 5. Cancellation
                        AddSectionTitle(col, "5. Cancellation Policy");
                        AddParagraph(col, "If either party needs to cancel a confirmed booking, reasonable notice should be given as soon as possible.");
                        AddBullet(col, "Cancellations by the Artiste with less than 14 days' notice may result in the commission remaining payable, at the Agent's discretion.");
                        AddBullet(col, "Cancellations by the Venue are outside the Artiste's control. In such cases, any commission already paid will be refunded in full.");
                        AddBullet(col, "The Agent will make every reasonable effort to find a replacement booking if a cancellation occurs.");

                        // 6. Confidentiality
                        AddSectionTitle(col, "6. Confidentiality");
                        AddParagraph(col, "Both parties agree to keep the specific terms of their commercial arrangement (including commission rates and fees) confidential and not to disclose them to third parties without prior consent.");

                        // 7. Contact
                        AddSectionTitle(col, "7. Contact");
                        AddParagraph(col, $"For any questions regarding these terms, bookings, or your account with {agentName}, please contact:");

                        // The contact block is indented 20pt. Signature name and tagline lines
                        // appear only when set, while the agent name line is always printed.
                        col.Item().PaddingLeft(20, Unit.Point).PaddingBottom(20, Unit.Point).Column(contact =>
                        {
                            if (!string.IsNullOrWhiteSpace(agent.SignatureName))
                                contact.Item().Text(agent.SignatureName).Bold();

                            contact.Item().Text(agentName);

                            if (!string.IsNullOrWhiteSpace(agent.Tagline))
                                contact.Item().Text(agent.Tagline);
                        });

                        // Closing
                        col.Item().PaddingTop(10, Unit.Point)
                            .LineHorizontal(1).LineColor("#e0e0e0");

                        col.Item().PaddingTop(12, Unit.Point)
                            .Text("We look forward to a successful working relationship.")
                            .FontSize(11).Italic().FontColor("#616161");
                    });
                });

                // Footer
                page.Footer()
                    .BorderTop(1).BorderColor("#e0e0e0")
                    .PaddingTop(5, Unit.Point)
                    .Row(row =>
                    {
                        // The footer repeats on every page. Two equal-width relative items put the
                        // confidentiality label on the left and the page counter on the right.
                        row.RelativeItem().Text($"{agentName} – Confidential").FontSize(9).FontColor("#757575");
                        row.RelativeItem().AlignRight().Text(text =>
                        {
                            text.Span("Page ").FontSize(9).FontColor("#757575");
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in during rendering. For example, page 2 of a 3-page document
                            // shows "Page 2 of 3".
                            text.CurrentPageNumber().FontSize(9);
                            text.Span(" of ").FontSize(9).FontColor("#757575");
                            text.TotalPages().FontSize(9);
                        });
                    });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// The 16pt top padding separates one section from the previous one, and the 6pt below keeps
    /// the title close to its first paragraph.
    /// </summary>
    private static void AddSectionTitle(ColumnDescriptor col, string title)
    {
        col.Item().PaddingTop(16, Unit.Point).PaddingBottom(6, Unit.Point)
            .Text(title).FontSize(14).Bold().FontColor("#667eea");
    }

    private static void AddParagraph(ColumnDescriptor col, string text)
    {
        // Each paragraph gets 8pt below it and a 1.4 line height. Bullets use 4pt, so list items
        // sit tighter together than paragraphs.
        col.Item().PaddingBottom(8, Unit.Point).Text(text).LineHeight(1.4f);
    }

    private static void AddBullet(ColumnDescriptor col, string text)
    {
        // Each bullet is a row. A fixed 15pt column holds the bullet glyph and the relative column
        // takes the rest of the width, so the wrapped lines of a long item stay aligned with its
        // first line rather than moving under the bullet.
        col.Item().PaddingLeft(20, Unit.Point).PaddingBottom(4, Unit.Point)
            .Row(row =>
            {
                row.ConstantItem(15, Unit.Point).Text("•").FontColor("#667eea");
                row.RelativeItem().Text(text).LineHeight(1.4f);
            });
    }
}
