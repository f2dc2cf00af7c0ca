/*
 * Renders a booking as an A4 invoice PDF with QuestPDF and writes it to disk. A single lazily
 * created instance is shared through Instance. GenerateInvoice builds a file name from the invoice
 * number and event date, ensures the invoices folder exists and hands off to GenerateInvoiceTo,
 * which can also be called directly with any path. GenerateInvoiceTo loads agent settings and the
 * logo once, lays out the header, body and footer (header and footer come from private helpers),
 * and takes status text and colour from two switch mappings. Whether the booking has a sub agent
 * decides who the invoice is addressed to, which payment rows appear and what the total is.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CyroTec.Helpers;
using CyroTec.Models;

namespace CyroTec.Services;

public class PdfService
{
    /// <summary>
    /// Stays null until Instance is first read.
    /// </summary>
    private static PdfService? _instance;
    /// <summary>
    /// Guards creation so that concurrent first callers all receive the same object.
    /// </summary>
    private static readonly object _lock = new();

    public static PdfService Instance
    {
        get
        {
            // The lock is taken on every read, not only the first, and ??= assigns only while the
            // field is null, so at most one instance is ever created.
            lock (_lock) { _instance ??= new PdfService(); return _instance; }
        }
    }

    /// <summary>
    /// Private, so Instance is the only way to obtain an object.
    /// </summary>
    private PdfService() { }

    /// <summary>
    /// Returns the full path of the written file. The event date appears in yyyyMMdd digits, so the
    /// same invoice number and event date always map to the same path, and generating it again
    /// writes to that path.
    /// </summary>
    public string GenerateInvoice(Booking booking)
    {
        var fileName = $"Invoice_{booking.InvoiceNumber}_{booking.EventDate:yyyyMMdd}.pdf";
        var folder   = AppPaths.InvoicesFolder;
        // CreateDirectory does nothing when the folder already exists, so it can run on every
        // call.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        GenerateInvoiceTo(booking, path);
        return path;
    }

    /// <summary>
    /// Everything inside Create only describes the layout. The file is written by the trailing
    /// GeneratePdf call once the whole description is built.
    /// </summary>
    public void GenerateInvoiceTo(Booking booking, string filePath)
    {
        // Loaded once per call and passed into the header and footer helpers, so every section of
        // the document reads the same settings.
        var agent     = AgentSettings.Load();
        // May be null; ComposeHeader then shows the agent name as text in place of the image.
        var logoBytes = BrandingHelper.GetLogoBytes();
        var hasSubAgent = booking.HasSubAgent;
        // Any one of the three fields being non-blank is enough to show the Payment Details block;
        // inside it each field is checked again, and only non-blank ones get a row.
        bool hasBankDetails = !string.IsNullOrWhiteSpace(agent.BankName) ||
                              !string.IsNullOrWhiteSpace(agent.SortCode) ||
                              !string.IsNullOrWhiteSpace(agent.AccountNumber);

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // Margin and the sizes below are in QuestPDF points.
                page.Margin(35);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Element(h => ComposeHeader(h, agent, logoBytes));

                page.Content().Element(content =>
                {
                    content.PaddingVertical(6).Column(col =>
                    {
                        // Title row split into two equal halves: the invoice title and number on
                        // the left, dates and status on the right.
                        col.Item().PaddingBottom(10).Row(row =>
                        {
                            row.RelativeItem(1).Column(left =>
                            {
                                left.Item().Text("INVOICE").FontSize(22).Bold().FontColor("#667eea");
                                left.Item().PaddingTop(1).Text($"No. {booking.InvoiceNumber}").FontSize(10).FontColor("#616161");
                            });
                            row.RelativeItem(1).AlignRight().AlignBottom().Column(right =>
                            {
                                // The issue date is today's date at generation time, so producing
                                // the file again on a later day changes it. These two dates use
                                // the current culture for month names, unlike the
                                // invariant-culture date in the event table.
                                right.Item().AlignRight().Text($"Date: {DateTime.Today:dd MMMM yyyy}");
                                right.Item().AlignRight().Text($"Event: {booking.EventDate:dd MMMM yyyy}");
                                // Badge text and colour come from the same status through the two
                                // mappings at the end of the class.
                                right.Item().AlignRight().PaddingTop(3).Text(GetStatusBadgeText(booking.Status))
                                     .Bold().FontColor(GetStatusColor(booking.Status));
                            });
                        });

                        col.Item().PaddingBottom(10).LineHorizontal(2).LineColor("#667eea");

                        col.Item().PaddingBottom(12).Row(row =>
                        {
                            row.RelativeItem(1)
                               .Border(1).BorderColor("#eeeeee")
                               .Background("#fafafa").Padding(8)
                               .Column(from =>
                               {
                                   from.Item().PaddingBottom(4).Text("From").FontSize(8).Bold().FontColor("#667eea");
                                   from.Item().Text(agent.Name).FontSize(11).Bold();
                                   if (!string.IsNullOrWhiteSpace(agent.Tagline))
                                       from.Item().PaddingTop(1).Text(agent.Tagline).FontSize(8).FontColor("#757575");
                                   if (!string.IsNullOrWhiteSpace(agent.Email))
                                       from.Item().PaddingTop(1).Text(agent.Email).FontSize(8).FontColor("#757575");
                                   if (!string.IsNullOrWhiteSpace(agent.Phone))
                                       from.Item().PaddingTop(1).Text(agent.Phone).FontSize(8).FontColor("#757575");
                               });

                            // Fixed 12-point gap between the From and To boxes.
                            row.ConstantItem(12);

                            row.RelativeItem(1)
                               .Border(1).BorderColor("#eeeeee")
                               .Background("#fafafa").Padding(8)
                               .Column(to =>
                               {
                                   to.Item().PaddingBottom(4).Text("To").FontSize(8).Bold().FontColor("#667eea");
                                   // With a sub agent the invoice is addressed to the venue,
                                   // otherwise to the band. A null Venue or Band gives an empty
                                   // name line and none of the detail lines.
                                   if (hasSubAgent)
                                   {
                                       to.Item().Text(booking.Venue?.Name ?? "").FontSize(11).Bold();
                                       if (!string.IsNullOrEmpty(booking.Venue?.ContactPerson))
                                           to.Item().PaddingTop(1).Text(booking.Venue.ContactPerson).FontSize(8).FontColor("#757575");
                                       if (!string.IsNullOrEmpty(booking.Venue?.Address))
                                           to.Item().PaddingTop(1).Text(booking.Venue.Address).FontSize(8).FontColor("#757575");
                                       // City and postcode share one line, separated by two
                                       // spaces, and appear only when City is set, so a postcode
                                       // without a city is not printed. The band branch has no
                                       // such line.
                                       if (!string.IsNullOrEmpty(booking.Venue?.City))
                                           to.Item().PaddingTop(1).Text(booking.Venue.City + "  " + booking.Venue.PostCode).FontSize(8).FontColor("#757575");
                                       if (!string.IsNullOrEmpty(booking.Venue?.Email))
                                           to.Item().PaddingTop(1).Text(booking.Venue.Email).FontSize(8).FontColor("#757575");
                                   }
                                   else
                                   {
                                       to.Item().Text(booking.Band?.Name ?? "").FontSize(11).Bold();
                                       if (!string.IsNullOrEmpty(booking.Band?.ContactPerson))
                                           to.Item().PaddingTop(1).Text(booking.Band.ContactPerson).FontSize(8).FontColor("#757575");
                                       if (!string.IsNullOrEmpty(booking.Band?.Address))
                                           to.Item().PaddingTop(1).Text(booking.Band.Address).FontSize(8).FontColor("#757575");
                                       if (!string.IsNullOrEmpty(booking.Band?.Email))
                                           to.Item().PaddingTop(1).Text(booking.Band.Email).FontSize(8).FontColor("#757575");
                                   }
                               });
                        });

                        col.Item().PaddingBottom(4).Text("Event Details").FontSize(11).Bold().FontColor("#667eea");
                        col.Item().PaddingBottom(10).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2);
                                cols.RelativeColumn(3);
                            });
                            // Counter shared with EvRow through the closure, used only to
                            // alternate row backgrounds, so rows must be added in the order they
                            // should appear.
                            int rowIndex = 0;
                            void EvRow(string label, string value)
                            {
                                // Even rows are light grey and odd rows white: Event (0) grey,
                                // Artist (1) white, Venue (2) grey, and so on.
                                var bg = rowIndex % 2 == 0 ? "#fafafa" : "#ffffff";
                                table.Cell().Background(bg).Padding(5).Text(label).Bold().FontColor("#616161");
                                table.Cell().Background(bg).Padding(5).Text(value);
                                rowIndex++;
                            }
                            EvRow("Event",  booking.EventName);
                            EvRow("Artist", booking.Band?.Name ?? "");
                            EvRow("Venue",  booking.Venue?.Name ?? "");
                            // Invariant culture keeps day and month names in English whatever the
                            // machine culture is.
                            EvRow("Date",   booking.EventDate.ToString("dddd, dd MMMM yyyy",
                                           System.Globalization.CultureInfo.InvariantCulture));
                            // The colon is escaped so the format string treats it as a literal
                            // separator between hours and minutes.
                            EvRow("Time",   $"{booking.StartTime:hh\\:mm} – {booking.EndTime:hh\\:mm}");
                            // Optional row, so the table has either five or six rows.
                            if (!string.IsNullOrWhiteSpace(booking.SpecialRequirements))
                                EvRow("Requirements", booking.SpecialRequirements);
                        });

                        // === PAYMENT SUMMARY ===
                        col.Item().PaddingBottom(4).Text("Payment Summary").FontSize(11).Bold().FontColor("#667eea");
                        // Three columns in a 3:1:1 width ratio. Cells fill left to right, so each
                        // branch below must add cells in groups of three to keep rows aligned.
                        col.Item().PaddingBottom(10).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);
                                cols.RelativeColumn(1);
                                cols.RelativeColumn(1);
                            });

                            table.Cell().Background("#667eea").Padding(5).Text("Description").Bold().FontColor("#ffffff");
                            table.Cell().Background("#667eea").Padding(5).AlignRight().Text("Status").Bold().FontColor("#ffffff");
                            table.Cell().Background("#667eea").Padding(5).AlignRight().Text("Amount").Bold().FontColor("#ffffff");

                            // Commission comes from the booking itself; it is used both for the
                            // commission row and for the total when there is no sub agent.
                            var commission = booking.CommissionAmount;

                            if (hasSubAgent)
                            {
                                // In the sub-agent case the single fee row is marked green PAID or
                                // red DUE according to VenuePaidArtiste.
                                var venueStatus = booking.VenuePaidArtiste ? "PAID" : "DUE";
                                var venueColor  = booking.VenuePaidArtiste ? "#43a047" : "#e53935";
                                table.Cell().Background("#fafafa").Padding(5).Text("Agreed Performance Fee").Bold();
                                table.Cell().Background("#fafafa").Padding(5).AlignRight().Text(venueStatus).Bold().FontColor(venueColor);
                                table.Cell().Background("#fafafa").Padding(5).AlignRight().Text($"£{booking.AgreedFee:N2}").Bold();
                            }
                            else
                            {
                                // Without a sub agent the fee is shown greyed with an empty status
                                // cell, since the billed item is the commission row below.
                                table.Cell().Background("#fafafa").Padding(5).Text("Agreed Performance Fee (for reference)").FontColor("#616161");
                                table.Cell().Background("#fafafa").Padding(5).AlignRight().Text("");
                                table.Cell().Background("#fafafa").Padding(5).AlignRight().Text($"£{booking.AgreedFee:N2}").FontColor("#616161");

                                var commStatus = booking.CommissionPaid ? "PAID" : "OUTSTANDING";
                                var commColor  = booking.CommissionPaid ? "#43a047" : "#fb8c00";
                                // A positive flat commission gives the flat-fee label; otherwise
                                // the percentage is shown to one decimal, e.g. 12.5 gives "Agent
                                // Commission (12.5%)".
                                var commLabel  = booking.CommissionFlat > 0
                                    ? "Agent Commission (flat fee)"
                                    : $"Agent Commission ({booking.CommissionPercent:N1}%)";
                                table.Cell().Background("#ffffff").Padding(5).Text(commLabel).Bold();
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text(commStatus).Bold().FontColor(commColor);
                                table.Cell().Background("#ffffff").Padding(5).AlignRight().Text($"£{commission:N2}").Bold();
                            }

                            // The total is the full fee with a sub agent and the commission
                            // without one. For a fee of 1000 and a commission of 150 that is
                            // 1000.00 and 150.00 respectively; N2 always prints two decimals with
                            // the current culture's separators.
                            var totalAmount = hasSubAgent ? booking.AgreedFee : commission;
                            table.Cell().Background("#667eea").Padding(5).Text("Total Due").Bold().FontColor("#ffffff");
                            table.Cell().Background("#667eea").Padding(5).AlignRight().Text("");
                            table.Cell().Background("#667eea").Padding(5).AlignRight().Text($"£{totalAmount:N2}").Bold().FontSize(10).FontColor("#ffffff");
                        });

                        // === BANK DETAILS ===
                        if (hasBankDetails)
                        {
                            col.Item().PaddingBottom(4).Text("Payment Details").FontSize(11).Bold().FontColor("#667eea");
                            col.Item().PaddingBottom(10).Border(1).BorderColor("#eeeeee")
                               .Background("#fafafa").Padding(8)
                               .Row(bankRow =>
                               {
                                   bankRow.RelativeItem(1).Column(bank =>
                                   {
                                       bank.Item().PaddingBottom(4).Text("Please make payment by bank transfer to:").FontSize(8).FontColor("#616161");
                                       bank.Item().Table(bt =>
                                       {
                                           bt.ColumnsDefinition(cols =>
                                           {
                                               // Fixed 90-point label column; the value column
                                               // takes the rest of the width.
                                               cols.ConstantColumn(90);
                                               cols.RelativeColumn(1);
                                           });
                                           void BankRow(string label, string value)
                                           {
                                               bt.Cell().PaddingBottom(2).Text(label).Bold().FontColor("#616161");
                                               bt.Cell().PaddingBottom(2).Text(value);
                                           }
                                           if (!string.IsNullOrWhiteSpace(agent.BankName))      BankRow("Bank:",         agent.BankName);
                                           if (!string.IsNullOrWhiteSpace(agent.SortCode))      BankRow("Sort Code:",    agent.SortCode);
                                           if (!string.IsNullOrWhiteSpace(agent.AccountNumber)) BankRow("Account No:",   agent.AccountNumber);
                                                                                                // The Account Name row is always printed, using the
                                                                                                // agent's name, even when only one of the other bank
                                                                                                // fields is set.
                                                                                                BankRow("Account Name:", agent.Name);
                                       });
                                   });
                                   // The reference column and its 12-point spacer are added
                                   // together, only when a payment reference is set; otherwise the
                                   // bank table spans the full width.
                                   if (!string.IsNullOrWhiteSpace(agent.PaymentReference))
                                   {
                                       bankRow.ConstantItem(12);
                                       bankRow.RelativeItem(1).AlignMiddle().Column(refCol =>
                                       {
                                           refCol.Item().Text(agent.PaymentReference).FontSize(8).Italic().FontColor("#757575");
                                       });
                                   }
                               });
                        }

                        // === NOTES ===
                        if (!string.IsNullOrWhiteSpace(booking.Notes))
                        {
                            col.Item().PaddingBottom(4).Text("Notes").FontSize(11).Bold().FontColor("#667eea");
                            col.Item().PaddingBottom(10).Border(1).BorderColor("#eeeeee")
                               .Background("#fafafa").Padding(8)
                               .Text(booking.Notes).FontColor("#616161").LineHeight(1.3f);
                        }

                        col.Item().PaddingTop(4).PaddingBottom(4).LineHorizontal(1).LineColor("#eeeeee");
                        // The closing line matches the invoice type: a plain thank-you when a sub
                        // agent is involved, and a payment request when the commission is billed.
                        var thank = hasSubAgent ? "Thank you for your booking." : "Thank you — please remit payment at your earliest convenience.";
                        col.Item().PaddingTop(6).AlignCenter().Text(thank).FontSize(10).Italic().FontColor("#616161");
                        if (!string.IsNullOrWhiteSpace(agent.SignatureName))
                            col.Item().PaddingTop(3).AlignCenter()
                               .Text(agent.SignatureName).Bold().FontColor("#757575");
                    });
                });

                // The footer is repeated on every page the content flows onto.
                page.Footer().Element(f => ComposeFooter(f, agent));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Places the agent name and optional tagline on the left. On the right, a logo is scaled by
    /// FitArea into a 120 by 50 point slot; without logo bytes, the name is repeated as text in a
    /// 100-point slot.
    /// </summary>
    private void ComposeHeader(IContainer container, AgentSettings agent, byte[]? logoBytes)
    {
        container.PaddingBottom(10).Row(row =>
        {
            row.RelativeItem(1).Column(col =>
            {
                col.Item().Text(agent.Name).FontSize(20).Bold().FontColor("#667eea");
                if (!string.IsNullOrWhiteSpace(agent.Tagline))
                    col.Item().Text(agent.Tagline).FontSize(10).FontColor("#757575");
            });

            if (logoBytes != null)
                row.ConstantItem(120).Height(50)
                   .AlignRight().AlignMiddle()
                   .Image(logoBytes).FitArea();
            else
                row.ConstantItem(100).Height(50).AlignRight().AlignMiddle()
                   .Text(agent.Name).FontSize(14).Bold().FontColor("#667eea");
        });
    }

    /// <summary>
    /// QuestPDF fills in CurrentPageNumber and TotalPages at render time, so each page reads "Page
    /// X of Y" next to the agent name.
    /// </summary>
    private void ComposeFooter(IContainer container, AgentSettings agent)
    {
        container.BorderTop(1).BorderColor("#e0e0e0").PaddingTop(5).Row(row =>
        {
            row.RelativeItem().Text($"{agent.Name} – Confidential").FontSize(9).FontColor("#757575");
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.Span("Page ").FontSize(9).FontColor("#757575");
                text.CurrentPageNumber().FontSize(9);
                text.Span(" of ").FontSize(9).FontColor("#757575");
                text.TotalPages().FontSize(9);
            });
        });
    }

    /// <summary>
    /// Each listed status maps to a fixed label; any other enum value falls back to its name in
    /// upper case.
    /// </summary>
    private string GetStatusBadgeText(BookingStatus status) => status switch
    {
        BookingStatus.Enquiry      => "ENQUIRY",
        BookingStatus.Provisional  => "PROVISIONAL",
        BookingStatus.Confirmed    => "CONFIRMED",
        BookingStatus.Completed    => "COMPLETED",
        BookingStatus.Cancelled    => "CANCELLED",
        BookingStatus.Rescheduled  => "RESCHEDULED",
        _                          => status.ToString().ToUpper(),
    };

    /// <summary>
    /// Statuses not listed here, including Enquiry, fall through to the default grey.
    /// </summary>
    private string GetStatusColor(BookingStatus status) => status switch
    {
        BookingStatus.Confirmed   => "#43a047",
        BookingStatus.Completed   => "#1e88e5",
        BookingStatus.Cancelled   => "#e53935",
        BookingStatus.Rescheduled => "#616161",
        BookingStatus.Provisional => "#fb8c00",
        _                         => "#757575",
    };
}
