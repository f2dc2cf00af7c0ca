// Stands in for the Google Calendar API v3 calls that GoogleCalendarService makes (setting
// Google/ApiUrl): POST calendars/{calendarId}/events, DELETE calendars/{calendarId}/events/{eventId}
// and POST freeBusy. Events are kept per calendar and free/busy is answered from them. Every call
// needs a Bearer token.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace OnlineStandIns;

public sealed class CalendarServer
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> _calendars = new();

    public IReadOnlyList<JsonObject> EventsOf(string calendarId) =>
        _calendars.TryGetValue(calendarId, out var events) ? events.Values.ToList() : [];

    public void Map(WebApplication app)
    {
        // Any value after "Bearer " passes here, while Google checks the token.
        var api = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ")
                ? await next(context)
                : Results.Json(new { error = new { code = 401, message = "Login Required." } }, statusCode: 401));

        // The reply is the event as sent plus its new id. Google also adds fields such as status,
        // htmlLink and created.
        api.MapPost("/calendars/{calendarId}/events", (string calendarId, JsonObject calendarEvent) =>
        {
            var id = Guid.NewGuid().ToString("N");
            calendarEvent["id"] = id;
            _calendars.GetOrAdd(calendarId, _ => new())[id] = calendarEvent;
            return Results.Json(calendarEvent);
        });

        api.MapDelete("/calendars/{calendarId}/events/{eventId}", (string calendarId, string eventId) =>
            _calendars.TryGetValue(calendarId, out var events) && events.TryRemove(eventId, out _)
                ? Results.NoContent()
                : Results.NotFound());

        api.MapPost("/freeBusy", (JsonObject query) =>
        {
            var timeMin = Time(query["timeMin"]);
            var timeMax = Time(query["timeMax"]);
            var calendars = new JsonObject();
            foreach (var item in query["items"]!.AsArray())
            {
                var calendarId = item!["id"]!.GetValue<string>();
                // Every stored event counts as busy here, while Google leaves out events marked
                // transparent.
                var busy = EventsOf(calendarId)
                    .Where(e => Time(e["start"]!["dateTime"]) < timeMax && Time(e["end"]!["dateTime"]) > timeMin)
                    .Select(e => (JsonNode)new JsonObject { ["start"] = e["start"]!["dateTime"]!.DeepClone(), ["end"] = e["end"]!["dateTime"]!.DeepClone() });
                calendars[calendarId] = new JsonObject { ["busy"] = new JsonArray(busy.ToArray()) };
            }
            return Results.Json(new JsonObject
            {
                ["kind"] = "calendar#freeBusy",
                ["timeMin"] = timeMin.ToString("o"),
                ["timeMax"] = timeMax.ToString("o"),
                ["calendars"] = calendars,
            });
        });
    }

    private static DateTimeOffset Time(JsonNode? node) => DateTimeOffset.Parse(node!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);
}
