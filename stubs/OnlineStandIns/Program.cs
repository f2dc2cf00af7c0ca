// Runs the HTTP stand-ins for CyroTec's online services (StandIns.cs) on 127.0.0.1 until stopped.
// Usage: dotnet run --project stubs/OnlineStandIns -- [port, default 5080] [sync API key, default stand-in-key]
using OnlineStandIns;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var syncApiKey = args.Length > 1 ? args[1] : "stand-in-key";

await using var standIns = await StandIns.StartAsync(port, syncApiKey);
var url = standIns.BaseUrl;
Console.WriteLine($"Online stand-ins on {url}. Point the app at them with these settings (Category/Key = Value):");
Console.WriteLine($"  Sync/ApiUrl = {url}    Sync/ApiKey = {syncApiKey}");
Console.WriteLine($"  Geocoding/BaseUrl = {url}");
Console.WriteLine($"  Google/ApiUrl = {url}/calendar/v3/");
await standIns.WaitForShutdownAsync();
