/*
 * Covers encrypted settings, the one-time move of ini files into the settings table, trial days
 * counted from a stored start date, and workspace save, load, rename and delete. The settings
 * tests go through the AppSettingsService singleton and clear its cache before each read, so
 * values come from the database and not from memory. The trial tests write the trial file directly
 * and delete it afterwards. The workspace test expects presets such as "Daily Driver" and "All
 * Features" to come back from Load even when the file cannot be read.
 */
using CyroTec.Data;
using CyroTec.Helpers;
using CyroTec.Services;

namespace CyroTec.Tests;

public class SettingsTrialWorkspaceTests
{
    [Fact]
    public void An_encrypted_setting_is_stored_as_ciphertext_and_reads_back_decrypted()
    {
        _ = TestDatabase.Db;
        var settings = AppSettingsService.Instance;
        settings.SetEncrypted("TestSecrets", "Token", "s3cret");
        // Clearing the cache makes Get read and decrypt the stored row instead of returning the
        // value just set.
        settings.ClearCache();

        Assert.Equal("s3cret", settings.Get("TestSecrets", "Token"));
        using var ctx = TestDatabase.Context();
        var row = ctx.AppSettings.Single(s => s.Category == "TestSecrets" && s.Key == "Token");
        Assert.True(row.IsEncrypted);
        Assert.NotEqual("s3cret", row.Value);
    }

    [Fact]
    public void Ini_files_move_into_settings_once()
    {
        using (var ctx = TestDatabase.Context())
        {
            // Only categories without rows are migrated: start from none.
            ctx.AppSettings.RemoveRange(ctx.AppSettings.Where(r => r.Category == "Smtp" || r.Category == "Agent"));
            ctx.SaveChanges();
        }
        // The password is written already encrypted, and migration is expected to keep it readable
        // as the plain "pw".
        File.WriteAllLines(AppPaths.SmtpConfigPath, new[] { "Host=mail.example.org", "Port=2525", "Password=" + PortableEncryption.Encrypt("pw") });
        // The line starting with # is expected to be skipped as a comment.
        File.WriteAllLines(AppPaths.AgentConfigPath, new[] { "# agent", "Name=Agent Smith" });

        var settings = AppSettingsService.Instance;
        settings.MigrateFromIniFiles();
        settings.ClearCache();

        Assert.Equal("mail.example.org", settings.Get("Smtp", "Host"));
        Assert.Equal("pw", settings.Get("Smtp", "Password"));
        Assert.Equal("Agent Smith", settings.Get("Agent", "Name"));
        Assert.False(File.Exists(AppPaths.SmtpConfigPath));

        // A second file is not migrated over the rows that are now there.
        File.WriteAllLines(AppPaths.SmtpConfigPath, new[] { "Host=other.example.org" });
        // The Smtp category now has rows, so this second file should leave Host as it was.
        settings.MigrateFromIniFiles();
        settings.ClearCache();
        Assert.Equal("mail.example.org", settings.Get("Smtp", "Host"));
        File.Delete(AppPaths.SmtpConfigPath);
    }

    /// <summary>
    /// A start 0 days ago leaves the full trial, 10 days ago leaves TrialDays minus 10, TrialDays
    /// ago is expired with 0 left, and a start 2 days in the future also counts as expired.
    /// </summary>
    [Theory]
    [InlineData(0, false, TrialManager.TrialDays)]
    [InlineData(10, false, TrialManager.TrialDays - 10)]
    [InlineData(TrialManager.TrialDays, true, 0)]
    [InlineData(-2, true, 0)] // a start after today: the clock was put back
    public void Trial_days_are_counted_from_the_stored_start(int daysAgo, bool expired, int remaining)
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        // The start date is stored as UTC midnight in round-trip "o" format.
        File.WriteAllText(TrialManager.TrialFilePath, DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("o"));
        try
        {
            var (isExpired, daysRemaining, _) = TrialManager.IsTrialExpired();
            Assert.Equal(expired, isExpired);
            Assert.Equal(remaining, daysRemaining);
        }
        finally { File.Delete(TrialManager.TrialFilePath); }
    }

    [Fact]
    public void A_first_start_begins_the_trial()
    {
        // With no trial file, the first check should start a full trial and write the file.
        File.Delete(TrialManager.TrialFilePath);
        var (expired, daysRemaining, _) = TrialManager.IsTrialExpired();
        Assert.False(expired);
        Assert.Equal(TrialManager.TrialDays, daysRemaining);
        Assert.True(File.Exists(TrialManager.TrialFilePath));
        File.Delete(TrialManager.TrialFilePath);
    }

    [Fact]
    public void Workspaces_are_saved_loaded_renamed_and_deleted()
    {
        var ws = WorkspaceService.Instance;
        ws.Load();
        ws.AddWorkspace("Test Space", new List<string> { "Dashboard", "Bands" });
        ws.SetActiveWorkspace("Test Space");
        ws.RenameWorkspace("Test Space", "Renamed Space");

        // Loading again re-reads the saved file, so the rename and the active workspace must have
        // been persisted.
        var loaded = ws.Load();
        Assert.Equal("Renamed Space", loaded.ActiveWorkspaceName);
        Assert.Equal(new[] { "Dashboard", "Bands" }, ws.GetWorkspace("Renamed Space")!.VisibleTags);

        Assert.False(ws.DeleteWorkspace("Daily Driver")); // presets stay
        Assert.True(ws.DeleteWorkspace("Renamed Space"));
        // Deleting the active workspace should make "All Features" the active one.
        Assert.Equal("All Features", ws.Load().ActiveWorkspaceName);
        Assert.Null(ws.GetWorkspace("Renamed Space"));

        // A file that cannot be read serves the defaults and is kept as it is.
        File.WriteAllText(AppPaths.WorkspacesConfigPath, "{ not json");
        Assert.Contains(ws.Load().Workspaces, w => w.Name == "Daily Driver");
        Assert.Equal("{ not json", File.ReadAllText(AppPaths.WorkspacesConfigPath));
        File.Delete(AppPaths.WorkspacesConfigPath);
    }
}
