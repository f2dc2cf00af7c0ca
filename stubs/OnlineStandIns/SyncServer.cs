// Stands in for the CyroTec sync server (setting Sync/ApiUrl) that SyncService talks to:
// GET api/v1/sync/status, GET api/v1/sync/changes?since=..., POST api/v1/sync/push, each behind
// the X-Api-Key header. Records are kept as sent, per list, by syncId; the later lastModifiedUtc
// wins. A pull returns the records received after `since`.
using System.Globalization;
using System.Text.Json.Nodes;

namespace OnlineStandIns;

public sealed class SyncServer
{
    private readonly string _apiKey;
    private readonly object _lock = new();
    // list name as sent (bands, venues, ...) → syncId → the record and when it was received
    private readonly Dictionary<string, Dictionary<Guid, (JsonObject Record, DateTime ReceivedUtc)>> _lists = new();

    public SyncServer(string apiKey) => _apiKey = apiKey;

    /// <summary>The record held under that list and syncId, or null.</summary>
    public JsonObject? Find(string list, Guid syncId)
    {
        lock (_lock)
            return _lists.TryGetValue(list, out var records) && records.TryGetValue(syncId, out var held)
                ? (JsonObject)held.Record.DeepClone()
                : null;
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1/sync").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-Api-Key"] == _apiKey
                ? await next(context)
                : Results.Json(new { success = false, message = "Invalid API key" }, statusCode: 401));

        api.MapGet("/status", () => Ok(new JsonObject { ["serverTimestamp"] = DateTime.UtcNow }));
        api.MapGet("/changes", (string since) => Ok(Changes(ParseUtc(since))));
        api.MapPost("/push", (JsonObject request) => Ok(Push(request)));
    }

    private static IResult Ok(JsonObject data) => Results.Json(new { success = true, data });

    private JsonObject Changes(DateTime since)
    {
        var data = new JsonObject { ["serverTimestamp"] = DateTime.UtcNow };
        lock (_lock)
        {
            foreach (var (name, records) in _lists)
                data[name] = new JsonArray(records.Values
                    .Where(held => held.ReceivedUtc > since)
                    .Select(held => (JsonNode)held.Record.DeepClone())
                    .ToArray());
        }
        return data;
    }

    private JsonObject Push(JsonObject request)
    {
        int created = 0, updated = 0, skipped = 0;
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            foreach (var (name, node) in request)
            {
                if (node is not JsonArray sent) continue;
                if (!_lists.TryGetValue(name, out var records))
                    _lists[name] = records = new();

                foreach (var record in sent.OfType<JsonObject>())
                {
                    var syncId = Guid.Parse(record["syncId"]!.GetValue<string>());
                    if (!records.TryGetValue(syncId, out var held))
                        created++;
                    else if (LastModified(record) > LastModified(held.Record))
                        updated++;
                    else
                    {
                        skipped++;
                        continue;
                    }
                    records[syncId] = ((JsonObject)record.DeepClone(), now);
                }
            }
        }
        return new JsonObject { ["created"] = created, ["updated"] = updated, ["skipped"] = skipped, ["conflicts"] = new JsonArray() };
    }

    private static DateTime LastModified(JsonObject record) => ParseUtc(record["lastModifiedUtc"]!.GetValue<string>());

    // Times without a zone (as read from SQLite) are taken as UTC.
    private static DateTime ParseUtc(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
