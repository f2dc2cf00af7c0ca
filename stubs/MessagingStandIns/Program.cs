// Runs the SMTP stand-in on its own: dotnet run --project stubs/MessagingStandIns -- PORT USER PASSWORD
// (the app's Smtp settings: Host 127.0.0.1, that port, that user and password, UseSsl false). Its
// certificate is written to smtp-stand-in.cer, which the app's user must trust (Trusted Root).
using System.Security.Cryptography.X509Certificates;
using CyroTec.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
using var server = new SmtpStandIn(args.Length > 1 ? args[1] : "agent", args.Length > 2 ? args[2] : "secret", port);
File.WriteAllBytes("smtp-stand-in.cer", server.Certificate!.Export(X509ContentType.Cert));
Console.WriteLine($"SMTP stand-in on 127.0.0.1:{server.Port}, certificate in smtp-stand-in.cer; Ctrl+C to stop.");
var seen = 0;
while (true)
{
    await Task.Delay(500);
    foreach (var m in server.Messages.Skip(seen)) Console.WriteLine($"{DateTime.Now:T} to {m.To}: {m.Subject}");
    seen = server.Messages.Count;
}
