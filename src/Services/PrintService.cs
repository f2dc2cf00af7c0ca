/*
 * Builds branded A4 PDF files with QuestPDF: a confirmation for one booking, an availability table
 * of artistes for one date, and a financial report for a period. Each public Generate method loads
 * the agent settings once, describes a page whose header and footer come from the shared
 * ComposeHeader and ComposeFooter helpers, renders it into the system temp folder under a
 * timestamped name, and returns that full path. The nested classes carry the values a caller must
 * fill in before asking for a report. Instance hands out one shared service object, and the
 * service keeps no other state between calls.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;

namespace CyroTec.Services;

/// <summary>
/// Generates branded PDF documents: booking confirmations,
/// availability reports and financial reports.
/// </summary>
public class PrintService
{
    /// <summary>
    /// Stays null until the first read of Instance creates the single service object.
    /// </summary>
    private static PrintService? _instance;
    /// <summary>
    /// Guards the check-and-create in Instance so concurrent first readers cannot each build their
    /// own object.
    /// </summary>
    private static readonly object _lock = new();
    public static PrintService Instance
    {
        get
        {
            // The lock is taken on every read, not only the first, so the null check and the
            // assignment can never interleave between threads; every caller gets the same object.
            lock (_lock)
            {
                _instance ??= new PrintService();
                return _instance;
            }
        }
    }

    /// <summary>
    /// Private so that Instance is the only way to obtain the service; it sets nothing up.
    /// </summary>
    private PrintService()
    {
    }

    // -----------------------------------------------------------------------
    // Booking confirmation
    // -----------------------------------------------------------------------
    public string GenerateBookingConfirmation(Models.Booking booking)
    {
        // The name joins the booking Id with the local time formatted as yyyyMMddHHmmss (fourteen
        // digits), so two confirmations for the same booking land in the same temp path only if
        // generated within the same second.
        var filePath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            $"BookingConfirmation_{booking.Id}_{System.DateTime.Now:yyyyMMddHHmmss}.pdf");

        // Loaded once here and passed into the header, the FROM block and the footer, so every
        // part of this document shows the same agent details.
        var agent = AgentSettings.Load();

        // Document.Create only records the layout callbacks; nothing is measured or drawn until
        // GeneratePdf runs at the end of the method.
        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                // This default style applies to all text on the page unless a later call overrides
                // size or font.
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));

                // The header element is drawn at the top of every page the content flows onto.
                page.Header().Element(h => ComposeHeader(h, "BOOKING CONFIRMATION", agent));

                page.Content().Element(content =>
                {
                    content.PaddingVertical(10).Column(col =>
                    {
                        // Two RelativeItem entries with no weight share the row width equally,
                        // putting the title on the left and the dates and status on the right.
                        col.Item().PaddingBottom(20).Row(row =>
                        {
                            row.RelativeItem().Column(left =>
                            {
                                left.Item().Text("BOOKING CONFIRMATION").FontSize(28).Bold().FontColor("#667eea");
                                left.Item().Text($"Booking Ref: BK-{booking.Id}").FontSize(12).FontColor("#616161");
                            });
                            row.RelativeItem().AlignRight().Column(right =>
                            {
                                right.Item().Text($"Date: {System.DateTime.Today:dd MMMM yyyy}").FontSize(11);
                                right.Item().Text($"Event Date: {booking.EventDate:dd MMMM yyyy}").FontSize(11);
                                // The status enum name is shown in upper case and coloured by
                                // GetStatusColor, which falls back to grey for statuses it does
                                // not list.
                                right.Item().PaddingTop(4).Text(booking.Status.ToString().ToUpper()).FontSize(11).Bold().FontColor(GetStatusColor(booking.Status));
                            });
                        });

                        col.Item().PaddingBottom(20).LineHorizontal(1).LineColor("#667eea");

                        col.Item().PaddingBottom(20).Row(row =>
                        {
                            row.RelativeItem().Column(from =>
                            {
                                from.Item().Text("FROM").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                                from.Item().PaddingTop(4).Text(agent.Name).FontSize(13).Bold();
                                if (!string.IsNullOrEmpty(agent.Email))
                                    from.Item().Text(agent.Email);
                                if (!string.IsNullOrEmpty(agent.Phone))
                                    from.Item().Text(agent.Phone);
                            });

                            // A fixed 40-point spacer keeps the FROM and TO blocks apart however
                            // wide the page content is.
                            row.ConstantItem(40);

                            row.RelativeItem().Column(to =>
                            {
                                to.Item().Text("TO").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                                // Venue may be null; the null-conditional access makes the heading
                                // fall back to a fixed placeholder instead of throwing.
                                to.Item().PaddingTop(4).Text(booking.Venue?.Name ?? "Unknown Venue").FontSize(13).Bold();
                                // When Venue is null the ?. expression yields null, IsNullOrEmpty
                                // returns true and the branch is skipped, so the direct Venue
                                // dereference inside only runs when Venue exists.
                                if (!string.IsNullOrEmpty(booking.Venue?.ContactPerson))
                                    to.Item().Text("Attn: " + booking.Venue.ContactPerson);
                                if (!string.IsNullOrEmpty(booking.Venue?.Address))
                                    to.Item().Text(booking.Venue.Address);
                                // Only City is checked here; PostCode is appended after two spaces
                                // whatever its value, so an empty PostCode leaves trailing spaces.
                                if (!string.IsNullOrEmpty(booking.Venue?.City))
                                    to.Item().Text(booking.Venue.City + "  " + booking.Venue.PostCode);
                                if (!string.IsNullOrEmpty(booking.Venue?.Email))
                                    to.Item().Text(booking.Venue.Email);
                            });
                        });

                        // Event details
                        col.Item().PaddingBottom(8).Text("EVENT DETAILS").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        // Column weights 2 and 3 give labels 40% and values 60% of the table
                        // width.
                        col.Item().PaddingBottom(20).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2);
                                cols.RelativeColumn(3);
                            });

                            // Adds one label cell and one value cell; because the table has
                            // exactly two columns, each call fills one whole row, and a single
                            // stray cell would shift every later label into the value column.
                            static void Row(string label, string value, TableDescriptor t)
                            {
                                t.Cell().Padding(6).Background("#f5f5f5").Text(label).Bold().FontColor("#616161");
                                t.Cell().Padding(6).Text(value);
                            }

                            Row("Event Name", booking.EventName, table);
                            Row("Artiste", booking.Band?.Name ?? "Unknown Artiste", table);
                            Row("Venue", booking.Venue?.Name ?? "Unknown Venue", table);
                            Row("Event Date", booking.EventDate.ToString("dddd, dd MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture), table);
                            // A zero arrival time is treated as not set and its row is left out
                            // entirely rather than printed as 00:00.
                            if (booking.ArrivalTime != System.TimeSpan.Zero)
                                Row("Arrival Time", booking.ArrivalTime.ToString(@"hh\:mm"), table);
                            Row("Start Time", booking.StartTime.ToString(@"hh\:mm"), table);
                            Row("End Time", booking.EndTime.ToString(@"hh\:mm"), table);
                            if (booking.Sessions != null && booking.Sessions.Count > 0)
                            {
                                // Sessions are sorted by SetNumber before joining, so sets stored
                                // as 2 then 1 print as "Set 1: 19:00–19:45, Set 2: 20:15–21:00".
                                var setsText = string.Join(", ",
                                    System.Linq.Enumerable.Select(
                                        System.Linq.Enumerable.OrderBy(booking.Sessions, s => s.SetNumber),
                                        s => $"Set {s.SetNumber}: {s.StartTime:hh\\:mm}–{s.EndTime:hh\\:mm}"));
                                Row("Performance Sets", setsText, table);
                            }
                            // Whitespace-only requirements are skipped; the null-forgiving
                            // operator only silences the nullable warning that the check has
                            // already covered.
                            if (!string.IsNullOrWhiteSpace(booking.SpecialRequirements))
                                Row("Special Requirements", booking.SpecialRequirements!, table);
                        });

                        // Financial summary
                        col.Item().PaddingBottom(8).Text("FINANCIAL SUMMARY").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        col.Item().PaddingBottom(20).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);
                                cols.RelativeColumn(1);
                            });

                            // The first two cells form a coloured heading row over the description
                            // and amount columns.
                            table.Cell().Padding(6).Background("#667eea").Text("Description").Bold().FontColor("#ffffff");
                            table.Cell().Padding(6).Background("#667eea").AlignRight().Text("Amount").Bold().FontColor("#ffffff");

                            table.Cell().Padding(6).Background("#f5f5f5").Text("Agreed Performance Fee");
                            table.Cell().Padding(6).Background("#f5f5f5").AlignRight().Text($"£{booking.AgreedFee:N2}").Bold();

                            // The commission is taken from the booking as it stands rather than
                            // recomputed here, so this figure matches whatever the booking itself
                            // reports.
                            var commission = booking.CommissionAmount;
                            // A positive flat commission switches the label to the flat-fee
                            // wording; otherwise the percentage is shown with one decimal place,
                            // so 12.5 prints as "(12.5%)".
                            var commissionLabel = booking.CommissionFlat > 0m
                                ? $"Agent Commission (flat fee)"
                                : $"Agent Commission ({booking.CommissionPercent:N1}%)";
                            table.Cell().Padding(6).Text(commissionLabel);
                            table.Cell().Padding(6).AlignRight().Text($"£{commission:N2}");

                            // The artiste's net is the fee minus the commission; a fee of 500.00
                            // with commission 75.00 prints £425.00, with N2 separators taken from
                            // the current culture and the pound sign written literally.
                            var bandNet = booking.AgreedFee - commission;
                            table.Cell().Padding(6).Background("#f5f5f5").Text("Artiste Net Payment").Bold();
                            table.Cell().Padding(6).Background("#f5f5f5").AlignRight().Text($"£{bandNet:N2}").Bold();
                        });

                        // The notes heading and box appear only when Notes has some non-whitespace
                        // text.
                        if (!string.IsNullOrWhiteSpace(booking.Notes))
                        {
                            col.Item().PaddingBottom(8).Text("NOTES").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                            col.Item().PaddingBottom(20).Border(1).BorderColor("#e0e0e0").Padding(10).Text(booking.Notes).FontColor("#616161");
                        }

                        col.Item().PaddingTop(10).AlignCenter()
                            .Text("Please contact us if any details are incorrect.")
                            .FontSize(11)
                            .FontColor("#757575");
                    });
                });

                // The footer element is drawn at the bottom of every page.
                page.Footer().Element(f => ComposeFooter(f, agent));
            });
        });

        // Rendering and file writing happen here, so layout or IO failures surface as exceptions
        // from this call and the path is returned only after the file has been written.
        document.GeneratePdf(filePath);
        return filePath;
    }

    // -----------------------------------------------------------------------
    // Availability report
    // -----------------------------------------------------------------------
    public string GenerateAvailabilityReport(
        System.DateTime date,
        System.Collections.Generic.List<PrintAvailabilityRow> rows,
        string filterSummary)
    {
        // The name carries the checked date as yyyyMMdd plus the generation timestamp, so reports
        // for the same date made at different seconds get different files.
        var filePath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            $"AvailabilityReport_{date:yyyyMMdd}_{System.DateTime.Now:yyyyMMddHHmmss}.pdf");

        var agent = AgentSettings.Load();
        // The four counts match Status by exact string; rows with any other text, such as "Check
        // Failed", fall into none of them, so the four totals can add up to less than rows.Count.
        var available = System.Linq.Enumerable.Count(rows, r => r.Status == "Available");
        var busy = System.Linq.Enumerable.Count(rows, r => r.Status == "Busy (Calendar)");
        var booked = System.Linq.Enumerable.Count(rows, r => r.Status == "Booked");
        var notConnected = System.Linq.Enumerable.Count(rows, r => r.Status == "Not Connected");

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));

                page.Header().Element(h => ComposeHeader(h, "ARTISTE AVAILABILITY REPORT", agent));

                page.Content().Element(content =>
                {
                    content.PaddingVertical(10).Column(col =>
                    {
                        col.Item().PaddingBottom(4).Text($"Date: {date:dddd dd MMMM yyyy}").FontSize(14).Bold().FontColor("#667eea");
                        col.Item().PaddingBottom(4).Text(filterSummary).FontSize(10).FontColor("#757575");
                        // The summary line uses rows.Count for the total checked alongside the
                        // four exact-match counts worked out above.
                        col.Item().PaddingBottom(16).Text($"{rows.Count} artistes checked — {available} available, {busy} busy, {booked} booked, {notConnected} not connected")
                            .FontSize(10).FontColor("#616161");

                        col.Item().PaddingBottom(12).LineHorizontal(1).LineColor("#667eea");

                        // Six columns weighted 3:2:1:1:2:2 share eleven parts, so the artiste name
                        // gets 3/11 of the width and Fee and Rating 1/11 each.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);
                                cols.RelativeColumn(2);
                                cols.RelativeColumn(1);
                                cols.RelativeColumn(1);
                                cols.RelativeColumn(2);
                                cols.RelativeColumn(2);
                            });

                            // Adds one coloured heading cell; the six calls below fill exactly the
                            // six-column header row, in the same order as the data cells.
                            static void Header(string text, TableDescriptor t)
                            {
                                t.Cell().Padding(6).Background("#667eea").Text(text).Bold().FontColor("#ffffff").FontSize(10);
                            }

                            Header("Artiste", table);
                            Header("Genre", table);
                            Header("Fee", table);
                            Header("Rating", table);
                            Header("Region", table);
                            Header("Status", table);

                            // Toggling after picking the colour gives white for the first row,
                            // grey for the second, and so on alternately.
                            var alt = false;
                            foreach (var row in rows)
                            {
                                var bg = alt ? "#f5f5f5" : "#ffffff";
                                alt = !alt;

                                // Unmatched statuses, including "Not Connected" and any unexpected
                                // text, fall through to orange.
                                var statusColor = row.Status switch
                                {
                                    "Available" => "#43a047",
                                    "Booked" => "#e53935",
                                    "Busy (Calendar)" => "#e53935",
                                    "Check Failed" => "#757575",
                                    _ => "#fb8c00"
                                };

                                // Each pass adds exactly six cells, one full row, in the same
                                // column order as the headers; adding or removing a cell here
                                // would need the same change to the header and column definitions.
                                table.Cell().Padding(5).Background(bg).Text(row.Name).Bold().FontSize(10);
                                table.Cell().Padding(5).Background(bg).Text(row.Genre).FontSize(10);
                                table.Cell().Padding(5).Background(bg).Text(row.Fee).FontSize(10);
                                table.Cell().Padding(5).Background(bg).Text(row.Rating).FontSize(10);
                                table.Cell().Padding(5).Background(bg).Text(row.Region).FontSize(10);
                                table.Cell().Padding(5).Background(bg).Text(row.Status).FontSize(10).Bold().FontColor(statusColor);
                            }
                        });
                    });
                });

                page.Footer().Element(f => ComposeFooter(f, agent));
            });
        });

        document.GeneratePdf(filePath);
        return filePath;
    }

    // -----------------------------------------------------------------------
    // Financial report
    // -----------------------------------------------------------------------
    public class FinancialReportData
    {
        public System.DateTime FromDate { get; set; }
        public System.DateTime ToDate { get; set; }
        public decimal CommissionEarned { get; set; }
        public decimal CommissionOutstanding { get; set; }
        public int BookingsCompleted { get; set; }
        public decimal AvgCommission { get; set; }
        public decimal TotalCosts { get; set; }
        /// <summary>
        /// The totals are printed exactly as supplied; nothing in GenerateFinancialReport checks
        /// that NetProfit equals CommissionEarned minus TotalCosts or that TotalCosts matches the
        /// breakdown.
        /// </summary>
        public decimal NetProfit { get; set; }
        /// <summary>
        /// Both lists start empty, so the Count checks in the report see zero rather than null
        /// unless a caller assigns null.
        /// </summary>
        public System.Collections.Generic.List<CostBreakdownItem> CostBreakdown { get; set; } = new();
        public System.Collections.Generic.List<OverduePaymentItem> OverduePayments { get; set; } = new();
    }

    /// <summary>
    /// Holds one row of the costs table: an account label and its amount for the period.
    /// </summary>
    public class CostBreakdownItem
    {
        public string AccountName { get; set; } = string.Empty;
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Holds one row of the outstanding payments table; the amounts are also summed for the overdue
    /// summary line.
    /// </summary>
    public class OverduePaymentItem
    {
        public string ArtisteName { get; set; } = string.Empty;
        public string VenueName { get; set; } = string.Empty;
        public System.DateTime EventDate { get; set; }
        public decimal Amount { get; set; }
        public int DaysOverdue { get; set; }
    }

    public string GenerateFinancialReport(FinancialReportData data)
    {
        // A ToDate in year 2099 or later switches the report to the all-time wording: the heading
        // reads "All Time" and the file name uses "AllTime" in place of the end date, while
        // FromDate is still used in the file name.
        var isAllTime = data.ToDate.Year >= 2099;
        var periodLabel = isAllTime
            ? "All Time"
            : $"{data.FromDate:dd MMM yyyy} to {data.ToDate:dd MMM yyyy}";
        // Dates go into the file name as yyyyMMdd so the name holds digits only.
        var fromSafe = data.FromDate.ToString("yyyyMMdd");
        var toSafe = isAllTime ? "AllTime" : data.ToDate.ToString("yyyyMMdd");
        var filePath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            $"FinancialReport_{fromSafe}_to_{toSafe}_{System.DateTime.Now:yyyyMMddHHmmss}.pdf");

        var agent = AgentSettings.Load();

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));

                page.Header().Element(h => ComposeHeader(h, "FINANCIAL REPORT", agent));

                page.Content().Element(content =>
                {
                    content.PaddingVertical(10).Column(col =>
                    {
                        // The period line shows either "All Time" or both dates in dd MMM yyyy
                        // form, as chosen above.
                        col.Item().PaddingBottom(4).Text($"Period: {periodLabel}").FontSize(14).Bold().FontColor("#667eea");
                        col.Item().PaddingBottom(16).Text($"Generated: {System.DateTime.Today:dd MMMM yyyy}").FontSize(10).FontColor("#757575");

                        col.Item().PaddingBottom(12).LineHorizontal(1).LineColor("#667eea");

                        // Income section
                        col.Item().PaddingBottom(8).Text("INCOME SUMMARY").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        col.Item().PaddingBottom(20).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);
                                cols.RelativeColumn(1);
                            });

                            // Adds one two-cell row with the value right-aligned and bold;
                            // highlight gives a grey background, set by hand here on the first and
                            // third rows to make them alternate.
                            static void Add(string label, string value, TableDescriptor t, bool highlight = false)
                            {
                                var bg = highlight ? "#f5f5f5" : "#ffffff";
                                t.Cell().Padding(6).Background(bg).Text(label);
                                t.Cell().Padding(6).Background(bg).AlignRight().Text(value).Bold();
                            }

                            Add("Commission Earned", $"£{data.CommissionEarned:N2}", table, true);
                            Add("Commission Outstanding", $"£{data.CommissionOutstanding:N2}", table);
                            Add("Bookings Completed", data.BookingsCompleted.ToString(), table, true);
                            Add("Average Commission", $"£{data.AvgCommission:N2}", table);
                        });

                        // Costs section
                        col.Item().PaddingBottom(8).Text("BUSINESS COSTS").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        // With no breakdown entries the table, header and total row are all
                        // replaced by a single message line.
                        if (data.CostBreakdown.Count > 0)
                        {
                            col.Item().PaddingBottom(20).Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(3);
                                    cols.RelativeColumn(1);
                                });

                                table.Cell().Padding(6).Background("#667eea").Text("Account").Bold().FontColor("#ffffff");
                                table.Cell().Padding(6).Background("#667eea").AlignRight().Text("Amount").Bold().FontColor("#ffffff");

                                var alt = false;
                                foreach (var cost in data.CostBreakdown)
                                {
                                    var bg = alt ? "#f5f5f5" : "#ffffff";
                                    alt = !alt;
                                    table.Cell().Padding(6).Background(bg).Text(cost.AccountName);
                                    table.Cell().Padding(6).Background(bg).AlignRight().Text($"£{cost.Total:N2}");
                                }

                                // The total row prints data.TotalCosts as supplied, not a sum of
                                // the rows listed above it.
                                table.Cell().Padding(6).Background("#eeeeee").Text("Total Costs").Bold();
                                table.Cell().Padding(6).Background("#eeeeee").AlignRight().Text($"£{data.TotalCosts:N2}").Bold();
                            });
                        }
                        else
                        {
                            col.Item().PaddingBottom(20).Text("No costs recorded for this period.").FontSize(10).FontColor("#757575");
                        }

                        // Net profit/loss
                        col.Item().PaddingBottom(8).Text("PROFIT / LOSS").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        col.Item().PaddingBottom(20).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(3);
                                cols.RelativeColumn(1);
                            });

                            table.Cell().Padding(6).Background("#f5f5f5").Text("Income (Commission Earned)");
                            table.Cell().Padding(6).Background("#f5f5f5").AlignRight().Text($"£{data.CommissionEarned:N2}").FontColor("#43a047").Bold();

                            table.Cell().Padding(6).Text("Less: Business Costs");
                            table.Cell().Padding(6).AlignRight().Text($"£{data.TotalCosts:N2}").FontColor("#e53935").Bold();

                            // Zero counts as a profit; a negative value switches the label to "Net
                            // Loss" and prints its absolute value, so -250 shows as "Net Loss" and
                            // £250.00.
                            var profitLabel = data.NetProfit >= 0m ? "Net Profit" : "Net Loss";
                            table.Cell().Padding(8).Background("#667eea").Text(profitLabel).Bold().FontSize(12).FontColor("#ffffff");
                            table.Cell().Padding(8).Background("#667eea").AlignRight().Text($"£{System.Math.Abs(data.NetProfit):N2}").Bold().FontSize(12).FontColor("#ffffff");
                        });

                        // Outstanding payments
                        col.Item().PaddingBottom(8).Text("OUTSTANDING PAYMENTS").FontSize(9).Bold().FontColor("#757575").LetterSpacing(2f);
                        if (data.OverduePayments.Count > 0)
                        {
                            // The summary adds up the listed amounts and adds an "s" for any count
                            // other than one, so one item reads "1 overdue commission" and three
                            // read "3 overdue commissions".
                            var totalOverdue = System.Linq.Enumerable.Sum(data.OverduePayments, o => o.Amount);
                            col.Item().PaddingBottom(8).Text(
                                $"{data.OverduePayments.Count} overdue commission{(data.OverduePayments.Count == 1 ? "" : "s")} totalling £{totalOverdue:N2}")
                                .FontSize(10).Bold().FontColor("#fb8c00");

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // Five columns weighted 2:2:2:1:1 give the three text columns
                                    // 2/8 of the width each and the amount and days columns 1/8
                                    // each.
                                    cols.RelativeColumn(2);
                                    cols.RelativeColumn(2);
                                    cols.RelativeColumn(2);
                                    cols.RelativeColumn(1);
                                    cols.RelativeColumn(1);
                                });

                                // Same heading-cell pattern as the availability report but with
                                // padding 5, filling the five-column header row in the order the
                                // data cells use.
                                static void Header(string text, TableDescriptor t)
                                {
                                    t.Cell().Padding(5).Background("#667eea").Text(text).Bold().FontColor("#ffffff").FontSize(10);
                                }

                                Header("Artiste", table);
                                Header("Venue", table);
                                Header("Event Date", table);
                                Header("Amount", table);
                                Header("Overdue", table);

                                var alt = false;
                                foreach (var item in data.OverduePayments)
                                {
                                    var bg = alt ? "#f5f5f5" : "#ffffff";
                                    alt = !alt;
                                    table.Cell().Padding(5).Background(bg).Text(item.ArtisteName).FontSize(10);
                                    table.Cell().Padding(5).Background(bg).Text(item.VenueName).FontSize(10);
                                    // Invariant culture keeps the month abbreviation in English
                                    // whatever the machine culture is.
                                    table.Cell().Padding(5).Background(bg).Text(item.EventDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)).FontSize(10);
                                    table.Cell().Padding(5).Background(bg).AlignRight().Text($"£{item.Amount:N2}").Bold().FontSize(10);
                                    // The word "days" is appended for every count, including one.
                                    table.Cell().Padding(5).Background(bg).Text($"{item.DaysOverdue} days").FontSize(10).FontColor("#fb8c00");
                                }
                            });
                        }
                        else
                        {
                            col.Item().Text("No overdue commissions. All payments are up to date.").FontSize(10).FontColor("#43a047");
                        }
                    });
                });

                page.Footer().Element(f => ComposeFooter(f, agent));
            });
        });

        document.GeneratePdf(filePath);
        return filePath;
    }

    /// <summary>
    /// Lays out the agent name and optional tagline on the left and either the logo or, when no
    /// logo bytes are returned, the agent name as text in a fixed-width box on the right.
    /// </summary>
    private void ComposeHeader(IContainer container, string documentTitle, AgentSettings agent)
    {
        var logoBytes = Helpers.BrandingHelper.GetLogoBytes();
        container.PaddingBottom(10).Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Item().Text(agent.Name).FontSize(20).Bold().FontColor("#667eea");
                    if (!string.IsNullOrWhiteSpace(agent.Tagline))
                        left.Item().Text(agent.Tagline).FontSize(10).FontColor("#757575");
                });

                if (logoBytes != null)
                {
                    // FitArea scales the image to fit inside the 120 by 50 box while keeping its
                    // proportions.
                    row.ConstantItem(120).Height(50)
                        .AlignRight()
                        .AlignMiddle()
                        .Image(logoBytes)
                        .FitArea();
                }
                else
                {
                    row.ConstantItem(100).Height(50)
                        .AlignRight()
                        .AlignMiddle()
                        .Text(agent.Name)
                        .FontSize(14)
                        .Bold()
                        .FontColor("#667eea");
                }
            });
        });
    }

    /// <summary>
    /// Draws a rule above a row holding the agent name with a confidentiality marker on the left
    /// and page numbering on the right.
    /// </summary>
    private void ComposeFooter(IContainer container, AgentSettings agent)
    {
        container.BorderTop(1).BorderColor("#e0e0e0").PaddingTop(5).Row(row =>
        {
            row.RelativeItem().Text(agent.Name + " – Confidential").FontSize(9).FontColor("#757575");
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.Span("Page ").FontSize(9).FontColor("#757575");
                // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in while
                // rendering, so the footer reads correctly when content runs past one page.
                text.CurrentPageNumber().FontSize(9);
                text.Span(" of ").FontSize(9).FontColor("#757575");
                text.TotalPages().FontSize(9);
            });
        });
    }

    /// <summary>
    /// Maps each listed booking status to a hex colour for the confirmation's status line; any
    /// other value gets grey.
    /// </summary>
    private static string GetStatusColor(Models.BookingStatus status)
    {
        return status switch
        {
            Models.BookingStatus.Confirmed => "#43a047",
            Models.BookingStatus.Completed => "#1e88e5",
            Models.BookingStatus.Cancelled => "#e53935",
            Models.BookingStatus.Rescheduled => "#616161",
            Models.BookingStatus.Provisional => "#fb8c00",
            _ => "#757575"
        };
    }

    // -----------------------------------------------------------------------
    // Report types
    // -----------------------------------------------------------------------

    public class PrintAvailabilityRow
    {
        public string Name { get; set; } = string.Empty;
        public string Genre { get; set; } = string.Empty;
        public string Fee { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        /// <summary>
        /// Holds display text already formatted by the caller; Status must match the exact strings
        /// counted and coloured in GenerateAvailabilityReport, otherwise the row shows orange and
        /// is left out of every count.
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }
}
