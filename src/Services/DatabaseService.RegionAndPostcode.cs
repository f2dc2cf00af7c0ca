/*
 * Fills the Region, Postcode, Rating, Members, ArtisteType and fee columns of every Bands row with
 * generated values, but only when the table has rows and at least 80% of them still have Region
 * 'Nationwide'. It reads all Ids in ascending order, then works out each row's values from its
 * position i in that list and a Random with a fixed seed, running one UPDATE per row on the
 * caller's open connection. The same Ids therefore give the same values on every run. Afterwards
 * at most 15% of rows are Nationwide, so a second call returns at the ratio check.
 */
using Microsoft.Data.Sqlite;

namespace CyroTec.Services
{
    public partial class DatabaseService
    {
        public static async Task PopulateRegionAndPostcodeAsync(SqliteConnection conn)
        {
            await using var countCmd = new SqliteCommand(
                "SELECT COUNT(*) FROM Bands", conn);
            long total = (long)await countCmd.ExecuteScalarAsync();
            // An empty table must return here, because the ratio check below would pass with 0 >=
            // 0.
            if (total == 0) return;

            await using var checkCmd = new SqliteCommand(
                "SELECT COUNT(*) FROM Bands WHERE Region = 'Nationwide'", conn);
            // The long count is compared against a decimal threshold, so 100 rows need at least 80
            // Nationwide rows before anything is rewritten.
            if ((long)await checkCmd.ExecuteScalarAsync() < total * 0.8m) return;

            // All Ids are collected first, so the reader is disposed before any UPDATE runs on the
            // same connection.
            var ids = new List<long>();
            await using (var idCmd = new SqliteCommand(
                "SELECT Id FROM Bands ORDER BY Id", conn))
            await using (var idReader = await idCmd.ExecuteReaderAsync())
                while (await idReader.ReadAsync()) ids.Add(idReader.GetInt64(0));

            var regions = new[]
            {
                "Nationwide","London","South East","South West","South",
                "Home Counties","East Anglia","Midlands","North West",
                "North East","Scotland","Wales"
            };
            // These ten entries are cycled by i, giving about 10% ratings of 1, 20% of 2, 30% of
            // 3, 30% of 4 and 10% of 5.
            var ratings = new[] { 1, 2, 2, 3, 3, 3, 4, 4, 4, 5 };

            var postcodes = new Dictionary<string, string[]>
            {
                ["Nationwide"] = new[] { "WC2N 5DU","M2 5BQ","B2 4QA","LS1 5DL","EH1 1RE" },
                ["London"] = new[] { "EC1A 1BB","W1D 3AF","SE1 7PB","N1 9GU","SW1V 1QT",
                                        "E1 6AN","NW1 2DB","WC1E 6BT" },
                ["South East"] = new[] { "BN1 1AE","GU1 4QS","RG1 1AZ","ME14 1HP","CT1 2HU",
                                        "TN1 1YB","PO1 2AH","OX1 1BX" },
                ["South West"] = new[] { "BS1 4DJ","EX1 1SR","PL1 1EA","BA1 5BG","GL1 2RN",
                                        "TR1 1ED","TA1 3XZ","DT1 1JJ" },
                ["South"] = new[] { "SO14 7DU","PO6 3EN","BH1 1BA","SP1 1EJ","GU14 7JF",
                                        "SL1 1EL","RH1 1QA","HP1 1BB" },
                ["Home Counties"] = new[] { "AL1 3JE","CM1 1JR","HP20 1UA","LU1 2PL","SG1 1XN",
                                        "WD17 2NJ","MK9 2HP","EN1 1TH" },
                ["East Anglia"] = new[] { "NR1 3JD","IP1 3QH","CB2 1TN","PE1 1LT","CO1 1PJ",
                                        "NR26 8BT","IP33 1SN","PE30 1ET" },
                ["Midlands"] = new[] { "B1 1RS","NG1 5FW","LE1 5AR","CV1 1FY","DE1 0FD",
                                        "ST1 1PS","WV1 1HB","DY1 1HR" },
                ["North West"] = new[] { "M1 1AD","L1 8JF","PR1 2HE","WA1 1AF","WN1 1YF",
                                        "BL1 1AP","SK1 1EB","CH1 1RE" },
                ["North East"] = new[] { "NE1 7RU","SR1 1BA","DL1 1SJ","TS1 1AD","HU1 3EA",
                                        "DN1 1AB","HG1 5AW","DH1 3NJ" },
                ["Scotland"] = new[] { "EH1 1RE","G1 1XQ","AB10 1AN","DD1 4BJ","KY1 1LN",
                                        "FK1 1RE","IV1 1EP","PA1 2BE" },
                ["Wales"] = new[] { "CF10 1EP","SA1 1DP","LL57 1DQ","NP20 1AA","SY23 1DE",
                                        "LD1 5DL","CF44 0EL","SA31 1BS" },
            };

            var rng = new Random(42);

            for (int i = 0; i < ids.Count; i++)
            {
                long id = ids[i];

                string region;
                // This is the same on every pass. With 40 Ids it is 6, so i=6 maps to regions[1]
                // London, i=16 maps to Wales and i=17 wraps back to London, which keeps index 0
                // out of the cycle.
                int regionNationwideThreshold = (int)(ids.Count * 0.15);
                if (i < regionNationwideThreshold)
                    region = "Nationwide";
                else
                    region = regions[1 + (i - regionNationwideThreshold) % (regions.Length - 1)];

                var regionPostcodes = postcodes[region];
                // The postcode index follows the overall position i, not a count within the
                // region, and Nationwide has only five entries.
                string postcode = regionPostcodes[i % regionPostcodes.Length];

                int rating = ratings[i % ratings.Length];

                // This gives about 20% Solo, 20% Duo and 60% Group.
                int member = i % 5;
                int artisteType, members;
                if (member == 0) { artisteType = (int)Models.ArtisteType.Solo; members = 1; }
                else if (member == 1) { artisteType = (int)Models.ArtisteType.Duo; members = 2; }
                else { artisteType = (int)Models.ArtisteType.Group; members = rng.Next(3, 7); }

                // For rating 3, 4 members and a draw of 100, the fee is 300+240+120+100=760. The
                // midweek fee is then 532 plus 0 to 49.
                int weekendFee = 300 + rating * 80 + members * 30 + rng.Next(0, 150);
                int midweekFee = (int)(weekendFee * 0.7) + rng.Next(0, 50);

                string sql = @"UPDATE Bands SET
                    Region         = @region,
                    Postcode       = @postcode,
                    Rating         = @rating,
                    Members        = @members,
                    ArtisteType    = @artisteType,
                    MinWeekendFee  = @weekendFee,
                    MinMidWeekFee  = @midweekFee
                WHERE Id = @id";

                // A new command is built and disposed for each row, and no transaction is opened
                // in this method.
                await using var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@region", region);
                cmd.Parameters.AddWithValue("@postcode", postcode);
                cmd.Parameters.AddWithValue("@rating", rating);
                cmd.Parameters.AddWithValue("@members", members);
                cmd.Parameters.AddWithValue("@artisteType", artisteType);
                cmd.Parameters.AddWithValue("@weekendFee", weekendFee);
                cmd.Parameters.AddWithValue("@midweekFee", midweekFee);
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
