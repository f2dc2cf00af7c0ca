/*
 * Keeps one shared service that opens the SQLite event database, creates its schema, brings older
 * database files up to the current layout and seeds and backfills data. MigrateAsync runs
 * everything on one raw connection in a fixed order: legacy tables are rebuilt first, then columns
 * and tables are added, then accounts, bands, venues and bookings are seeded and backfilled. Each
 * step checks what is already there first, so a second run has no effect. GetContext, the document
 * methods and GeocodeAllAsync each use their own EF context. Once Shutdown sets IsShuttingDown,
 * GetContext returns null and geocoding stops before it touches the database.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CyroTec.Data;
using System.Threading;

namespace CyroTec.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Volatile, so a thread that sees a non-null value outside the lock in Instance also sees a
    /// fully built object.
    /// </summary>
    private static volatile DatabaseService? _instance;

    /// <summary>
    /// Only Shutdown sets this, and nothing in this class ever sets it back to false.
    /// </summary>
    public bool IsShuttingDown { get; private set; }

    public void Shutdown()
    {
        IsShuttingDown = true;
    }

    /// <summary>
    /// Lazily created singleton that uses double-checked locking.
    /// </summary>
    public static DatabaseService Instance
    {
        get
        {
            // This first check skips the lock once the instance exists, which is the case on every
            // call after the first.
            if (_instance is null)
            {
                lock (_lock)
                {
                    // This second check runs inside the lock. If two threads both pass the first
                    // check, only the first one to get the lock builds the instance, and the other
                    // reuses it.
                    _instance ??= new DatabaseService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// The constructor is private, so Instance is the only way to get the service.
    /// </summary>
    private DatabaseService() { }

    public void InitializeDatabase()
    {
        using var context = new EventsDbContext();
        try
        {
            // EnsureCreated builds the database and all model tables only when the database does
            // not exist. An existing file is left as it is, and MigrateAsync brings it up to date.
            context.Database.EnsureCreated();
        }
        catch (Exception ex)
        {
            // The wrapper adds a prefix to the message and keeps the original exception as the
            // inner exception.
            throw new Exception("Failed to initialize database: " + ex.Message, ex);
        }
    }

    public EventsDbContext? GetContext()
    {
        // Callers must handle null. A `using var` on a null context is allowed in C# and simply
        // disposes nothing.
        if (IsShuttingDown)
            return null;
        // Each call returns a new context, and the caller owns it and must dispose it.
        return new EventsDbContext();
    }

    public string GetDatabasePath()
    {
        return Helpers.AppPaths.DatabasePath;
    }

    /// <summary>Tables whose rows carry the sync fields.</summary>
    private static readonly string[] SyncTables =
    {
        "Bands", "Venues", "Bookings", "BookingSessions", "Documents", "SubAgents", "BookingSubAgents", "Events",
        "NominalAccounts", "CostEntries", "BookingReviews", "MailingTemplates", "MessageLogs", "AppSettings"
    };

    /// <summary>Booking columns that the rebuilt legacy Bookings table lacks and the seeds write.</summary>
    private static readonly string[] AddedBookingColumns =
    {
        "EventId INTEGER NULL", "TicketPrice TEXT NOT NULL DEFAULT '0'", "MemberPrice TEXT NOT NULL DEFAULT '0'",
        "ConcessionPrice TEXT NOT NULL DEFAULT '0'", "CommissionFlat TEXT NOT NULL DEFAULT '0'",
        "VenuePaidAgent INTEGER NOT NULL DEFAULT 0", "VenuePaidAgentDate TEXT NULL",
        "ArtistePaid INTEGER NOT NULL DEFAULT 0", "ArtistePaidDate TEXT NULL",
        "Reminder7Sent INTEGER NOT NULL DEFAULT 0", "Reminder14Sent INTEGER NOT NULL DEFAULT 0",
        "Reminder30Sent INTEGER NOT NULL DEFAULT 0", "LastReminderSentDate TEXT NULL",
        "GoogleEventId TEXT NOT NULL DEFAULT ''", "GoogleArtisteEventId TEXT NOT NULL DEFAULT ''",
        "RowVersion INTEGER NOT NULL DEFAULT 0"
    };

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it on a database that already has the journal
    /// tables does nothing. Deleting a journal cascades to its lines. An account that has lines
    /// cannot be deleted because of the RESTRICT rule.
    /// </summary>
    private const string JournalsSchemaSql = @"
CREATE TABLE IF NOT EXISTS ""Journals"" (
    ""Id""          INTEGER NOT NULL CONSTRAINT ""PK_Journals"" PRIMARY KEY AUTOINCREMENT,
    ""Reference""   TEXT    NOT NULL,
    ""Description"" TEXT    NOT NULL,
    ""Date""        TEXT    NOT NULL
);
CREATE TABLE IF NOT EXISTS ""JournalLines"" (
    ""Id""               INTEGER NOT NULL CONSTRAINT ""PK_JournalLines"" PRIMARY KEY AUTOINCREMENT,
    ""JournalId""        INTEGER NOT NULL,
    ""NominalAccountId"" INTEGER NOT NULL,
    ""DebitAmount""      TEXT    NOT NULL,
    ""CreditAmount""     TEXT    NOT NULL,
    ""Description""      TEXT    NOT NULL,
    CONSTRAINT ""FK_JournalLines_Journals_JournalId"" FOREIGN KEY (""JournalId"") REFERENCES ""Journals"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_JournalLines_NominalAccounts_NominalAccountId"" FOREIGN KEY (""NominalAccountId"") REFERENCES ""NominalAccounts"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_JournalLines_JournalId"" ON ""JournalLines"" (""JournalId"");
CREATE INDEX IF NOT EXISTS ""IX_JournalLines_NominalAccountId"" ON ""JournalLines"" (""NominalAccountId"");";

    /// <summary>
    /// Brings an existing database up to the current schema and seeds a new one. Every step checks
    /// what is already there, so running it again changes nothing.
    /// </summary>
    public async Task MigrateAsync()
    {
        // Pooling=False means the file handle is really released when this connection is disposed
        // at the end of the method, instead of staying open in a pool.
        await using var conn = new SqliteConnection($"Data Source={Helpers.AppPaths.DatabasePath};Pooling=False");
        await conn.OpenAsync();

        // Legacy layouts: the sessions' key is mended after the Bookings rebuild, and Salute is
        // read before the Bands rebuild drops it.
        await FixBookingsLegacySchema(conn);
        // Renaming Bookings to Bookings_Legacy in the step before can leave the BookingSessions
        // foreign key pointing at the legacy name. This step must run after that rename and before
        // the legacy table is gone for good.
        await FixBookingSessionsForeignKey(conn);
        await MigrateSaluteToMoniker(conn);
        await FixBandsLegacySchema(conn);

        // SQLite will not add a NOT NULL column to an existing table unless the column has a
        // non-null default. That is why every NOT NULL entry in AddedBookingColumns carries a
        // DEFAULT.
        foreach (var column in AddedBookingColumns)
            await AddColumnIfMissing(conn, $"ALTER TABLE Bookings ADD COLUMN {column}");
        foreach (var table in SyncTables)
        {
            // Rows that already exist when SyncId is added take the '' default. BackfillSyncIds
            // then runs for the same table straight after the column is added.
            await AddColumnIfMissing(conn, $"ALTER TABLE {table} ADD COLUMN SyncId TEXT NOT NULL DEFAULT ''");
            await AddColumnIfMissing(conn, $"ALTER TABLE {table} ADD COLUMN LastModifiedUtc TEXT NOT NULL DEFAULT '2000-01-01 00:00:01'");
            await BackfillSyncIds(conn, table);
        }

        // Journals and account balances came after the first databases.
        await AddColumnIfMissing(conn, "ALTER TABLE NominalAccounts ADD COLUMN Type INTEGER NOT NULL DEFAULT 0");
        // The Balance column stores amounts as TEXT, matching the other money columns in this
        // schema, such as AgreedFee.
        await AddColumnIfMissing(conn, "ALTER TABLE NominalAccounts ADD COLUMN Balance TEXT NOT NULL DEFAULT '0'");
        // The journal tables are created after NominalAccounts has its new columns, because
        // JournalLines references NominalAccounts.
        await using (var journalsCmd = new SqliteCommand(JournalsSchemaSql, conn))
            await journalsCmd.ExecuteNonQueryAsync();

        // Accounts are seeded before the type update below, so freshly seeded expense accounts are
        // also given the expense type.
        await SeedNominalAccounts(conn);
        // An expense account's balance grows with debits.
        await using (var typeCmd = new SqliteCommand(
            "UPDATE NominalAccounts SET Type = @expense WHERE Type = @income AND Category = @expenseCategory", conn))
        {
            // Only rows that still have the income type and the expense category change. Accounts
            // that were already corrected, or were set by hand, are left alone, so a second run
            // changes nothing.
            typeCmd.Parameters.AddWithValue("@expense", (int)Models.AccountType.Expense);
            typeCmd.Parameters.AddWithValue("@income", (int)Models.AccountType.Income);
            typeCmd.Parameters.AddWithValue("@expenseCategory", (int)Models.AccountCategory.Expense);
            await typeCmd.ExecuteNonQueryAsync();
        }
        // The postcode and phone backfills run after the CSV seeds. Any rows the seeds add are
        // therefore also reached by the backfills.
        await SeedBandsFromCsv(conn);
        await SeedVenuesFromCsv(conn);
        await PopulateRegionAndPostcodeAsync(conn);
        await BackfillBandPostcodes(conn);
        // This runs after the band backfill and before GeocodeAllAsync is called, so venues that
        // get a postcode here keep a null latitude and are picked up for geocoding.
        await BackfillVenuePostcodes(conn);
        await BackfillVenuePhoneNumbers(conn);

        // The mock bookings use sub-agent ids 1..25, and the payment data needs their links.
        // They go only into a database without bookings: their own check counts bookings before a
        // fixed date, which a seed made after 2025 never reaches, so it would seed again each start.
        await SeedSubAgents(conn);
        // SQLite returns COUNT(*) as a 64-bit integer, so the unboxing cast must be to long and
        // not int.
        await using (var bookingsCmd = new SqliteCommand("SELECT COUNT(*) FROM Bookings", conn))
            if ((long)(await bookingsCmd.ExecuteScalarAsync())! == 0)
                await SeedMockBookingsAsync(conn);
        // The steps from here on run on every start, whether or not the mock bookings were just
        // seeded.
        await SeedOneSubAgentBooking(conn);
        await SeedArtistePaymentData(conn);
        await FixDemoCommissionPayments(conn);
        await MarkOldCommissionAsPaid(conn);
        await SeedBookingReviews(conn);
    }

    /// <summary>Adds a document's row; the caller has copied the file.</summary>
    public async Task AddDocumentAsync(Models.Document doc)
    {
        // Each call uses its own short-lived context, so a failed save does not leave tracked
        // changes behind for the next call.
        await using var context = new EventsDbContext();
        context.Documents.Add(doc);
        await context.SaveChangesAsync();
    }

    /// <summary>Deletes a document's row; the caller deletes the file.</summary>
    public async Task DeleteDocumentAsync(int documentId)
    {
        await using var context = new EventsDbContext();
        // If no row has this id, the method returns without doing anything, so deleting the same
        // document twice does not throw.
        var doc = await context.Documents.FindAsync(documentId);
        if (doc == null) return;
        context.Documents.Remove(doc);
        await context.SaveChangesAsync();
    }

    public async Task GeocodeAllAsync(CancellationToken ct = default)
    {
        try
        {
            // GetContext returns null after Shutdown, and in that case no geocoding request is
            // made.
            using var context = GetContext();
            if (context is null)
                return;

            // Only bands with no latitude and a non-empty postcode are taken. A band whose
            // postcode gets no coordinates stays in this set and is tried again on the next call.
            var bandsToGeocode = await context.Bands
                .Where(b => b.Latitude == null && b.Postcode != null && b.Postcode != "")
                .ToListAsync(ct);
            if (bandsToGeocode.Count > 0)
            {
                // Distinct means a postcode shared by several bands is sent only once. The match
                // is exact, so "ab1 2cd" and "AB1 2CD" are sent separately.
                var bandPostcodes = bandsToGeocode.Select(b => b.Postcode).Distinct().ToList();
                var bandCoords = await GeocodingService.Instance.BulkGeocodeAsync(bandPostcodes, ct);
                foreach (var band in bandsToGeocode)
                {
                    // Results are looked up by the trimmed, upper-case postcode. For example, a
                    // stored " bs1 4dj" is looked up as "BS1 4DJ".
                    var key = band.Postcode.Trim().ToUpperInvariant();
                    if (bandCoords.TryGetValue(key, out var coords))
                    {
                        band.Latitude = coords.Item1;
                        band.Longitude = coords.Item2;
                    }
                }
                // Band coordinates are saved before venues are queried, so they stay saved even if
                // the venue step fails.
                await context.SaveChangesAsync(ct);
            }

            var venuesToGeocode = await context.Venues
                .Where(v => v.Latitude == null && v.PostCode != null && v.PostCode != "")
                .ToListAsync(ct);
            if (venuesToGeocode.Count > 0)
            {
                var venuePostcodes = venuesToGeocode.Select(v => v.PostCode).Distinct().ToList();
                var venueCoords = await GeocodingService.Instance.BulkGeocodeAsync(venuePostcodes, ct);
                foreach (var venue in venuesToGeocode)
                {
                    var key = venue.PostCode.Trim().ToUpperInvariant();
                    if (venueCoords.TryGetValue(key, out var coords))
                    {
                        venue.Latitude = coords.Item1;
                        venue.Longitude = coords.Item2;
                    }
                }
                // Venues follow the same rules as bands, except that they use the PostCode column.
                await context.SaveChangesAsync(ct);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds Bookings only when it has the old layout, which is detected by Deposit being NOT
    /// NULL while a DepositPaid column exists. The rebuilt table declares Deposit as NULL, so the
    /// check fails on the next run.
    /// </summary>
    private static async Task FixBookingsLegacySchema(SqliteConnection conn)
    {
        bool depositIsNotNull = false;
        bool hasDepositPaidColumn = false;

        await using var pragma = new SqliteCommand("PRAGMA table_info(Bookings)", conn);
        // The reader is closed at the end of this block, before the rebuild runs, so no statement
        // is still reading Bookings when it is renamed and dropped.
        await using (var reader = await pragma.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var colName = reader.GetString(1);
                var notNull = reader.GetInt32(3);

                if (colName.Equals("Deposit", StringComparison.OrdinalIgnoreCase) && notNull == 1)
                    depositIsNotNull = true;

                if (colName.Equals("DepositPaid", StringComparison.OrdinalIgnoreCase))
                    hasDepositPaidColumn = true;
            }
        }

        // Both conditions must hold. If Deposit is nullable, or if there is no DepositPaid column,
        // the table is left untouched.
        if (!depositIsNotNull)
            return;

        if (!hasDepositPaidColumn)
            return;

        // Foreign keys are switched off so that dropping Bookings_Legacy does not act on rows in
        // tables that reference bookings. Ids are copied across unchanged, so those references
        // still match. Columns that the legacy table lacks take their defaults.
        var sql = @"
PRAGMA foreign_keys = OFF;

ALTER TABLE Bookings RENAME TO Bookings_Legacy;

CREATE TABLE ""Bookings"" (
    ""Id""                  INTEGER NOT NULL CONSTRAINT ""PK_Bookings"" PRIMARY KEY AUTOINCREMENT,
    ""BandId""              INTEGER NOT NULL,
    ""VenueId""             INTEGER NOT NULL,
    ""EventDate""           TEXT    NOT NULL,
    ""StartTime""           TEXT    NOT NULL DEFAULT '19:30:00',
    ""EndTime""             TEXT    NOT NULL DEFAULT '23:00:00',
    ""EventName""           TEXT    NOT NULL DEFAULT '',
    ""AgreedFee""           TEXT    NOT NULL DEFAULT '0',
    ""Deposit""             TEXT    NULL,
    ""DepositPaid""         INTEGER NOT NULL DEFAULT 0,
    ""DepositPaidDate""     TEXT    NULL,
    ""FinalPaymentPaid""    INTEGER NOT NULL DEFAULT 0,
    ""FinalPaymentDate""    TEXT    NULL,
    ""Status""              INTEGER NOT NULL DEFAULT 0,
    ""EnquiryDate""         TEXT    NOT NULL DEFAULT '',
    ""ConfirmedDate""       TEXT    NULL,
    ""CancelledDate""       TEXT    NULL,
    ""CancellationReason""  TEXT    NOT NULL DEFAULT '',
    ""SpecialRequirements"" TEXT    NOT NULL DEFAULT '',
    ""Notes""               TEXT    NOT NULL DEFAULT '',
    ""InvoiceSent""         INTEGER NOT NULL DEFAULT 0,
    ""InvoiceSentDate""     TEXT    NULL,
    ""InvoiceNumber""       TEXT    NOT NULL DEFAULT '',
    ArrivalTime             TEXT    NOT NULL DEFAULT '18:00:00',
    CommissionPercent       REAL    NOT NULL DEFAULT 0,
    CommissionPaid          INTEGER NOT NULL DEFAULT 0,
    CommissionPaidDate      TEXT,
    VenuePaidArtiste        INTEGER NOT NULL DEFAULT 0,
    VenuePaidDate           TEXT,
    EnquirySource           INTEGER NOT NULL DEFAULT 0,
    RescheduledFromId       INTEGER,
    CancelledBy             INTEGER NOT NULL DEFAULT 0,
    RefundPayable           INTEGER NOT NULL DEFAULT 0,
    RefundAmount            REAL    NOT NULL DEFAULT 0,
    RefundPaid              INTEGER NOT NULL DEFAULT 0,
    RefundPaidDate          TEXT,
    CONSTRAINT ""FK_Bookings_Bands_BandId""   FOREIGN KEY (""BandId"")   REFERENCES ""Bands""   (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_Bookings_Venues_VenueId"" FOREIGN KEY (""VenueId"")  REFERENCES ""Venues""  (""Id"") ON DELETE RESTRICT
);

-- Only copy the columns that exist in the original legacy table.
-- New columns (ArrivalTime, CommissionPercent, etc.) get their DEFAULT values.
INSERT INTO Bookings (Id, BandId, VenueId, EventDate, StartTime, EndTime, EventName, AgreedFee, Deposit, DepositPaid, DepositPaidDate, FinalPaymentPaid, FinalPaymentDate, Status, EnquiryDate, ConfirmedDate, CancelledDate, CancellationReason, SpecialRequirements, Notes, InvoiceSent, InvoiceSentDate, InvoiceNumber)
SELECT Id, BandId, VenueId, EventDate, StartTime, EndTime, EventName, AgreedFee, Deposit, DepositPaid, DepositPaidDate, FinalPaymentPaid, FinalPaymentDate, Status, EnquiryDate, ConfirmedDate, CancelledDate, CancellationReason, SpecialRequirements, Notes, InvoiceSent, InvoiceSentDate, InvoiceNumber
FROM Bookings_Legacy;

DROP TABLE Bookings_Legacy;

CREATE INDEX IF NOT EXISTS ""IX_Bookings_BandId""    ON ""Bookings"" (""BandId"");
CREATE INDEX IF NOT EXISTS ""IX_Bookings_EventDate"" ON ""Bookings"" (""EventDate"");
CREATE INDEX IF NOT EXISTS ""IX_Bookings_VenueId""   ON ""Bookings"" (""VenueId"");

PRAGMA foreign_keys = ON;
";
        await using var cmd = new SqliteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Repairs BookingSessions when its stored CREATE statement still references Bookings_Legacy,
    /// which happens after the Bookings rebuild has renamed the table.
    /// </summary>
    private static async Task FixBookingSessionsForeignKey(SqliteConnection conn)
    {
        string? createSql = null;
        await using (var check = new SqliteCommand(
            "SELECT sql FROM sqlite_master WHERE type='table' AND name='BookingSessions'", conn))
        {
            // If the table does not exist, ExecuteScalarAsync returns null. The `as string` cast
            // then gives null and the method returns.
            var result = await check.ExecuteScalarAsync();
            createSql = result as string;
        }

        if (createSql is null || !createSql.Contains("Bookings_Legacy"))
            return;

        // Ids are kept, and INSERT OR IGNORE skips any row whose id already exists in a leftover
        // BookingSessions_Fixed table. The new table references Bookings, so the check finds no
        // Bookings_Legacy on later runs.
        var sql = @"
PRAGMA foreign_keys = OFF;

CREATE TABLE IF NOT EXISTS BookingSessions_Fixed (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    BookingId INTEGER NOT NULL,
    SetNumber INTEGER NOT NULL,
    StartTime TEXT    NOT NULL,
    EndTime   TEXT    NOT NULL,
    FOREIGN KEY(BookingId) REFERENCES Bookings(Id) ON DELETE CASCADE
);

INSERT OR IGNORE INTO BookingSessions_Fixed (Id, BookingId, SetNumber, StartTime, EndTime)
SELECT Id, BookingId, SetNumber, StartTime, EndTime FROM BookingSessions;

DROP TABLE BookingSessions;
ALTER TABLE BookingSessions_Fixed RENAME TO BookingSessions;

PRAGMA foreign_keys = ON;
";
        await using var cmd = new SqliteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rebuilds Bands when the legacy IsSoloArtist column is present. The new table leaves out
    /// IsSoloArtist and NumberOfMembers, and once they are gone the check returns early on later
    /// runs.
    /// </summary>
    private static async Task FixBandsLegacySchema(SqliteConnection conn)
    {
        bool hasSoloArtist = false;

        await using var pragma = new SqliteCommand("PRAGMA table_info(Bands)", conn);
        await using (var reader = await pragma.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // The loop stops at the first match, because one column is enough to pick the
                // rebuild.
                if (reader.GetString(1).Equals("IsSoloArtist", StringComparison.OrdinalIgnoreCase))
                {
                    hasSoloArtist = true;
                    break;
                }
            }
        }

        if (!hasSoloArtist)
            return;

        // Members takes NumberOfMembers when it is greater than zero, and otherwise keeps Members.
        // For example, 4 and 1 give 4, while 0 and 3 give 3. A NULL NumberOfMembers fails the `>
        // 0` test, so Members is kept.
        var sql = @"
PRAGMA foreign_keys = OFF;

CREATE TABLE ""Bands_New"" (
    ""Id""               INTEGER NOT NULL CONSTRAINT ""PK_Bands"" PRIMARY KEY AUTOINCREMENT,
    ""Name""             TEXT    NOT NULL,
    ""Moniker""          TEXT    NOT NULL DEFAULT '',
    ""ArtisteType""      INTEGER NOT NULL DEFAULT 2,
    ""ContactPerson""    TEXT    NOT NULL DEFAULT '',
    ""Email""            TEXT    NOT NULL DEFAULT '',
    ""Phone""            TEXT    NOT NULL DEFAULT '',
    ""PhoneAlt""         TEXT    NOT NULL DEFAULT '',
    ""PhoneEmergency""   TEXT    NOT NULL DEFAULT '',
    ""Address""          TEXT    NOT NULL DEFAULT '',
    ""Town""             TEXT    NOT NULL DEFAULT '',
    ""Postcode""         TEXT    NOT NULL DEFAULT '',
    Latitude             REAL,
    Longitude            REAL,
    ""Genre""            TEXT    NOT NULL DEFAULT 'Classic country',
    ""Members""          INTEGER NOT NULL DEFAULT 1,
    ""Rating""           INTEGER NOT NULL DEFAULT 2,
    ""Region""           TEXT    NOT NULL DEFAULT 'Nationwide',
    ""StandardFee""      TEXT    NOT NULL DEFAULT '0',
    ""MinWeekendFee""    REAL    NOT NULL DEFAULT 0,
    ""MinMidWeekFee""    REAL    NOT NULL DEFAULT 0,
    ""PaymentDetails""   TEXT    NOT NULL DEFAULT '',
    ""Equipment""        TEXT    NOT NULL DEFAULT '',
    ""Notes""            TEXT    NOT NULL DEFAULT '',
    ""IsActive""         INTEGER NOT NULL DEFAULT 1,
    ""OnMailingList""    INTEGER NOT NULL DEFAULT 0,
    ""IsVatRegistered""  INTEGER NOT NULL DEFAULT 0,
    ""TobSent""          INTEGER NOT NULL DEFAULT 0,
    TobSentDate          TEXT,
    PreferredContact     INTEGER NOT NULL DEFAULT 0,
    ""GoogleCalendarId"" TEXT    NOT NULL DEFAULT '',
    ""CreatedDate""      TEXT    NOT NULL DEFAULT '',
    RowVersion           INTEGER NOT NULL DEFAULT 0
);

INSERT INTO Bands_New (
    Id, Name, Moniker, ArtisteType, ContactPerson, Email, Phone, PhoneAlt, PhoneEmergency,
    Address, Town, Postcode, Latitude, Longitude,
    Genre, Members, Rating, Region,
    StandardFee, MinWeekendFee, MinMidWeekFee, PaymentDetails,
    Equipment, Notes, IsActive, OnMailingList, IsVatRegistered, TobSent, TobSentDate,
    PreferredContact, GoogleCalendarId, CreatedDate, RowVersion
)
SELECT
    Id, Name, Moniker, ArtisteType, ContactPerson, Email, Phone, PhoneAlt, PhoneEmergency,
    Address, Town, Postcode, Latitude, Longitude,
    Genre,
    CASE WHEN NumberOfMembers > 0 THEN NumberOfMembers ELSE Members END,
    Rating, Region,
    StandardFee, MinWeekendFee, MinMidWeekFee, PaymentDetails,
    Equipment, Notes, IsActive, OnMailingList, IsVatRegistered, TobSent, TobSentDate,
    PreferredContact, GoogleCalendarId, CreatedDate, RowVersion
FROM Bands;

DROP TABLE Bands;
ALTER TABLE Bands_New RENAME TO Bands;

CREATE INDEX IF NOT EXISTS ""IX_Bands_Name"" ON ""Bands"" (""Name"");

PRAGMA foreign_keys = ON;
";
        await using var cmd = new SqliteCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Seeds the chart of accounts only into an empty table, so accounts that the user has added or
    /// removed are not touched on a later start.
    /// </summary>
    private static async Task SeedNominalAccounts(SqliteConnection conn)
    {
        await using var countCmd = new SqliteCommand("SELECT COUNT(*) FROM NominalAccounts", conn);
        var count = (long)await countCmd.ExecuteScalarAsync();

        if (count <= 0)
        {
            // There are 18 accounts: two with category 0 and sixteen with category 1. Each is
            // inserted with IsSystem and IsActive set to 1.
            var accounts = new (string Code, string Name, int Category)[]
            {
                // Income (0)
                ("4000", "Commission Income", 0),
                ("4001", "Sub-Agent Commission Income", 0),
                // Expenses (1)
                ("7001", "Directors/Owner Drawings", 1),
                ("7100", "Rent", 1),
                ("7200", "Insurance", 1),
                ("7300", "Telephone & Internet", 1),
                ("7400", "Travel & Subsistence", 1),
                ("7500", "Office Supplies", 1),
                ("7501", "Postage", 1),
                ("7502", "Printing", 1),
                ("7504", "Stationery", 1),
                ("7600", "Advertising & Marketing", 1),
                ("7700", "Professional Fees", 1),
                ("7800", "Bank Charges", 1),
                ("7900", "Subscriptions & Memberships", 1),
                ("8000", "Entertainment", 1),
                ("8100", "Motor Expenses", 1),
                ("8200", "Repairs & Maintenance", 1),
            };

            foreach (var (code, name, cat) in accounts)
            {
                // Type is not set here, so it takes its column default. The update in MigrateAsync
                // then changes it for expense accounts.
                string sql = "INSERT INTO NominalAccounts (Code, Name, Category, IsSystem, IsActive) VALUES (@code, @name, @cat, 1, 1)";
                await using var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@cat", cat);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Gives venues that have no postcode a postcode chosen from their city, using a fixed table of
    /// cities. The result is only a place to start geocoding from.
    /// </summary>
    private static async Task BackfillVenuePostcodes(SqliteConnection conn)
    {
        // The comparer ignores case, so "leeds" and "LEEDS" both match the "Leeds" entry.
        var cityPostcodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["London"] = "SW1A 1AA",
            ["Manchester"] = "M1 1AD",
            ["Birmingham"] = "B2 4QA",
            ["Bristol"] = "BS1 4DJ",
            ["Leeds"] = "LS1 5DL",
            ["Liverpool"] = "L1 8JF",
            ["Glasgow"] = "G1 1XQ",
            ["Edinburgh"] = "EH1 1RE",
            ["Cardiff"] = "CF10 1EP",
            ["Newcastle"] = "NE1 7RU",
            ["Sheffield"] = "S1 2BJ",
            ["Nottingham"] = "NG1 5FW",
            ["Cambridge"] = "CB2 1TN",
            ["Oxford"] = "OX1 1BX",
            ["York"] = "YO1 7HG",
            ["Plymouth"] = "PL1 1EA",
            ["Southampton"] = "SO14 7DU",
            ["Brighton"] = "BN1 1AE",
            ["Reading"] = "RG1 1AZ",
            ["Milton Keynes"] = "MK9 2HP",
            ["Leicester"] = "LE1 5AR",
            ["Coventry"] = "CV1 1FY",
            ["Derby"] = "DE1 0FD",
            ["Stoke"] = "ST1 1PS",
            ["Preston"] = "PR1 2HE",
            ["Wolverhampton"] = "WV1 1HB",
            ["Hull"] = "HU1 3EA",
            ["Burnley"] = "BB11 1BH",
            ["Grimsby"] = "DN31 1ED",
            ["Blackpool"] = "FY1 1AN",
            ["Sunderland"] = "SR1 1BA",
            ["Swansea"] = "SA1 1DP",
            ["Blackburn"] = "BB1 7JD",
            ["Rochdale"] = "OL16 1AE",
            ["Rotherham"] = "S60 1QY",
            ["Darlington"] = "DL1 1SJ",
            ["Hastings"] = "TN34 1RL",
            ["Wigan"] = "WN1 1YF",
            ["Nuneaton"] = "CV11 4BE",
            ["Gillingham"] = "ME7 1HY",
            ["Southport"] = "PR8 1DA",
            ["Solihull"] = "B91 3SX",
            ["Gateshead"] = "NE8 1EP",
            ["Huddersfield"] = "HD1 1AB",
            ["Bolton"] = "BL1 1AP",
            ["Crawley"] = "RH10 1HZ",
            ["Maidstone"] = "ME14 1HP",
            ["Doncaster"] = "DN1 1AB",
            ["Stockport"] = "SK1 1EB",
            ["Walsall"] = "WS1 1TP"
        };

        // Ids and cities are read into a list first, so that the updates run after the reader has
        // been closed.
        var venuesToFix = new List<(long Id, string City)>();
        // Only venues with no latitude, no postcode and a non-empty city are taken. Rows with a
        // NULL City are also left out, because `City != ''` is not true for NULL.
        await using (var sel = new SqliteCommand(
            "SELECT Id, City FROM Venues WHERE Latitude IS NULL AND City != '' AND (PostCode IS NULL OR PostCode = '')", conn))
        await using (var reader = await sel.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                venuesToFix.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        if (venuesToFix.Count == 0)
            return;

        foreach (var (id, city) in venuesToFix)
        {
            // The city is trimmed before lookup, so " Leeds " matches. A venue whose city is not
            // in the table keeps an empty postcode and is selected again on every run.
            if (!cityPostcodes.TryGetValue(city.Trim(), out var pc))
                continue;

            // Its latitude stays null, so GeocodeAllAsync will geocode the new postcode.
            await using var upd = new SqliteCommand(
                "UPDATE Venues SET PostCode = @postcode WHERE Id = @id", conn)
            { Parameters = { new SqliteParameter("@postcode", pc), new SqliteParameter("@id", id) } };
            await upd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Fills every venue whose phone is empty or NULL with a generated number. Once all venues have
    /// a number, the query finds none and the method returns.
    /// </summary>
    private static async Task BackfillVenuePhoneNumbers(SqliteConnection conn)
    {
        var venueIds = new List<long>();
        await using (var sel = new SqliteCommand(
            "SELECT Id FROM Venues WHERE VenuePhone = '' OR VenuePhone IS NULL", conn))
        await using (var reader = await sel.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                venueIds.Add(reader.GetInt64(0));
        }

        if (venueIds.Count == 0)
            return;

        // A fixed seed gives the same sequence of numbers on each run of the same runtime. The
        // numbers a venue gets depend on its place in the query result.
        var rng = new Random(99);
        foreach (var id in venueIds)
        {
            // Next excludes its upper bound, so area runs from 200 to 998 and num runs from 100000
            // to 999998. For example, area 345 and num 123456 give "01345 123456".
            var area = rng.Next(200, 999);
            var num = rng.Next(100000, 999999);
            var phone = $"01{area} {num}";
            
            await using var upd = new SqliteCommand(
                "UPDATE Venues SET VenuePhone = @phone WHERE Id = @id", conn)
            { Parameters = { new SqliteParameter("@phone", phone), new SqliteParameter("@id", id) } };
            await upd.ExecuteNonQueryAsync();
        }
    }
}
