/*
 * Copies every row of seven Entity Framework entity sets into a newly created Access database file
 * and returns the row count together with the path actually written. The async export method first
 * loads all sets through one context on the caller, then picks a file name that does not yet
 * exist. It then runs a single worker thread in the single-threaded apartment that creates the
 * file through a late-bound catalog object, opens one OLE DB connection, and for each non-empty
 * set issues a CREATE TABLE followed by one parameterised INSERT per row. The small
 * typed-parameter helpers at the end decide how each value and each null is bound.
 */
using System.Data.OleDb;
using System.IO;
using CyroTec.Data;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Services;

/// <summary>
/// Exports all database tables to a Microsoft Access (.accdb) file using OLE DB.
/// Uses ADOX for database creation and OleDb parameterised queries for native Access DateTime/Currency/Boolean types.
/// Runs the ADOX and OleDb COM work on a dedicated STA thread.
/// </summary>
public class AccessExportService
{
    /// <summary>
    /// Lazily created single instance, guarded by _lock so concurrent first calls to Instance
    /// cannot build two.
    /// </summary>
    private static AccessExportService? _instance;
    private static readonly object _lock = new();
    public static AccessExportService Instance
    {
        get { lock (_lock) { return _instance ??= new AccessExportService(); } }
    }

    /// <summary>
    /// Shared by database creation and by the connection, so the file is created and then opened
    /// with the same provider; {0} receives the full file path.
    /// </summary>
    private const string ConnectionStringTemplate =
        @"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0}";

    /// <summary>
    /// Private so Instance is the only way to obtain the service.
    /// </summary>
    private AccessExportService() { }

    /// <summary>
    /// Returns a unique file path by appending (2), (3), etc. if the original exists.
    /// </summary>
    private static string GetUniqueFilePath(string filePath)
    {
        // A path that does not exist is returned unchanged, so no suffix is added in the common
        // case.
        if (!File.Exists(filePath))
            return filePath;

        // When the path has no directory part the empty string makes Path.Combine produce a bare
        // file name.
        var dir = Path.GetDirectoryName(filePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(filePath);
        var ext = Path.GetExtension(filePath);
        // Numbering starts at 2, so the first alternative for "report.accdb" is "report
        // (2).accdb", then "report (3).accdb" and so on until a name is free.
        int counter = 2;
        string candidate;
        do
        {
            candidate = Path.Combine(dir, $"{name} ({counter}){ext}");
            counter++;
        } while (File.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Exports all tables to a new Access database at the specified file path.
    /// Returns a tuple of (totalRowsExported, actualFilePath) where actualFilePath
    /// may differ from the requested path if the file already existed.
    /// </summary>
    public async Task<(int TotalExported, string ActualFilePath)> ExportAllToAccessAsync(string filePath)
    {
        // Phase 1: Load data on the calling thread (async EF queries)
        using var context = DatabaseService.Instance.GetContext();
        // Without a context nothing is loaded or written and the requested path is returned
        // unchanged with a zero count.
        if (context == null) return (0, filePath);

        // All data is materialised here, before the worker thread starts, so that thread only
        // reads these lists and never touches the context.
        var bands = await context.Bands.OrderBy(b => b.Name).ToListAsync();
        var venues = await context.Venues.OrderBy(v => v.Name).ToListAsync();
        // Band and Venue are included because the Bookings table stores their names rather than
        // their ids.
        var bookings = await context.Bookings.Include(b => b.Band).Include(b => b.Venue).OrderBy(b => b.EventDate).ToListAsync();
        var subAgents = await context.SubAgents.OrderBy(s => s.Name).ToListAsync();
        var accounts = await context.NominalAccounts.OrderBy(a => a.Code).ToListAsync();
        // Rows are inserted in the order loaded here, newest first for cost entries and events.
        var costEntries = await context.CostEntries.Include(c => c.NominalAccount).OrderByDescending(c => c.Date).ToListAsync();
        var events = await context.Events.Include(ev => ev.Venue).OrderByDescending(ev => ev.EventDate).ToListAsync();

        // Ensure we don't overwrite an existing file
        filePath = GetUniqueFilePath(filePath);

        // Phase 2: All ADOX + OleDb COM work on a dedicated STA thread
        int totalExported = 0;
        // Written by the worker and read only after Join, which is what makes both this and
        // totalExported safe to read afterwards.
        Exception? threadException = null;
        var thread = new Thread(() =>
        {
            try
            {
                // Creates the empty file first; the connection below opens an existing file and so
                // depends on this step having succeeded.
                CreateAccessDatabase(filePath);

                using var conn = new OleDbConnection(string.Format(ConnectionStringTemplate, filePath));
                conn.Open();

                // An empty collection produces no table at all, so the file contains only tables
                // that have at least one row.
                if (bands.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE Bands (Id INTEGER, [Name] TEXT(255), ArtisteType TEXT(20), ContactPerson TEXT(255), Email TEXT(255), " +
                        "Phone TEXT(50), [Address] MEMO, Genre TEXT(100), Members INTEGER, StandardFee CURRENCY, " +
                        "Equipment MEMO, Notes MEMO, IsActive BIT, CreatedDate DATETIME, GoogleCalendarId TEXT(255))");
                    var ins = "INSERT INTO Bands (Id, [Name], ArtisteType, ContactPerson, Email, Phone, [Address], Genre, Members, StandardFee, " +
                              "Equipment, Notes, IsActive, CreatedDate, GoogleCalendarId) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    foreach (var b in bands)
                        ExecuteInsert(conn, ins, [
                            Int(b.Id), Text(b.Name), Text(b.ArtisteType.ToString()), Text(b.ContactPerson), Text(b.Email),
                            Text(b.Phone), Memo(b.Address), Text(b.Genre), Int(b.Members), Cur(b.StandardFee),
                            Memo(b.Equipment), Memo(b.Notes), Bool(b.IsActive), Date(b.CreatedDate), Text(b.GoogleCalendarId)
                        ]);
                    // Counts add up across tables, so with 3 bands and 5 venues and nothing else
                    // the method returns 8.
                    totalExported += bands.Count;
                }

                if (venues.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE Venues (Id INTEGER, [Name] TEXT(255), [Address] MEMO, City TEXT(100), PostCode TEXT(20), " +
                        "ContactPerson TEXT(255), Email TEXT(255), Phone TEXT(50), Capacity INTEGER, HasPASystem BIT, HasStage BIT, " +
                        "HasParking BIT, Facilities MEMO, VenueType TEXT(100), Notes MEMO, IsActive BIT, CreatedDate DATETIME)");
                    var ins = "INSERT INTO Venues (Id, [Name], [Address], City, PostCode, ContactPerson, Email, Phone, Capacity, " +
                              "HasPASystem, HasStage, HasParking, Facilities, VenueType, Notes, IsActive, CreatedDate) " +
                              "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    foreach (var v in venues)
                        ExecuteInsert(conn, ins, [
                            Int(v.Id), Text(v.Name), Memo(v.Address), Text(v.City), Text(v.PostCode),
                            Text(v.ContactPerson), Text(v.Email), Text(v.Phone), Int(v.Capacity), Bool(v.HasPASystem), Bool(v.HasStage),
                            Bool(v.HasParking), Memo(v.Facilities), Text(v.VenueType), Memo(v.Notes), Bool(v.IsActive), Date(v.CreatedDate)
                        ]);
                    totalExported += venues.Count;
                }

                if (bookings.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE Bookings (Id INTEGER, EventName TEXT(255), BandName TEXT(255), VenueName TEXT(255), " +
                        "EventDate DATETIME, StartTime TEXT(10), EndTime TEXT(10), [Status] TEXT(20), AgreedFee CURRENCY, " +
                        "CommissionPercent CURRENCY, CommissionFlat CURRENCY, CommissionPaid BIT, CommissionPaidDate DATETIME, " +
                        "VenuePaidArtiste BIT, VenuePaidDate DATETIME, EnquirySource TEXT(20), SpecialRequirements MEMO, Notes MEMO)");
                    var ins = "INSERT INTO Bookings (Id, EventName, BandName, VenueName, EventDate, StartTime, EndTime, [Status], " +
                              "AgreedFee, CommissionPercent, CommissionFlat, CommissionPaid, CommissionPaidDate, " +
                              "VenuePaidArtiste, VenuePaidDate, EnquirySource, SpecialRequirements, Notes) " +
                              "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    // Start and end times are written as text formatted by the hh\:mm pattern, not
                    // as date values, matching the TEXT(10) columns.
                    foreach (var b in bookings)
                        ExecuteInsert(conn, ins, [
                            Int(b.Id), Text(b.EventName), Text(b.Band?.Name), Text(b.Venue?.Name),
                            Date(b.EventDate), Text(b.StartTime.ToString(@"hh\:mm")), Text(b.EndTime.ToString(@"hh\:mm")),
                            Text(b.Status.ToString()), Cur(b.AgreedFee), Cur(b.CommissionPercent), Cur(b.CommissionFlat),
                            Bool(b.CommissionPaid), NullDate(b.CommissionPaidDate), Bool(b.VenuePaidArtiste), NullDate(b.VenuePaidDate),
                            Text(b.EnquirySource.ToString()), Memo(b.SpecialRequirements), Memo(b.Notes)
                        ]);
                    totalExported += bookings.Count;
                }

                if (subAgents.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE SubAgents (Id INTEGER, [Name] TEXT(255), ContactPerson TEXT(255), Email TEXT(255), Phone TEXT(50), " +
                        "[Address] MEMO, Notes MEMO, IsActive BIT, CreatedDate DATETIME)");
                    var ins = "INSERT INTO SubAgents (Id, [Name], ContactPerson, Email, Phone, [Address], Notes, IsActive, CreatedDate) " +
                              "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    foreach (var s in subAgents)
                        ExecuteInsert(conn, ins, [
                            Int(s.Id), Text(s.Name), Text(s.ContactPerson), Text(s.Email), Text(s.Phone),
                            Memo(s.Address), Memo(s.Notes), Bool(s.IsActive), Date(s.CreatedDate)
                        ]);
                    totalExported += subAgents.Count;
                }

                if (accounts.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE NominalAccounts (Id INTEGER, Code TEXT(20), [Name] TEXT(255), Category TEXT(20), IsSystem BIT, IsActive BIT)");
                    var ins = "INSERT INTO NominalAccounts (Id, Code, [Name], Category, IsSystem, IsActive) VALUES (?, ?, ?, ?, ?, ?)";
                    foreach (var a in accounts)
                        ExecuteInsert(conn, ins, [
                            Int(a.Id), Text(a.Code), Text(a.Name), Text(a.Category.ToString()), Bool(a.IsSystem), Bool(a.IsActive)
                        ]);
                    totalExported += accounts.Count;
                }

                if (costEntries.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE CostEntries (Id INTEGER, AccountCode TEXT(20), AccountName TEXT(255), EntryDate DATETIME, " +
                        "[Description] MEMO, Amount CURRENCY, Reference TEXT(255), Notes MEMO, CreatedDate DATETIME)");
                    var ins = "INSERT INTO CostEntries (Id, AccountCode, AccountName, EntryDate, [Description], Amount, Reference, Notes, CreatedDate) " +
                              "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    foreach (var c in costEntries)
                        ExecuteInsert(conn, ins, [
                            Int(c.Id), Text(c.NominalAccount?.Code), Text(c.NominalAccount?.Name), Date(c.Date),
                            Memo(c.Description), Cur(c.Amount), Text(c.Reference), Memo(c.Notes), Date(c.CreatedDate)
                        ]);
                    totalExported += costEntries.Count;
                }

                if (events.Count > 0)
                {
                    CreateTable(conn,
                        "CREATE TABLE Events (Id INTEGER, EventName TEXT(255), VenueName TEXT(255), EventDate DATETIME, Notes MEMO, " +
                        "AgentCollectsPayment BIT, CreatedDate DATETIME)");
                    var ins = "INSERT INTO Events (Id, EventName, VenueName, EventDate, Notes, AgentCollectsPayment, CreatedDate) " +
                              "VALUES (?, ?, ?, ?, ?, ?, ?)";
                    foreach (var ev in events)
                        ExecuteInsert(conn, ins, [
                            Int(ev.Id), Text(ev.EventName), Text(ev.Venue?.Name), Date(ev.EventDate),
                            Memo(ev.Notes), Bool(ev.AgentCollectsPayment), Date(ev.CreatedDate)
                        ]);
                    totalExported += events.Count;
                }

                // The connection is closed before the thread ends; the using declaration would
                // also dispose it if an exception left earlier.
                conn.Close();
            }
            catch (Exception ex)
            {
                // Any failure, including a missing provider, is captured here instead of escaping
                // the worker thread, where it would go unobserved by the caller.
                threadException = ex;
            }
        });
        // The apartment state must be set before Start; the COM calls made on this thread depend
        // on it being single-threaded.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the calling thread until the worker finishes, so the method is not
        // asynchronous during the export phase.
        thread.Join();

        // Rethrowing through the captured dispatch info keeps the worker's original stack trace in
        // the exception the caller sees.
        if (threadException != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(threadException).Throw();

        // Returns the possibly suffixed path so the caller can report where the file was really
        // written.
        return (totalExported, filePath);
    }

    /// <summary>
    /// Creates a new Access database file using ADOX COM.
    /// </summary>
    private static void CreateAccessDatabase(string filePath)
    {
        // A missing registration of this ProgID means the Access engine is not present; the method
        // fails with a readable message instead of a null reference.
        var catalogType = Type.GetTypeFromProgID("ADOX.Catalog")
            ?? throw new InvalidOperationException("Microsoft Access Database Engine (ACE) is not installed. Please install the Microsoft Access Database Engine 2016 Redistributable.");

        object? catalog = null;
        try
        {
            catalog = Activator.CreateInstance(catalogType);
            // Late-bound call to the catalog's Create method with the provider connection string,
            // which writes a new empty database file at filePath.
            catalog!.GetType().InvokeMember("Create",
                System.Reflection.BindingFlags.InvokeMethod,
                null, catalog,
                [string.Format(ConnectionStringTemplate, filePath)]);
        }
        finally
        {
            // Releasing the COM object straight away, rather than on garbage collection, keeps the
            // new file from staying held while the connection opens it.
            if (catalog != null)
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(catalog);
        }
    }

    /// <summary>
    /// Runs a single DDL statement on the open connection; it throws if a table of the same name
    /// already exists, which cannot happen in a freshly created file.
    /// </summary>
    private static void CreateTable(OleDbConnection conn, string ddl)
    {
        using var cmd = new OleDbCommand(ddl, conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Executes a parameterised INSERT with properly typed OLE DB parameters.
    /// OLE DB binds the ? placeholders left-to-right in parameter-add order.
    /// </summary>
    private static void ExecuteInsert(OleDbConnection conn, string insertSql, OleDbParam[] parameters)
    {
        // A new command is built per row, so every insert binds its own parameter set.
        using var cmd = new OleDbCommand(insertSql, conn);
        foreach (var p in parameters)
        {
            // The name "?" carries no meaning; only position matters, so the array order and
            // length must match the column list and the ? marks in insertSql exactly.
            var param = new OleDbParameter("?", p.Type);
            param.Value = p.Value;
            cmd.Parameters.Add(param);
        }
        cmd.ExecuteNonQuery();
    }

    // ===== OLE DB Parameter Helpers =====

    /// <summary>A strongly-typed parameter tuple for OLE DB commands.</summary>
    private readonly struct OleDbParam
    {
        public readonly OleDbType Type;
        public readonly object Value;
        /// <summary>
        /// Any null value is replaced with DBNull.Value here, which is the form OLE DB needs to
        /// write a database null.
        /// </summary>
        public OleDbParam(OleDbType type, object? value) { Type = type; Value = value ?? DBNull.Value; }
    }

    private static OleDbParam Int(int v) => new(OleDbType.Integer, v);
    /// <summary>
    /// Null strings become empty strings, so text and memo columns are never null in the export
    /// even when the source value was.
    /// </summary>
    private static OleDbParam Text(string? v) => new(OleDbType.VarWChar, v ?? "");
    private static OleDbParam Memo(string? v) => new(OleDbType.LongVarWChar, v ?? "");
    /// <summary>
    /// Also used for commission percentages, so a value such as 12.5 is stored in an Access
    /// currency column, which keeps four decimal places.
    /// </summary>
    private static OleDbParam Cur(decimal v) => new(OleDbType.Currency, v);
    private static OleDbParam Bool(bool v) => new(OleDbType.Boolean, v);
    private static OleDbParam Date(DateTime v) => new(OleDbType.Date, v);
    /// <summary>
    /// Without a value the parameter stays typed as a date but carries DBNull.Value, producing a
    /// null date column.
    /// </summary>
    private static OleDbParam NullDate(DateTime? v) => v.HasValue
        ? new OleDbParam(OleDbType.Date, v.Value)
        : new OleDbParam(OleDbType.Date, DBNull.Value);
}
