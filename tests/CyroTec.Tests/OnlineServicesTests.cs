using System.Net.Http.Json;
using System.Reflection;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OnlineStandIns;

namespace CyroTec.Tests;

/// <summary>The HTTP stand-ins (stubs/OnlineStandIns) on a free loopback port, once for the class.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public const string SyncKey = "test-sync-key";
    public StandIns StandIns { get; private set; } = null!;
    /// <summary>
    /// Port 0 asks for a free port, and BaseUrl then carries the port actually bound.
    /// </summary>
    public async Task InitializeAsync() => StandIns = await StandIns.StartAsync(0, SyncKey);
    public async Task DisposeAsync() => await StandIns.DisposeAsync();
}

/// <summary>Sync, geocoding and Google Calendar through the real services, pointed at the stand-ins.</summary>
public class OnlineServicesTests : IClassFixture<StandInsFixture>
{
    private readonly StandIns _standIns;

    public OnlineServicesTests(StandInsFixture fixture)
    {
        _standIns = fixture.StandIns;
        // Reading Db runs the one-time create and migrate, so the database exists before the
        // settings below are written or any test adds rows.
        _ = TestDatabase.Db;
        AppSettingsService.Instance.Set("Sync", "ApiUrl", _standIns.BaseUrl);
        AppSettingsService.Instance.Set("Sync", "ApiKey", StandInsFixture.SyncKey);
        AppSettingsService.Instance.Set("Geocoding", "BaseUrl", _standIns.BaseUrl);
        AppSettingsService.Instance.Set("Google", "ApiUrl", _standIns.BaseUrl + "/calendar/v3/");
    }

    /// <summary>
    /// Saves the band in a context of its own and returns it once stored; the GUID suffix keeps
    /// names unique across tests sharing one database.
    /// </summary>
    private static Band AddBand(string name, string postcode = "")
    {
        using var ctx = TestDatabase.Context();
        var band = new Band { Name = $"{name} {Guid.NewGuid():N}", Postcode = postcode };
        ctx.Bands.Add(band);
        ctx.SaveChanges();
        return band;
    }

    [Fact]
    public async Task Sync_pushes_local_changes_to_the_server()
    {
        var band = AddBand("Sync push");

        Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);

        // Find returns null when the server has no such record, and the ?. chain turns that into a
        // failed Equal rather than an exception.
        Assert.Equal(band.Name, _standIns.Sync.Find("bands", band.SyncId)?["name"]?.GetValue<string>());
    }

    /// <summary>
    /// The local band was saved moments ago, so one hour ahead makes the server's copy newer and a
    /// day back makes it older.
    /// </summary>
    [Theory]
    [InlineData(1, true)]     // the server's copy is newer: applied
    [InlineData(-24, false)]  // older: the local copy stays
    public async Task Sync_applies_a_pulled_record_only_when_it_is_newer(int hoursFromNow, bool applied)
    {
        var band = AddBand("Sync pull");
        // Another desktop pushes its copy of the same artiste.
        var otherCopy = new BandSyncDto { SyncId = band.SyncId, LastModifiedUtc = DateTime.UtcNow.AddHours(hoursFromNow), Name = band.Name + " (other desk)" };
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Api-Key", StandInsFixture.SyncKey);
        (await http.PostAsJsonAsync(_standIns.BaseUrl + "/api/v1/sync/push", new SyncPushRequest { Bands = { otherCopy } })).EnsureSuccessStatusCode();

        Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);

        using var ctx = TestDatabase.Context();
        // With hoursFromNow = 1 the stored name becomes the "(other desk)" one; with -24 it stays
        // band.Name.
        Assert.Equal(applied ? otherCopy.Name : band.Name, ctx.Bands.Single(b => b.SyncId == band.SyncId).Name);
    }

    [Fact]
    public async Task Sync_with_a_wrong_key_is_refused_and_reported()
    {
        // Left wrong when the test ends; the constructor writes the right key again before the
        // next test.
        AppSettingsService.Instance.Set("Sync", "ApiKey", "wrong-key");
        var band = AddBand("Sync refused");

        Assert.False(await SyncService.Instance.SyncAsync());

        // A refused key gives the same message as an unreachable server, and the band never
        // reaches the server.
        Assert.Equal("Cannot reach API server", SyncService.Instance.StatusMessage);
        Assert.Null(_standIns.Sync.Find("bands", band.SyncId));
    }

    [Fact]
    public async Task A_push_the_server_rejects_fails_and_the_mark_is_taken_before_the_pull()
    {
        // A sync server that pulls nothing and answers a push as told; it notes when the pull came.
        var pulledAt = DateTime.MaxValue;
        // Typed as object so it can later be replaced by an anonymous object of another shape; the
        // push endpoint reads it on each request.
        object pushAnswer = new { success = false, message = "Rejected" };
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        // Status and changes both answer success with empty data, so only the push answer decides
        // whether a sync succeeds.
        server.MapGet("/api/v1/sync/status", () => Results.Json(new { success = true, data = new { } }));
        // Overwritten on every pull, so after the second sync it holds the moment that sync's pull
        // was served.
        server.MapGet("/api/v1/sync/changes", () => { pulledAt = DateTime.UtcNow; return Results.Json(new { success = true, data = new { } }); });
        server.MapPost("/api/v1/sync/push", () => Results.Json(pushAnswer));
        await server.StartAsync();
        AppSettingsService.Instance.Set("Sync", "ApiUrl", server.Urls.First());
        try
        {
            AddBand("Sync rejected");
            // Taken before any sync here; a rejected push must leave it unchanged.
            var mark = SyncService.Instance.LastSyncTime;
            Assert.False(await SyncService.Instance.SyncAsync());
            Assert.Equal(("Push failed: Rejected", mark), (SyncService.Instance.StatusMessage, SyncService.Instance.LastSyncTime));

            pushAnswer = new { success = true, data = new { created = 1 } };
            Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);
            // The new mark must fall between the old one (or MinValue when there was none) and the
            // moment of the pull, which shows it was read before pulling.
            Assert.InRange(SyncService.Instance.LastSyncTime!.Value, mark ?? DateTime.MinValue, pulledAt);
        }
        finally
        {
            AppSettingsService.Instance.Set("Sync", "ApiUrl", _standIns.BaseUrl);
        }
    }

    /// <summary>Starts the app's services afresh, as a new process does, on the database there is now.</summary>
    private void RestartServices()
    {
        // Clearing the cached settings and SyncService's private static _instance by reflection
        // keeps the old service's state, such as its last sync time, from carrying over.
        AppSettingsService.Instance.ClearCache();
        typeof(SyncService).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        AppSettingsService.Instance.Set("Sync", "ApiUrl", _standIns.BaseUrl);
        AppSettingsService.Instance.Set("Sync", "ApiKey", StandInsFixture.SyncKey);
    }

    [Fact]
    public async Task A_second_install_pulls_a_booking_with_its_new_artiste_and_venue()
    {
        // Install A (the test database) adds an artiste, a venue and a booking between them, and syncs.
        var booking = new Booking
        {
            Band = new Band { Name = $"Touring {Guid.NewGuid():N}" }, Venue = new Venue { Name = $"New room {Guid.NewGuid():N}" },
            EventDate = DateTime.Today.AddDays(70), StartTime = new(20, 0, 0), EndTime = new(23, 0, 0)
        };
        // Band and Venue are new objects on the booking, so one SaveChanges inserts all three.
        using (var ctx = TestDatabase.Context())
        {
            ctx.Bookings.Add(booking);
            ctx.SaveChanges();
        }
        Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);

        // Install B starts fresh on a database of its own, created and seeded as at start.
        var installA = AppPaths.DatabasePath + ".install-a";
        // Moves install A's file aside and leaves the path free; TestDatabase.Db keeps the same
        // path, so it now serves the new database.
        File.Move(AppPaths.DatabasePath, installA);
        try
        {
            // Creates, migrates and seeds a new database at that path, as a first start does.
            TestDatabase.Db.InitializeDatabase();
            await TestDatabase.Db.MigrateAsync();
            RestartServices();

            Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);
            using (var ctx = TestDatabase.Context())
            {
                // Looked up by SyncId because Ids in this database need not match install A's;
                // Include loads the artiste and venue pulled with the booking.
                var pulled = ctx.Bookings.Include(b => b.Band).Include(b => b.Venue).Single(b => b.SyncId == booking.SyncId);
                Assert.Equal((booking.Band.Name, booking.Venue.Name), (pulled.Band.Name, pulled.Venue.Name));
            }

            // A second run with nothing changed must pull and push nothing, which shows the pulled
            // rows were not queued as local changes to send back.
            Assert.True(await SyncService.Instance.SyncAsync(), SyncService.Instance.StatusMessage);
            Assert.Equal((0, 0), (SyncService.Instance.LastPullCount, SyncService.Instance.LastPushCount));
        }
        finally
        {
            // Puts install A's file back over B's, then restarts the services so they no longer
            // hold install B's state.
            File.Move(installA, AppPaths.DatabasePath, overwrite: true);
            RestartServices();
        }
    }

    [Fact]
    public async Task GeocodeAll_gives_known_postcodes_coordinates_and_leaves_unknown_ones_without()
    {
        // The postcode has a leading space and lower case, yet the band is still expected to get
        // coordinates.
        var band = AddBand("Geocoded", " bs1 4dj");
        var known = new Venue { Name = $"Geocoded venue {Guid.NewGuid():N}", PostCode = "LS1 5DL" };
        var unknown = new Venue { Name = $"Unknown postcode {Guid.NewGuid():N}", PostCode = "ZZ9 9ZZ" };
        using (var ctx = TestDatabase.Context())
        {
            ctx.Venues.AddRange(known, unknown);
            ctx.SaveChanges();
        }

        // Runs over every band and venue in the database, including rows left by other tests.
        await TestDatabase.Db.GeocodeAllAsync();

        using var read = TestDatabase.Context();
        var b = read.Bands.Single(x => x.Id == band.Id);
        Assert.Equal((51.4545, -2.593), (b.Latitude, b.Longitude));
        var v = read.Venues.Single(x => x.Id == known.Id);
        Assert.Equal((53.796, -1.547), (v.Latitude, v.Longitude));
        Assert.Null(read.Venues.Single(x => x.Id == unknown.Id).Latitude);
    }

    /// <summary>Stores a token the way sign-in stores it, with the client secrets sign-in reads.</summary>
    private static async Task SignInWithStoredTokenAsync()
    {
        // Written to the data folder, where sign-in reads its client secrets.
        File.WriteAllText(Path.Combine(AppPaths.DataFolder, "client_secrets.json"),
            """{"installed":{"client_id":"test-client","client_secret":"test-secret"}}""");
        // The true argument makes FileDataStore use the folder path as given; a token issued now
        // that expires in an hour counts as valid, with no refresh needed.
        await new FileDataStore(AppPaths.GoogleTokensFolder, true).StoreAsync("user",
            new TokenResponse { AccessToken = "test-token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow });
    }

    /// <summary>A confirmed booking of an artiste with its own calendar, loaded as the pages load it.</summary>
    private static Booking AddConfirmedBooking(DateTime date)
    {
        using var ctx = TestDatabase.Context();
        // Takes whatever venue comes first, so the database must already hold one; First throws if
        // it holds none.
        var booking = new Booking
        {
            Band = new Band { Name = $"Calendar {Guid.NewGuid():N}", GoogleCalendarId = $"{Guid.NewGuid():N}@group.calendar.google.com" },
            Venue = ctx.Venues.First(), EventDate = date, StartTime = new(20, 0, 0), EndTime = new(23, 0, 0),
            Status = BookingStatus.Confirmed
        };
        ctx.Bookings.Add(booking);
        ctx.SaveChanges();
        return booking;
    }

    private static (string, string) StoredEventIds(int bookingId)
    {
        using var ctx = TestDatabase.Context();
        // AsNoTracking reads the row as stored, not the in-memory booking the service also
        // updates.
        var b = ctx.Bookings.AsNoTracking().Single(x => x.Id == bookingId);
        return (b.GoogleEventId, b.GoogleArtisteEventId);
    }

    private IEnumerable<string> EventIds(string calendarId) => _standIns.Calendar.EventsOf(calendarId).Select(e => e["id"]!.GetValue<string>());

    [Fact]
    public async Task Pushing_a_booking_creates_events_in_both_calendars_and_removing_deletes_them()
    {
        await SignInWithStoredTokenAsync();
        var booking = AddConfirmedBooking(DateTime.Today.AddDays(40));
        var artisteCalendar = booking.Band.GoogleCalendarId;

        await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(booking);

        // Contains is used because other tests leave events in the shared primary calendar; the
        // artiste's calendar is new for this booking, so it holds exactly one event.
        Assert.Contains(booking.GoogleEventId, EventIds("primary"));
        Assert.Equal(booking.GoogleArtisteEventId, Assert.Single(EventIds(artisteCalendar)));
        Assert.Equal((booking.GoogleEventId, booking.GoogleArtisteEventId), StoredEventIds(booking.Id));

        // Kept before removal, which blanks the booking's event ids.
        var agentEventId = booking.GoogleEventId;
        await GoogleCalendarService.Instance.RemoveBookingFromCalendarsAsync(booking);

        Assert.DoesNotContain(agentEventId, EventIds("primary"));
        Assert.Empty(EventIds(artisteCalendar));
        // Removal writes empty strings to the stored row as well as to the booking object.
        Assert.Equal(("", ""), StoredEventIds(booking.Id));
    }

    [Fact]
    public async Task Busy_status_reflects_an_event_on_that_day()
    {
        await SignInWithStoredTokenAsync();
        var date = DateTime.Today.AddDays(50);
        var booking = AddConfirmedBooking(date);
        var calendar = booking.Band.GoogleCalendarId;
        await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(booking);

        // The result is keyed by calendar id: busy on the day of the pushed event, free the day
        // after.
        Assert.True((await GoogleCalendarService.Instance.GetBusyStatusAsync(new[] { calendar }, date))[calendar]);
        Assert.False((await GoogleCalendarService.Instance.GetBusyStatusAsync(new[] { calendar }, date.AddDays(1)))[calendar]);
    }

    [Fact]
    public async Task Nothing_is_sent_to_the_calendars_when_not_signed_in()
    {
        // A token is stored first and then signed out, so the test covers sign-out and not just a
        // missing token.
        await SignInWithStoredTokenAsync();
        GoogleCalendarService.Instance.SignOut();
        var booking = AddConfirmedBooking(DateTime.Today.AddDays(60));
        // Counted before the push because the primary calendar is shared with other tests.
        var agentEvents = EventIds("primary").Count();

        await GoogleCalendarService.Instance.PushBookingToCalendarsAsync(booking);

        Assert.False(GoogleCalendarService.Instance.IsSignedIn);
        Assert.Equal("", booking.GoogleEventId);
        Assert.Equal(agentEvents, EventIds("primary").Count());
        Assert.Empty(EventIds(booking.Band.GoogleCalendarId));
    }
}
