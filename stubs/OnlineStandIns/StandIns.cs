// Starts the HTTP stand-ins for CyroTec's online services together on one loopback address:
// the sync server (SyncServer.cs), the postcodes.io bulk lookup (PostcodeLookup.cs) and the
// Google Calendar API (CalendarServer.cs). Program.cs runs them as a program; tests start them
// in-process on a free port.
namespace OnlineStandIns;

public sealed class StandIns : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIns(WebApplication app, SyncServer sync, CalendarServer calendar)
    {
        _app = app;
        Sync = sync;
        Calendar = calendar;
    }

    public SyncServer Sync { get; }
    public CalendarServer Calendar { get; }

    /// <summary>The address the stand-ins listen on, e.g. http://127.0.0.1:5080.</summary>
    public string BaseUrl => _app.Urls.First();

    /// <summary>Port 0 takes a free port.</summary>
    public static async Task<StandIns> StartAsync(int port, string syncApiKey)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var sync = new SyncServer(syncApiKey);
        sync.Map(app);
        PostcodeLookup.Map(app, Path.Combine(AppContext.BaseDirectory, "postcodes.csv"));
        var calendar = new CalendarServer();
        calendar.Map(app);

        await app.StartAsync();
        return new StandIns(app, sync, calendar);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
