using Microsoft.Data.Sqlite;
using System.Reflection;

namespace CyroTec.Services;

/// <summary>
/// SQLite database service for the CyroTec app.
/// Handles table creation, schema migrations, and database operations.
/// </summary>
public partial class DatabaseService
{
    private static readonly object _lock = new();

    /// <summary>
    /// Marks a portion of past bookings as paid to the artiste with realistic
    /// payment dates. Older events are more likely to be paid (~80% of events over a
    /// month old, ~40% of events a week-to-a-month old). Idempotent: skips if any
    /// bookings already have ArtistePaid set.
    /// </summary>
    private static async Task SeedArtistePaymentData(SqliteConnection conn)
    {
        // This is the idempotency guard: a single paid booking is enough to skip the whole
        // seeding.
        await using var checkCmd = new SqliteCommand("SELECT COUNT(*) FROM Bookings WHERE ArtistePaid = 1", conn);
        if ((long)(await checkCmd.ExecuteScalarAsync())! > 0) return;

        // The fixed seed makes the same bookings get picked, with the same dates, every time this
        // runs against the same data. Random numbers are drawn only for events over a week old, so
        // changing the branch order or the query order changes which rows are marked.
        var rng = new Random(99);

        // DISTINCT is needed because the join to BookingSubAgents returns one row per sub-agent.
        // Only bookings with at least one sub-agent and Status 2 or 3 are considered.
        await using var selectCmd = new SqliteCommand(@"
                SELECT DISTINCT b.Id, b.EventDate
                FROM Bookings b
                INNER JOIN BookingSubAgents bsa ON bsa.BookingId = b.Id
                WHERE b.Status IN (2, 3)
                ORDER BY b.EventDate", conn);
        var bookings = new List<(long Id, DateTime EventDate)>();
        await using (var reader = await selectCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var id = reader.GetInt64(0);
                // Rows whose EventDate does not parse are left out, so they are never marked paid.
                if (DateTime.TryParse(reader.GetString(1), out var d))
                    bookings.Add((id, d));
            }
        }
        if (bookings.Count == 0) return;

        // All updates share one transaction, so either every chosen booking is marked or none is.
        await using var transaction = conn.BeginTransaction();
        foreach (var (bookingId, eventDate) in bookings)
        {
            // Future events give a negative daysAgo, and events seven days old or newer fall into
            // the final branch, so they are never marked paid.
            var daysAgo = (DateTime.Today - eventDate.Date).TotalDays;
            // Older events are far more likely to have been paid
            bool paid = daysAgo > 30 ? rng.Next(100) < 80 : daysAgo > 7 ? rng.Next(100) < 40 : false;
            if (!paid) continue;

            // The payment lands 7 to 21 days after the event. For an event 10 days ago with an
            // offset of 21, the date would be 11 days in the future, so it is clamped to today.
            var paidDate = eventDate.AddDays(7 + rng.Next(15));
            if (paidDate > DateTime.Today) paidDate = DateTime.Today;

            await using var updateCmd = new SqliteCommand(@"
                    UPDATE Bookings SET ArtistePaid = 1, ArtistePaidDate = @paidDate
                    WHERE Id = @id", conn, transaction);
            updateCmd.Parameters.AddWithValue("@id", bookingId);
            updateCmd.Parameters.AddWithValue("@paidDate", paidDate.ToString("yyyy-MM-dd"));
            await updateCmd.ExecuteNonQueryAsync();
        }
        transaction.Commit();
    }

    private static readonly string[] EventNameTemplates = new[]
    {
        "{0} Country Night",
        "Live Music at {0}",
        "{1} Live",
        "Country & Western Evening",
        "Saturday Night Country",
        "Friday Night Special",
        "Live Country at {0}",
        "{1} at {0}",
        "Country Music Night",
        "Honky Tonk Evening",
        "Barn Dance Night",
        "Nashville Nights at {0}",
        "Country Classics with {1}",
        "Western Swing Night",
        "Line Dance & Live Music",
        "Acoustic Country Evening",
        "Country Rock Night",
        "{0} presents {1}",
        "The Big Country Show",
        "Sunday Country Session"
    };

    private static readonly string[] CancellationReasons = new[]
    {
        "Venue double-booked",
        "Band unavailable due to illness",
        "Low ticket sales",
        "Venue closed for refurbishment",
        "Weather warning",
        "Scheduling conflict",
        "Personal reasons",
        "Venue management change",
        "Insufficient bookings",
        "Equipment failure"
    };

    /// <summary>
    /// Loads band records from an embedded CSV resource into the Bands table.
    /// Only inserts if the Bands table is currently empty.
    /// </summary>
    private static async Task SeedBandsFromCsv(SqliteConnection conn)
    {
        await using var countCmd = new SqliteCommand("SELECT COUNT(*) FROM Bands", conn);
        // Seeding runs only into an empty table, so rerunning it never adds duplicate bands.
        if ((long)(await countCmd.ExecuteScalarAsync())! > 0) return;

        var lines = ReadEmbeddedCsv("SampleData.Bands.csv");
        if (lines == null || lines.Count < 2) return;

        // Columns that are not in the CSV get fixed defaults, with Region set to 'Nationwide'.
        // That region is among the keys BackfillBandPostcodes knows.
        const string insertSql = @"
                INSERT INTO Bands (
                    Name, ArtisteType, ContactPerson, Email, Phone, Address,
                    Genre, Members, StandardFee, Equipment, Notes, IsActive, CreatedDate,
                    Moniker, PhoneAlt, PhoneEmergency, Town, Postcode, Region,
                    PaymentDetails, GoogleCalendarId,
                    Rating, MinWeekendFee, MinMidWeekFee,
                    OnMailingList, IsVatRegistered, TobSent, PreferredContact, RowVersion
                ) VALUES (
                    @name, @artisteType, @contact, @email, @phone, @address,
                    @genre, @members, @fee, @equipment, @notes, @active, @created,
                    '', '', '', '', '', 'Nationwide',
                    '', '',
                    2, 0, 0,
                    0, 0, 0, 0, 0
                )";

        int inserted = 0;
        for (int i = 1; i < lines.Count; i++)
        {
            var fields = ParseCsvLine(lines[i]);
            // Rows with fewer than 14 fields are skipped silently. Column 0 is never read, and
            // extra columns are ignored.
            if (fields.Length < 14) continue;

            bool isSoloOrGuitar = string.Equals(fields[2], "True", StringComparison.OrdinalIgnoreCase);
            int memberCount = int.TryParse(fields[8], out var m) ? m : 1;
            // A "True" in column 2 gives Solo. Otherwise exactly two members gives Duo and any
            // other count gives Group. An unparseable member count becomes 1 and so gives Group.
            int artisteType = isSoloOrGuitar ? (int)Models.ArtisteType.Solo : (memberCount == 2 ? (int)Models.ArtisteType.Duo : (int)Models.ArtisteType.Group);

            await using var cmd = new SqliteCommand(insertSql, conn);
            cmd.Parameters.AddWithValue("@name", fields[1]);
            cmd.Parameters.AddWithValue("@artisteType", artisteType);
            cmd.Parameters.AddWithValue("@contact", fields[3]);
            cmd.Parameters.AddWithValue("@email", fields[4]);
            cmd.Parameters.AddWithValue("@phone", fields[5]);
            cmd.Parameters.AddWithValue("@address", fields[6]);
            cmd.Parameters.AddWithValue("@genre", fields[7]);
            cmd.Parameters.AddWithValue("@members", memberCount);
            // A fee that fails to parse is stored as 0 rather than rejecting the row. Parsing uses
            // the current culture.
            cmd.Parameters.AddWithValue("@fee", decimal.TryParse(fields[9], out var f) ? f : 0m);
            cmd.Parameters.AddWithValue("@equipment", fields[10]);
            cmd.Parameters.AddWithValue("@notes", fields[11]);
            cmd.Parameters.AddWithValue("@active", string.Equals(fields[12], "True", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@created", fields[13]);
            await cmd.ExecuteNonQueryAsync();
            inserted++;
        }
    }

    /// <summary>
    /// Loads venue records from an embedded CSV resource into the Venues table.
    /// Only inserts if the Venues table is currently empty.
    /// </summary>
    private static async Task SeedVenuesFromCsv(SqliteConnection conn)
    {
        await using var countCmd = new SqliteCommand("SELECT COUNT(*) FROM Venues", conn);
        // Seeding runs only into an empty Venues table, so existing venues are never duplicated.
        if ((long)(await countCmd.ExecuteScalarAsync())! > 0) return;

        var lines = ReadEmbeddedCsv("SampleData.Venues.csv");
        if (lines == null || lines.Count < 2) return;

        // Playing times, arrival and set-up times, and the other venue columns missing from the
        // CSV are filled with fixed defaults.
        const string insertSql = @"
                INSERT INTO Venues (
                    Name, Address, City, PostCode, ContactPerson, Email, Phone,
                    Capacity, HasPASystem, HasStage, HasParking,
                    Facilities, VenueType, Notes, IsActive, CreatedDate,
                    Region, VenuePhone, ContactSalute, ContactAddress, PhoneAlt,
                    PlayingFrom, PlayingTo, ArrivalAfter, SetUpBy,
                    BreaksAllowed, BreakTimes, Frequency, Style, Type, Payment, ContractInfo,
                    Budget, OnCCList, PreferredContact, RowVersion
                ) VALUES (
                    @name, @address, @city, @postcode, @contact, @email, @phone,
                    @capacity, @pa, @stage, @parking,
                    @facilities, @venueType, @notes, @active, @created,
                    '', '', '', '', '',
                    '20:00:00', '23:00:00', '17:00:00', '19:30:00',
                    'None', '', '', 'Across the Board', 'Open', 'Bank', '',
                    0, 0, 0, 0
                )";

        int inserted = 0;
        for (int i = 1; i < lines.Count; i++)
        {
            var fields = ParseCsvLine(lines[i]);
            // Venue rows need at least 17 fields. Column 0 is never read, as with bands.
            if (fields.Length < 17) continue;

            await using var cmd = new SqliteCommand(insertSql, conn);
            cmd.Parameters.AddWithValue("@name", fields[1]);
            cmd.Parameters.AddWithValue("@address", fields[2]);
            cmd.Parameters.AddWithValue("@city", fields[3]);
            cmd.Parameters.AddWithValue("@postcode", fields[4]);
            cmd.Parameters.AddWithValue("@contact", fields[5]);
            cmd.Parameters.AddWithValue("@email", fields[6]);
            cmd.Parameters.AddWithValue("@phone", fields[7]);
            // A capacity that fails to parse is stored as 0, and any boolean column other than
            // "True" (in any case) is stored as 0.
            cmd.Parameters.AddWithValue("@capacity", int.TryParse(fields[8], out var cap) ? cap : 0);
            cmd.Parameters.AddWithValue("@pa", string.Equals(fields[9], "True", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@stage", string.Equals(fields[10], "True", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@parking", string.Equals(fields[11], "True", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@facilities", fields[12]);
            cmd.Parameters.AddWithValue("@venueType", fields[13]);
            cmd.Parameters.AddWithValue("@notes", fields[14]);
            cmd.Parameters.AddWithValue("@active", string.Equals(fields[15], "True", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@created", fields[16]);
            await cmd.ExecuteNonQueryAsync();
            inserted++;
        }
    }

    /// <summary>
    /// Parses a single CSV line, respecting double-quoted fields that may contain
    /// embedded commas. Quotes within quoted fields are escaped by doubling them ("").
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var tokens = new List<string>();
        bool inQuotes = false;
        var sb = new System.Text.StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote becomes one literal quote. Otherwise a quote only
                // toggles quoted mode and is not kept. For example, a,"b,c","d""e" parses to [a]
                // [b,c] [d"e].
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == ',' && !inQuotes)
            {
                tokens.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }
        // The last field is always added, so an empty line yields one empty token and a trailing
        // comma yields an empty final field.
        tokens.Add(sb.ToString());
        return tokens.ToArray();
    }

    /// <summary>
    /// Reads an embedded resource file and splits it into trimmed, non-empty lines.
    /// Tries the raw name first, then with the default namespace prefix.
    /// </summary>
    private static List<string>? ReadEmbeddedCsv(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Fall back to the default-namespaced name, then a case-insensitive search.
        var stream = assembly.GetManifestResourceStream(resourceName)
                  ?? assembly.GetManifestResourceStream("CyroTec." + resourceName);

        if (stream == null)
        {
            // A bare name is given a leading dot, so "Bands" cannot match a resource such as
            // "OtherBands". The first name that matches, ignoring case, wins.
            var suffix = resourceName.Contains('.') ? resourceName : "." + resourceName;
            var matched = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (matched != null)
                stream = assembly.GetManifestResourceStream(matched);
        }

        if (stream == null) return null;

        using (stream)
        using (var reader = new StreamReader(stream))
        {
            // Trim strips the '\r' left over from CRLF endings, and blank lines are dropped. Index
            // 0 is therefore always the header row, which the seeders skip.
            return reader.ReadToEnd()
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrEmpty(l))
                .ToList();
        }
    }

    /// <summary>
    /// Executes an ALTER TABLE statement, silently ignoring errors when the
    /// column already exists (duplicate column name).
    /// </summary>
    private static async Task AddColumnIfMissing(SqliteConnection conn, string alterSql)
    {
        try
        {
            await using var cmd = new SqliteCommand(alterSql, conn);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqliteException ex) when (ex.Message.Contains("duplicate column"))
        {
            // Column already exists — safe to ignore
        }
    }

    /// <summary>
    /// Backfills the SyncId column for any rows that have an empty SyncId.
    /// This ensures existing records get GUIDs after the column is added.
    /// </summary>
    private static async Task BackfillSyncIds(SqliteConnection conn, string tableName)
    {
        // Closing brackets are doubled so the name stays inside the [..] identifier quoting. Only
        // the table name is interpolated; the values are passed as parameters.
        var safeTableName = tableName.Replace("]", "]]");

        // Get IDs that need backfilling
        var selectCmd = new SqliteCommand($"SELECT Id FROM [{safeTableName}] WHERE SyncId = '' OR SyncId IS NULL", conn);
        var ids = new List<int>();
        // The reader is fully drained and closed before any UPDATE runs, so the rows are not
        // modified while they are being read.
        await using (selectCmd)
        await using (var reader = await selectCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                ids.Add(reader.GetInt32(0));
        }

        if (ids.Count == 0) return;

        foreach (var id in ids)
        {
            // Upper case, as Microsoft.Data.Sqlite writes a Guid, so SyncId lookups match.
            // Each row gets its own GUID in its own statement, with no transaction. If a run is
            // interrupted, the rows already updated keep their SyncId, and the next run fills in
            // only the rest.
            var updateCmd = new SqliteCommand($"UPDATE [{safeTableName}] SET SyncId = @syncId WHERE Id = @id", conn);
            await using (updateCmd)
            {
                updateCmd.Parameters.AddWithValue("@syncId", Guid.NewGuid().ToString().ToUpperInvariant());
                updateCmd.Parameters.AddWithValue("@id", id);
                await updateCmd.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Populates the Postcode from the Region field for any bands that have a
    /// Region but no Postcode or coordinates stored yet, clearing their coordinates.
    /// Acts as a safety net in case some rows were inserted without postcode data.
    /// </summary>
    private static async Task BackfillBandPostcodes(SqliteConnection conn)
    {
        var postcodes = new Dictionary<string, string[]>
        {
            ["Nationwide"]   = new[] { "WC2N 5DU", "M2 5BQ",  "B2 4QA",  "LS1 5DL", "EH1 1RE" },
            ["London"]       = new[] { "EC1A 1BB", "W1D 3AF", "SE1 7PB", "N1 9GU",  "SW1V 1QT", "E1 6AN",  "NW1 2DB",  "WC1E 6BT" },
            ["South East"]   = new[] { "BN1 1AE",  "GU1 4QS", "RG1 1AZ", "ME14 1HP", "CT1 2HU", "TN1 1YB",  "PO1 2AH",  "OX1 1BX"  },
            ["South West"]   = new[] { "BS1 4DJ",  "EX1 1SR", "PL1 1EA", "BA1 5BG",  "GL1 2RN", "TR1 1ED",  "TA1 3XZ",  "DT1 1JJ"  },
            ["South"]        = new[] { "SO14 7DU", "PO6 3EN", "BH1 1BA", "SP1 1EJ",  "GU14 7JF","SL1 1EL",  "RH1 1QA",  "HP1 1BB"  },
            ["Home Counties"]= new[] { "AL1 3JE",  "CM1 1JR", "HP20 1UA","LU1 2PL",  "SG1 1XN", "WD17 2NJ", "MK9 2HP",  "EN1 1TH"  },
            ["East Anglia"]  = new[] { "NR1 3JD",  "IP1 3QH", "CB2 1TN", "PE1 1LT",  "CO1 1PJ", "NR26 8BT", "IP33 1SN", "PE30 1ET" },
            ["Midlands"]     = new[] { "B1 1RS",   "NG1 5FW", "LE1 5AR", "CV1 1FY",  "DE1 0FD", "ST1 1PS",  "WV1 1HB",  "DY1 1HR"  },
            ["North West"]   = new[] { "M1 1AD",   "L1 8JF",  "PR1 2HE", "WA1 1AF",  "WN1 1YF", "BL1 1AP",  "SK1 1EB",  "CH1 1RE"  },
            ["North East"]   = new[] { "NE1 7RU",  "SR1 1BA", "DL1 1SJ", "TS1 1AD",  "HU1 3EA", "DN1 1AB",  "HG1 5AW",  "DH1 3NJ"  },
            ["Scotland"]     = new[] { "EH1 1RE",  "G1 1XQ",  "AB10 1AN","DD1 4BJ",  "KY1 1LN", "FK1 1RE",  "IV1 1EP",  "PA1 2BE"  },
            ["Wales"]        = new[] { "CF10 1EP", "SA1 1DP", "LL57 1DQ","NP20 1AA", "SY23 1DE","LD1 5DL", "CF44 0EL", "SA31 1BS" },
        };

        // Collect bands needing backfill, cycling through postcodes per row
        var pending = new List<(long Id, string Region)>();
        // Region != '' also excludes NULL regions, because a comparison with NULL is never true.
        // Bands that already have a postcode are left alone, whatever their coordinates.
        var selectCmd = new SqliteCommand(@"SELECT Id, Region FROM Bands
                  WHERE Region != ''
                    AND (Postcode IS NULL OR Postcode = '')", conn);
        await using (selectCmd)
        await using (var reader = await selectCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                pending.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        if (pending.Count == 0) return;

        for (int i = 0; i < pending.Count; i++)
        {
            var (bandId, region) = pending[i];
            // Regions not in the table, including different casing, fall back to the Nationwide
            // list.
            if (!postcodes.TryGetValue(region, out var codes))
                codes = postcodes["Nationwide"];
            // The index counts across all pending bands, not per region, so a region's postcodes
            // are not taken in order from its first entry. For example, a London band at i = 9
            // gets codes[9 % 8] = "W1D 3AF".
            var postcode = codes[i % codes.Length];

            // Latitude and Longitude are reset on every updated row, so the stored coordinates
            // never disagree with the new postcode.
            await using var updateCmd = new SqliteCommand(
                "UPDATE Bands SET Postcode = @postcode, Latitude = NULL, Longitude = NULL WHERE Id = @id", conn);
            updateCmd.Parameters.AddWithValue("@postcode", postcode);
            updateCmd.Parameters.AddWithValue("@id", bandId);
            await updateCmd.ExecuteNonQueryAsync();
        }
    }
}
