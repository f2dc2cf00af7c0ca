/*
 * Tests of AppPaths, run against the test run's own data folder. They check where the folders and
 * the database file live, how a band name is turned into a single folder name, how band photos are
 * found, and how a restore saved on one run is put in place by the next start. The restore test
 * uses the shared TestDatabase, so the database file exists before it is copied.
 */
using CyroTec.Helpers;

namespace CyroTec.Tests;

public class AppPathsTests
{
    [Fact]
    public void Folders_are_under_the_test_runs_own_data_folder()
    {
        // The data folder must sit under TestEnvironment.Root, the database is events.db inside
        // it, and no OneDrive folder is set when a run starts.
        Assert.StartsWith(TestEnvironment.Root, AppPaths.DataFolder);
        Assert.Equal(Path.Combine(AppPaths.DataFolder, "events.db"), AppPaths.DatabasePath);
        Assert.False(AppPaths.IsOneDriveAvailable);
    }

    /// <summary>
    /// Slashes, backslashes and the ".." parts are dropped rather than replaced, and outer spaces
    /// are trimmed. A name with nothing left, such as "" or "/", becomes "_".
    /// </summary>
    [Theory]
    [InlineData("AC/DC", "ACDC")]
    [InlineData("..\\..\\etc", "etc")]
    [InlineData("  The Band  ", "The Band")]
    [InlineData("", "_")]
    [InlineData("/", "_")]
    public void Sanitised_names_stay_one_folder_segment(string name, string expected)
    {
        Assert.Equal(expected, AppPaths.SanitizeName(name));
    }

    [Fact]
    public void Photo_lookup_prefers_jpg_and_lists_alts_in_order()
    {
        // Writing straight into both folders shows that the Get...Folder calls return folders that
        // already exist.
        var folder = AppPaths.GetBandPhotoFolder("Photo Test Band");
        File.WriteAllText(Path.Combine(folder, "a.png"), "x");
        File.WriteAllText(Path.Combine(folder, "b.jpg"), "x");
        var alts = AppPaths.GetBandPhotoAltsFolder("Photo Test Band");
        File.WriteAllText(Path.Combine(alts, "B.png"), "x");
        File.WriteAllText(Path.Combine(alts, "a.jpg"), "x");
        File.WriteAllText(Path.Combine(alts, "notes.txt"), "x");

        // b.jpg is chosen over a.png even though a.png sorts first. notes.txt is not listed, and
        // a.jpg comes before B.png, which a plain ordinal sort on the names would reverse.
        Assert.Equal("b.jpg", Path.GetFileName(AppPaths.GetBandPhotoPath("Photo Test Band")));
        Assert.Equal(new[] { "a.jpg", "B.png" }, AppPaths.GetBandAltPhotoPaths("Photo Test Band").Select(Path.GetFileName));
        // A band with no photo gives null, not an exception.
        Assert.Null(AppPaths.GetBandPhotoPath("Nobody"));
    }
}

public class PendingRestoreTests
{
    [Fact]
    public void A_restore_recorded_on_the_backup_page_is_put_in_place_at_the_next_start()
    {
        // Touching Db makes sure the database file exists before it is copied.
        _ = TestDatabase.Db;
        // As the Backup page does: a copy of the chosen backup, recorded for the next start.
        var pending = Path.Combine(AppPaths.BackupsFolder, "restore_pending_test.db");
        File.Copy(AppPaths.DatabasePath, pending, overwrite: true);
        using (var ctx = TestDatabase.Context())
        {
            ctx.Bands.Add(new Models.Band { Name = "Added After The Backup" });
            ctx.SaveChanges();
        }
        // Records the backup copy against the database path. ApplyPendingRestoreIfAny then swaps
        // it in and deletes both the copy and the record file.
        AppPaths.WritePendingRestore(pending, AppPaths.DatabasePath);

        AppPaths.ApplyPendingRestoreIfAny();

        using var restored = TestDatabase.Context();
        Assert.DoesNotContain(restored.Bands, b => b.Name == "Added After The Backup");
        Assert.False(File.Exists(pending));
        Assert.False(File.Exists(AppPaths.PendingRestorePath));
    }
}
