/*
 * Seeds demo data and applies small data migrations on an open SqliteConnection, as static async
 * methods of DatabaseService. The seed methods first count rows in the table they fill and return
 * when any exist, so repeat calls add nothing. The sub-agent link seed also reads SubAgents and
 * Bookings, so it only writes once both hold suitable rows. The commission methods update
 * CommissionPaid and CommissionPaidDate on Bookings. They choose rows by date ranges built from
 * DateTime.Today as yyyy-MM-dd text and compared as text in SQL. Fixed-seed Random instances make
 * the agent and review choices repeat for the same input, while RANDOM() in SQL does not.
 */
using Microsoft.Data.Sqlite;

namespace CyroTec.Services;

public partial class DatabaseService
{
    #region --- NEW SEED METHODS FOR SUBAGENTS ---

    /// <summary>
    /// Inserts each tuple below as one SubAgents row, one autocommit INSERT per row, with only the
    /// created date computed per row.
    /// </summary>
    private static async Task SeedSubAgents(SqliteConnection conn)
    {
        using var countCmd = new SqliteCommand(
            "SELECT COUNT(*) FROM SubAgents", conn);
        var existing = (long)await countCmd.ExecuteScalarAsync();
        // A single existing row, even from a partial earlier run, makes the whole seed a no-op, so
        // the table is never topped up.
        if (existing > 0) return;

        // 25 SubAgents: 21 active, 4 inactive (IsActive=0)
        var agents = new[]
        {
            // Active agents
            ("Nashville Nights Agency",    "Dave Thompson",   "Mr",     100m, "dave@nashvillenights.co.uk",    "07700 100201",
             "14 Music Row, Nashville-upon-Tyne, NE1 4RT",  "Specialist in country rock acts across the North East.", true),
            ("Honky Tonk Bookings",        "Sarah Mitchell",  "Mrs",    125m, "sarah@honkytonkbookings.co.uk", "07700 100202",
             "8 High Street, Bristol, BS1 2AQ",             "Strong contacts with West Country venues.", true),
            ("Prairie Star Entertainment",  "Mike O'Brien",    "Mike",   100m, "mike@prairiestar.co.uk",       "07700 100203",
             "22 Lariat Lane, Manchester, M2 5DB",          "Covers North West and Midlands. Reliable and professional.", true),
            ("Saddle Up Events",            "Karen White",     "Ms",     150m, "karen@saddleup.co.uk",         "07700 100204",
             "3 Rodeo Close, Leeds, LS1 6PN",              "Yorkshire-based. Good for festivals and outdoor events.", true),
            ("Silver Spur Promotions",      "James Fletcher",  "Mr",     100m, "james@silverspur.co.uk",       "07700 100205",
             "17 Boot Hill Road, Edinburgh, EH1 2NJ",       "Scottish market specialist. Wide venue network.", true),
            ("Bluegrass & Beyond",          "Emma Collins",    "Emma",   125m, "emma@bluegrassbeyond.co.uk",   "07700 100206",
             "9 Banjo Street, Cardiff, CF10 1BH",           "Wales and borders. Also handles folk crossover acts.", true),
            ("Lone Star Agency UK",         "Tom Harris",      "Mr",      80m, "tom@lonestaragency.co.uk",     "07700 100207",
             "45 Stetson Avenue, London, SW1A 1AA",         "London and Home Counties. Premium venue connections.", true),
            ("Dusty Trail Concerts",        "Rachel Green",    "Ms",     100m, "rachel@dustytrail.co.uk",      "07700 100208",
             "6 Tumbleweed Terrace, Birmingham, B1 1RD",    "Midlands specialist. Works closely with festival organisers.", true),
            ("Country Crossroads",          "Paul Davidson",   "Paul",   120m, "paul@countrycrossroads.co.uk", "07700 100209",
             "31 Frontier Way, Glasgow, G1 3SL",            "Central Scotland and Highlands. Knows the pub circuit well.", true),
            ("Wagon Wheel Artists",         "Lisa Turner",     "Mrs",    100m, "lisa@wagonwheel.co.uk",        "07700 100210",
             "12 Campfire Crescent, Norwich, NR1 3GE",      "East Anglia coverage. Strong relationships with rural venues.", true),
            ("Rhinestone Agency",           "Chris Baker",     "Mr",     150m, "chris@rhinestone.co.uk",       "07700 100211",
             "7 Sequin Street, Brighton, BN1 1GR",          "South East specialist. High-end events and weddings.", true),
            ("Copper Creek Talent",         "Natalie Simmons", "Nat",    100m, "natalie@coppercreek.co.uk",     "07700 100212",
             "28 Creek Road, Exeter, EX1 2PT",              "Devon and Cornwall. Popular with holiday park bookings.", true),
            ("Outlaw Country UK",           "Steve Morgan",    "Mr",     125m, "steve@outlawcountry.co.uk",    "07700 100213",
             "15 Desperado Drive, Nottingham, NG1 5FW",     "Edgy country and Americana acts. Strong online following.", true),
            ("Heartland Music Agency",      "Jenny Adams",     "Jenny",  100m, "jenny@heartlandmusic.co.uk",   "07700 100214",
             "4 Prairie View, Southampton, SO14 7DU",       "South coast specialist. Good summer season contacts.", true),
            ("Dixie Road Entertainment",    "Mark Robinson",   "Mr",      80m, "mark@dixieroad.co.uk",         "07700 100215",
             "19 Bourbon Street, Liverpool, L1 8JQ",        "Merseyside and Lancashire. Excellent live music scene contacts.", true),
            ("Campfire Booking Agency",     "Helen Price",     "Mrs",    100m, "helen@campfirebookings.co.uk", "07700 100216",
             "23 Fireside Lane, Sheffield, S1 2GE",         "South Yorkshire. Handles many charity events.", true),
            ("Tumbledown Ranch Talent",     "Gary Evans",      "Mr",     120m, "gary@tumbledownranch.co.uk",   "07700 100217",
             "11 Corral Close, Swansea, SA1 3QT",           "South Wales. Also covers some Bristol venues.", true),
            ("Red Dirt Promotions",         "Fiona MacLeod",   "Ms",     150m, "fiona@reddirt.co.uk",          "07700 100218",
             "36 Dustbowl Drive, Aberdeen, AB10 1FQ",       "North East Scotland. Covers Aberdeen to Inverness.", true),
            ("Porch Swing Agency",          "Andy Clarke",     "Andy",   100m, "andy@porchswing.co.uk",        "07700 100219",
             "5 Veranda Place, Oxford, OX1 1DP",            "Home Counties and Thames Valley. Academic venue circuit.", true),
            ("Barndance Bookings",          "Sue Williams",    "Suzie",  125m, "sue@barndance.co.uk",          "07700 100220",
             "40 Haystack Hill, Hereford, HR1 2NP",         "Welsh borders and Herefordshire. Barn dance specialists.", true),

            // Five more to make 25 total; the last four are inactive
            ("Maverick Talent Group",       "Dan Cooper",      "Mr",     100m, "dan@mavericktalent.co.uk",      "07700 100221",
             "2 Mustang Mews, Newcastle, NE1 7RW",          "North East. Fast-growing agency with young acts.", true),
            ("Southbound Artists",          "Claire Hughes",   "Ms",     100m, "claire@southbound.co.uk",       "07700 100222",
             "8 Compass Road, Canterbury, CT1 2SE",         "Kent and South East. Regular holiday park work.", false),
            ("Grand Ole Agency",            "Robert Bell",     "Bob",    120m, "robert@grandole.co.uk",         "07700 100223",
             "16 Opry Lane, Belfast, BT1 5GS",              "Northern Ireland connections. Handles cross-Irish-Sea bookings.", false),
            ("Tailgate Promotions",         "Wendy Scott",     "Mrs",    100m, "wendy@tailgate.co.uk",          "07700 100224",
             "21 Pickup Parade, Cheltenham, GL50 1JB",      "Cotswolds and Gloucestershire. Festival season focus.", false),
            ("Crossover County",            "Ian Foster",      "Mr",     150m, "ian@crossovercounty.co.uk",     "07700 100225",
             "33 Genre Lane, Reading, RG1 2AE",             "Berkshire. Specialises in country-pop crossover artists.", false),
        };

        // PreferredContact is written as the literal 0 for every seeded row; the other ten columns
        // come from the tuple plus the computed created date.
        var sql = @"INSERT INTO SubAgents (Name, ContactPerson, Moniker, StandardFeePercent, Email, Phone, Address, Notes, IsActive, CreatedDate, PreferredContact)
                        VALUES (@name, @contact, @moniker, @fee, @email, @phone, @address, @notes, @active, @created, 0)";

        // Seed 99 gives the same sequence of day offsets on every run, though the dates still move
        // with the clock because they are subtracted from DateTime.Now.
        var rng = new Random(99);

        // The deconstruction order must match the tuple layout: name, contact, moniker, fee,
        // email, phone, address, notes, then the active flag.
        foreach (var (name, contact, moniker, fee, email, phone, address, notes, isActive) in agents)
        {
            // A fresh command per row means parameters added for one row are never added a second
            // time to the same command.
            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@contact", contact);
            cmd.Parameters.AddWithValue("@moniker", moniker);
            // The decimal fee is cast to double so it is bound as a floating-point number; 125m is
            // bound as 125.0.
            cmd.Parameters.AddWithValue("@fee", (double)fee);
            cmd.Parameters.AddWithValue("@email", email);
            cmd.Parameters.AddWithValue("@phone", phone);
            cmd.Parameters.AddWithValue("@address", address);
            cmd.Parameters.AddWithValue("@notes", notes);
            // The boolean is stored as 1 or 0, the same form the sub-agent link seed filters on
            // with IsActive = 1.
            cmd.Parameters.AddWithValue("@active", isActive ? 1 : 0);
            // Next(30, 730) returns 30 to 729 inclusive, so each agency appears to have been
            // created between about a month and just under two years ago.
            var daysAgo = rng.Next(30, 730);
            // A draw of 45 gives the moment exactly 45 days before now, keeping the same time of
            // day, stored as sortable text.
            cmd.Parameters.AddWithValue("@created", DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Assigns the first active SubAgent (10% fee, unpaid) to one random booking
    /// from the last three months with status 2 or 3 where the venue did not pay
    /// the artiste directly. Does nothing if any sub-agent booking already exists.
    /// </summary>
    private static async Task SeedOneSubAgentBooking(SqliteConnection conn)
    {
        using var countCmd = new SqliteCommand(
            "SELECT COUNT(*) FROM BookingSubAgents", conn);
        var existing = (long)await countCmd.ExecuteScalarAsync();
        // One existing link row stops the method, so at most one link is seeded across runs. When
        // a later check returns early, nothing is written and the next call tries again.
        if (existing > 0) return;

        // The window runs from three months ago inclusive to yesterday, because today is excluded
        // by the strict less-than. The comparison is on text, so EventDate must start with
        // yyyy-MM-dd for the range to match as dates.
        var threeMonthsAgo = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        // ORDER BY RANDOM() is unseeded, so the booking picked differs between fresh databases
        // even when their data is identical.
        using var pickCmd = new SqliteCommand(@"
                SELECT b.Id
                FROM   Bookings b
                WHERE  b.EventDate >= @threeMonthsAgo
                  AND  b.EventDate <  @today
                  AND  b.Status IN (2,3)
                  AND  b.VenuePaidArtiste = 0
                ORDER BY RANDOM()
                LIMIT 1", conn);
        pickCmd.Parameters.AddWithValue("@threeMonthsAgo", threeMonthsAgo);
        pickCmd.Parameters.AddWithValue("@today", today);

        var bookingIdObj = await pickCmd.ExecuteScalarAsync();
        // When no booking qualifies, ExecuteScalarAsync returns null and the method stops before
        // looking up an agent.
        if (bookingIdObj == null) return;
        // Convert.ToInt64 accepts whichever integer type the provider returns for the Id.
        var bookingId = Convert.ToInt64(bookingIdObj);

        // This takes the lowest Id among active agents; agents with IsActive = 0 are never chosen.
        using var agentCmd = new SqliteCommand(
            "SELECT Id FROM SubAgents WHERE IsActive = 1 ORDER BY Id LIMIT 1", conn);
        var agentObj = await agentCmd.ExecuteScalarAsync();
        if (agentObj == null) return;
        var subAgentId = Convert.ToInt64(agentObj);

        // The fee is the fixed 10.0, not read from the agent's StandardFeePercent. The link starts
        // with Paid = 0 and a NULL PaidDate.
        using var insertCmd = new SqliteCommand(@"
                INSERT INTO BookingSubAgents (BookingId, SubAgentId, FeePercent, Paid, PaidDate)
                VALUES (@bookingId, @subAgentId, 10.0, 0, NULL)", conn);
        insertCmd.Parameters.AddWithValue("@bookingId", bookingId);
        insertCmd.Parameters.AddWithValue("@subAgentId", subAgentId);
        await insertCmd.ExecuteNonQueryAsync();
    }





    #endregion

    #region --- DATA FIX: COMMISSION PAYMENT RECONCILIATION ---

    /// <summary>
    /// Marks demo booking commission as received so the Commission Expected/Paid
    /// KPI boxes show realistic figures.
    ///
    /// Does nothing when there are no commissionable bookings older than 14 days,
    /// or when at least 85% of them are already paid.
    ///
    /// Otherwise:
    /// - Unpaid bookings older than 14 days are marked paid, except every tenth Id.
    /// - Unpaid bookings from the last 14 days with (Id % 5 < 2) are marked paid.
    /// Payment dates fall a few days after the event, never after today.
    /// </summary>
    private static async Task FixDemoCommissionPayments(SqliteConnection conn)
    {
        // Today as yyyy-MM-dd text serves both as the cap on payment dates and as the inclusive
        // upper bound for recent bookings.
        var todayStr  = DateTime.Today.ToString("yyyy-MM-dd");

        // ── 14-day cutoff ─────────────────────────────────────────────────
        // Bookings before this date are treated as long settled.
        var cutoffStr = DateTime.Today.AddDays(-14).ToString("yyyy-MM-dd");

        // ── HARD GUARD ────────────────────────────────────────────────────
        // If there are no old bookings, or ≥85% of them are paid, do nothing.
        using var pastTotalCmd = new SqliteCommand(
            @"SELECT COUNT(*) FROM Bookings
              WHERE (CommissionPercent > 0 OR CommissionFlat > 0)
                AND EventDate < @cutoff", conn);
        // A booking is commissionable when it has a positive percentage or a positive flat amount.
        // Both counts use this filter and the same cutoff, so the ratio compares like with like.
        pastTotalCmd.Parameters.Add(new SqliteParameter("@cutoff", cutoffStr));
        var pastTotal = (long)await pastTotalCmd.ExecuteScalarAsync();

        // Returning on zero also keeps the ratio below from dividing by zero.
        if (pastTotal == 0) return;

        using var pastPaidCmd = new SqliteCommand(
            @"SELECT COUNT(*) FROM Bookings
              WHERE (CommissionPercent > 0 OR CommissionFlat > 0)
                AND EventDate < @cutoff
                AND CommissionPaid = 1", conn);
        pastPaidCmd.Parameters.Add(new SqliteParameter("@cutoff", cutoffStr));
        var pastAlreadyPaid = (long)await pastPaidCmd.ExecuteScalarAsync();

        // The cast to double avoids integer division, which would turn any ratio below 1 into 0.
        // For example, 170 paid of 200 gives 0.85 and the method exits, while 169 of 200 gives
        // 0.845 and both updates run.
        if ((double)pastAlreadyPaid / pastTotal >= 0.85) return;

        // ── OLD BOOKINGS ──────────────────────────────────────────────────
        // Mark unpaid bookings before the cutoff as paid, leaving every tenth
        // Id outstanding, with a payment date 1-14 days after the event.
        using (var cmd = new SqliteCommand(@"
                UPDATE Bookings
                SET    CommissionPaid     = 1,
                       CommissionPaidDate = MIN(DATE(EventDate, '+' || ((Id % 14) + 1) || ' days'), @today)
                WHERE  (CommissionPercent > 0 OR CommissionFlat > 0)
                  AND  CommissionPaid = 0
                  AND  EventDate < @cutoff
                  AND  (Id % 10) != 0", conn))
        {
            // Id % 14 + 1 gives an offset of 1 to 14 days. Id 37 has remainder 9, so its date is
            // 10 days after the event, or today if that would be later. MIN compares the two
            // yyyy-MM-dd strings as text, which orders them by date. If DATE cannot parse
            // EventDate, SQLite's multi-argument MIN yields NULL and the paid date stays empty.
            // Ids 10, 20, 30 and so on keep CommissionPaid = 0.
            cmd.Parameters.Add(new SqliteParameter("@today", todayStr));
            cmd.Parameters.Add(new SqliteParameter("@cutoff", cutoffStr));
            // With Ids spread evenly, about nine in ten old commissionable bookings end up paid,
            // above the 0.85 threshold, so a later call normally stops at the guard.
            await cmd.ExecuteNonQueryAsync();
        }

        // ── RECENT BOOKINGS ───────────────────────────────────────────────
        // For the last 2 weeks mark about 40% (Id % 5 < 2) paid, with a
        // payment date 1-7 days after the event.
        using (var cmd = new SqliteCommand(@"
                UPDATE Bookings
                SET    CommissionPaid     = 1,
                       CommissionPaidDate = MIN(DATE(EventDate, '+' || ((Id % 7) + 1) || ' days'), @today)
                WHERE  (CommissionPercent > 0 OR CommissionFlat > 0)
                  AND  CommissionPaid = 0
                  AND  EventDate >= @cutoff
                  AND  EventDate <= @today
                  AND  (Id % 5) < 2", conn))
        {
            // The range is cutoff to today, both inclusive, and Id % 7 + 1 gives 1 to 7 days. Only
            // remainders 0 and 1 of Id % 5 qualify, so of Ids 40 to 44 only 40 and 41 are marked.
            // Id 40 is marked because the every-tenth exclusion applies only to old bookings.
            // Events after today are not touched.
            cmd.Parameters.Add(new SqliteParameter("@today", todayStr));
            cmd.Parameters.Add(new SqliteParameter("@cutoff", cutoffStr));
            await cmd.ExecuteNonQueryAsync();
        }
    }

    #endregion

    #region --- MIGRATIONS ---

    /// <summary>
    /// Marks commission as paid on every unpaid commissionable booking older than
    /// 3 months, dated 14 days after the event (never after today).
    /// This is historical data — reminders should not fire.
    /// </summary>
    private static async Task MarkOldCommissionAsPaid(SqliteConnection conn)
    {
        var todayStr = DateTime.Today.ToString("yyyy-MM-dd");
        // A booking must fall strictly before this date, which is three calendar months back, not
        // a fixed number of days.
        var threeMonthsAgo = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");
        // Every matching row gets the same 14-day offset. Any event before the cutoff is over
        // three months old, so the event plus 14 days is always before today and the MIN cap
        // leaves the date unchanged here.
        using var cmd = new SqliteCommand(@"
                UPDATE Bookings
                SET    CommissionPaid     = 1,
                       CommissionPaidDate = MIN(DATE(EventDate, '+14 days'), @today)
                WHERE  (CommissionPercent > 0 OR CommissionFlat > 0)
                  AND  CommissionPaid = 0
                  AND  EventDate < @threeMonthsAgo", conn);
        cmd.Parameters.Add(new SqliteParameter("@today", todayStr));
        cmd.Parameters.Add(new SqliteParameter("@threeMonthsAgo", threeMonthsAgo));
        // There is no guard here. Rerunning only touches rows still unpaid, so rows already paid
        // keep their existing dates.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Copies Band.Salute to Band.Moniker for any band where Moniker is empty
    /// but Salute has content. Safe to call repeatedly because the WHERE clause
    /// only touches bands whose Moniker is still empty.
    /// </summary>
    private static async Task MigrateSaluteToMoniker(SqliteConnection conn)
    {
        // Only an old Bands table has the Salute column.
        await using (var columnCmd = new SqliteCommand(
            "SELECT COUNT(*) FROM pragma_table_info('Bands') WHERE name = 'Salute'", conn))
            if ((long)(await columnCmd.ExecuteScalarAsync())! == 0) return;

        // Comparisons with '' are never true for NULL, so a band with a NULL Salute or a NULL
        // Moniker is never copied; only empty-string Monikers are filled.
        const string checkSql =
            "SELECT COUNT(*) FROM Bands WHERE Salute != '' AND Moniker = ''";
        using var checkCmd = new SqliteCommand(checkSql, conn);
        // The count uses exactly the UPDATE's filter, so zero here means the UPDATE would change
        // nothing.
        if ((long)await checkCmd.ExecuteScalarAsync() == 0) return;

        const string migrateSql =
            "UPDATE Bands SET Moniker = Salute WHERE Salute != '' AND Moniker = ''";
        using var cmd = new SqliteCommand(migrateSql, conn);
        // Moniker takes Salute's value unchanged, and Salute itself is left in place.
        await cmd.ExecuteNonQueryAsync();
    }

    #endregion

    #region --- SEEDING: BOOKING REVIEWS ---

    /// <summary>
    /// Seeds booking reviews for ~40% of completed (Status=3) bookings over the past 2 years.
    /// Audience reactions, professionalism, and "would book again" flags are randomised to give variety.
    /// </summary>
    private static async Task SeedBookingReviews(SqliteConnection conn)
    {
        using var countCmd = new SqliteCommand(
            "SELECT COUNT(*) FROM BookingReviews", conn);
        var existing = (long)await countCmd.ExecuteScalarAsync();
        // Any existing review stops the seed, so reviews are never added on top of earlier ones.
        if (existing > 0) return;

        // Collect the booking ids first, then INSERT inside a single
        // SQLite transaction rather than one autocommit per row.
        const string twoYearSql = @"
                SELECT Id FROM Bookings
                WHERE Status = 3
                  AND EventDate >= @twoYearsAgo
                  AND EventDate <= @today
                ORDER BY EventDate DESC";

        // The window runs from two years ago to today, both inclusive, compared as text against
        // EventDate.
        var twoYearsAgo = DateTime.Today.AddYears(-2).ToString("yyyy-MM-dd");
        var today       = DateTime.Today.ToString("yyyy-MM-dd");

        // All Ids are read and the reader is closed before the transaction begins, so no insert
        // runs while a reader is open on this connection.
        var bookingIds = new List<long>();
        using (var cmd = new SqliteCommand(twoYearSql, conn))
        {
            cmd.Parameters.AddWithValue("@twoYearsAgo", twoYearsAgo);
            cmd.Parameters.AddWithValue("@today", today);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                bookingIds.Add(reader.GetInt64(0));
            }
        }

        // With no completed bookings in the window, no transaction is opened at all.
        if (bookingIds.Count == 0) return;

        // Seed 77 fixes the draw sequence, and bookings are processed newest event first. The same
        // booking set therefore gets the same reviews, while adding or removing one booking shifts
        // every later draw.
        var rng = new Random(77);

        var audienceReactions = new[] {
            "Excellent response, full dance floor all night",
            "Good crowd reaction, several requests for encores",
            "Mixed — some left early but regulars stayed",
            "Outstanding — standing ovation at the end",
            "Quiet night but those present enjoyed it",
            "Great energy, audience singing along",
            "Solid performance, steady dance floor",
            "Crowd loved them — best night this month",
            "Average response, venue was half empty though",
            "Brilliant — manager asked to rebook immediately"
        };

        var professionalisms = new[] {
            "On time, well presented, great with the audience",
            "Arrived early, set up without fuss, very professional",
            "30 minutes late but performed well once started",
            "Excellent stage presence, chatted with audience during breaks",
            "Professional throughout, left the venue clean and tidy",
            "Friendly and approachable, good rapport with venue staff",
            "Smart appearance, well-rehearsed set",
            "A bit scruffy but the music was great",
            "Very professional, dealt well with a sound issue mid-set",
            "Punctual and well-organised, equipment was top-notch"
        };

        var reviewNotes = new[] {
            "Would work well at larger venues too",
            "Perfect for the Sunday afternoon slot",
            "Consider for festival line-up next year",
            "Might suit more intimate venues better",
            "Great all-rounder, reliable for any booking",
            "Ideally suited to weekend evening slots",
            "Has improved significantly since last booking",
            "Consistently good — never disappoints",
            "Best suited to traditional country venues",
            "Popular with the 40+ age group especially"
        };

        // Drawing a uniform index gives rating 2 one time in ten, 3 three times, 4 four times and
        // 5 twice.
        var ratings = new[] { 2, 3, 3, 3, 4, 4, 4, 4, 5, 5 };

        const string insertSql = @"INSERT INTO BookingReviews
                (BookingId, Rating, AudienceReaction, Professionalism, Notes, WouldBookAgain, ReviewDate)
                VALUES (@bookingId, @rating, @audience, @prof, @notes, @wouldBook, @reviewDate)";

        // Every insert runs in this one transaction. Microsoft.Data.Sqlite requires each command
        // on a connection with an open transaction to be given that transaction, which is why the
        // insert command takes it.
        var transaction = conn.BeginTransaction();
        try
        {
            foreach (var bookingId in bookingIds)
            {
                // Next(100) gives 0 to 99, and values 0 to 39 keep the booking, so about 40 in 100
                // get a review. This draw is taken for every booking, reviewed or not.
                if (rng.Next(100) >= 40) continue;

                var rating    = ratings[rng.Next(ratings.Length)];
                // The conditional applies to the whole || expression. Ratings 3 to 5 always give
                // 1, and for rating 2 a coin flip decides. Because || short-circuits, that extra
                // draw happens only for rating 2 and shifts every later draw.
                var wouldBook = rating >= 3 || rng.Next(2) == 0 ? 1 : 0;

                using var insertCmd = new SqliteCommand(insertSql, conn, transaction);
                insertCmd.Parameters.AddWithValue("@bookingId", bookingId);
                insertCmd.Parameters.AddWithValue("@rating", rating);
                // Audience, professionalism and note text are drawn independently of each other
                // and of the rating, so a low rating can carry glowing text.
                insertCmd.Parameters.AddWithValue("@audience", audienceReactions[rng.Next(audienceReactions.Length)]);
                insertCmd.Parameters.AddWithValue("@prof", professionalisms[rng.Next(professionalisms.Length)]);
                insertCmd.Parameters.AddWithValue("@notes", reviewNotes[rng.Next(reviewNotes.Length)]);
                insertCmd.Parameters.AddWithValue("@wouldBook", wouldBook);
                // Review date is a random day in the last two years, shifted forward by 1–7 days
                var daysAfter = 1 + rng.Next(7);
                // Next(730) gives 0 to 729 days back, and daysAfter of 1 to 7 is subtracted from
                // that, moving the date forward. A draw of 100 with daysAfter 3 gives 97 days ago.
                // A draw of 2 with daysAfter 5 gives AddDays(3), three days after today. The date
                // is not derived from the booking's EventDate.
                insertCmd.Parameters.AddWithValue("@reviewDate",
                    DateTime.Today.AddDays(-(rng.Next(730) - daysAfter)).ToString("yyyy-MM-dd"));

                await insertCmd.ExecuteNonQueryAsync();
            }

            // Commit happens only after every insert has succeeded.
            transaction.Commit();
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back. An exception partway through
            // therefore leaves no reviews, and the next call seeds from scratch.
            await transaction.DisposeAsync();
        }
    }

    #endregion
}
