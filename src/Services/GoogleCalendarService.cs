using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CyroTec.Helpers;
using CyroTec.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace CyroTec.Services;

/// <summary>
/// Google Calendar through its REST API. A confirmed booking becomes an event in the agent's
/// calendar and one in the artiste's own calendar (Band.GoogleCalendarId); the event ids are kept
/// on the booking. Free/busy answers the availability checks. Signed in means a token is stored
/// in AppPaths.GoogleTokensFolder; sign-in needs the client_secrets.json from the Google Cloud
/// Console in the data folder.
/// </summary>
public sealed class GoogleCalendarService
{
    private static readonly Lazy<GoogleCalendarService> _lazy = new(() => new GoogleCalendarService());
    public static GoogleCalendarService Instance => _lazy.Value;

    private const string DefaultApiUrl = "https://www.googleapis.com/calendar/v3/";
    private const string TokenUser = "user";
    private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar" };

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private UserCredential? _credential;

    private GoogleCalendarService()
    {
    }

    private static string TokenPath =>
        Path.Combine(AppPaths.GoogleTokensFolder, FileDataStore.GenerateStoredKey(TokenUser, typeof(TokenResponse)));

    private static string ClientSecretsPath => Path.Combine(AppPaths.DataFolder, "client_secrets.json");

    private static string AgentCalendarId => AppSettingsService.Instance.Get("Google", "AgentCalendarId", "primary");

    public bool IsSignedIn => File.Exists(TokenPath);

    /// <summary>
    /// Opens the browser for Google's consent page the first time; with a token already stored it
    /// reuses that token and opens nothing.
    /// </summary>
    public async Task SignInAsync(CancellationToken ct = default)
    {
        using var stream = File.OpenRead(ClientSecretsPath);
        var secrets = (await GoogleClientSecrets.FromStreamAsync(stream, ct)).Secrets;
        _credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, Scopes, TokenUser, ct, new FileDataStore(AppPaths.GoogleTokensFolder, true));
    }

    public void SignOut()
    {
        _credential = null;
        File.Delete(TokenPath);
    }

    public async Task PushBookingToCalendarsAsync(Booking booking)
    {
        if (!IsSignedIn) return;

        // A set that ends at or before its start time runs past midnight.
        var start = booking.EventDate.Date + booking.StartTime;
        var end = booking.EventDate.Date + booking.EndTime;
        if (end <= start) end = end.AddDays(1);

        var calendarEvent = new
        {
            summary = $"{booking.Band?.Name} @ {booking.Venue?.Name}",
            location = string.Join(", ", new[] { booking.Venue?.Name, booking.Venue?.Address, booking.Venue?.City, booking.Venue?.PostCode }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            description = booking.EventName,
            start = new { dateTime = Rfc3339(start) },
            end = new { dateTime = Rfc3339(end) },
        };

        booking.GoogleEventId = await InsertEventAsync(AgentCalendarId, calendarEvent);
        if (!string.IsNullOrWhiteSpace(booking.Band?.GoogleCalendarId))
            booking.GoogleArtisteEventId = await InsertEventAsync(booking.Band.GoogleCalendarId, calendarEvent);
        await SaveEventIdsAsync(booking);
    }

    public async Task RemoveBookingFromCalendarsAsync(Booking booking)
    {
        if (!IsSignedIn) return;

        if (!string.IsNullOrEmpty(booking.GoogleEventId))
            (await SendAsync(HttpMethod.Delete, EventsPath(AgentCalendarId) + "/" + Uri.EscapeDataString(booking.GoogleEventId))).Dispose();
        if (!string.IsNullOrEmpty(booking.GoogleArtisteEventId) && !string.IsNullOrWhiteSpace(booking.Band?.GoogleCalendarId))
            (await SendAsync(HttpMethod.Delete, EventsPath(booking.Band.GoogleCalendarId) + "/" + Uri.EscapeDataString(booking.GoogleArtisteEventId))).Dispose();

        booking.GoogleEventId = string.Empty;
        booking.GoogleArtisteEventId = string.Empty;
        await SaveEventIdsAsync(booking);
    }

    /// <summary>
    /// Whether each calendar has anything on during that day (local time). A calendar missing
    /// from the answer is left out of the result.
    /// </summary>
    public async Task<Dictionary<string, bool>> GetBusyStatusAsync(string[] calendarIds, DateTime date)
    {
        var result = new Dictionary<string, bool>();
        if (!IsSignedIn || calendarIds.Length == 0) return result;

        var query = new
        {
            timeMin = Rfc3339(date.Date),
            timeMax = Rfc3339(date.Date.AddDays(1)),
            items = calendarIds.Select(id => new { id }),
        };
        using var response = await SendAsync(HttpMethod.Post, "freeBusy", query);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        foreach (var calendar in doc.RootElement.GetProperty("calendars").EnumerateObject())
            result[calendar.Name] = calendar.Value.TryGetProperty("busy", out var busy) && busy.GetArrayLength() > 0;
        return result;
    }

    private async Task<string> InsertEventAsync(string calendarId, object calendarEvent)
    {
        using var response = await SendAsync(HttpMethod.Post, EventsPath(calendarId), calendarEvent);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("id").GetString() ?? string.Empty;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        // With a token stored, sign-in only loads it.
        if (_credential is null) await SignInAsync();

        var baseUri = new Uri(AppSettingsService.Instance.Get("Google", "ApiUrl", DefaultApiUrl).TrimEnd('/') + "/");
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _credential!.GetAccessTokenForRequestAsync());
        if (body is not null) request.Content = JsonContent.Create(body);

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }

    private static async Task SaveEventIdsAsync(Booking booking)
    {
        using var ctx = DatabaseService.Instance.GetContext();
        if (ctx is null) return;
        var stored = await ctx.Bookings.FindAsync(booking.Id);
        if (stored is null) return;
        stored.GoogleEventId = booking.GoogleEventId;
        stored.GoogleArtisteEventId = booking.GoogleArtisteEventId;
        await ctx.SaveChangesAsync();
    }

    private static string EventsPath(string calendarId) => $"calendars/{Uri.EscapeDataString(calendarId)}/events";

    private static string Rfc3339(DateTime localTime) => new DateTimeOffset(localTime).ToString("yyyy-MM-dd'T'HH:mm:sszzz");
}
