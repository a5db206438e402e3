// Stand-in for the licence site (its edge functions) and the update service: a small HTTP server on
// 127.0.0.1 that answers the paths SiteClient and Atualizador call, and refuses everything:
// sign-in rejected, no plan, no trial, and an update manifest that carries no valid signature.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenceServer;

public sealed class LicenceSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    private LicenceSite(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The loopback port it listens on.</summary>
    public int Port { get; }

    /// <summary>Base address to give the program (JALTETIA_SITE_BASE).</summary>
    public string BaseAddress => $"http://127.0.0.1:{Port}/";

    /// <summary>Starts on the port given, or on a free loopback port when it is 0.</summary>
    public static LicenceSite Start(int port = 0) => new(port == 0 ? FreePort() : port);

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { Answer(context); }
            catch (Exception ex) when (ex is HttpListenerException or IOException) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        // The sign-in forms are called with and without the functions/v1 prefix: the last segment decides.
        var (status, body) = path.Split('/').Last() switch
        {
            "auth-login" => (401, """{"message":"Invalid login credentials"}"""),
            "auth-login-2fa" or "auth-login-recovery" => (401, """{"message":"Invalid code"}"""),
            "auth-refresh" => (401, """{"message":"session_invalid"}"""),
            "auth-logout" or "user" => (401, """{"message":"unauthorized"}"""),
            "license-info" => (403, """{"error":"no_plan","message":"Sem plano ativo.","trial_info":{"trial":"none"}}"""),
            "trial-info" or "trial-start" => (403, """{"error":"trial_already_used","message":"Teste indisponível.","trial_info":{"trial":"none"}}"""),
            // A manifest in the right form but unsigned, under a key no build holds.
            "manifesto.json" when path.Contains("/api/atualizacao/") => (200, Manifest(path.Split('/')[^2])),
            _ => (404, """{"error":"not_found"}"""),
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static string Manifest(string channel) =>
        "{\"formato\":\"jaltetia-atualizacao/1\",\"versao\":\"2099.1.1\",\"canal\":\"" + channel + "\"," +
        "\"setupUrl\":\"setup-2099.1.1.exe\",\"sha256\":\"" + new string('0', 64) + "\",\"tamanho\":1," +
        "\"chave\":\"stand-in-unsigned\",\"assinatura\":\"\"}";

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
