using Microsoft.Data.Sqlite;

namespace CyroTec.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Generate mock bookings spanning the past ten years and the next six months.
    /// Only runs if the Bookings table holds fewer than 500 bookings dated before 2024-01-01.
    /// </summary>
    private static async Task SeedMockBookingsAsync(SqliteConnection conn)
    {
        // 1. Check if we already have 500 or more older bookings
        await using var countCmd = new SqliteCommand(
            "SELECT COUNT(*) FROM Bookings WHERE EventDate < '2024-01-01'", conn);
        var existingCount = (long)(await countCmd.ExecuteScalarAsync() ?? 0L);
        // Seeding stops once at least 500 bookings are dated before 2024-01-01.
        if (existingCount >= 500) return;

        // If there are some old mock bookings, clear them first for a fresh seed
        if (existingCount > 0)
        {
            // Sub-agent rows are removed before their bookings so that no BookingSubAgents row is
            // left pointing at a booking id that no longer exists.
            await using var delSubCmd = new SqliteCommand(@"
                    DELETE FROM BookingSubAgents WHERE BookingId IN 
                        (SELECT Id FROM Bookings WHERE EventDate < '2024-01-01')", conn);
            await delSubCmd.ExecuteNonQueryAsync();
            
            await using var delCmd = new SqliteCommand(
                "DELETE FROM Bookings WHERE EventDate < '2024-01-01'", conn);
            await delCmd.ExecuteNonQueryAsync();
        }

        // 2. Fetch available bands and venues
        var bandIds = new List<(int Id, string Name)>();
        await using (var cmd = new SqliteCommand("SELECT Id, Name FROM Bands", conn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                bandIds.Add((reader.GetInt32(0), reader.GetString(1)));
            }
        }

        var venueIds = new List<(int Id, string Name)>();
        await using (var cmd = new SqliteCommand("SELECT Id, Name FROM Venues", conn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                venueIds.Add((reader.GetInt32(0), reader.GetString(1)));
            }
        }

        // Without at least one band and one venue, no booking can be built, so nothing is written.
        if (bandIds.Count == 0 || venueIds.Count == 0)
        {
            // Not enough seed data to create realistic bookings
            return;
        }

        // Fetch already booked (BandId, EventDate) to prevent date clash
        var bookedDates = new HashSet<(int Band, string Date)>();
        await using (var cmd = new SqliteCommand("SELECT BandId, EventDate FROM Bookings", conn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                int bId = reader.GetInt32(0);
                string d = reader.GetString(1);
                // Stored dates may carry a time part. Trimming to the first ten characters gives
                // the yyyy-MM-dd form used for eventDateStr, so clash checks compare like with
                // like.
                if (d.Length > 10) d = d.Substring(0, 10);
                bookedDates.Add((bId, d));
            }
        }

        // The fixed seed repeats the same random sequence. The dates still shift because they are
        // relative to today.
        var rand = new Random(42); // Fixed seed for consistent demo results
        var today = DateTime.Today;

        // 3. Year-by-year density configuration (Sparse at the start, increasingly dense over time)
        int[] yearlyCounts = { 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 60 }; // 10 years back + 6 months forward

        // Seasonal weights by calendar month (Index 0 unused, 1 = January, ..., 12 = December)
        double[] monthlyWeights = { 0.0, 0.7, 0.7, 0.7, 0.9, 0.9, 1.4, 1.4, 1.4, 1.1, 1.1, 1.1, 1.3 };

        // Day of week probabilities (Index 0 = Sunday, ..., 6 = Saturday)
        int[] dayWeights = { 10, 2, 1, 10, 15, 25, 35 }; // Max weight is 35 (Sat)

        string sql = @"
                INSERT INTO Bookings (
                    BandId, VenueId, EventDate, ArrivalTime, StartTime, EndTime,
                    EventName, AgreedFee, CommissionPercent, CommissionFlat,
                    CommissionPaid, CommissionPaidDate, VenuePaidArtiste, VenuePaidDate,
                    EnquirySource, Status, EnquiryDate, ConfirmedDate,
                    CancelledDate, CancellationReason, CancelledBy,
                    RefundPayable, RefundAmount, RefundPaid,
                    SpecialRequirements, Notes, InvoiceSent, InvoiceNumber,
                    GoogleEventId, GoogleArtisteEventId,
                    Deposit, TicketPrice, MemberPrice, ConcessionPrice,
                    VenuePaidAgent, ArtistePaid,
                    Reminder7Sent, Reminder14Sent, Reminder30Sent, RowVersion
                ) VALUES (
                    @bandId, @venueId, @eventDate, @arrivalTime, @startTime, @endTime,
                    @eventName, @agreedFee, @commPct, @commFlat,
                    0, NULL, @venuePaid, @venuePaidDate,
                    @enquirySource, @status, @enquiryDate, @confirmedDate,
                    @cancelledDate, @cancellationReason, @cancelledBy,
                    0, 0, 0,
                    '', '', 0, '',
                    '', '',
                    0, 10, 0, 0,
                    0, 0,
                    0, 0, 0, 0
                )";

        var subAgentRecords = new List<(long BookingId, int AgentId, int FeePct)>();

        // All bookings and sub-agent rows go into one transaction, so the seed is written as a
        // whole at Commit.
        await using var transaction = conn.BeginTransaction();

        // Generate bookings year by year, oldest first; the final entry covers the coming six months.
        for (int i = 0; i < yearlyCounts.Length; i++)
        {
            int yearCount = yearlyCounts[i];

            // Define the calendar date range for this year.
            DateTime startDate;
            DateTime endDate;

            if (i == yearlyCounts.Length - 1)
            {
                startDate = today.AddDays(1); // Start in future
                endDate = today.AddMonths(6);
            }
            else
            {
                // For i = 0 yearsAgo is 10, so the window runs from ten years ago to nine years
                // ago. For i = 9 it runs from one year ago to today.
                int yearsAgo = yearlyCounts.Length - 1 - i;
                startDate = today.AddYears(-yearsAgo);
                endDate = today.AddYears(-yearsAgo + 1);
                
                // Clamp to today to clean up end dates
                if (endDate > today)
                {
                    // Past windows never extend beyond today, so only the final entry produces
                    // future dates.
                    endDate = today;
                }
            }

            int yearAttempts = 0;
            // Month, weekday and clash rejections discard many draws. For example, a 40-booking
            // year gets at most 800 attempts, and if they run out the year keeps fewer bookings.
            int maxYearAttempts = yearCount * 20; // Cap attempts so sparse years still finish

            for (int count = 0; count < yearCount && yearAttempts < maxYearAttempts; yearAttempts++)
            {
                // Generate a random date within the year boundaries
                int daysRange = (int)(endDate - startDate).TotalDays;
                if (daysRange <= 0) break;

                // Next(daysRange) never returns daysRange, so endDate itself is never chosen. The
                // future window is therefore tomorrow up to the day before six months ahead.
                DateTime eventDate = startDate.AddDays(rand.Next(daysRange));

                // Apply seasonal weight adjustment
                double mWeight = monthlyWeights[eventDate.Month];
                // Dividing by the peak weight of 1.4 makes June to August always pass. January to
                // March pass with probability 0.5.
                if (rand.NextDouble() > (mWeight / 1.4))
                {
                    continue; // Skip day if it doesn't pass weight threshold
                }

                // Apply day of week weight adjustment (Friday/Saturday most common)
                int dayOfWeekIndex = (int)eventDate.DayOfWeek;
                // Dividing by 35 makes Saturday always pass. Friday passes 25 in 35 times and
                // Tuesday only 1 in 35.
                if (rand.NextDouble() > (dayWeights[dayOfWeekIndex] / 35.0))
                {
                    continue; // Skip day if it doesn't pass weight threshold
                }

                var assignedBand = bandIds[rand.Next(bandIds.Count)];
                var assignedVenue = venueIds[rand.Next(venueIds.Count)];

                string eventDateStr = eventDate.ToString("yyyy-MM-dd");

                // Prevent double-booking a band on the exact same date
                if (!bookedDates.Add((assignedBand.Id, eventDateStr)))
                {
                    continue; // Try another day
                }

                string eventName = EventNameTemplates[rand.Next(EventNameTemplates.Length)]
                    .Replace("{0}", assignedVenue.Name)
                    .Replace("{1}", assignedBand.Name);

                // Fees rise slightly year on year
                decimal baseFee = 150 + rand.Next(200);
                decimal yearMarkup = i * 15; // Slight upward pricing shift over time
                // Fees combine a base of 150 to 349, a markup of i × 15, and a further 0 to 49.
                // For i = 10 that gives a fee between 300 and 548.
                decimal agreedFee = Math.Round(baseFee + yearMarkup + rand.Next(50), 0);

                // Commission rules (flat fee or percentage)
                decimal commPct = 0;
                decimal commFlat = 0;
                // One roll splits bookings as follows: 5% flat fee, 10% at 10%, 25% at 12.5% and
                // 60% at 15%. Exactly one of commPct and commFlat is non-zero.
                int commRoll = rand.Next(100);
                if (commRoll < 5) // 5% Flat fee bookings
                {
                    // Next(31) yields 0 to 30, so the flat fee runs from 20 to 50 inclusive.
                    commFlat = 20 + rand.Next(31); // $20 - $50
                }
                else if (commRoll < 15) // 10% at 10% commission
                {
                    commPct = 10;
                }
                else if (commRoll < 40) // 25% at 12.5% commission
                {
                    commPct = 12.5m;
                }
                else // 60% Standard rate commission
                {
                    commPct = 15;
                }

                // Evening start and end times
                int arrStart = (17 * 60) + rand.Next(0, 91);   // 5:00 PM to 6:30 PM
                int evStart = (19 * 60) + rand.Next(0, 91);    // 7:00 PM to 8:30 PM
                // 21 × 60 + 60 is 22:00, and the latest value is 23:30, so end times stay before
                // midnight.
                int evEnd = (21 * 60) + 60 + rand.Next(0, 91);     // 10:00 PM to 11:30 PM

                // TimeSpan custom formats need the colons escaped. hh prints the hours component,
                // which is valid here because every time is under 24 hours.
                string arrivalTime = TimeSpan.FromMinutes(arrStart).ToString(@"hh\:mm\:ss");
                string startTime = TimeSpan.FromMinutes(evStart).ToString(@"hh\:mm\:ss");
                string endTime = TimeSpan.FromMinutes(evEnd).ToString(@"hh\:mm\:ss");

                // Next(84) yields 0 to 83, so enquiries fall 7 to 90 days before the event.
                int daysBeforeEvent = 7 + rand.Next(84); // Booking created between 7 and 90 days before event
                DateTime enquiryDate = eventDate.AddDays(-daysBeforeEvent);
                // About 30% of bookings come from the artiste and the rest from the venue.
                int enquirySource = rand.Next(100) >= 70 ? (int)Models.EnquirySource.Artiste : (int)Models.EnquirySource.Venue;

                // Status lifecycle logic
                string? confirmedDate = null;
                string? cancelledDate = null;
                string cancellationReason = "";
                int cancelledBy = 0;
                int venuePaid = 0;
                string? venuePaidDate = null;
                int status;

                // Past events split 85% Completed, 8% Cancelled, 3% Rescheduled and 4% Confirmed.
                // Future events split 60% Confirmed, 30% Provisional and 10% Enquiry.
                if (eventDate < today)
                {
                    int outcomeRoll = rand.Next(100);
                    if (outcomeRoll < 85)
                    {
                        status = (int)Models.BookingStatus.Completed;
                        // Confirmation is dated 3 to 14 days after the enquiry.
                        confirmedDate = enquiryDate.AddDays(3 + rand.Next(12)).ToString("yyyy-MM-dd");
                        if (rand.Next(100) < 90)
                        {
                            venuePaid = 1;
                            DateTime paidDate = eventDate.AddDays(7 + rand.Next(15));
                            // Payment is dated 7 to 21 days after the event, but never later than
                            // today.
                            if (paidDate > today) paidDate = today;
                            venuePaidDate = paidDate.ToString("yyyy-MM-dd");
                        }
                    }
                    else if (outcomeRoll < 93)
                    {
                        status = (int)Models.BookingStatus.Cancelled;
                        DateTime confirmed = enquiryDate.AddDays(3 + rand.Next(12));
                        confirmedDate = confirmed.ToString("yyyy-MM-dd");
                        DateTime cancelled = confirmed.AddDays(1 + rand.Next(20));
                        // Keeps the cancellation before the event day.
                        if (cancelled > eventDate) cancelled = eventDate.AddDays(-1);
                        cancelledDate = cancelled.ToString("yyyy-MM-dd");
                        cancellationReason = CancellationReasons[rand.Next(CancellationReasons.Length)];
                        // Cancelled by the venue or the artiste with equal odds.
                        cancelledBy = rand.Next(2) == 0 ? (int)Models.CancelledBy.Venue : (int)Models.CancelledBy.Artiste;
                    }
                    else if (outcomeRoll < 96)
                    {
                        status = (int)Models.BookingStatus.Rescheduled;
                        confirmedDate = enquiryDate.AddDays(3 + rand.Next(12)).ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        status = (int)Models.BookingStatus.Confirmed;
                        confirmedDate = enquiryDate.AddDays(3 + rand.Next(12)).ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    int outcomeRoll = rand.Next(100);
                    if (outcomeRoll < 60)
                    {
                        status = (int)Models.BookingStatus.Confirmed;
                        confirmedDate = enquiryDate.AddDays(3 + rand.Next(12)).ToString("yyyy-MM-dd");
                    }
                    else if (outcomeRoll < 90)
                    {
                        status = (int)Models.BookingStatus.Provisional;
                    }
                    else
                    {
                        status = (int)Models.BookingStatus.Enquiry;
                    }
                }

                // Insert booking
                await using var insertCmd = new SqliteCommand(sql, conn, transaction);
                insertCmd.Parameters.AddWithValue("@bandId", assignedBand.Id);
                insertCmd.Parameters.AddWithValue("@venueId", assignedVenue.Id);
                insertCmd.Parameters.AddWithValue("@eventDate", eventDateStr);
                insertCmd.Parameters.AddWithValue("@arrivalTime", arrivalTime);
                insertCmd.Parameters.AddWithValue("@startTime", startTime);
                insertCmd.Parameters.AddWithValue("@endTime", endTime);
                insertCmd.Parameters.AddWithValue("@eventName", eventName);
                insertCmd.Parameters.AddWithValue("@agreedFee", agreedFee.ToString("F2"));
                insertCmd.Parameters.AddWithValue("@commPct", commPct);
                insertCmd.Parameters.AddWithValue("@commFlat", commFlat);
                insertCmd.Parameters.AddWithValue("@venuePaid", venuePaid);
                // A C# null is mapped to DBNull.Value so that the column receives SQL NULL.
                insertCmd.Parameters.AddWithValue("@venuePaidDate", (object?)venuePaidDate ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@enquirySource", enquirySource);
                insertCmd.Parameters.AddWithValue("@status", status);
                insertCmd.Parameters.AddWithValue("@enquiryDate", enquiryDate.ToString("yyyy-MM-dd"));
                insertCmd.Parameters.AddWithValue("@confirmedDate", (object?)confirmedDate ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@cancelledDate", (object?)cancelledDate ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("@cancellationReason", cancellationReason);
                insertCmd.Parameters.AddWithValue("@cancelledBy", cancelledBy);

                await insertCmd.ExecuteNonQueryAsync();

                // Random Sub-Agent assignment for ~5% of bookings
                if (rand.Next(100) < 5)
                {
                    // last_insert_rowid() is per connection. It is read straight after this
                    // booking's insert, so it returns this booking's id.
                    await using var idCmd = new SqliteCommand("SELECT last_insert_rowid()", conn, transaction);
                    long newId = (long)(await idCmd.ExecuteScalarAsync() ?? 0L);

                    // Assign sub-agent ID (ranging from 1 to 25) with an 8-15% fee share
                    int assignedAgent = 1 + rand.Next(25);
                    // Next(8) yields 0 to 7, giving a fee share of 8 to 15 percent. The agent id
                    // runs from 1 to 25.
                    int feeShare = 8 + rand.Next(8);
                    subAgentRecords.Add((newId, assignedAgent, feeShare));
                }

                // Only a successful insert counts; every continue above spends an attempt without
                // adding a booking.
                count++;
            }
        }

        // Insert Sub-Agent assignments
        string subAgentSql = @"
                    INSERT INTO BookingSubAgents (BookingId, SubAgentId, FeePercent, Paid, PaidDate)
                    VALUES (@bookingId, @subAgentId, @feePct, 0, NULL)";

        // Sub-agent rows are written after all bookings, using ids captured during the loop,
        // inside the same transaction.
        foreach (var record in subAgentRecords)
        {
            await using var subCmd = new SqliteCommand(subAgentSql, conn, transaction);
            subCmd.Parameters.AddWithValue("@bookingId", record.BookingId);
            subCmd.Parameters.AddWithValue("@subAgentId", record.AgentId);
            subCmd.Parameters.AddWithValue("@feePct", record.FeePct);
            await subCmd.ExecuteNonQueryAsync();
        }

        // If anything above throws, the transaction is disposed without commit and none of the new
        // rows are kept.
        transaction.Commit();
    }
}
