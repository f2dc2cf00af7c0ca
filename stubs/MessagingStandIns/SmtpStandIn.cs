// Stands in for the agency's SMTP mail server (EmailService sends through MailKit with the "Smtp"
// settings). A server on 127.0.0.1 that offers STARTTLS with a self-signed certificate for
// 127.0.0.1 (which the client must trust) and AUTH, as MailKit always logs in, checks the login
// against the user and password it was given, and keeps every message it receives.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace CyroTec.Stubs;

public sealed class SmtpStandIn : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _running;

    public int Port { get; }
    public X509Certificate2? Certificate { get; }
    public ConcurrentQueue<MimeMessage> Messages { get; } = new();

    /// <summary>
    /// Starts listening on 127.0.0.1 at <paramref name="port"/>, or at a free port when 0. Without
    /// <paramref name="startTls"/> it is a plain server that still offers AUTH.
    /// </summary>
    public SmtpStandIn(string user, string password, int port = 0, bool startTls = true)
    {
        Port = port != 0 ? port : StandIn.FreePort();
        Certificate = startTls ? SelfSigned() : null;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e =>
            {
                e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AuthenticationRequired(true).AllowUnsecureAuthentication(!startTls);
                if (Certificate != null) e.Certificate(Certificate);
            })
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(Messages));
        services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == password));
        _running = new SmtpServer.SmtpServer(options, services).StartAsync(_cts.Token);
    }

    private static X509Certificate2 SelfSigned()
    {
        var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Loaded again with its key exportable, as the server's TLS stream needs on every platform.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _running.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    // Its own class: the server disposes a message store that is IDisposable after each session.
    private sealed class Store(ConcurrentQueue<MimeMessage> messages) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            messages.Enqueue(MimeMessage.Load(stream, cancellationToken));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
