/*
 * Renders a fixed, multi-page A4 user guide as a PDF with QuestPDF and writes it to the path given
 * to Generate. Generate loads the agent settings and logo bytes once, then declares each page in
 * reading order: a full-bleed cover, a table of contents, one page per chapter (Bookings gets
 * two), and a closing page. Content pages share one set-up and one footer. Chapter bodies are
 * assembled from small text-block helpers plus mock-up diagram helpers that draw fake screens out
 * of boxes, rows and text. Nothing reads booking data; apart from the agent name, logo and today's
 * date, every word comes from literals.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CyroTec.Data;
using CyroTec.Helpers;

namespace CyroTec.Services;

public static class UserGuideGenerator
{
    /// <summary>
    /// Shared palette for headings, boxes and cards, as hex colour strings passed straight to
    /// QuestPDF colour calls. Changing one value restyles every page and diagram that uses it.
    /// </summary>
    private const string Primary = "#667eea";
    private const string PrimaryDark = "#4a5ed0";
    private const string SectionBg = "#F0F2FF";
    private const string TipBg = "#FFF8E1";
    private const string CautionBg = "#FFF3E0";
    private const string CardBorder = "#D0D5F0";
    private const string TextDark = "#1A1A2E";
    private const string TextMuted = "#5A5A7A";
    private const string White = "#FFFFFF";
    private const string ScreenBg = "#F3F3F3";
    /// <summary>
    /// One accent colour per app area. Chapter headings, status pills, legend swatches and stat
    /// cards reuse them, so the same area keeps the same colour throughout the guide. Several
    /// chapters deliberately share a colour, for example Diary and Bookings both use BookingsCol.
    /// </summary>
    private const string DashboardCol = "#0078D4";
    private const string ArtistesCol = "#8764B8";
    private const string VenuesCol = "#00B7C3";
    private const string BookingsCol = "#E74856";
    private const string InvoicesCol = "#FFB900";
    private const string FinanceCol = "#107C10";
    private const string SettingsCol = "#767676";

    public static void Generate(string outputPath)
    {
        // Loaded once here and captured by every page lambda, so each footer shows the same agent
        // name. DrawInvoiceDiagram loads the settings again on its own instead of receiving this
        // instance.
        var agent = AgentSettings.Load();
        // May be null. The cover and end pages test for null and fall back to a large text
        // wordmark, while ComposeFooter takes the same value as a parameter.
        var logoBytes = BrandingHelper.GetLogoBytes();
        // Each container.Page call below adds a separate page section, so every chapter starts on
        // a fresh page. If a chapter's content is taller than one A4 page, QuestPDF flows it onto
        // further pages that keep the same size, margins and footer. Nothing is rendered until
        // GeneratePdf runs at the end of this chain.
        Document.Create(container =>
        {
            // ── Cover Page ──
            container.Page(page =>
            {
                // The cover sets zero margins instead of calling SetupContentPage, so the coloured
                // header band runs edge to edge. It has no footer, so no page number is printed on
                // it.
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Segoe UI"));

                page.Content().Column(col =>
                {
                    // Fixed 180pt band with the logo or wordmark centred in it both ways. The
                    // image height is capped at 80pt, so a logo of any aspect ratio stays inside
                    // the band.
                    col.Item().Height(180).Background(Primary)
                        .AlignCenter().AlignMiddle()
                        .Column(top =>
                        {
                            // With logo bytes the image is added and the early return skips the
                            // text fallback. Without them, only the text wordmark is drawn. The
                            // end page makes the same choice with if/else.
                            if (logoBytes != null)
                            {
                                top.Item().AlignCenter().Height(80)
                                    .Image(logoBytes).FitHeight();
                                // Returning from this column lambda ends only the band's contents;
                                // the title and footer blocks below are separate items of the
                                // outer column and still render.
                                return;
                            }
                            top.Item().AlignCenter().Text("Nortatra").FontSize(48).Bold().FontColor(White);
                        });

                    // PaddingTop(80) sets the gap below the header band. The 60pt side padding
                    // keeps long titles from reaching the unmargined page edges.
                    col.Item().PaddingTop(80).PaddingHorizontal(60).AlignCenter().Column(title =>
                    {
                        title.Item().AlignCenter()
                            .Text("Events Management Database")
                            .FontSize(32).Bold().FontColor(Primary);

                        title.Item().PaddingTop(8).AlignCenter()
                            .Text("User Guide")
                            .FontSize(24).FontColor(TextMuted);

                        title.Item().PaddingTop(30).AlignCenter()
                            .Text("UK Country Music Booking Agency Management System")
                            .FontSize(13).FontColor(TextMuted);

                        // Horizontal padding of 100pt on each side shortens the 2pt divider, so it
                        // reads as a centred rule rather than a full-width line.
                        title.Item().PaddingVertical(30).PaddingHorizontal(100)
                            .LineHorizontal(2).LineColor(Primary);

                        // The version label is a literal. The month and year come from
                        // DateTime.Today when the PDF is built, so regenerating in a later month
                        // changes the cover text. The month name follows the current culture.
                        title.Item().AlignCenter()
                            .Text($"Version 1.0  •  {DateTime.Today:MMMM yyyy}")
                            .FontSize(11).FontColor(TextMuted);
                    });

                    // ExtendVertical makes this item take all height left on the page. AlignBottom
                    // then pins the credit lines to the bottom of the cover, whatever the title
                    // block's height.
                    col.Item().Padding(60).ExtendVertical().AlignBottom().AlignCenter().Column(bottom =>
                    {
                        bottom.Item().AlignCenter()
                            .Text("Built with WinUI 3  ·  .NET 8  ·  Entity Framework Core")
                            .FontSize(9).FontColor("#9e9e9e");

                        bottom.Item().PaddingTop(4).AlignCenter()
                            .Text("QuestPDF  ·  MailKit  ·  Google Calendar API")
                            .FontSize(9).FontColor("#9e9e9e");
                    });
                });
            });

            // ── Table of Contents ──
            container.Page(page =>
            {
                // From the contents page onward every content page calls this first, so all share
                // A4 size, 30pt vertical and 40pt horizontal margins, and the default text style.
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    SectionTitle(col, "Table of Contents", Primary);

                    // Numbers, titles and descriptions are literals and are not read from the
                    // chapter pages. When a chapter is added, removed or renumbered, this list and
                    // the ChapterHeading numbers must be edited together. Nothing checks that they
                    // match, and the contents page shows no page numbers.
                    var toc = new (string Num, string Title, string Desc)[]
                    {
                        ("1.", "Getting Started", "Overview, navigation, and first-time setup"),
                        ("2.", "Dashboard", "Your command centre — stats, upcoming bookings, and quick actions"),
                        ("3.", "Artistes", "Managing your roster of bands and solo artists"),
                        ("4.", "Venues", "Venue database with contacts, facilities, and booking history"),
                        ("5.", "Diary", "Calendar view of all bookings by month or week"),
                        ("6.", "Bookings", "The full booking lifecycle from enquiry to completion"),
                        ("7.", "Invoices", "Invoice generation, PDF export, and email delivery"),
                        ("8.", "Documents", "File management for contracts, stationery, and media"),
                        ("9.", "Finance", "Payments tracking, business costs, and P&L reports"),
                        ("10.", "Sub-Agents", "Managing commission splits with partner agents"),
                        ("11.", "Mailing List", "Bulk email campaigns to artistes and venues"),
                        ("12.", "Settings", "Email (SMTP), themes, and Google Calendar setup"),
                        ("13.", "Backup & Export", "CSV export, database backup, OneDrive sync"),
                    };
                    // One row per entry: a 30pt fixed column for the number and a flexible column
                    // holding title and description. The order of the array is the order printed.
                    foreach (var (num, title, desc) in toc)
                    {
                        col.Item().PaddingBottom(6).Row(row =>
                        {
                            // 30pt is enough for a two-character number such as "13." at 12pt
                            // bold. A wider label would wrap inside the fixed column.
                            row.ConstantItem(30).Text(num).FontSize(12).Bold().FontColor(Primary);
                            row.RelativeItem().Column(inner =>
                            {
                                inner.Item().Text(title).FontSize(12).Bold().FontColor(TextDark);
                                inner.Item().Text(desc).FontSize(10).FontColor(TextMuted);
                            });
                        });
                    }
                });
                // Every content page calls ComposeFooter with agent.Name, so the footer label
                // always comes from the settings loaded at the top of Generate. The default
                // parameter value is never used by this class.
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 1: Getting Started ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    // The chapter colour here is chosen by hand for each page and also tints the
                    // number and underline. It is independent of the table of contents entry.
                    ChapterHeading(col, "1", "Getting Started", DashboardCol);

                    Paragraph(col, "Events Management Database is a desktop application designed specifically for UK country music " +
                        "booking agents. It provides a complete workflow for managing artistes, venues, bookings, commissions, " +
                        "invoicing, and financial reporting — all from a single, easy-to-use interface.");

                    SubHeading(col, "Who Is This App For?");
                    Paragraph(col, "The app is built for booking agents who act as intermediaries between musical artistes " +
                        "(bands, duos, and solo performers) and venues (pubs, clubs, festivals, private events). The agent " +
                        "takes bookings on behalf of artistes, earns commission on each booking, and manages the entire " +
                        "lifecycle from initial enquiry through to post-event payment tracking.");

                    SubHeading(col, "Navigating the App");
                    Paragraph(col, "The app uses a sidebar navigation menu on the left-hand side. Click any menu item to " +
                        "switch between pages. Some items (Bookings, Finance) have expandable sub-menus with additional pages. " +
                        "The Settings page is accessed via the gear icon at the bottom of the navigation pane.");

                    // The sidebar mock-up is added between the paragraphs as an ordinary column
                    // item, so it flows with the text and can move to the next page if space runs
                    // out.
                    DrawNavigationDiagram(col);

                    SubHeading(col, "Page Layouts");
                    Paragraph(col, "Most data pages use a master-detail layout: a list panel on the left shows all records, " +
                        "and selecting one displays its full details in the form panel on the right. Use the search box at the " +
                        "top of any list to filter records by name or keyword.");

                    // TipBox adds a bordered, shaded item into the same column. Its text is fixed,
                    // so any threshold it mentions (here the 900-pixel width) is a literal and is
                    // not read from the app.
                    TipBox(col, "Responsive Layout", "When the window is narrower than 900 pixels (e.g. snapped to half-screen), " +
                        "the app automatically switches to a single-column view. Select an item to see its details, then use the " +
                        "Back button to return to the list.");

                    SubHeading(col, "First-Time Setup");
                    BulletList(col, new[]
                    {
                        "Open Settings and configure your SMTP email credentials (required for sending invoices and confirmations).",
                        "Optionally sign in with Google to enable calendar availability checking for artistes.",
                        "Choose a visual theme that suits your preference — there are 12 to choose from!",
                        "Start by adding your artistes and venues, then create your first booking.",
                    });
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 2: Dashboard ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "2", "Dashboard", DashboardCol);

                    Paragraph(col, "The Dashboard is your command centre. It opens automatically when you launch the app " +
                        "and gives you an at-a-glance overview of your entire operation.");

                    SubHeading(col, "Statistics Cards");
                    Paragraph(col, "Across the top of the Dashboard you will find summary cards showing key metrics:");
                    // Placed after the introductory sentence and before the bullet list, so the
                    // mock-up sits between the "summary cards" line and the card descriptions.
                    DrawDashboardDiagram(col);
                    BulletList(col, new[]
                    {
                        "Total Bookings — the overall number of bookings in the system.",
                        "Active Artistes — how many artistes are currently marked as active.",
                        "Active Venues — how many venues are available for bookings.",
                        "Commission This FY — total commission earned in the current financial year (April–March).",
                        "Awaiting Confirmation — bookings still at Enquiry or Provisional status. Click to view them.",
                        "Commission Outstanding — total unpaid commission. Click to jump to the Overdue page.",
                        "Venue Fees Outstanding — total of venue-to-artiste payments not yet received.",
                        "This Month’s Bookings — events happening this calendar month.",
                        "Overdue Payments — number of commissions past the 7-day grace period.",
                    });

                    SubHeading(col, "Upcoming Bookings & Recent Activity");
                    Paragraph(col, "Below the cards, the Dashboard is split into two panels. The left panel shows " +
                        "Upcoming Bookings with a date filter (This Week, 30 Days, 3 Months, 6 Months, or All Upcoming). " +
                        "Each entry shows the date, artiste, venue, fee, and status badge. The right panel shows " +
                        "Recent Activity — a chronological log of events such as new bookings, status changes, and " +
                        "payment confirmations.");

                    SubHeading(col, "Quick Actions");
                    Paragraph(col, "Three quick-action buttons at the top let you jump straight to creating a New Booking, " +
                        "New Artiste, or New Venue without navigating through menus.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 3: Artistes ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "3", "Artistes", ArtistesCol);

                    Paragraph(col, "The Artistes page is where you manage your complete roster of bands, duos, and solo " +
                        "performers. It uses a master-detail layout: the left panel lists all artistes and the right panel " +
                        "shows the full profile of the selected artiste.");

                    // The first list item is drawn highlighted as if selected. The detail section
                    // names are only labels, and their order here is the order drawn in the
                    // mock-up.
                    DrawMasterDetailDiagram(col, "Artistes", "Search artistes...",
                        new[] { "The Nashville Outlaws", "Whiskey River Band", "Carolina Blue" },
                        new[] { "Contact Information", "Professional Details", "Fees & Payment", "Recent Bookings", "Documents", "Performance Reviews", "Equipment & Notes", "Status Flags" });

                    SubHeading(col, "Contact Information");
                    Paragraph(col, "Record the artiste’s act name, contact person, phone numbers (main, alternative, and " +
                        "emergency), email address, and full postal address. The Artiste Type field lets you classify them " +
                        "as Solo, Duo, or Group.");

                    SubHeading(col, "Professional Details");
                    BulletList(col, new[]
                    {
                        "Genre — choose from over 50 country music sub-genres (Traditional, Americana, Bluegrass, Outlaw, etc.).",
                        "Members — number of performers in the act (1–8).",
                        "Rating — your internal quality rating from ‘Dire’ to ‘Recommended’.",
                        "Region — the artiste’s primary operating region (Nationwide, London, South, Midlands, etc.).",
                        "Google Calendar ID — link their calendar for real-time availability checking.",
                    });

                    SubHeading(col, "Fees & Payment");
                    Paragraph(col, "Set minimum weekend and mid-week fees. Record the artiste’s bank/payment details " +
                        "for reference. These fees are defaults — the actual agreed fee is set per booking.");

                    SubHeading(col, "Performance Reviews");
                    Paragraph(col, "After a booking is completed, you can leave a performance review. The Artistes page " +
                        "shows a summary of all reviews for the selected artiste, including their average star rating and " +
                        "‘would book again’ percentage.");

                    SubHeading(col, "Documents");
                    Paragraph(col, "Attach contracts, photos, stage plans, or any other files to an artiste’s profile. " +
                        "Documents are stored in the app’s managed Documents folder and can be opened directly from the list.");

                    SubHeading(col, "Status Flags & Actions");
                    BulletList(col, new[]
                    {
                        "Active — uncheck to hide the artiste from availability searches.",
                        "Mailing List — include the artiste in bulk email campaigns.",
                        "VAT Registered — flag for financial reporting.",
                        "TOB Sent — track whether Terms of Business have been issued, with date.",
                        "Send TOB — generates and emails the Terms of Business document.",
                        "Delete — removes the artiste (blocked if they have active bookings).",
                    });
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 4: Venues ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "4", "Venues", VenuesCol);

                    Paragraph(col, "The Venues page manages your database of performance locations. Like the Artistes " +
                        "page, it uses a master-detail layout with a searchable list on the left and a detailed form on the right.");

                    SubHeading(col, "Venue Details");
                    Paragraph(col, "Record the venue name, phone number, region, and full postal address. A separate " +
                        "section captures the venue’s primary contact person with their own name, salutation, email, " +
                        "and direct phone number.");

                    SubHeading(col, "Performance Times");
                    Paragraph(col, "Set default playing times (from/to), arrival time, and setup deadline. These defaults " +
                        "are copied into new bookings for this venue but can be adjusted per event. You can also specify " +
                        "the number of breaks allowed and their timings.");

                    SubHeading(col, "Booking Preferences");
                    BulletList(col, new[]
                    {
                        "Style — the music style the venue prefers (Across the Board, Modern, Traditional).",
                        "Type — event type (Open, Public Tickets, Private Event).",
                        "Payment — how the venue pays artistes (Bank, PayPal, Cash on the night).",
                        "Budget — the venue’s typical budget per event.",
                        "Frequency — how often they book (e.g. ‘Every 2nd Saturday’, ‘Monthly’).",
                        "Additional Contract Information — special terms to include on contracts.",
                    });

                    SubHeading(col, "Facilities");
                    Paragraph(col, "Record the venue type, capacity, and key facilities (PA system, stage, parking). " +
                        "An Additional Facilities field lets you note extras such as bar, kitchen, dressing rooms, and load-in access.");

                    SubHeading(col, "Documents & Map");
                    Paragraph(col, "Attach documents (contracts, photos, floor plans) to any venue. The Show Map button " +
                        "opens the venue’s postcode in your default browser for directions.");

                    SubHeading(col, "Status");
                    BulletList(col, new[]
                    {
                        "Active — include the venue in booking searches.",
                        "CC List — include in venue mailing list campaigns.",
                    });
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 5: Diary ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "5", "Diary", BookingsCol);

                    Paragraph(col, "The Diary page provides a visual calendar view of all your bookings. It helps you " +
                        "spot scheduling gaps, busy periods, and potential double-bookings at a glance.");

                    SubHeading(col, "Month View");
                    Paragraph(col, "The default view shows the current month as a traditional calendar grid. Each day " +
                        "cell displays any bookings scheduled for that date, colour-coded by status:");

                    // The legend reuses the status colours from the lifecycle diagram in chapter
                    // 6, so both diagrams show the same colour for the same status.
                    DrawStatusLegend(col);

                    SubHeading(col, "Week View");
                    Paragraph(col, "Switch to Week view using the toggle buttons at the top. This provides a more " +
                        "detailed look at a single week, useful when you have multiple bookings per day.");

                    SubHeading(col, "Navigation");
                    BulletList(col, new[]
                    {
                        "Previous / Next — step backward or forward by one month (or week).",
                        "Today — jump back to the current date.",
                        "The month and year heading updates automatically as you navigate.",
                    });

                    TipBox(col, "Quick Glance", "Use the Diary as your daily planner. At the start of each day, " +
                        "check this week’s view to see which artistes are performing where, and whether any confirmations " +
                        "are still outstanding.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 6: Bookings ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "6", "Bookings", BookingsCol);

                    Paragraph(col, "The Bookings section is the heart of the application. It manages the entire booking " +
                        "lifecycle from initial enquiry through to completion and post-event review. The section contains " +
                        "six sub-pages, each focused on a different stage of the process:");

                    // Two-column table: a fixed 130pt name column and a relative description
                    // column that takes the rest of the width.
                    col.Item().PaddingBottom(16).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // 130pt fits the longest name, "Bookings (main)", on one line in bold
                            // at the default size. Longer names would wrap.
                            cols.ConstantColumn(130f);
                            cols.RelativeColumn();
                        });

                        // Local function that captures the table. Each call adds exactly two
                        // cells, one per column defined above, so the cells fill the table row by
                        // row. The alt flag picks the shaded or white background for both cells of
                        // that row, producing the banding.
                        void AddRow(string name, string desc, bool alt)
                        {
                            var bg = alt ? SectionBg : White;
                            table.Cell().Padding(8).Background(bg).Text(name).Bold().FontColor(BookingsCol);
                            table.Cell().Padding(8).Background(bg).Text(desc).FontColor(TextDark);
                        }

                        // The alt values alternate by hand from false, so rows 1, 3, 5 and 7 are
                        // white and 2, 4 and 6 are shaded. Inserting a row means flipping the
                        // flags of the rows after it.
                        AddRow("Bookings (main)", "Create and edit bookings with full details — the primary data entry point.", false);
                        AddRow("Current", "View upcoming confirmed and provisional bookings with quick payment tracking.", true);
                        AddRow("Availability", "Find available artistes for a specific date, filtered by genre, region, and rating.", false);
                        AddRow("Past", "Browse completed bookings and write performance reviews.", true);
                        AddRow("Overdue", "Track unpaid commissions and send automated reminder emails.", false);
                        AddRow("Cancelled", "Manage cancelled bookings, record reasons, and track refunds.", true);
                        AddRow("Analyser", "Commission analytics, revenue trends, and booking pattern insights.", false);
                    });

                    SubHeading(col, "Creating a New Booking");
                    Paragraph(col, "From the main Bookings page, click the empty area or use the Dashboard’s ‘New Booking’ " +
                        "button. Fill in the essential fields:");
                    BulletList(col, new[]
                    {
                        "Event Name — a descriptive title (e.g. ‘Saturday Night Live Music’).",
                        "Artiste — select from the dropdown (only active artistes are shown).",
                        "Venue — select from the dropdown (only active venues are shown).",
                        "Event Date — pick the date using the calendar control.",
                        "Times — set arrival, start, and end times (defaults come from the venue).",
                        "Agreed Fee — the amount the venue will pay the artiste.",
                        "Commission — enter either a percentage or a flat fee (not both).",
                        "Save the booking to confirm all details.",
                    });

                    SubHeading(col, "Booking Status Lifecycle");
                    // The diagram is drawn before the paragraph that describes the same sequence,
                    // so readers see the pill row first.
                    DrawBookingLifecycleDiagram(col);
                    Paragraph(col, "A booking moves through these stages: Enquiry → Provisional → Confirmed → " +
                        "Completed. At any point before completion, a booking can be Cancelled or Rescheduled.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 6: Bookings sub-pages (continued) ──
            container.Page(page =>
            {
                // Continuation page for chapter 6. It has no ChapterHeading and starts directly
                // with a sub-heading, so it has no entry in the table of contents.
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    SubHeading(col, "Bookings — Current Bookings");
                    Paragraph(col, "The Current Bookings page shows all upcoming events that are at Enquiry, " +
                        "Provisional, or Confirmed status. It provides a read-friendly view with quick access to payment " +
                        "tracking. You can mark commission as received and venue payment as completed directly from this " +
                        "page without opening the full booking record.");

                    SubHeading(col, "Bookings — Availability Checker");
                    Paragraph(col, "Need to find an artiste for a specific date? The Availability page lets you select " +
                        "a date and optionally filter by genre, rating, and region. Click ‘Check Availability’ and the system " +
                        "checks each artiste’s Google Calendar (if linked) to show who is free. Results are displayed in a " +
                        "sortable table showing name, fee, band size, rating, and availability status.");

                    // Tip and caution boxes differ only in colours and title prefix; both are
                    // added inline and take the full column width.
                    TipBox(col, "Google Calendar Required", "For availability checking to work, artistes must share " +
                        "their Google Calendar (at least Free/Busy access) with your Google account. Set this up in " +
                        "Settings → Google Calendar.");

                    SubHeading(col, "Bookings — Past Bookings");
                    Paragraph(col, "Browse all completed events sorted by most recent first. Each booking shows a " +
                        "payment status badge (Paid, Pending, Overdue, or No Commission). Select a booking to view its " +
                        "full details and write or update a Performance Review.");

                    SubHeading(col, "Performance Reviews");
                    Paragraph(col, "After an event, rate the artiste’s performance from 1 to 5 stars (Poor to Excellent). " +
                        "Record notes about audience reaction, professionalism, and general observations. The ‘Would Book " +
                        "Again’ checkbox feeds into the artiste’s overall profile summary.");

                    SubHeading(col, "Bookings — Overdue Payments");
                    Paragraph(col, "This page lists all bookings where commission has not been received more than 7 " +
                        "days after the event date. Each entry shows how many days overdue it is. Use the ‘Send Reminders’ " +
                        "button to email automated payment reminders to artistes. The system tracks reminder history " +
                        "(7-day, 14-day, and 30-day thresholds) to avoid sending duplicate reminders.");

                    SubHeading(col, "Bookings — Cancelled Bookings");
                    Paragraph(col, "View and manage cancelled bookings. Record who cancelled (venue or artiste), the " +
                        "cancellation date, and the reason. If a refund is owed, enable the refund section to track the " +
                        "refund amount and payment status.");

                    SubHeading(col, "Bookings — Analyser");
                    Paragraph(col, "A read-only analytics dashboard providing deep insights into your booking data:");
                    BulletList(col, new[]
                    {
                        "Summary Cards — total booking value, commission earned/outstanding, averages.",
                        "Monthly Revenue — breakdown by month showing bookings, value, and commission.",
                        "Yearly Revenue — financial year comparison with year-on-year trends.",
                        "Top 10 Artistes & Venues — ranked by booking count and total commission.",
                        "Booking Patterns — busiest month, busiest day, average lead time, top genre.",
                        "Status Breakdown — count of bookings in each lifecycle stage.",
                    });
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 7: Invoices ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "7", "Invoices", InvoicesCol);

                    Paragraph(col, "The Invoices page handles the generation, tracking, and delivery of commission " +
                        "invoices to venues and artistes.");

                    SubHeading(col, "Invoice Workflow");
                    BulletList(col, new[]
                    {
                        "Select a booking from the list (filter by All, Not Sent, Sent, Awaiting Payment, or Fully Paid).",
                        "Click ‘Generate Invoice’ to assign an invoice number.",
                        "Review the invoice details in the right panel — event summary, payment breakdown, and amounts.",
                        "Click ‘Export PDF’ to save a professionally formatted invoice document.",
                        "Click ‘Email Invoice’ to send the PDF directly to the venue’s email address.",
                        "Mark the invoice as sent — the sent date is recorded automatically.",
                    });

                    SubHeading(col, "Invoice PDF");
                    Paragraph(col, "The generated PDF includes your agency branding, a FROM/TO section, complete event " +
                        "details, a payment summary table with commission and artiste payment amounts, and payment status " +
                        "indicators. It is formatted for A4 printing.");

                    // Sized by MaxWidth(300) and centred inside DrawInvoiceDiagram, so the invoice
                    // mock-up stays narrower than the text column.
                    DrawInvoiceDiagram(col);

                    TipBox(col, "SMTP Required", "To email invoices, you must first configure your SMTP email settings " +
                        "in the Settings page. Gmail with an App Password is recommended.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 8: Documents ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "8", "Documents", ArtistesCol);

                    Paragraph(col, "The Documents page provides a centralised file manager for all your business " +
                        "documents — contracts, stationery templates, stage plans, photos, and more.");

                    SubHeading(col, "Folder Structure");
                    Paragraph(col, "The left panel shows a folder tree. The app creates a standard folder structure " +
                        "within its data directory. Click any folder to see its contents in the right panel.");

                    SubHeading(col, "Managing Files");
                    BulletList(col, new[]
                    {
                        "Add Files — copy files into the selected folder using a file picker.",
                        "New Folder — create a new sub-folder within the current folder.",
                        "Delete Folder — remove an empty folder from the tree.",
                        "Open in Explorer — open the current folder in Windows File Explorer.",
                        "Open — open any file in its default application (e.g. Word for .docx, Preview for images).",
                    });

                    Paragraph(col, "Documents can also be attached directly to individual Artiste and Venue records from " +
                        "their respective profile pages. These attachments are linked to the record and appear in both the " +
                        "Documents page and the entity’s profile.");

                    TipBox(col, "Automatic Backup", "Documents stored in the app’s folder are included in OneDrive " +
                        "sync if configured (see Backup & Export). Keep important contracts and agreements here for safekeeping.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 9: Finance ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "9", "Finance", FinanceCol);

                    Paragraph(col, "The Finance section provides three sub-pages for comprehensive financial management: " +
                        "Payments, Costs, and Reports.");

                    SubHeading(col, "Finance — Payments");
                    Paragraph(col, "The Payments page tracks the two-way payment flow for every confirmed and completed booking:");
                    BulletList(col, new[]
                    {
                        "Commission (Artiste → Agent) — the artiste pays you a commission for booking them.",
                        "Venue Payment (Venue → Artiste) — the venue pays the artiste directly.",
                        "Sub-Agent Fees — if a sub-agent was involved, their share is shown.",
                    });
                    Paragraph(col, "Filter by status (All, Overdue, Awaiting Commission, Awaiting Venue Payment, Fully Paid) " +
                        "and mark payments as received with a single click. Dates are recorded automatically.");

                    SubHeading(col, "Finance — Costs");
                    Paragraph(col, "Track your business operating expenses using a chart of nominal accounts. Click " +
                        "‘Manage Accounts’ to create and edit account categories (e.g. Travel, Office Supplies, Advertising, Insurance). " +
                        "Then add individual cost entries with a date, description, amount, and optional reference number.");

                    SubHeading(col, "Finance — Reports");
                    Paragraph(col, "The Reports page provides a complete financial overview for any date range:");
                    DrawFinanceReportsDiagram(col);

                    BulletList(col, new[]
                    {
                        "Income Summary — commission earned, outstanding, average per booking.",
                        "Business Costs — total spending broken down by nominal account.",
                        "Profit & Loss — income minus costs, showing your net profit.",
                        "Outstanding Payments — overdue commissions with days overdue and artiste details.",
                    });

                    SubHeading(col, "Export for Accountant");
                    Paragraph(col, "Click the ‘Export for Accountant’ button to generate a Sage/Xero-compatible CSV file. " +
                        "This includes all income (commission received) and expenses for the selected period, formatted with " +
                        "nominal codes, net amounts, VAT, and gross totals. Hand this file to your accountant at tax time.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 10: Sub-Agents ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "10", "Sub-Agents", ArtistesCol);

                    Paragraph(col, "If you work with partner agents who refer bookings or share commission, the " +
                        "Sub-Agents page manages these relationships.");

                    SubHeading(col, "Sub-Agent Profile");
                    BulletList(col, new[]
                    {
                        "Name, contact person, email, phone, and address.",
                        "Standard Fee % — the default commission split for this sub-agent.",
                        "Active toggle — show or hide the agent in booking selections.",
                    });

                    SubHeading(col, "Payment Tracking");
                    Paragraph(col, "For each sub-agent, the page shows a payment summary: total earned, total paid, and " +
                        "amount outstanding. Below that, a list of all linked bookings shows the event details, the sub-agent’s " +
                        "fee percentage, calculated fee amount, and payment status.");

                    TipBox(col, "Per-Booking Fees", "The sub-agent’s fee percentage can be adjusted on each individual " +
                        "booking. The Standard Fee % is just a default starting point.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 11: Mailing List ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "11", "Mailing List", DashboardCol);

                    Paragraph(col, "The Mailing List page lets you send bulk email campaigns to your artistes, venues, " +
                        "or both. Messages are delivered individually (not as CC or BCC) and wrapped in a branded email template.");

                    SubHeading(col, "Sending a Campaign");
                    BulletList(col, new[]
                    {
                        "Choose your audience: Artistes on mailing list, Venues on CC list, or Both.",
                        "The recipient count updates automatically based on your selection.",
                        "Enter a subject line and compose your message.",
                        "Click Preview to see how the email will look in the branded template.",
                        "Click ‘Send to All’ to begin sending. A progress bar tracks delivery.",
                        "When complete, a summary shows how many were sent successfully and any failures.",
                    });

                    // CautionBox uses an orange palette and a warning-sign prefix instead of the
                    // tip styling, to set warnings apart from tips.
                    CautionBox(col, "Rate Limiting", "Sending large batches through free email providers (Gmail, Outlook.com) " +
                        "may trigger rate limits. Consider sending in batches if your list exceeds 50 recipients, or use a dedicated " +
                        "SMTP service.");

                    SubHeading(col, "Managing Recipients");
                    Paragraph(col, "Recipients are controlled by checkboxes on each entity’s profile page: ‘Mailing List’ " +
                        "on the Artiste page and ‘CC List’ on the Venue page. Only active entities with a valid email address are " +
                        "included.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 12: Settings ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "12", "Settings", SettingsCol);

                    Paragraph(col, "The Settings page (accessed via the gear icon at the bottom of the navigation pane) " +
                        "configures email, visual themes, and Google Calendar integration.");

                    SubHeading(col, "Email (SMTP) Configuration");
                    Paragraph(col, "Enter your SMTP server details to enable email features (invoices, confirmations, " +
                        "reminders, mailing list). Required fields:");
                    BulletList(col, new[]
                    {
                        "SMTP Server — e.g. smtp.gmail.com, smtp.office365.com.",
                        "Port — 587 for STARTTLS (recommended) or 465 for SSL.",
                        "Username — your email login (usually your email address).",
                        "Password — your password or App Password (for Gmail 2FA accounts).",
                        "From Name & Email — how your emails appear to recipients.",
                        "SSL toggle — enable for port 465, leave off for port 587 with STARTTLS.",
                    });
                    Paragraph(col, "Click ‘Send Test Email’ to verify your settings work before relying on them for " +
                        "invoices and confirmations.");

                    SubHeading(col, "Appearance — Themes");
                    Paragraph(col, "Choose from 12 carefully designed visual themes, each inspired by country music culture:");

                    // Two equal relative columns, so the twelve theme names fill six rows.
                    col.Item().PaddingVertical(8).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn();
                            cols.RelativeColumn();
                        });

                        // Cells are added in array order and fill left to right, then down.
                        // Element 0 goes to the top left and element 1 to the top right.
                        string[] themes = new[]
                        {
                            "Office Light (default)", "Nashville Nights", "Honky Tonk Dark", "Dolly Parton",
                            "Tennessee Whiskey", "Bluegrass Summer", "Jenny-Lee Harwood", "Outlaw Country",
                            "Ryman Auditorium", "Cotton Eyed Joe", "Midnight Rodeo", "Sunday Gospel"
                        };
                        // i / 2 is the row index for a two-column table, and % 2 alternates it.
                        // For example, i = 0 and 1 give row 0 (shaded), i = 2 and 3 give row 1
                        // (white), i = 4 and 5 give row 2 (shaded). Both cells of a row share a
                        // background, so whole rows are banded.
                        for (int i = 0; i < themes.Length; i++)
                        {
                            string bg = (i / 2 % 2 == 0) ? SectionBg : White;
                            table.Cell().Padding(4).Background(bg).Text($"•  {themes[i]}").FontSize(10).FontColor(TextDark);
                        }
                    });

                    Paragraph(col, "Themes apply instantly — click any theme to preview it immediately. Your choice is " +
                        "saved and restored next time you open the app.");

                    SubHeading(col, "Google Calendar Integration");
                    BulletList(col, new[]
                    {
                        "Place a client_secrets.json file from the Google Cloud Console into the app’s data folder.",
                        "Click ‘Sign In with Google’ to authorise the app to read calendar data.",
                        "Select which calendar to use as your Agent Calendar.",
                        "Artistes must share their Google Calendar with your Google account (at least free/busy).",
                        "Once connected, the Availability page and Booking form will show real-time availability.",
                    });
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── Chapter 13: Backup & Export ──
            container.Page(page =>
            {
                SetupContentPage(page);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    ChapterHeading(col, "13", "Backup & Export", SettingsCol);

                    Paragraph(col, "The Backup & Export page provides multiple ways to protect and share your data.");

                    SubHeading(col, "Export to CSV");
                    Paragraph(col, "Export individual tables (Artistes, Venues, Bookings, Sub-Agents, Accounts, Cost " +
                        "Entries, Events) as CSV files. Use ‘Export All Data’ to export everything at once. CSV files can " +
                        "be opened in Excel or imported into other systems.");

                    SubHeading(col, "Import from CSV");
                    Paragraph(col, "Import data from CSV files into any table. A database backup is created automatically " +
                        "before each import to protect against data loss. Duplicate records are detected and skipped.");

                    CautionBox(col, "Backup Before Import", "While automatic backups are created, it’s good practice " +
                        "to also create a manual backup before importing large datasets.");

                    SubHeading(col, "Database Backup & Restore");
                    BulletList(col, new[]
                    {
                        "Backup Now — creates a timestamped copy of the entire database file.",
                        "Restore — select a previous backup file to restore from.",
                        "Open Backups Folder — view all backup files in Windows Explorer.",
                        "The last backup date is shown for reference.",
                    });

                    SubHeading(col, "OneDrive Sync");
                    Paragraph(col, "If OneDrive is detected on your system, you can push and pull your database and " +
                        "documents folder to/from OneDrive for cloud backup and cross-device access. Use ‘Push’ to upload " +
                        "your latest data and ‘Pull’ to download from the cloud.");

                    SubHeading(col, "Database Information");
                    Paragraph(col, "The page displays your database location and file size for reference. Click ‘Open " +
                        "Database Folder’ to navigate to the database file in Explorer.");
                });
                ComposeFooter(page, logoBytes, agent.Name);
            });

            // ── End Page ──
            container.Page(page =>
            {
                // The end page repeats the cover's zero-margin set-up and has no footer, like the
                // cover.
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Segoe UI"));

                page.Content().Column(col =>
                {
                    // ExtendVertical lets this column fill the whole page height, so AlignMiddle
                    // centres the block vertically on the page.
                    col.Item().ExtendVertical().AlignCenter().AlignMiddle().Column(center =>
                    {
                        // Same null check on the logo as the cover. Here the fallback wordmark
                        // uses the primary colour, because it sits on a white page rather than a
                        // coloured band.
                        if (logoBytes != null)
                        {
                            center.Item().AlignCenter().Height(80)
                                .Image(logoBytes).FitHeight();
                        }
                        else
                        {
                            center.Item().AlignCenter().Text("Nortatra").FontSize(48).Bold().FontColor(Primary);
                        }
                        center.Item().PaddingTop(20).AlignCenter().Text("Events Management Database").FontSize(22).Bold().FontColor(Primary);
                        center.Item().PaddingTop(8).AlignCenter().Text("UK Country Music Booking Agency Management System").FontSize(11).FontColor(TextMuted);
                        center.Item().PaddingTop(40).AlignCenter().Text("Thank you for using Events Management Database.").FontSize(13).FontColor(TextMuted);
                        center.Item().PaddingTop(30).PaddingHorizontal(120).LineHorizontal(1).LineColor("#e0e0e0");
                        // Uses DateTime.Today with a day, full month and year format, taken at
                        // generation time in the current culture.
                        center.Item().PaddingTop(20).AlignCenter().Text($"Generated {DateTime.Today:dd MMMM yyyy}")
                            .FontSize(9).FontColor("#9e9e9e");
                    });
                });
            });
        })
        .GeneratePdf(outputPath);
    }

    /// <summary>
    /// Shared page set-up for every content page. The default text style sets size, font and
    /// colour; helper text calls that set their own size or colour override it only for that text.
    /// </summary>
    private static void SetupContentPage(PageDescriptor page)
    {
        page.Size(PageSizes.A4);
        page.MarginVertical(30);
        page.MarginHorizontal(40);
        page.DefaultTextStyle(x => x.FontSize(10.5f).FontFamily("Segoe UI").FontColor(TextDark));
    }

    /// <summary>
    /// Draws a footer on every page of the calling page section: the agent name on the left and
    /// "Page X of Y" on the right. QuestPDF fills in CurrentPageNumber and TotalPages during
    /// layout. The logo parameter is accepted but not used here.
    /// </summary>
    private static void ComposeFooter(PageDescriptor page, byte[]? logo, string agentName = "Events Management Database")
    {
        // A thin top border separates the footer from the content, and 6pt of padding keeps the
        // text off the rule.
        page.Footer().BorderTop(1).BorderColor("#e0e0e0").PaddingTop(6).Row(row =>
        {
            row.RelativeItem().Text($"{agentName} — User Guide").FontSize(8).FontColor("#757575");
            // Built from spans so the word labels can be grey while the numbers use the page's
            // default text colour.
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.Span("Page ").FontSize(8).FontColor("#757575");
                text.CurrentPageNumber().FontSize(8);
                text.Span(" of ").FontSize(8).FontColor("#757575");
                text.TotalPages().FontSize(8);
            });
        });
    }

    /// <summary>
    /// Draws a large number in a 40pt column beside the title, both in one row, with a thick
    /// coloured rule below. The colour argument tints both the number and the rule.
    /// </summary>
    private static void ChapterHeading(ColumnDescriptor col, string number, string title, string color)
    {
        col.Item().PaddingBottom(16).Column(inner =>
        {
            inner.Item().Row(row =>
            {
                // Two-digit numbers such as "10" to "13" at 32pt bold fill most of the 40pt
                // column. Longer numbers would wrap.
                row.ConstantItem(40).AlignMiddle().Text(number).FontSize(32).Bold().FontColor(color);
                row.RelativeItem().AlignBottom().PaddingBottom(2).Text(title).FontSize(22).Bold().FontColor(TextDark);
            });
            inner.Item().PaddingTop(4).LineHorizontal(3).LineColor(color);
        });
    }

    /// <summary>
    /// Used only for the contents page title. Like ChapterHeading it draws a coloured rule, but it
    /// has no number and the rule is thinner.
    /// </summary>
    private static void SectionTitle(ColumnDescriptor col, string text, string color)
    {
        col.Item().PaddingBottom(16).Column(inner =>
        {
            inner.Item().Text(text).FontSize(20).Bold().FontColor(TextDark);
            inner.Item().PaddingTop(4).LineHorizontal(2).LineColor(color);
        });
    }

    /// <summary>
    /// Extra space above (12pt) and a smaller gap below (4pt) keep each sub-heading visually
    /// attached to the text that follows it.
    /// </summary>
    private static void SubHeading(ColumnDescriptor col, string text)
    {
        col.Item().PaddingTop(12).PaddingBottom(4).Text(text).FontSize(13).Bold().FontColor(PrimaryDark);
    }

    /// <summary>
    /// Repeats the 10.5pt size and dark colour from the page default, so paragraphs keep this look
    /// even if the default style changes. A line height of 1.5 gives the body text its spacing.
    /// </summary>
    private static void Paragraph(ColumnDescriptor col, string text)
    {
        col.Item().PaddingBottom(8).Text(text).FontSize(10.5f).FontColor(TextDark).LineHeight(1.5f);
    }

    /// <summary>
    /// Each item becomes a row with a fixed 14pt bullet column and a flexible text column. Wrapped
    /// lines therefore stay indented under the text instead of running back under the bullet. An
    /// empty array adds only the padded, empty container.
    /// </summary>
    private static void BulletList(ColumnDescriptor col, string[] items)
    {
        col.Item().PaddingBottom(8).PaddingLeft(8).Column(list =>
        {
            // Items are drawn in array order with 3pt between them. Duplicates are drawn as often
            // as they appear.
            foreach (var item in items)
            {
                list.Item().PaddingBottom(3).Row(row =>
                {
                    row.ConstantItem(14).Text("•").FontSize(10).FontColor(Primary);
                    row.RelativeItem().Text(item).FontSize(10).FontColor(TextDark).LineHeight(1.4f);
                });
            }
        });
    }

    /// <summary>
    /// Shaded, bordered callout. The title is prefixed with a light-bulb emoji, which depends on
    /// the chosen font having that glyph to appear as intended.
    /// </summary>
    private static void TipBox(ColumnDescriptor col, string title, string text)
    {
        col.Item().PaddingVertical(6).Border(1).BorderColor("#E8D54A").Background(TipBg)
            .Padding(12).Column(box =>
            {
                box.Item().PaddingBottom(4).Text($"💡 Tip: {title}").FontSize(10).Bold().FontColor("#8B7000");
                box.Item().Text(text).FontSize(10).FontColor("#5A4A00").LineHeight(1.4f);
            });
    }

    /// <summary>
    /// Same layout as TipBox but with orange border, background and text colours and a warning-sign
    /// prefix, so cautions are told apart from tips.
    /// </summary>
    private static void CautionBox(ColumnDescriptor col, string title, string text)
    {
        col.Item().PaddingVertical(6).Border(1).BorderColor("#E8A04A").Background(CautionBg)
            .Padding(12).Column(box =>
            {
                box.Item().PaddingBottom(4).Text($"⚠ {title}").FontSize(10).Bold().FontColor("#BF6000");
                box.Item().Text(text).FontSize(10).FontColor("#7A4000").LineHeight(1.4f);
            });
    }

    // ── Visual Diagram Helpers (inline QuestPDF graphics) ──

    private static void StatCard(IContainer c, string label, string value, string colour)
    {
        // Takes an IContainer instead of a column, so the caller sets the width and spacing, for
        // example a RelativeItem with right padding. The value is printed large in the given
        // colour above a small muted label.
        c.Border(1).BorderColor(CardBorder).Background(White).Padding(6).Column(card =>
        {
            card.Item().Text(value).FontSize(14).Bold().FontColor(colour);
            card.Item().Text(label).FontSize(7).FontColor(TextMuted);
        });
    }

    private static void SmallButton(IContainer c, string label, string colour)
    {
        // The 4pt right padding sits inside the caller's container, so with a 50pt constant item
        // the coloured part is about 46pt wide and neighbouring buttons get a gap.
        c.PaddingRight(4).Background(colour).Padding(3).AlignCenter()
            .Text(label).FontSize(7).Bold().FontColor(White);
    }

    private static void StatusPill(IContainer c, string label, string colour)
    {
        // 2pt horizontal padding is applied outside the background, so adjacent pills do not
        // touch. Width comes from the caller's ConstantItem.
        c.PaddingHorizontal(2).Background(colour).Padding(6).AlignCenter()
            .Text(label).FontSize(9).Bold().FontColor(White);
    }

    private static void Arrow(IContainer c)
    {
        // Plain text arrow centred in a narrow slot. The lifecycle row gives it 20pt between
        // pills.
        c.PaddingHorizontal(2).AlignCenter().AlignMiddle()
            .Text("→").FontSize(14).Bold().FontColor("#9e9e9e");
    }

    private static void LegendItem(IContainer c, string label, string colour)
    {
        // A 12 by 12 colour swatch, a 4pt empty spacer item, then the label. The 16pt right
        // padding separates this entry from the next in the legend row.
        c.PaddingRight(16).Row(r =>
        {
            r.ConstantItem(12).Height(12).Background(colour);
            r.ConstantItem(4);
            r.RelativeItem().Text(label).FontSize(9).FontColor(TextDark);
        });
    }

    /// <summary>
    /// Like StatCard but with the title above the value, the value always in the finance green, and
    /// its own 4pt right gap. Every card in the row, including the last, carries that gap.
    /// </summary>
    private static void SummaryCard(IContainer c, string title, string val)
    {
        c.PaddingRight(4).Border(1).BorderColor(CardBorder).Background(White).Padding(6)
            .Column(card =>
            {
                card.Item().Text(title).FontSize(7).Bold().FontColor(TextMuted);
                card.Item().Text(val).FontSize(12).Bold().FontColor(FinanceCol);
            });
    }

    // ── Visual Diagrams ──

    private static void DrawNavigationDiagram(ColumnDescriptor col)
    {
        // Mock app window: a 150pt sidebar and a relative content area in one row, inside a
        // bordered grey frame. The 2pt padding leaves a thin frame visible around both parts.
        col.Item().PaddingVertical(10).Border(1).BorderColor(CardBorder).Background(ScreenBg).Padding(2).Row(row =>
        {
            // The sidebar is a column of icon and label rows. Its tinted background sets it apart
            // from the content area.
            row.ConstantItem(150).Background("#E8E8F0").Padding(8).Column(nav =>
            {
                nav.Item().PaddingBottom(6).Text("Navigation").FontSize(9).Bold().FontColor(Primary);
                // Tuples of icon glyph and label. Entries with an empty label act as separator
                // markers, not menu rows. The "▾" suffix marks items that expand into sub-menus.
                var items = new[]
                {
                    ("■", "Dashboard"), ("♫", "Artistes"), ("○", "Venues"), ("□", "Diary"),
                    ("▶", "Bookings  ▾"), ("£", "Invoices"), ("☰", "Documents"),
                    ("£", "Finance  ▾"), ("■", "Sub-Agents"), ("✉", "Mailing List"),
                    ("―", ""), ("○", "Backup & Export"), ("⚙", "Settings"),
                };
                foreach (var (icon, label) in items)
                {
                    // An empty label draws a divider line and skips the row, which splits the main
                    // items from Backup and Settings. Any entry with an empty label, whatever its
                    // icon, becomes a divider.
                    if (label == "") { nav.Item().PaddingVertical(3).LineHorizontal(1).LineColor("#e0e0e0"); continue; }
                    nav.Item().PaddingVertical(2).Row(r =>
                    {
                        r.ConstantItem(16).Text(icon).FontSize(8).FontColor("#757575");
                        r.RelativeItem().Text(label).FontSize(8).FontColor(TextDark);
                    });
                }
            });
            // The content area only holds two grey captions, centred both ways; it stands for
            // whichever page the sidebar selects.
            row.RelativeItem().Padding(16).AlignCenter().AlignMiddle().Column(content =>
            {
                content.Item().AlignCenter().Text("Page Content Area").FontSize(12).FontColor("#9e9e9e");
                content.Item().PaddingTop(4).AlignCenter().Text("Selected page loads here").FontSize(9).FontColor("#bdbdbd");
            });
        });
    }

    private static void DrawDashboardDiagram(ColumnDescriptor col)
    {
        // Two bands in a framed mock screen: a row of five stat cards, then two side-by-side
        // panels for upcoming bookings and recent activity.
        col.Item().PaddingVertical(8).Border(1).BorderColor(CardBorder).Background(ScreenBg).Padding(8).Column(dash =>
        {
            dash.Item().PaddingBottom(8).Row(row =>
            {
                // All five cards are RelativeItems and share the width equally. The values are
                // fixed sample figures, not live counts.
                StatCard(row.RelativeItem().PaddingRight(4), "Total Bookings", "142", DashboardCol);
                StatCard(row.RelativeItem().PaddingRight(4), "Active Artistes", "38", ArtistesCol);
                StatCard(row.RelativeItem().PaddingRight(4), "Active Venues", "54", VenuesCol);
                StatCard(row.RelativeItem().PaddingRight(4), "Commission FY", "£2,450", FinanceCol);
                // The last card has no right padding, so the row ends flush with the frame instead
                // of leaving a trailing 4pt gap.
                StatCard(row.RelativeItem(), "Overdue", "3", BookingsCol);
            });
            dash.Item().Row(row =>
            {
                row.RelativeItem().PaddingRight(4).Border(1).BorderColor(CardBorder).Background(White).Padding(6).Column(upcoming =>
                {
                    upcoming.Item().PaddingBottom(4).Text("Upcoming Bookings").FontSize(8).Bold().FontColor(TextDark);
                    // Three sample rows. i % 2 shades rows 0 and 2 and leaves row 1 white. The day
                    // badge prints 22 + i, giving 22, 23 and 24.
                    for (int i = 0; i < 3; i++)
                    {
                        upcoming.Item().PaddingVertical(2).Background(i % 2 == 0 ? SectionBg : White).Padding(3).Row(r =>
                        {
                            // A 28pt coloured square holding the day number sits beside a two-line
                            // caption, which mimics a date badge in the real list.
                            r.ConstantItem(28).Background(Primary).AlignCenter().AlignMiddle().Text($"{22 + i}").FontSize(8).Bold().FontColor(White);
                            r.RelativeItem().PaddingLeft(4).Column(c =>
                            {
                                c.Item().Text("Artiste @ Venue").FontSize(7).FontColor(TextDark);
                                c.Item().Text("Event Name").FontSize(6).FontColor(TextMuted);
                            });
                        });
                    }
                });
                row.RelativeItem().Border(1).BorderColor(CardBorder).Background(White).Padding(6).Column(act =>
                {
                    act.Item().PaddingBottom(4).Text("Recent Activity").FontSize(8).Bold().FontColor(TextDark);
                    for (int i = 0; i < 3; i++)
                    {
                        act.Item().PaddingVertical(2).Row(r =>
                        {
                            r.ConstantItem(10).Text("•").FontSize(8).FontColor(Primary);
                            r.RelativeItem().Text("Booking confirmed • 2h ago").FontSize(7).FontColor(TextMuted);
                        });
                    }
                });
            });
        });
    }

    private static void DrawMasterDetailDiagram(ColumnDescriptor col, string pageTitle, string searchPlaceholder, string[] listItems, string[] detailSections)
    {
        // Master-detail mock-up: a 160pt list panel on the left and a relative detail panel on the
        // right. The strings passed in fill both, so the same diagram can serve other pages.
        col.Item().PaddingVertical(8).Border(1).BorderColor(CardBorder).Background(ScreenBg).Padding(4).Row(row =>
        {
            // The list panel shows the page title, a search box drawn as a bordered caption, then
            // one row per list item.
            row.ConstantItem(160).Background(White).Border(1).BorderColor(CardBorder).Padding(6).Column(master =>
            {
                master.Item().PaddingBottom(6).Text(pageTitle).FontSize(9).Bold().FontColor(Primary);
                master.Item().PaddingBottom(6).Border(1).BorderColor("#e0e0e0").Padding(4)
                    .Text(searchPlaceholder).FontSize(7).FontColor("#9e9e9e");
                foreach (var item in listItems)
                {
                    // A row is shaded when its text equals the first item. With duplicate names,
                    // every copy of the first name is shaded. If listItems is empty the loop body
                    // never runs, so listItems[0] is never read.
                    master.Item().PaddingVertical(2).Background(item == listItems[0] ? SectionBg : White).Padding(3)
                        .Text(item).FontSize(7).FontColor(TextDark);
                }
            });
            row.RelativeItem().PaddingLeft(4).Background(White).Border(1).BorderColor(CardBorder).Padding(8).Column(detail =>
            {
                detail.Item().PaddingBottom(6).Text("Detail Panel").FontSize(9).Bold().FontColor(Primary);
                foreach (var section in detailSections)
                {
                    detail.Item().PaddingVertical(2).Row(r =>
                    {
                        r.ConstantItem(10).AlignMiddle().Text("▸").FontSize(7).FontColor(Primary);
                        r.RelativeItem().Text(section).FontSize(8).FontColor(TextDark);
                    });
                }
                // Three fixed 50pt slots for the buttons. SmallButton's own right padding provides
                // the gaps between them.
                detail.Item().PaddingTop(8).Row(r =>
                {
                    SmallButton(r.ConstantItem(50), "Save", Primary);
                    SmallButton(r.ConstantItem(50), "Cancel", "#9e9e9e");
                    SmallButton(r.ConstantItem(50), "Delete", BookingsCol);
                });
            });
        });
    }

    private static void DrawBookingLifecycleDiagram(ColumnDescriptor col)
    {
        // The row of pills and arrows has fixed widths: 72 + 20 + 82 + 20 + 78 + 20 + 78 = 370pt,
        // centred in the column. Widening a pill beyond its label's needs changes this total.
        col.Item().PaddingVertical(8).AlignCenter().Row(row =>
        {
            StatusPill(row.ConstantItem(72), "Enquiry", "#757575");
            Arrow(row.ConstantItem(20));
            StatusPill(row.ConstantItem(82), "Provisional", "#CA5010");
            Arrow(row.ConstantItem(20));
            StatusPill(row.ConstantItem(78), "Confirmed", FinanceCol);
            Arrow(row.ConstantItem(20));
            StatusPill(row.ConstantItem(78), "Completed", DashboardCol);
        });
        col.Item().PaddingTop(4).PaddingBottom(8).AlignCenter().Row(row =>
        {
            // An empty 100pt item pushes the 80pt note rightwards inside the centred row, which
            // places the downward branch label under the middle of the pill sequence. Its text is
            // longer than 80pt, so it wraps.
            row.ConstantItem(100);
            row.ConstantItem(80).AlignCenter().Text("↓  Cancelled / Rescheduled").FontSize(8).FontColor(BookingsCol);
        });
    }

    private static void DrawStatusLegend(ColumnDescriptor col)
    {
        // AutoItem sizes each legend entry to its content, so labels of different lengths sit side
        // by side without fixed widths. The five colours match the pills in
        // DrawBookingLifecycleDiagram, plus the Cancelled colour.
        col.Item().PaddingVertical(6).PaddingLeft(8).Row(row =>
        {
            LegendItem(row.AutoItem(), "Enquiry", "#757575");
            LegendItem(row.AutoItem(), "Provisional", "#CA5010");
            LegendItem(row.AutoItem(), "Confirmed", FinanceCol);
            LegendItem(row.AutoItem(), "Completed", DashboardCol);
            LegendItem(row.AutoItem(), "Cancelled", BookingsCol);
        });
    }

    private static void DrawInvoiceDiagram(ColumnDescriptor col)
    {
        // Loads the agent settings again on its own, so the invoice header shows the stored agent
        // name. The other invoice fields are placeholder text.
        var agent = AgentSettings.Load();
        var agentName = agent.Name;
        col.Item().PaddingVertical(8).AlignCenter().MaxWidth(300).Border(1).BorderColor(CardBorder).Background(White).Padding(10).Column(inv =>
        {
            inv.Item().Row(r =>
            {
                r.RelativeItem().Text(agentName).FontSize(9).Bold().FontColor(Primary);
                // Shows only the text before the first space, in a 30pt right-aligned slot. For
                // example, a name "Alpha Beta Agency" gives "Alpha". A name with no space is shown
                // whole and may wrap in the narrow slot.
                r.ConstantItem(30).AlignRight().Text(agentName.Split(' ')[0]).FontSize(10).Bold().FontColor(Primary);
            });
            inv.Item().PaddingVertical(4).LineHorizontal(1).LineColor(Primary);
            inv.Item().Text("INVOICE").FontSize(14).Bold().FontColor(Primary);
            // Fixed sample invoice number, not taken from any invoice data.
            inv.Item().Text("Invoice No: INV-2024-001").FontSize(7).FontColor(TextMuted);
            inv.Item().PaddingTop(6).Row(r =>
            {
                r.RelativeItem().Column(from =>
                {
                    from.Item().Text("FROM").FontSize(6).Bold().FontColor(TextMuted);
                    from.Item().Text("Your Agency").FontSize(7);
                });
                r.RelativeItem().Column(to =>
                {
                    to.Item().Text("TO").FontSize(6).Bold().FontColor(TextMuted);
                    to.Item().Text("Venue Name").FontSize(7);
                });
            });
            inv.Item().PaddingTop(6).Background(SectionBg).Padding(4).Column(det =>
            {
                det.Item().Text("Event Details").FontSize(7).Bold();
                det.Item().Text("Band • Venue • Date").FontSize(6).FontColor(TextMuted);
            });
            inv.Item().PaddingTop(4).Background(SectionBg).Padding(4).Column(pay =>
            {
                pay.Item().Text("Payment Summary").FontSize(7).Bold();
                pay.Item().Text("Fee / Commission / Balance").FontSize(6).FontColor(TextMuted);
            });
        });
    }

    private static void DrawFinanceReportsDiagram(ColumnDescriptor col)
    {
        // Framed mock of the Reports page: a row with two date fields and an export button, then
        // three summary cards. All text is fixed sample content.
        col.Item().PaddingVertical(8).Border(1).BorderColor(CardBorder).Background(ScreenBg).Padding(8).Column(fin =>
        {
            fin.Item().PaddingBottom(6).Row(r =>
            {
                r.RelativeItem().Border(1).BorderColor(CardBorder).Background(White).Padding(3).Text("From: 01/04/2024").FontSize(7).FontColor(TextMuted);
                r.ConstantItem(8);
                r.RelativeItem().Border(1).BorderColor(CardBorder).Background(White).Padding(3).Text("To: 31/03/2025").FontSize(7).FontColor(TextMuted);
                r.ConstantItem(8);
                r.ConstantItem(80).Background(Primary).Padding(3).AlignCenter().Text("Export CSV").FontSize(7).Bold().FontColor(White);
            });
            fin.Item().Row(r =>
            {
                // The sample figures are internally consistent: commission 2,450 minus costs 680
                // gives net profit 1,770, matching the profit-and-loss rule in the chapter's
                // bullet list. Change all three together.
                SummaryCard(r.RelativeItem(), "Commission Earned", "£2,450");
                SummaryCard(r.RelativeItem(), "Business Costs", "£680");
                SummaryCard(r.RelativeItem(), "Net Profit", "£1,770");
            });
        });
    }
}
