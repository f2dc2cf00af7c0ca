/*
 * Runs the real OneDrive sync, photo storage, Excel export and legacy CSV import services against
 * new folders under TestEnvironment.Root and the shared test database. Any test that sets a
 * OneDrive folder sets it back to null in finally, so later tests see none. Names carry a Guid tag
 * so rows and files from other tests or runs do not clash. The import test deletes what it
 * created, because other tests count the seeded sub-agents.
 */
using ClosedXML.Excel;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Tests;

/// <summary>OneDrive and photo sync, Excel export and the legacy CSV import, through the real services.</summary>
public class FileServicesTests
{
    /// <summary>
    /// The eight hex characters of a new Guid make each folder unique, even when tests run more
    /// than once.
    /// </summary>
    private static string NewFolder(string name)
    {
        var dir = Path.Combine(TestEnvironment.Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task Database_documents_and_photos_go_to_OneDrive_and_come_back()
    {
        // Makes sure the database file exists before it is uploaded.
        _ = TestDatabase.Db;
        AppPaths.SetOneDriveFolder(NewFolder("OneDrive"));
        try
        {
            var doc = Path.Combine(AppPaths.DocumentsFolder, $"od-{Guid.NewGuid():N}.txt");
            File.WriteAllText(doc, "contract");
            var photo = Path.Combine(AppPaths.GetBandPhotoFolder($"OD Band {Guid.NewGuid():N}"), "main.jpg");
            File.WriteAllText(photo, "jpg");

            // The checks use at least one file rather than an exact count, because other tests may
            // leave files in the same documents and photo folders.
            Assert.True((await OneDriveSyncService.SyncDatabaseToOneDriveAsync()).Success);
            Assert.True((await OneDriveSyncService.SyncDocumentsToOneDriveAsync()).FilesCopied >= 1);
            Assert.True((await OneDriveSyncService.SyncPhotosToOneDriveAsync()).FilesCopied >= 1);
            Assert.True(File.Exists(AppPaths.OneDriveDatabasePath));

            // A band added after the upload is gone once the OneDrive copy is restored.
            var marker = $"OD marker {Guid.NewGuid():N}";
            using (var ctx = TestDatabase.Context()) { ctx.Bands.Add(new Band { Name = marker }); ctx.SaveChanges(); }
            File.Delete(doc);
            File.Delete(photo);

            // Restoring brings back the database as it was uploaded, so the marker band
            // disappears. The deleted document and photo come back too.
            Assert.True((await OneDriveSyncService.RestoreDatabaseFromOneDriveAsync()).Success);
            Assert.True((await OneDriveSyncService.RestoreDocumentsFromOneDriveAsync()).Success);
            Assert.True((await OneDriveSyncService.RestorePhotosFromOneDriveAsync()).Success);

            using (var ctx = TestDatabase.Context()) Assert.DoesNotContain(ctx.Bands, b => b.Name == marker);
            Assert.True(File.Exists(doc));
            Assert.True(File.Exists(photo));
        }
        finally { AppPaths.SetOneDriveFolder(null); }
    }

    [Fact]
    public async Task Without_a_OneDrive_folder_every_action_answers_not_detected()
    {
        // With no folder set, each of the six actions returns Success false and
        // OneDriveUnavailableMessage rather than throwing.
        AppPaths.SetOneDriveFolder(null);
        var results = new[]
        {
            await OneDriveSyncService.SyncDatabaseToOneDriveAsync(), await OneDriveSyncService.RestoreDatabaseFromOneDriveAsync(),
            await OneDriveSyncService.SyncDocumentsToOneDriveAsync(), await OneDriveSyncService.RestoreDocumentsFromOneDriveAsync(),
            await OneDriveSyncService.SyncPhotosToOneDriveAsync(), await OneDriveSyncService.RestorePhotosFromOneDriveAsync(),
        };
        Assert.All(results, r => Assert.Equal((false, AppPaths.OneDriveUnavailableMessage), (r.Success, r.Message)));
    }

    [Fact]
    public async Task A_band_photo_is_mirrored_to_the_cloud_and_resolved_from_it_once_the_local_copy_is_gone()
    {
        _ = TestDatabase.Db;
        AppPaths.SetOneDriveFolder(NewFolder("OneDrive"));
        try
        {
            var band = $"Photo Band {Guid.NewGuid():N}";
            var photos = PhotoStorageService.Instance;
            photos.SetActiveProvider("OneDrive");
            var local = Path.Combine(AppPaths.GetBandPhotoFolder(band), "main.jpg");
            File.WriteAllText(local, "jpg");

            // Copies the photo to OneDrivePhotosFolder/<sanitised band name>/main.jpg.
            await photos.MirrorPhotoToCloudAsync(band, local, isAlt: false);
            Assert.True(File.Exists(Path.Combine(AppPaths.OneDrivePhotosFolder!, AppPaths.SanitizeName(band), "main.jpg")));
            // While the local copy exists, the local path is returned.
            Assert.Equal(local, photos.ResolvePhotoPath(band));

            File.Delete(local);
            // After the local file is deleted, the same local path comes back and the file is
            // there again, because resolving copies it back from the cloud folder.
            Assert.Equal(local, photos.ResolvePhotoPath(band));
            Assert.True(File.Exists(local));
        }
        finally { AppPaths.SetOneDriveFolder(null); }
    }

    [Fact]
    public async Task Excel_export_holds_every_table_with_the_rows_of_the_database()
    {
        using var ctx = TestDatabase.Context();
        var eventName = $"Excel event {Guid.NewGuid():N}";
        // Adds an event and a cost entry so those two sheets have at least one row.
        ctx.Events.Add(new Event { VenueId = ctx.Venues.First().Id, EventName = eventName, EventDate = DateTime.Today });
        ctx.CostEntries.Add(new CostEntry { NominalAccountId = ctx.NominalAccounts.First().Id, Date = DateTime.Today, Description = "Excel cost", Amount = 12.5m });
        ctx.SaveChanges();
        var file = Path.Combine(NewFolder("excel"), "all.xlsx");

        var total = await ExcelExportService.Instance.ExportAllToExcelAsync(file);

        var expected = new Dictionary<string, int>
        {
            ["Bands"] = ctx.Bands.Count(), ["Venues"] = ctx.Venues.Count(), ["Bookings"] = ctx.Bookings.Count(),
            ["Sub-Agents"] = ctx.SubAgents.Count(), ["Nominal Accounts"] = ctx.NominalAccounts.Count(),
            ["Cost Entries"] = ctx.CostEntries.Count(), ["Events"] = ctx.Events.Count(),
        };
        using var book = new XLWorkbook(file);
        // Each sheet's row count is its last used row minus the header row. Comparing dictionaries
        // also requires exactly these seven sheet names.
        Assert.Equal(expected, book.Worksheets.ToDictionary(ws => ws.Name, ws => ws.LastRowUsed()!.RowNumber() - 1));
        // The returned total is the sum of the data rows across all sheets.
        Assert.Equal(expected.Values.Sum(), total);
        Assert.Contains(book.Worksheet("Events").Column(2).CellsUsed(), c => c.GetString() == eventName);
    }

    [Fact]
    public async Task Legacy_csv_import_fills_every_table_and_warns_of_a_booking_with_an_unknown_artiste()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var folder = NewFolder("legacy");
        // Writes one CSV file into the folder; its first line is the header.
        void Csv(string name, params string[] lines) => File.WriteAllLines(Path.Combine(folder, name), lines);
        // The mail address inside AG_NOTES is expected to end up as the sub-agent's Email.
        Csv("agents.csv", "AG_ID,AG_NAME,AG_NOTES,AG_ACTIVE", $"1,Agent {tag},mail agent@example.com,1");
        Csv("subagents.csv", "SAG_ID,SAG_NAME,SAG_ACTIVE", $"1,Sub {tag},1");
        // The quoted note holds a real newline, so the reader has to join a quoted field that runs
        // over two lines. ART_ID 7 is the key the bookings use.
        Csv("artistes.csv", "ART_ID,ART_NAME,ART_TYPE,ART_ACTIVE,ART_NOTES", $"7,Legacy Band {tag},Duo,1,\"Plays late\nbring a PA\"");
        // The comma inside quotes is part of the name, not a field break.
        Csv("venues.csv", "VEN_ID,VEN_NAME,VEN_FROM,VEN_ACTIVE", $"3,\"Legacy Venue, {tag}\",8.30pm,1");
        // Booking 1 has a fee with "£" and pence, a day-month-year date and "9pm". Booking 2
        // points to ART_ID 99, which no artiste has, so it is skipped with a warning.
        Csv("bookings.csv", "BK_ID,ART_ID,VEN_ID,AG_ID,SAG_ID,BK_ART_FEE,BK_AG_COMM,BK_SAG_COMM,BK_EDATE,BK_FROM",
            "1,7,3,1,1,£500.00,50,25,31 10 2030 00:00:00,9pm",
            "2,99,3,1,0,100,10,0,01 11 2030 00:00:00,");

        var result = await LegacyImportService.ImportLegacyDataAsync(folder, clearExisting: false);

        // Agents and sub-agents both become SubAgents, which gives 2. Booking 1 links both, which
        // gives 2 booking sub-agents, and only 1 booking is imported.
        Assert.Equal((2, 1, 1, 1, 2), (result.SubAgentsImported, result.BandsImported, result.VenuesImported, result.BookingsImported, result.BookingSubAgentsImported));
        Assert.Contains(result.Warnings, w => w.Contains("ART_ID 99"));
        using var ctx = TestDatabase.Context();
        var booking = ctx.Bookings.Include(b => b.Band).Include(b => b.Venue).Include(b => b.BookingSubAgents).ThenInclude(s => s.SubAgent)
            .Single(b => b.Band.Name == $"Legacy Band {tag}");
        // No status column is given, so the imported booking is an Enquiry.
        Assert.Equal(($"Legacy Venue, {tag}", 500m, new DateTime(2030, 10, 31), BookingStatus.Enquiry), (booking.Venue.Name, booking.AgreedFee, booking.EventDate, booking.Status));
        // The commission amounts become percentages of the fee: 50 of 500 is 10%, and 25 of 500 is
        // 5%.
        Assert.Equal(new[] { ($"Agent {tag}", 10m), ($"Sub {tag}", 5m) },
            booking.BookingSubAgents.OrderBy(s => s.FeePercent).Reverse().Select(s => (s.SubAgent.Name, s.FeePercent)));
        Assert.Equal("agent@example.com", ctx.SubAgents.Single(s => s.Name == $"Agent {tag}").Email);
        var band = ctx.Bands.Single(b => b.Name == $"Legacy Band {tag}");
        Assert.Equal((ArtisteType.Duo, "Plays late\nbring a PA"), (band.ArtisteType, band.Notes));
        // A bare hour with am/pm is read as that hour.
        Assert.Equal(new TimeSpan(21, 0, 0), booking.StartTime);

        // Other tests count the seeded sub-agents: the imported rows go again.
        ctx.Bookings.Remove(booking);
        ctx.SubAgents.RemoveRange(booking.BookingSubAgents.Select(s => s.SubAgent));
        ctx.SaveChanges();
    }
}
