// Stands in for the postcodes.io bulk lookup that GeocodingService posts to (setting
// Geocoding/BaseUrl): POST /postcodes {"postcodes":[...]}, answered from postcodes.csv beside this
// file. An unknown postcode comes back with a null result, as postcodes.io answers it.
using System.Globalization;
using System.Text.Json.Nodes;

namespace OnlineStandIns;

public static class PostcodeLookup
{
    public static void Map(WebApplication app, string csvPath)
    {
        var table = File.ReadLines(csvPath).Skip(1)
            .Select(line => line.Split(','))
            .ToDictionary(f => Key(f[0]), f => new JsonObject
            {
                ["postcode"] = f[0],
                ["latitude"] = double.Parse(f[1], CultureInfo.InvariantCulture),
                ["longitude"] = double.Parse(f[2], CultureInfo.InvariantCulture),
            });

        app.MapPost("/postcodes", (JsonObject body) => Results.Json(new JsonObject
        {
            ["status"] = 200,
            ["result"] = new JsonArray(body["postcodes"]!.AsArray()
                .Select(p => p!.GetValue<string>())
                .Select(p => (JsonNode)new JsonObject
                {
                    ["query"] = p,
                    ["result"] = table.TryGetValue(Key(p), out var found) ? found.DeepClone() : null,
                })
                .ToArray()),
        }));
    }

    // postcodes.io ignores case and spacing.
    private static string Key(string postcode) => postcode.Replace(" ", "").ToUpperInvariant();
}
