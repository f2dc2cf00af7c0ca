// Stands in for Twilio's Messages endpoint (POST /2010-04-01/Accounts/{sid}/Messages.json, used by
// the Twilio library behind TwilioService). An HTTP server on 127.0.0.1 that checks the Basic login
// against the account it was given, records the To/From/Body of each message and answers as Twilio
// does: 201 with the new message's sid and status "queued".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace CyroTec.Stubs;

public sealed class TwilioStandIn : IDisposable
{
    public record Received(string To, string From, string Body, string Sid);

    private readonly HttpListener _listener = new();
    private readonly string _authToken;

    public string AccountSid { get; }
    public Uri BaseAddress { get; }
    public ConcurrentQueue<Received> Messages { get; } = new();

    public TwilioStandIn(string accountSid, string authToken)
    {
        AccountSid = accountSid;
        _authToken = authToken;
        BaseAddress = new Uri($"http://127.0.0.1:{StandIn.FreePort()}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, reply) = Handle(ctx.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private (int, object) Handle(HttpListenerRequest request)
    {
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{AccountSid}:{_authToken}"));
        if (request.Headers["Authorization"] != "Basic " + auth)
            return (401, new { code = 20003, message = "Authenticate", status = 401 });
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != $"/2010-04-01/Accounts/{AccountSid}/Messages.json")
            return (404, new { code = 20404, message = "The requested resource was not found", status = 404 });

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
        if (string.IsNullOrEmpty(form["To"]) || string.IsNullOrEmpty(form["From"]))
            return (400, new { code = 21604, message = "A 'To' and 'From' phone number is required.", status = 400 });

        var message = new Received(form["To"]!, form["From"]!, form["Body"] ?? "", "SM" + Guid.NewGuid().ToString("N"));
        Messages.Enqueue(message);
        // num_segments is always "1" here, while Twilio counts the segments the body needs.
        return (201, new
        {
            sid = message.Sid, account_sid = AccountSid, to = message.To, from = message.From,
            body = message.Body, status = "queued", direction = "outbound-api", num_segments = "1"
        });
    }

    public void Dispose() => _listener.Close();
}

internal static class StandIn
{
    /// <summary>A port on 127.0.0.1 that is free at the time of asking.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
