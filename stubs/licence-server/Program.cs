// Stand-in for the licence site and the update service (see LicenceSite.cs): runs it on 127.0.0.1.
// Port: first argument, else the LICENCE_SERVER_PORT environment variable, else 5080.
using LicenceServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p
    : int.TryParse(Environment.GetEnvironmentVariable("LICENCE_SERVER_PORT"), out var e) ? e
    : 5080;
using var site = LicenceSite.Start(port);
Console.WriteLine($"licence-server stand-in listening on {site.BaseAddress} (set JALTETIA_SITE_BASE={site.BaseAddress}); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, a) => { a.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
