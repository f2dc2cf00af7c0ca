using CyroTec.Services;

namespace CyroTec.Tests;

/// <summary>The app's database in the test run's data folder, created and migrated once, as at start.</summary>
internal static class TestDatabase
{
    private static readonly Lazy<DatabaseService> _db = new(() =>
    {
        Helpers.AppPaths.EnsureDirectories();
        var db = DatabaseService.Instance;
        db.InitializeDatabase();
        db.MigrateAsync().GetAwaiter().GetResult();
        return db;
    });

    public static DatabaseService Db => _db.Value;

    public static Data.EventsDbContext Context() => Db.GetContext()!;
}
