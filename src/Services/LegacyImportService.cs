/*
 * Imports a set of legacy CSV exports into the SQLite database through the EF Core context: agents
 * and sub-agents, artistes, venues and bookings, optionally wiping earlier data first. The entry
 * point runs the steps in a fixed order because each later step uses the old-to-new id maps the
 * earlier ones return. Bookings are kept only when their artiste and venue were imported, and
 * their agent links are resolved through the two agent maps. Every step reads its CSV with a small
 * quote-aware reader, looks columns up by header name, and converts free text such as money,
 * dates, times, types and ratings with the helpers at the bottom. Before any row is written, the
 * Bands table is brought to the shape the Band model needs, and it is rebuilt when an older
 * member-count column is still present.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Services;

/// <summary>
/// Keeps no mutable state of its own: each import gets a fresh context, and the id maps live only
/// for that one call.
/// </summary>
public static class LegacyImportService
{
    // ── Public entry point ────────────────────────────────────────────────────

    public static async Task<ImportResult> ImportLegacyDataAsync(
        string csvFolder, bool clearExisting, Action<string>? onProgress = null)
    {
        // Each step adds its counts and warnings to this one object, which is handed back to the
        // caller at the end.
        var result = new ImportResult();
        // One context serves every step and is disposed in the finally block, whether the import
        // finishes or throws; a null context stops the import before anything is touched.
        var context = DatabaseService.Instance.GetContext()
            ?? throw new InvalidOperationException("Could not create database context.");
        try
        {

        // ── Optional wipe ─────────────────────────────────────────────────────
        if (clearExisting)
        {
            // Progress text is sent before each step so a caller can show which step is running; a
            // null callback just skips these messages.
            onProgress?.Invoke("Clearing existing data...");
            // Clear all data tables — child records before their parents
            var conn = (SqliteConnection)context.Database.GetDbConnection();
            // The wipe runs raw SQL on the context's own connection; it is opened here and left
            // open, so the schema step that follows finds it already open.
            await conn.OpenAsync();
            // Foreign keys are switched off for the wipe so rows can go even while other tables
            // still point at them, and they are switched back on once every statement has run.
            using (var pragma = new SqliteCommand("PRAGMA foreign_keys = OFF", conn))
                await pragma.ExecuteNonQueryAsync();
            using (var cmd = new SqliteCommand("", conn))
            {
                // Rows that point at others are removed before the rows they point at. Only
                // documents tied to a band or venue are deleted, and portal users are kept but
                // unlinked from their band and venue, so they survive the removal of Bands and
                // Venues.
                var tables = new[]
                {
                    "DELETE FROM BookingReviews",
                    "DELETE FROM BookingSessions",
                    "DELETE FROM BookingSubAgents",
                    "DELETE FROM ArtisteUnavailableDates",
                    "DELETE FROM VenueBookingRequests",
                    "DELETE FROM Documents WHERE BandId IS NOT NULL OR VenueId IS NOT NULL",
                    "DELETE FROM Bookings",
                    "DELETE FROM Events",
                    "UPDATE PortalUsers SET BandId = NULL, VenueId = NULL",
                    "DELETE FROM Bands",
                    "DELETE FROM Venues",
                    "DELETE FROM SubAgents",
                };
                foreach (var sql in tables)
                {
                    // Only a missing-table error is ignored, so a database lacking one of these
                    // tables still has the rest wiped; any other SQL error ends the import.
                    try { cmd.CommandText = sql; await cmd.ExecuteNonQueryAsync(); }
                    catch (SqliteException ex) when (ex.Message.Contains("no such table")) { /* skip */ }
                }
            }
            using (var pragma = new SqliteCommand("PRAGMA foreign_keys = ON", conn))
                await pragma.ExecuteNonQueryAsync();
        }

        // ── Ensure Bands table is clean ───────────────────────────────────────────
        await EnsureBandsSchemaClean(context);

        // ── Import Agents ────────────────────────────────────────────────────
        onProgress?.Invoke("Importing agents...");
        // Both agent files are written to the SubAgents table, but each gets its own map because
        // their old ids come from separate files and can overlap; bookings resolve AG_ID through
        // the first map and SAG_ID through the second.
        var agentIdMap  = await ImportAgentsAsync(context, csvFolder, "agents.csv",    "AG_",  result);
        onProgress?.Invoke("Importing sub-agents...");
        var subAgIdMap  = await ImportAgentsAsync(context, csvFolder, "subagents.csv", "SAG_", result);

        // ── Import Bands ─────────────────────────────────────────────────────
        onProgress?.Invoke("Importing artistes...");
        // A missing artistes file gives an empty map, and every booking is then skipped with a
        // warning.
        var artOldToNew = await ImportArtistesAsync(context, csvFolder, result);

        // ── Import Venues ────────────────────────────────────────────────────
        onProgress?.Invoke("Importing venues...");
        var venOldToNew = await ImportVenuesAsync(context, csvFolder, result);

        // ── Import Bookings ──────────────────────────────────────────────────
        onProgress?.Invoke("Importing bookings...");
        // Bookings go last because they need all four id maps built above.
        await ImportBookingsAsync(context, csvFolder,
            artOldToNew, venOldToNew,
            agentIdMap, subAgIdMap, result);

        onProgress?.Invoke("Import complete.");
        // Each step saves on its own, so if a later step throws, the rows saved by the earlier
        // steps stay in the database.
        return result;

        }
        finally { context.Dispose(); }
    }

    // ── Agent import ──────────────────────────────────────────────────────────

    private static async Task<Dictionary<int, int>> ImportAgentsAsync(
        EventsDbContext context, string csvFolder, string fileName,
        string prefix, ImportResult result)
    {
        // Maps the legacy id column to the database Id given on save; a missing file returns it
        // empty and is not treated as an error.
        var oldToNew = new Dictionary<int, int>();
        var path = Path.Combine(csvFolder, fileName);
        if (!File.Exists(path)) return oldToNew;

        // The first line gives the headers, and BuildIndex lets every column lookup below work by
        // name, ignoring case.
        var (headers, rows) = ReadCsv(path);
        var idx = BuildIndex(headers);

        var entities = new List<SubAgent>();
        foreach (var row in rows)
        {
            int oldId  = GetInt(row, idx, prefix + "ID");
            var name   = GetStr(row, idx, prefix + "NAME");
            // Rows without a name are dropped; the second pass below applies the same rule so both
            // passes stay in step.
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Notes gather the notes column, the extra phones, the cheque payee and two flags, one
            // per line; for example notes "Prefers email", a TEL2 value and CCLIST "yes" give
            // three lines: the notes, "Tel 2: …" and "On CC list".
            var notesParts = new List<string>();
            var notes1     = GetStr(row, idx, prefix + "NOTES");
            if (!string.IsNullOrWhiteSpace(notes1)) notesParts.Add(notes1);
            var tel2 = GetStr(row, idx, prefix + "TEL2");
            if (!string.IsNullOrWhiteSpace(tel2)) notesParts.Add("Tel 2: " + tel2);
            var tel3 = GetStr(row, idx, prefix + "TEL3");
            if (!string.IsNullOrWhiteSpace(tel3)) notesParts.Add("Tel 3: " + tel3);
            var tel4 = GetStr(row, idx, prefix + "TEL4");
            if (!string.IsNullOrWhiteSpace(tel4)) notesParts.Add("Tel 4: " + tel4);
            var chq  = GetStr(row, idx, prefix + "CHQ");
            if (!string.IsNullOrWhiteSpace(chq)) notesParts.Add("Cheque payable to: " + chq);
            var cc   = GetBool(row, idx, prefix + "CCLIST");
            if (cc)  notesParts.Add("On CC list");
            var vat  = GetBool(row, idx, prefix + "VAT");
            if (vat) notesParts.Add("VAT registered");

            // SAG_SUB is read only for the sub-agent file; the agent file skips it.
            if (prefix == "SAG_")
            {
                var sub = GetStr(row, idx, "SAG_SUB");
                if (!string.IsNullOrWhiteSpace(sub)) notesParts.Add("Works with: " + sub);
            }

            var notes   = string.Join("\n", notesParts);
            // No email column is read: the email is the first address-shaped text found in the
            // joined notes, or empty if there is none.
            var email   = ExtractEmail(notes);
            // Blank address parts are dropped before joining, so no empty segments appear between
            // the commas.
            var address = ConcatAddress(
                GetStr(row, idx, prefix + "AD1"),
                GetStr(row, idx, prefix + "AD2"),
                GetStr(row, idx, prefix + "TOWN"),
                GetStr(row, idx, prefix + "COUNTY"),
                GetStr(row, idx, prefix + "PCODE"));

            // IsActive is true only when the column reads true, 1 or yes, so a missing ACTIVE
            // column imports every agent as inactive.
            var entity = new SubAgent
            {
                Name           = name,
                Moniker        = GetStr(row, idx, prefix + "SALUTE"),
                ContactPerson  = GetStr(row, idx, prefix + "CON"),
                Phone          = GetStr(row, idx, prefix + "TEL1"),
                Email          = email,
                Address        = address,
                Notes          = notes,
                IsActive       = GetBool(row, idx, prefix + "ACTIVE"),
                CreatedDate    = DateTime.Now
            };
            entities.Add(entity);
        }

        // One SaveChangesAsync covers every row, after which EF Core has filled each entity's
        // generated Id used by the map below.
        context.SubAgents.AddRange(entities);
        await context.SaveChangesAsync();

        // Build old→new map (matched by row order — AddRange preserves order)
        int newIdx = 0;
        // The nth named row pairs with entities[n]: rows named A, blank, B map A to entities[0]
        // and B to entities[1]. A repeated old id keeps the Id of its last row, and an id that
        // doesn't parse is stored under key 0.
        foreach (var row in rows)
        {
            int oldId = GetInt(row, idx, prefix + "ID");
            var name  = GetStr(row, idx, prefix + "NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Guards the index so the pairing can never read past the saved list.
            if (newIdx < entities.Count)
            {
                oldToNew[oldId] = entities[newIdx].Id;
                newIdx++;
            }
        }

        // Added rather than assigned because this method runs twice, once per agent file, and both
        // runs share this one counter.
        result.SubAgentsImported += entities.Count;
        return oldToNew;
    }

    // ── Artiste import ────────────────────────────────────────────────────────

    private static async Task<Dictionary<int, int>> ImportArtistesAsync(
        EventsDbContext context, string csvFolder, ImportResult result)
    {
        var oldToNew = new Dictionary<int, int>();
        var path = Path.Combine(csvFolder, "artistes.csv");
        // Without artistes.csv no bands are added and the empty map makes every booking fail its
        // artiste lookup.
        if (!File.Exists(path)) return oldToNew;

        var (headers, rows) = ReadCsv(path);
        var idx = BuildIndex(headers);

        var entities = new List<Band>();
        foreach (var row in rows)
        {
            // The old id is not needed in this pass; rows are skipped only on a blank name,
            // matching the pairing pass below.
            int oldId = GetInt(row, idx, "ART_ID");
            var name  = GetStr(row, idx, "ART_NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Build Notes from multiple sources
            var noteParts = new List<string>();
            // Notes hold the notes column plus the fourth phone, which has no field of its own on
            // Band.
            var artNotes = GetStr(row, idx, "ART_NOTES");
            if (!string.IsNullOrWhiteSpace(artNotes)) noteParts.Add(artNotes);
            var artTel4  = GetStr(row, idx, "ART_CON_TEL4");
            if (!string.IsNullOrWhiteSpace(artTel4)) noteParts.Add("Tel 4: " + artTel4);
            var notes    = string.Join("\n", noteParts);
            // As for agents, the email comes only from the notes text.
            var email    = ExtractEmail(notes);

            // Street lines go into Address, and town plus county are joined into Town, e.g.
            // "Leeds, West Yorkshire"; the postcode is kept in its own field.
            var address  = ConcatAddress(
                GetStr(row, idx, "ART_CON_AD1"),
                GetStr(row, idx, "ART_CON_AD2"));
            var town     = GetStr(row, idx, "ART_CON_TOWN");
            var county   = GetStr(row, idx, "ART_CON_COUNTY");
            var townFull = ConcatAddress(town, county);

            // Type and member count are worked out together; see MapArtisteType for the order of
            // the checks.
            var (artisteType, members) = MapArtisteType(
                GetStr(row, idx, "ART_TYPE"),
                GetStr(row, idx, "ART_MEMB"));

            var rating = MapRating(GetStr(row, idx, "ART_RATING"));

            // The "??" placeholder and blank both become "Nationwide", the same default the schema
            // step gives the Region column.
            var region = GetStr(row, idx, "ART_REGION");
            if (region == "??" || string.IsNullOrWhiteSpace(region)) region = "Nationwide";

            // Fee text that can't be parsed becomes 0, not an error.
            var minEnd  = ParseCurrency(GetStr(row, idx, "ART_MIN_END"));
            var minMid  = ParseCurrency(GetStr(row, idx, "ART_MIN_MID"));

            var tob     = GetBool(row, idx, "ART_TOB");
            var tobDate = GetStr(row, idx, "ART_TOB_DATE");
            // A date is read only when the TOB flag is set and the text is present; text matching
            // no known format still gives DateTime.MinValue rather than null.
            DateTime? tobSentDate = tob && !string.IsNullOrWhiteSpace(tobDate)
                ? ParseLegacyDate(tobDate)
                : (DateTime?)null;

            var entity = new Band
            {
                Name             = name,
                Moniker          = GetStr(row, idx, "ART_SALUTE"),
                ContactPerson    = GetStr(row, idx, "ART_CON"),
                Email            = email,
                Phone            = GetStr(row, idx, "ART_CON_TEL1"),
                PhoneAlt         = GetStr(row, idx, "ART_CON_TEL2"),
                PhoneEmergency   = GetStr(row, idx, "ART_CON_TEL3"),
                Address          = address,
                Town             = townFull,
                Postcode         = GetStr(row, idx, "ART_CON_PCODE"),
                ArtisteType      = artisteType,
                Members          = members,
                Genre            = GetStr(row, idx, "ART_STYLE"),
                Rating           = rating,
                Region           = region,
                MinWeekendFee    = minEnd,
                MinMidWeekFee    = minMid,
                PaymentDetails   = GetStr(row, idx, "ART_CHQ"),
                Notes            = notes,
                IsActive         = GetBool(row, idx, "ART_ACTIVE"),
                IsVatRegistered  = GetBool(row, idx, "ART_VAT"),
                OnMailingList    = GetBool(row, idx, "ART_CCLIST"),
                TobSent          = tob,
                TobSentDate      = tobSentDate,
                CreatedDate      = DateTime.Now,
            };
            entities.Add(entity);
        }

        // One save for all bands fills their Ids before the pairing pass.
        context.Bands.AddRange(entities);
        await context.SaveChangesAsync();

        // Same row-order pairing as in the agent import, with the same skip rule on a blank name.
        int newIdx = 0;
        foreach (var row in rows)
        {
            int oldId = GetInt(row, idx, "ART_ID");
            var name  = GetStr(row, idx, "ART_NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (newIdx < entities.Count)
            {
                oldToNew[oldId] = entities[newIdx].Id;
                newIdx++;
            }
        }

        // Assigned, not added, as this method runs once per import.
        result.BandsImported = entities.Count;
        return oldToNew;
    }

    // ── Venue import ──────────────────────────────────────────────────────────

    private static async Task<Dictionary<int, int>> ImportVenuesAsync(
        EventsDbContext context, string csvFolder, ImportResult result)
    {
        var oldToNew = new Dictionary<int, int>();
        var path = Path.Combine(csvFolder, "venues.csv");
        // Without venues.csv every booking fails its venue lookup and is skipped with a warning.
        if (!File.Exists(path)) return oldToNew;

        var (headers, rows) = ReadCsv(path);
        var idx = BuildIndex(headers);

        var entities = new List<Venue>();
        foreach (var row in rows)
        {
            int oldId = GetInt(row, idx, "VEN_ID");
            var name  = GetStr(row, idx, "VEN_NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Notes: combine VEN_NOTES + VEN_CON_TEL3 + VEN_CON_TEL4
            var noteParts = new List<string>();
            // The third and fourth contact phones have no Venue fields, so they are kept in the
            // notes.
            var venNotes  = GetStr(row, idx, "VEN_NOTES");
            if (!string.IsNullOrWhiteSpace(venNotes)) noteParts.Add(venNotes);
            var venTel3   = GetStr(row, idx, "VEN_CON_TEL3");
            var venTel4   = GetStr(row, idx, "VEN_CON_TEL4");
            if (!string.IsNullOrWhiteSpace(venTel3)) noteParts.Add("Tel 3: " + venTel3);
            if (!string.IsNullOrWhiteSpace(venTel4)) noteParts.Add("Tel 4: " + venTel4);
            var notes = string.Join("\n", noteParts);
            // The email comes only from the notes text, as in the other imports.
            var email = ExtractEmail(notes);

            // The venue's own street lines form Address, while the contact's full address,
            // including postcode, goes to ContactAddress.
            var address = ConcatAddress(
                GetStr(row, idx, "VEN_AD1"),
                GetStr(row, idx, "VEN_AD2"));
            var city    = GetStr(row, idx, "VEN_TOWN");
            var county  = GetStr(row, idx, "VEN_COUNTY");
            var cityFull = ConcatAddress(city, county);

            var conAddress = ConcatAddress(
                GetStr(row, idx, "VEN_CON_AD1"),
                GetStr(row, idx, "VEN_CON_AD2"),
                GetStr(row, idx, "VEN_CON_TOWN"),
                GetStr(row, idx, "VEN_CON_COUNTY"),
                GetStr(row, idx, "VEN_CON_PCODE"));

            // Times that can't be read become TimeSpan.Zero, the same value as midnight.
            var from     = ParseFreetextTime(GetStr(row, idx, "VEN_FROM"));
            var to       = ParseFreetextTime(GetStr(row, idx, "VEN_TO"));
            var arrive   = ParseFreetextTime(GetStr(row, idx, "VEN_ARRIVE"));
            var budget   = ParseCurrency(GetStr(row, idx, "VEN_BUDGET"));

            // Here "??" becomes an empty region, unlike artistes, where it becomes "Nationwide".
            var region   = GetStr(row, idx, "VEN_REGION");
            if (region == "??") region = "";

            var day      = GetStr(row, idx, "VEN_DAY");
            var freq     = GetStr(row, idx, "VEN_FREQ");
            // Day and frequency are folded into one text field; see CombineFrequency for examples.
            var freqCombined = CombineFrequency(day, freq);

            // Payment text is reduced to Cash, Cheque or Bank where it can be recognised.
            var payment  = NormalisePayment(GetStr(row, idx, "VEN_HOWPAID"));
            var venType  = GetStr(row, idx, "VEN_TYPE");
            // "N/A" is stored as an empty venue type.
            if (venType == "N/A") venType = "";

            var style    = GetStr(row, idx, "VEN_STYLE");
            // The "??" placeholder for style becomes "Across the Board".
            if (style == "??") style = "Across the Board";

            var entity = new Venue
            {
                Name             = name,
                Address          = address,
                City             = cityFull,
                PostCode         = GetStr(row, idx, "VEN_PCODE"),
                VenuePhone       = GetStr(row, idx, "VEN_TEL"),
                Region           = region,
                ContactSalute    = GetStr(row, idx, "VEN_SALUTE"),
                ContactPerson    = GetStr(row, idx, "VEN_CON"),
                ContactAddress   = conAddress,
                Email            = email,
                Phone            = GetStr(row, idx, "VEN_CON_TEL1"),
                PhoneAlt         = GetStr(row, idx, "VEN_CON_TEL2"),
                PlayingFrom      = from,
                PlayingTo        = to,
                ArrivalAfter     = arrive,
                BreaksAllowed    = GetStr(row, idx, "VEN_BREAKS"),
                Budget           = budget,
                Frequency        = freqCombined,
                Style            = style,
                VenueType        = venType,
                Payment          = payment,
                ContractInfo     = GetStr(row, idx, "VEN_INFO"),
                Notes            = notes,
                IsActive         = GetBool(row, idx, "VEN_ACTIVE"),
                OnCCList         = GetBool(row, idx, "VEN_CCLIST"),
                CreatedDate      = DateTime.Now,
            };
            entities.Add(entity);
        }

        // One save fills every venue Id before the pairing pass below.
        context.Venues.AddRange(entities);
        await context.SaveChangesAsync();

        // Same pairing rule as the other imports, so the nth named row matches entities[n].
        int newIdx = 0;
        foreach (var row in rows)
        {
            int oldId = GetInt(row, idx, "VEN_ID");
            var name  = GetStr(row, idx, "VEN_NAME");
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (newIdx < entities.Count)
            {
                oldToNew[oldId] = entities[newIdx].Id;
                newIdx++;
            }
        }

        // Assigned, as this method runs once per import.
        result.VenuesImported = entities.Count;
        return oldToNew;
    }

    // ── Booking import ────────────────────────────────────────────────────────

    private static async Task ImportBookingsAsync(
        EventsDbContext context, string csvFolder,
        Dictionary<int, int> artOldToNew, Dictionary<int, int> venOldToNew,
        Dictionary<int, int> agOldToNew,  Dictionary<int, int> sagOldToNew,
        ImportResult result)
    {
        var path = Path.Combine(csvFolder, "bookings.csv");
        // Without bookings.csv nothing is added and the booking counts stay at 0.
        if (!File.Exists(path)) return;

        var (headers, rows) = ReadCsv(path);
        var idx = BuildIndex(headers);

        // Bookings are kept in a list so they can be saved together and their Ids read back by
        // position.
        var bookingEntities = new List<Booking>();
        // parallel list so we can wire BookingSubAgents after IDs are assigned
        var subAgentInfo = new List<(int bookingIdx, int? agOldId, decimal agCommPct,
                                     int? sagOldId, decimal sagCommPct, bool sagPaid)>();

        // Each row becomes one booking plus its agent data, or is skipped.
        foreach (var row in rows)
        {
            int oldBookingId = GetInt(row, idx, "BK_ID");
            // A blank, non-numeric or zero BK_ID is skipped without a warning.
            if (oldBookingId == 0) continue;

            int oldArtisteId = GetInt(row, idx, "ART_ID");
            int oldVenueId   = GetInt(row, idx, "VEN_ID");

            // The artiste is checked first, so a booking missing both artiste and venue gets only
            // the artiste warning.
            if (!artOldToNew.TryGetValue(oldArtisteId, out int newArtisteId))
            {
                result.Warnings.Add($"Booking {oldBookingId}: ART_ID {oldArtisteId} not found, skipping.");
                continue;
            }
            if (!venOldToNew.TryGetValue(oldVenueId, out int newVenueId))
            {
                result.Warnings.Add($"Booking {oldBookingId}: VEN_ID {oldVenueId} not found, skipping.");
                continue;
            }

            // Unreadable or blank dates become DateTime.MinValue; the event date then counts as
            // past when the status is worked out.
            var eventDate   = ParseLegacyDate(GetStr(row, idx, "BK_EDATE"));
            var enquiryDate = ParseLegacyDate(GetStr(row, idx, "BK_BDATE"));

            var confirmedStr  = GetStr(row, idx, "BK_CDATE");
            // Any non-blank text gives a value, even if it parses to MinValue, and any value makes
            // DeriveBookingStatus treat the booking as confirmed.
            DateTime? confirmedDate = !string.IsNullOrWhiteSpace(confirmedStr)
                ? ParseLegacyDate(confirmedStr) : null;

            var cancelled     = GetBool(row, idx, "BK_CANCELED");
            var cancelReason  = GetStr(row, idx, "REASON");
            var cancelledStr  = GetStr(row, idx, "DATE_CANCELLED");
            DateTime? cancelledDate = !string.IsNullOrWhiteSpace(cancelledStr)
                ? ParseLegacyDate(cancelledStr) : null;

            // Fee, deposit and flat commission are read as money; unreadable text gives 0.
            var fee          = ParseCurrency(GetStr(row, idx, "BK_ART_FEE"));
            var deposit      = ParseCurrency(GetStr(row, idx, "BK_DEPOSIT"));
            var commFlat     = ParseCurrency(GetStr(row, idx, "BK_CA_COMM"));

            var paid         = GetBool(row, idx, "BK_PAID");
            var agPaid       = GetBool(row, idx, "BK_AGPAID");
            var invoiceSent  = GetBool(row, idx, "PRNT_INV");

            var from         = ParseFreetextTime(GetStr(row, idx, "BK_FROM"));
            var to           = ParseFreetextTime(GetStr(row, idx, "BK_TO"));
            var arrive       = ParseFreetextTime(GetStr(row, idx, "BK_ARRIVE"));

            var noteParts    = new List<string>();
            var refNoStr     = GetStr(row, idx, "REF_NO");
            // A reference of "0" is treated as no reference and left out of the notes.
            if (!string.IsNullOrWhiteSpace(refNoStr) && refNoStr != "0")
                noteParts.Add("Legacy ref: " + refNoStr);
            var info1        = GetStr(row, idx, "BK_INFO");
            var info2        = GetStr(row, idx, "BK_INFO2");
            if (!string.IsNullOrWhiteSpace(info1)) noteParts.Add(info1);
            if (!string.IsNullOrWhiteSpace(info2)) noteParts.Add(info2);
            var notes        = string.Join("\n", noteParts);
            // BK_BREAKS is stored as the booking's special requirements.
            var specialReq   = GetStr(row, idx, "BK_BREAKS");

            // Status comes only from these four values; see DeriveBookingStatus for the order.
            var status       = DeriveBookingStatus(cancelled, paid, confirmedDate, eventDate);

            var entity = new Booking
            {
                BandId               = newArtisteId,
                VenueId              = newVenueId,
                EventDate            = eventDate,
                StartTime            = from,
                EndTime              = to,
                ArrivalTime          = arrive,
                AgreedFee            = fee,
                Deposit              = deposit,
                CommissionFlat       = commFlat,
                CommissionPaid       = agPaid,
                VenuePaidArtiste     = paid,
                InvoiceSent          = invoiceSent,
                Status               = status,
                EnquiryDate          = enquiryDate,
                ConfirmedDate        = confirmedDate,
                CancelledDate        = cancelledDate,
                CancellationReason   = cancelReason,
                SpecialRequirements  = specialReq,
                Notes                = notes,
            };

            // The position is taken before Add, so it is this booking's index in bookingEntities,
            // used to find its Id after the save.
            int bookingListIdx = bookingEntities.Count;
            bookingEntities.Add(entity);

            // Capture sub-agent data for multi-join wiring after save
            var agId      = GetInt(row, idx, "AG_ID");
            // Ids of zero or less become null, meaning no agent link for that side.
            var sagId     = GetInt(row, idx, "SAG_ID");
            // These columns are read as money amounts; after the save they are turned into
            // percentages of the agreed fee.
            var agCommPct = ParseCurrency(GetStr(row, idx, "BK_AG_COMM"));
            var sagCommPct= ParseCurrency(GetStr(row, idx, "BK_SAG_COMM"));
            var sagPaid   = GetBool(row, idx, "BK_SAGPAID");
            subAgentInfo.Add((bookingListIdx,
                              agId  > 0 ? agId  : (int?)null, agCommPct,
                              sagId > 0 ? sagId : (int?)null, sagCommPct, sagPaid));
        }

        // Save bookings first so we have real IDs
        context.Bookings.AddRange(bookingEntities);
        // Saving fills each booking's Id, which the join records below need.
        await context.SaveChangesAsync();
        result.BookingsImported = bookingEntities.Count;

        // Now create BookingSubAgent join records for each booking with a sub-agent
        var bsaEntities = new List<BookingSubAgent>();
        // At most two join records per booking: one for the agent and one for the sub-agent.
        foreach (var (bkIdx, agOldId, agCommPct, sagOldId, sagCommPct, sagPaid) in subAgentInfo)
        {
            // The index saved during the first loop leads back to the saved booking and its Id.
            var booking  = bookingEntities[bkIdx];
            var agreed   = booking.AgreedFee;

            // Regular agent commission
            if (agOldId.HasValue && agOldToNew.TryGetValue(agOldId.Value, out int newAgId))
            {
                // Commission amount over fee times 100, rounded to 2 places: 50 on a fee of 400
                // gives 12.5. A zero fee or commission gives 0, which also keeps the division from
                // running on a zero fee.
                decimal pct = agreed > 0 && agCommPct > 0
                    ? Math.Round(agCommPct / agreed * 100, 2) : 0m;
                // The agent link is always stored unpaid; only the sub-agent link takes its paid
                // flag from the file.
                bsaEntities.Add(new BookingSubAgent
                {
                    BookingId    = booking.Id,
                    SubAgentId   = newAgId,
                    FeePercent   = pct,
                    Paid         = false
                });
            }

            // Sub-agent commission
            if (sagOldId.HasValue && sagOldToNew.TryGetValue(sagOldId.Value, out int newSagId))
            {
                // Same percentage rule as for the agent, using the sub-agent's amount.
                decimal pct = agreed > 0 && sagCommPct > 0
                    ? Math.Round(sagCommPct / agreed * 100, 2) : 0m;
                bsaEntities.Add(new BookingSubAgent
                {
                    BookingId   = booking.Id,
                    SubAgentId  = newSagId,
                    FeePercent  = pct,
                    Paid        = sagPaid
                });
            }
        }

        // The second save is skipped when no booking had a matching agent or sub-agent.
        if (bsaEntities.Count > 0)
        {
            context.Set<BookingSubAgent>().AddRange(bsaEntities);
            await context.SaveChangesAsync();
        }

        // Counts join records, not bookings, so it can be up to twice the booking count.
        result.BookingSubAgentsImported = bsaEntities.Count;
    }

    // ── CSV reader ─────────────────────────────────────────────────────────────

    private static (string[] headers, List<string[]> rows) ReadCsv(string path)
    {
        // Reads line by line, joining following lines while a quoted field is still open, so a
        // quoted field may contain line breaks.
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        // An empty file gives no headers and no rows, and the caller then adds nothing.
        if (lines.Length == 0) return (Array.Empty<string>(), new List<string[]>());

        // The header line is split with the same quote rules as the data lines.
        var headers = ParseCsvLine(lines[0]);
        var rows    = new List<string[]>();

        for (int i = 1; i < lines.Length; i++)
        {
            // Blank lines are skipped only where a record would start; a blank line inside an open
            // quoted field is joined into it by the loop below.
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var record = lines[i];
            // An odd count of quote marks means a quoted field is still open, and doubled quotes
            // add two, so they don't change the count. For example `1,"first` then `second",x`
            // become one record with a line break inside the second field. Lines are rejoined with
            // "\n" because ReadAllLines drops line endings, and if the file ends while a field is
            // open, the partial record is parsed as it stands.
            while (record.Count(ch => ch == '"') % 2 != 0 && i + 1 < lines.Length)
                record += "\n" + lines[++i];
            rows.Add(ParseCsvLine(record));
        }

        return (headers, rows);
    }

    /// <summary>Splits a CSV line respecting double-quote quoting.</summary>
    private static string[] ParseCsvLine(string line)
    {
        // Fields are not trimmed here; GetStr trims them when they are read.
        var fields  = new List<string>();
        bool inQuote = false;
        var sb      = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote is one literal quote, and the index skips its
                // second half.
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    // A lone quote opens or closes quoting and is never stored, so `"b,c"` yields
                    // b,c.
                    inQuote = !inQuote;
                }
            }
            else if (c == ',' && !inQuote)
            {
                // Commas end a field only outside quotes, so `a,"b,c","d""e"` gives a, b,c and
                // d"e.
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // The last field is always added, so a trailing comma gives an empty final field and an
        // empty line gives one empty field.
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    private static Dictionary<string, int> BuildIndex(string[] headers)
    {
        // Headers are trimmed and matched ignoring case; if a header repeats, the later column
        // wins.
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Length; i++)
            dict[headers[i].Trim()] = i;
        return dict;
    }

    private static string GetStr(string[] row, Dictionary<string, int> idx, string col)
    {
        // A missing column or a row shorter than the header both give an empty string, so rows
        // with fewer fields never throw.
        if (!idx.TryGetValue(col, out int i) || i >= row.Length) return string.Empty;
        return row[i].Trim();
    }

    /// <summary>
    /// Blank, decimal such as "12.0", or other non-integer text gives 0, which the callers treat as
    /// no id.
    /// </summary>
    private static int GetInt(string[] row, Dictionary<string, int> idx, string col)
        => int.TryParse(GetStr(row, idx, col), out int v) ? v : 0;

    private static bool GetBool(string[] row, Dictionary<string, int> idx, string col)
    {
        // Only true, 1 and yes, in any case, count as true; blank, "y" or any other text is false.
        var raw = GetStr(row, idx, col).ToLowerInvariant();
        return raw == "true" || raw == "1" || raw == "yes";
    }

    // ── Transformation helpers ────────────────────────────────────────────────

    private static string ConcatAddress(params string[] parts)
        => string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// Matches local@domain with a final part of two or more letters; the Regex is built once and
    /// shared by every call.
    /// </summary>
    private static readonly Regex EmailRegex = new(
        @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
        RegexOptions.Compiled);

    private static string ExtractEmail(string text)
    {
        // Blank text gives an empty email without running the regex.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var m = EmailRegex.Match(text);
        // Only the first match is used, so with several addresses the earliest in the notes wins.
        return m.Success ? m.Value : string.Empty;
    }

    private static decimal ParseCurrency(string value)
    {
        // Blank text counts as 0.
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        // The pound sign and thousands commas are removed before parsing, so "£1,250.50" gives
        // 1250.50; anything still unparseable gives 0.
        var cleaned = value.Replace("£", "").Replace(",", "").Trim();
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)
            ? result : 0m;
    }

    private static DateTime ParseLegacyDate(string value)
    {
        // Blank text gives DateTime.MinValue, which callers either store or treat as a past date.
        if (string.IsNullOrWhiteSpace(value)) return DateTime.MinValue;
        // Formats found in BK_BDATE, BK_EDATE, BK_CDATE, TOB_DATE:
        // "31 10 2007 00:00:00" / "04 05 2022 00:00:00"
        if (DateTime.TryParseExact(value.Trim(),
            new[] { "dd MM yyyy HH:mm:ss", "dd MM yyyy", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt;
        // Fallback: try generic parse
        if (DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            return dt;
        // MinValue marks a date that fits neither the exact formats nor the general parse.
        return DateTime.MinValue;
    }

    /// <summary>
    /// Group 1 is the hour; then either a dot or colon, two-digit minutes and optional am/pm
    /// (groups 2 and 3), or optional spaces and am/pm alone (group 4).
    /// </summary>
    private static readonly Regex TimeRegex = new(
        @"(\d{1,2})(?:[\.\:](\d{2})\s*(am|pm)?|\s*(am|pm))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Converts free-text times like "7.30pm", "7.30", "7:30pm", "11pm onwards",
    /// "Latest", "Midnight onwards" to a TimeSpan. Returns TimeSpan.Zero if unparseable.
    /// </summary>
    private static TimeSpan ParseFreetextTime(string value)
    {
        // Blank text gives zero, the same as midnight.
        if (string.IsNullOrWhiteSpace(value)) return TimeSpan.Zero;

        // Lower case makes the word checks and am/pm matching case-blind. "onwards" is listed
        // before "onward" so the longer word goes whole, and the words are removed wherever they
        // appear, not only at the end.
        var s = value.Trim().ToLowerInvariant();
        // Remove trailing words that aren't part of the time
        foreach (var suffix in new[] { "onwards", "onward", "latest", "onwar" })
            s = s.Replace(suffix, "").Trim();
        // Text starting "access" has those six letters cut, so "Access 8pm" is read as "8pm".
        if (s.StartsWith("access")) s = s[6..].Trim();

        // "Midnight" → already midnight
        if (s.Contains("midnight")) return TimeSpan.Zero;
        // "Anytime" → no specific time — use 10:00 as a sensible default for display
        if (s.Contains("anytime")) return new TimeSpan(10, 0, 0);

        // Only the first time found is used: "7.30pm - 11pm" gives 19:30.
        var m = TimeRegex.Match(s);
        if (m.Success)
        {
            // Both groups are digits only, so int.Parse cannot fail here; a bare hour has no minutes.
            int hours   = int.Parse(m.Groups[1].Value);
            int minutes = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            // The am/pm comes from whichever branch of the pattern matched; with neither it is
            // empty and the hour is taken as written.
            var ampm    = (m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value).ToLowerInvariant();

            // "7pm" becomes 19:00, "12pm" stays 12:00, "12am" becomes 00:00, and "19.30pm" stays
            // 19:30 since the hour is already past 12.
            if (ampm == "pm" && hours < 12) hours += 12;
            else if (ampm == "am" && hours == 12) hours = 0;

            // Values out of range, such as "25.00" or "7.75", fall through to zero.
            if (hours >= 0 && hours < 24 && minutes >= 0 && minutes < 60)
                return new TimeSpan(hours, minutes, 0);
        }

        // A bare number with neither minutes nor am/pm does not match the pattern, so it also
        // gives zero.
        return TimeSpan.Zero;
    }

    private static (ArtisteType type, int members) MapArtisteType(string typeStr, string membStr)
    {
        // Type text is lower-cased and null-safe, so the checks below ignore case.
        var t = (typeStr ?? "").Trim().ToLowerInvariant();
        // Non-numeric or blank member text leaves membVal at 0, meaning no count given.
        int.TryParse(membStr, out int membVal);

        // The type text wins over the member count, which only replaces the default size: "Solo"
        // with 2 members gives Solo with 2, and "Trio" with no count gives Group with 3. The "duo"
        // check comes before the digit checks, and any text holding "4" or "5" counts as a group.
        if (t == "solo")   return (ArtisteType.Solo,  membVal > 0 ? membVal : 1);
        if (t == "duo" || t.Contains("duo")) return (ArtisteType.Duo, membVal > 0 ? membVal : 2);
        if (t == "trio")   return (ArtisteType.Group, membVal > 0 ? membVal : 3);
        if (t.Contains("4")) return (ArtisteType.Group, membVal > 0 ? membVal : 4);
        if (t.Contains("5")) return (ArtisteType.Group, membVal > 0 ? membVal : 5);

        // Fall back to members count
        if (membVal == 1) return (ArtisteType.Solo, 1);
        // With unknown type text, the member count picks the type: 2 gives Duo and 6 gives Group
        // with 6.
        if (membVal == 2) return (ArtisteType.Duo,  2);
        if (membVal > 2)  return (ArtisteType.Group, membVal);
        // No usable type or count gives a solo artiste of one.
        return (ArtisteType.Solo, 1);
    }

    private static ArtisteRating MapRating(string ratingStr)
    {
        // Only exact words match; anything else, including blank, gives Average.
        var r = (ratingStr ?? "").Trim().ToLowerInvariant();
        if (r == "recommended") return ArtisteRating.Recommended;
        if (r == "good")        return ArtisteRating.Good;
        if (r == "ok")          return ArtisteRating.OK;
        return ArtisteRating.Average;
    }

    private static BookingStatus DeriveBookingStatus(
        bool cancelled, bool paid, DateTime? confirmedDate, DateTime eventDate)
    {
        // Checks run in this order: cancelled, then paid, then confirmed date, then past event
        // date, then enquiry. The past check uses today's local date at import time, and a
        // MinValue event date always counts as past.
        if (cancelled)          return BookingStatus.Cancelled;
        if (paid)               return BookingStatus.Completed;
        if (confirmedDate.HasValue) return BookingStatus.Confirmed;
        if (eventDate.Date < DateTime.Today) return BookingStatus.Completed;
        return BookingStatus.Enquiry;
    }

    /// <summary>
    /// Combine VEN_DAY ("Monday") and VEN_FREQ ("Fortnightly") for the single Frequency field.
    /// </summary>
    private static string CombineFrequency(string day, string freq)
    {
        var d = (day  ?? "").Trim();
        var f = (freq ?? "").Trim();
        // The "??" placeholder is treated as no frequency.
        if (f == "??" || f == "??") f = "";
        // With both blank the result is an empty string.
        if (string.IsNullOrEmpty(d) && string.IsNullOrEmpty(f)) return "";
        if (string.IsNullOrEmpty(f)) return d;
        if (string.IsNullOrEmpty(d)) return f;
        // A frequency that already names the day is kept alone: "Every Monday" with day "Monday"
        // gives "Every Monday".
        if (f.Contains(d, StringComparison.OrdinalIgnoreCase)) return f;
        // "weekly" in any case becomes "Weekly (Monday)", with the capital fixed.
        if (f.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return $"Weekly ({d})";
        // Any other pair keeps the frequency and adds the day, e.g. "Fortnightly (Friday)".
        return $"{f} ({d})";
    }

    private static string NormalisePayment(string value)
    {
        // The first match wins, so "cash or cheque" gives Cash, and "bank transfer" or "BACS"
        // gives Bank.
        var v = (value ?? "").Trim().ToLowerInvariant();
        if (v.Contains("cash"))    return "Cash";
        if (v.Contains("cheque"))  return "Cheque";
        if (v.Contains("bacs") || v.Contains("bank")) return "Bank";
        // Blank text gives Bank; unrecognised text is kept as written, trimmed.
        return string.IsNullOrWhiteSpace(value) ? "Bank" : value.Trim();
    }

    // ── Legacy DB upgrader ────────────────────────────────────────────────────

    /// <summary>
    /// Ensures the Bands table has all columns the current model requires,
    /// using raw SQL on the context's SQLite connection.
    /// </summary>
    private static async Task EnsureBandsSchemaClean(EventsDbContext context)
    {
        // Uses the context's own connection and opens it only if the wipe step has not done so
        // already.
        var conn = (SqliteConnection)context.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        // ── Step 1: add any missing columns (if one already exists the
        // ALTER TABLE throws and we skip it).
        var alterStatements = new[]
        {
            "ALTER TABLE Bands ADD COLUMN ArtisteType      INTEGER NOT NULL DEFAULT 2",
            "ALTER TABLE Bands ADD COLUMN PhoneAlt         TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN PhoneEmergency   TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN Town             TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN Postcode         TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN Members          INTEGER NOT NULL DEFAULT 1",
            "ALTER TABLE Bands ADD COLUMN Rating           INTEGER NOT NULL DEFAULT 2",
            "ALTER TABLE Bands ADD COLUMN Region           TEXT    NOT NULL DEFAULT 'Nationwide'",
            "ALTER TABLE Bands ADD COLUMN MinWeekendFee    REAL    NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN MinMidWeekFee    REAL    NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN PaymentDetails   TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN OnMailingList    INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN IsVatRegistered  INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN TobSent          INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN TobSentDate      TEXT",
            "ALTER TABLE Bands ADD COLUMN GoogleCalendarId TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN Moniker          TEXT    NOT NULL DEFAULT ''",
            "ALTER TABLE Bands ADD COLUMN Latitude         REAL",
            "ALTER TABLE Bands ADD COLUMN Longitude        REAL",
            "ALTER TABLE Bands ADD COLUMN RowVersion       INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Bands ADD COLUMN PreferredContact INTEGER NOT NULL DEFAULT 0",
        };

        // Only the duplicate-column error is swallowed; any other SQLite error, such as a missing
        // Bands table, ends the import.
        foreach (var sql in alterStatements)
        {
            try
            {
                using var cmd = new SqliteCommand(sql, conn);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column"))
            {
                // Column already exists — nothing to do
            }
        }

        // ── Step 2: rebuild Bands without NumberOfMembers if it still has it ──────
        // SQLite has no DROP COLUMN on older versions, so we use the rename trick.
        // Check whether NumberOfMembers is still present.
        bool hasOldColumn = false;
        using (var cmd = new SqliteCommand("PRAGMA table_info(Bands)", conn))
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Column 1 = name
                if (reader.GetString(1).Equals("NumberOfMembers", StringComparison.OrdinalIgnoreCase))
                {
                    // The first match is enough to know the rebuild is needed.
                    hasOldColumn = true;
                    break;
                }
            }
        }

        // Once the rebuild has removed the column, later imports stop here, so step 2 runs at most
        // once per database.
        if (!hasOldColumn) return; // already clean

        // Rebuild: create Bands_New with correct schema, copy data, drop old, rename
        var rebuildSql = @"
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
        // The whole script runs as one command. Foreign keys are off so dropping Bands doesn't act
        // on rows that point at it, and Ids are copied so those references still match. Members
        // takes NumberOfMembers when it is positive: 4 and 1 give 4. The SELECT also reads Genre,
        // StandardFee, Equipment and other columns that step 1 does not add, so the old table must
        // already have them.
        using var rebuildCmd = new SqliteCommand(rebuildSql, conn);
        await rebuildCmd.ExecuteNonQueryAsync();
    }
}

/// <summary>Counts and warnings of one legacy import.</summary>
public class ImportResult
{
    /// <summary>
    /// Covers both agent files, since the agent import adds to it on each of its two runs.
    /// </summary>
    public int SubAgentsImported { get; set; }
    public int BandsImported { get; set; }
    public int VenuesImported { get; set; }
    public int BookingsImported { get; set; }
    public int BookingSubAgentsImported { get; set; }
    /// <summary>
    /// Filled only when a booking is skipped for an unknown artiste or venue; the list itself is
    /// read-only and can only be added to.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
