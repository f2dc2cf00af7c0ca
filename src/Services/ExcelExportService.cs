/*
 * Writes the rows of seven database tables into one Excel workbook, with one worksheet per table
 * that has rows, and returns how many rows it wrote. ExportAllToExcelAsync first loads every table
 * into memory through a context from DatabaseService, including the band, venue and nominal
 * account rows it needs for names. It then builds and saves the workbook inside Task.Run. Each
 * sheet is built in the same order: WriteHeaders fills row 1, data goes from row 2 down, the
 * number-format helpers style the data rows, and FinishSheet sizes the columns.
 */
using ClosedXML.Excel;
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Services;

public class ExcelExportService
{
    /// <summary>
    /// Guards the lazy creation of _instance so that callers reaching Instance at the same moment
    /// on different threads get the same object.
    /// </summary>
    private static readonly object _lock = new();
    private static ExcelExportService? _instance;

    public static ExcelExportService Instance
    {
        get
        {
            lock (_lock)
            {
                // The object is created only on the first get; every later get returns the stored
                // instance.
                _instance ??= new ExcelExportService();
                return _instance;
            }
        }
    }

    /// <summary>
    /// The constructor is private, so Instance is the only way to obtain the service.
    /// </summary>
    private ExcelExportService() { }

    /// <summary>
    /// WriteHeaders parses this HTML-style hex value with XLColor.FromHtml to fill the header
    /// cells.
    /// </summary>
    private const string HeaderColor = "#CA5010";

    public async Task<int> ExportAllToExcelAsync(string filePath)
    {
        // The context is disposed when the method ends, after the awaited Task.Run has finished,
        // so it outlives every query below.
        using var context = DatabaseService.Instance.GetContext();
        // Returns 0 without writing a file. An empty database also returns 0, but it does write a
        // file with a No Data sheet, so 0 alone does not tell the caller whether a file exists.
        if (context == null) return 0;

        int totalExported = 0;

        // Load all data
        var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();
        var venues = await context.Venues.OrderBy(v => v.Name).ToListAsync();
        // The Include calls load Band and Venue so their names can be written. Bookings are sorted
        // by event date ascending, while cost entries and events below are sorted newest first.
        var bookings = await context.Bookings.Include(b => b.Band).Include(b => b.Venue).OrderBy(b => b.EventDate).ToListAsync();
        var subAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
        var accounts = await context.NominalAccounts.OrderBy(a => a.Code).ToListAsync();
        var costEntries = await context.CostEntries.Include(c => c.NominalAccount).OrderByDescending(c => c.Date).ToListAsync();
        var events = await context.Events.Include(e => e.Venue).OrderByDescending(e => e.EventDate).ToListAsync();

        // All queries have finished before this point, so the lambda works only on in-memory
        // lists. totalExported is captured by the lambda and is read only after the await, once
        // every sheet has added its count.
        await Task.Run(() =>
        {
            // The workbook is disposed at the end of the lambda, after SaveAs.
            using var workbook = new XLWorkbook();

            // Bands
            if (bands.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Bands");
                // Header positions must match the column numbers used in the loop and the format
                // calls. Adding a column means updating the array, the Cell indices and any Format
                // call after it. FinishSheet sizes exactly headers.Length columns.
                var headers = new[] { "Id", "Name", "Artiste Type", "Contact Person", "Email", "Phone", "Address",
                    "Genre", "Members", "Standard Fee", "Equipment", "Notes", "Active", "Created Date", "Google Calendar Id" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < bands.Count; i++)
                {
                    var b = bands[i];
                    // Row 1 holds the headers, so list index i goes to row i + 2. For example, the
                    // third band (i = 2) lands on row 4.
                    int row = i + 2;
                    ws.Cell(row, 1).Value = b.Id;
                    ws.Cell(row, 2).Value = b.Name;
                    // Enum values are written as their names, not their numbers.
                    ws.Cell(row, 3).Value = b.ArtisteType.ToString();
                    ws.Cell(row, 4).Value = b.ContactPerson;
                    ws.Cell(row, 5).Value = b.Email;
                    ws.Cell(row, 6).Value = b.Phone;
                    ws.Cell(row, 7).Value = b.Address;
                    ws.Cell(row, 8).Value = b.Genre;
                    ws.Cell(row, 9).Value = b.Members;
                    ws.Cell(row, 10).Value = b.StandardFee;
                    ws.Cell(row, 11).Value = b.Equipment;
                    ws.Cell(row, 12).Value = b.Notes;
                    // Booleans are written as the text Yes or No, so the sheet holds strings
                    // rather than Excel TRUE/FALSE values.
                    ws.Cell(row, 13).Value = b.IsActive ? "Yes" : "No";
                    ws.Cell(row, 14).Value = b.CreatedDate;
                    ws.Cell(row, 15).Value = b.GoogleCalendarId;
                }
                // Column 10 is Standard Fee and column 14 is Created Date. If the columns move,
                // these indices must move with them.
                FormatCurrencyColumn(ws, 10, bands.Count);
                FormatDateColumn(ws, 14, bands.Count);
                FinishSheet(ws, headers.Length);
                totalExported += bands.Count;
            }

            // Venues
            if (venues.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Venues");
                var headers = new[] { "Id", "Name", "Address", "City", "Post Code", "Contact Person", "Email", "Phone",
                    "Capacity", "Has PA System", "Has Stage", "Has Parking", "Facilities", "Venue Type", "Notes", "Active", "Created Date" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < venues.Count; i++)
                {
                    var v = venues[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = v.Id;
                    ws.Cell(row, 2).Value = v.Name;
                    ws.Cell(row, 3).Value = v.Address;
                    ws.Cell(row, 4).Value = v.City;
                    ws.Cell(row, 5).Value = v.PostCode;
                    ws.Cell(row, 6).Value = v.ContactPerson;
                    ws.Cell(row, 7).Value = v.Email;
                    ws.Cell(row, 8).Value = v.Phone;
                    ws.Cell(row, 9).Value = v.Capacity;
                    ws.Cell(row, 10).Value = v.HasPASystem ? "Yes" : "No";
                    ws.Cell(row, 11).Value = v.HasStage ? "Yes" : "No";
                    ws.Cell(row, 12).Value = v.HasParking ? "Yes" : "No";
                    ws.Cell(row, 13).Value = v.Facilities;
                    ws.Cell(row, 14).Value = v.VenueType;
                    ws.Cell(row, 15).Value = v.Notes;
                    ws.Cell(row, 16).Value = v.IsActive ? "Yes" : "No";
                    ws.Cell(row, 17).Value = v.CreatedDate;
                }
                FormatDateColumn(ws, 17, venues.Count);
                FinishSheet(ws, headers.Length);
                totalExported += venues.Count;
            }

            // Bookings
            if (bookings.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Bookings");
                var headers = new[] { "Id", "Event Name", "Artiste", "Venue", "Event Date", "Start Time", "End Time",
                    "Status", "Agreed Fee", "Commission %", "Commission Flat", "Commission Paid", "Commission Paid Date",
                    "Venue Paid Artiste", "Venue Paid Date", "Enquiry Source", "Special Requirements", "Notes" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < bookings.Count; i++)
                {
                    var b = bookings[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = b.Id;
                    ws.Cell(row, 2).Value = b.EventName;
                    // A missing related band or venue is written as an empty string instead of
                    // failing.
                    ws.Cell(row, 3).Value = b.Band?.Name ?? "";
                    ws.Cell(row, 4).Value = b.Venue?.Name ?? "";
                    ws.Cell(row, 5).Value = b.EventDate;
                    // Times are written as text in hours:minutes form, for example 19:30. The
                    // escaped colon is a literal in the custom format string. Because the value is
                    // text, no number format is applied to columns 6 and 7.
                    ws.Cell(row, 6).Value = b.StartTime.ToString(@"hh\:mm");
                    ws.Cell(row, 7).Value = b.EndTime.ToString(@"hh\:mm");
                    ws.Cell(row, 8).Value = b.Status.ToString();
                    ws.Cell(row, 9).Value = b.AgreedFee;
                    ws.Cell(row, 10).Value = b.CommissionPercent;
                    ws.Cell(row, 11).Value = b.CommissionFlat;
                    ws.Cell(row, 12).Value = b.CommissionPaid ? "Yes" : "No";
                    // A null date leaves the cell blank. The date format applied later to column
                    // 13 still covers these blank cells without effect.
                    if (b.CommissionPaidDate.HasValue) ws.Cell(row, 13).Value = b.CommissionPaidDate.Value;
                    ws.Cell(row, 14).Value = b.VenuePaidArtiste ? "Yes" : "No";
                    if (b.VenuePaidDate.HasValue) ws.Cell(row, 15).Value = b.VenuePaidDate.Value;
                    ws.Cell(row, 16).Value = b.EnquirySource.ToString();
                    ws.Cell(row, 17).Value = b.SpecialRequirements;
                    ws.Cell(row, 18).Value = b.Notes;
                }
                // Columns 5, 9, 11, 13 and 15 are Event Date, Agreed Fee, Commission Flat,
                // Commission Paid Date and Venue Paid Date. Commission % in column 10 keeps its
                // raw value with no format.
                FormatDateColumn(ws, 5, bookings.Count);
                FormatCurrencyColumn(ws, 9, bookings.Count);
                FormatCurrencyColumn(ws, 11, bookings.Count);
                FormatDateColumn(ws, 13, bookings.Count);
                FormatDateColumn(ws, 15, bookings.Count);
                FinishSheet(ws, headers.Length);
                totalExported += bookings.Count;
            }

            // Sub-Agents
            if (subAgents.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Sub-Agents");
                var headers = new[] { "Id", "Name", "Contact Person", "Email", "Phone", "Address", "Notes", "Active", "Created Date" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < subAgents.Count; i++)
                {
                    var s = subAgents[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = s.Id;
                    ws.Cell(row, 2).Value = s.Name;
                    ws.Cell(row, 3).Value = s.ContactPerson;
                    ws.Cell(row, 4).Value = s.Email;
                    ws.Cell(row, 5).Value = s.Phone;
                    ws.Cell(row, 6).Value = s.Address;
                    ws.Cell(row, 7).Value = s.Notes;
                    ws.Cell(row, 8).Value = s.IsActive ? "Yes" : "No";
                    ws.Cell(row, 9).Value = s.CreatedDate;
                }
                FormatDateColumn(ws, 9, subAgents.Count);
                FinishSheet(ws, headers.Length);
                totalExported += subAgents.Count;
            }

            // Nominal Accounts
            if (accounts.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Nominal Accounts");
                var headers = new[] { "Id", "Code", "Name", "Category", "System", "Active" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < accounts.Count; i++)
                {
                    var a = accounts[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = a.Id;
                    ws.Cell(row, 2).Value = a.Code;
                    ws.Cell(row, 3).Value = a.Name;
                    ws.Cell(row, 4).Value = a.Category.ToString();
                    ws.Cell(row, 5).Value = a.IsSystem ? "Yes" : "No";
                    ws.Cell(row, 6).Value = a.IsActive ? "Yes" : "No";
                }
                FinishSheet(ws, headers.Length);
                totalExported += accounts.Count;
            }

            // Cost Entries
            if (costEntries.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Cost Entries");
                var headers = new[] { "Id", "Account Code", "Account Name", "Date", "Description", "Amount", "Reference", "Notes", "Created Date" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < costEntries.Count; i++)
                {
                    var c = costEntries[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = c.Id;
                    // Entries without a loaded nominal account get an empty code and name.
                    ws.Cell(row, 2).Value = c.NominalAccount?.Code ?? "";
                    ws.Cell(row, 3).Value = c.NominalAccount?.Name ?? "";
                    ws.Cell(row, 4).Value = c.Date;
                    ws.Cell(row, 5).Value = c.Description;
                    ws.Cell(row, 6).Value = c.Amount;
                    ws.Cell(row, 7).Value = c.Reference;
                    ws.Cell(row, 8).Value = c.Notes;
                    ws.Cell(row, 9).Value = c.CreatedDate;
                }
                FormatDateColumn(ws, 4, costEntries.Count);
                FormatCurrencyColumn(ws, 6, costEntries.Count);
                FormatDateColumn(ws, 9, costEntries.Count);
                FinishSheet(ws, headers.Length);
                totalExported += costEntries.Count;
            }

            // Events
            if (events.Count > 0)
            {
                var ws = workbook.Worksheets.Add("Events");
                var headers = new[] { "Id", "Event Name", "Venue", "Event Date", "Notes", "Agent Collects Payment", "Created Date" };
                WriteHeaders(ws, headers);
                for (int i = 0; i < events.Count; i++)
                {
                    var ev = events[i];
                    int row = i + 2;
                    ws.Cell(row, 1).Value = ev.Id;
                    ws.Cell(row, 2).Value = ev.EventName;
                    ws.Cell(row, 3).Value = ev.Venue?.Name ?? "";
                    ws.Cell(row, 4).Value = ev.EventDate;
                    ws.Cell(row, 5).Value = ev.Notes;
                    ws.Cell(row, 6).Value = ev.AgentCollectsPayment ? "Yes" : "No";
                    ws.Cell(row, 7).Value = ev.CreatedDate;
                }
                FormatDateColumn(ws, 4, events.Count);
                FormatDateColumn(ws, 7, events.Count);
                FinishSheet(ws, headers.Length);
                totalExported += events.Count;
            }

            // If no data was exported at all, create a placeholder sheet
            if (workbook.Worksheets.Count == 0)
            {
                // Runs only when every table was empty, so the saved file still has a sheet
                // explaining that nothing was exported. totalExported stays 0.
                var ws = workbook.Worksheets.Add("No Data");
                ws.Cell(1, 1).Value = "No records to export.";
            }

            // An exception from SaveAs, such as an unwritable path, is thrown inside Task.Run and
            // surfaces to the caller through the await.
            workbook.SaveAs(filePath);
        });

        // The count is the sum of data rows across all sheets. For example, 12 bands and 30
        // bookings with every other table empty gives 42. Header rows and the placeholder sheet
        // are not counted.
        return totalExported;
    }

    /// <summary>
    /// Headers are 0-based in the array but Excel columns are 1-based, so header c goes to column c
    /// + 1.
    /// </summary>
    private static void WriteHeaders(IXLWorksheet ws, string[] headers)
    {
        for (int c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderColor);
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        // Freezing row 1 keeps the headers visible while scrolling through long sheets.
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Must run after the data rows are written, because AdjustToContents sizes each column from
    /// the cells present at that moment.
    /// </summary>
    private static void FinishSheet(IXLWorksheet ws, int colCount)
    {
        for (int c = 1; c <= colCount; c++)
        {
            // Sizing happens first and the cap is applied afterwards. For example, a Notes column
            // that fits to 120 is reduced to 50, while a column of 18 keeps its fitted width.
            ws.Column(c).AdjustToContents();
            // Cap very wide columns
            if (ws.Column(c).Width > 50)
                ws.Column(c).Width = 50;
        }
    }

    /// <summary>
    /// Formats rows 2 to rowCount + 1, which are exactly the data rows. For example, 5 rows covers
    /// rows 2 to 6. With zero rows the range would be rows 2 to 1, and the guard returns before
    /// building it.
    /// </summary>
    private static void FormatCurrencyColumn(IXLWorksheet ws, int col, int rowCount)
    {
        if (rowCount == 0) return;
        // Shows a pound sign, thousands separators and two decimals, so 1234.5 displays as
        // £1,234.50. The stored value stays numeric.
        ws.Range(2, col, rowCount + 1, col).Style.NumberFormat.Format = "£#,##0.00";
    }

    private static void FormatDateColumn(IXLWorksheet ws, int col, int rowCount)
    {
        if (rowCount == 0) return;
        // Only the display changes to day/month/year. The cells keep date values, so sorting and
        // filtering in Excel still work.
        ws.Range(2, col, rowCount + 1, col).Style.NumberFormat.Format = "dd/MM/yyyy";
    }
}
