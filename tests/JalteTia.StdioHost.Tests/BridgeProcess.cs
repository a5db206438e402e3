/*
 * Launches JalteTia.McpBridge.dll from the test output folder through dotnet with all three
 * streams redirected. Send writes one JSON line to stdin, and ReadLineAsync reads one stdout line
 * under a 30-second limit. ReplyToAsync keeps reading until a message carries the wanted id.
 * Dispose closes stdin, waits up to 5 seconds and then kills the process tree.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace JalteTia.StdioHost.Tests;

/// <summary>Starts the built bridge program (dotnet JalteTia.McpBridge.dll) and talks to it line by line.</summary>
internal sealed class BridgeProcess : IDisposable
{
    private readonly Process _process;

    public BridgeProcess(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JalteTia.McpBridge.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        // stderr is read asynchronously and thrown away, so a full stderr pipe can't stall the
        // child.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
    }

    public void Send(string json) => _process.StandardInput.WriteLine(json);

    public async Task<string?> ReadLineAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // After 30 seconds the read is cancelled and throws. A null result means stdout has
        // closed.
        return await _process.StandardOutput.ReadLineAsync(timeout.Token);
    }

    /// <summary>Reads until the reply carrying this id, skipping notifications.</summary>
    public async Task<JsonObject> ReplyToAsync(JsonNode id)
    {
        while (true)
        {
            var line = await ReadLineAsync() ?? throw new EndOfStreamException();
            var msg = JsonNode.Parse(line)!.AsObject();
            // DeepEquals compares JSON values, so the numeric 1 and a string id never match each
            // other.
            if (JsonNode.DeepEquals(msg["id"], id)) return msg;
        }
    }

    public void Dispose()
    {
        // Closing stdin ends the bridge's input. An IOException is ignored when the pipe is
        // already gone.
        try { _process.StandardInput.Close(); } catch (IOException) { }
        // Kill(true) also ends any child processes of the bridge.
        if (!_process.WaitForExit(5000)) _process.Kill(true);
        _process.Dispose();
    }
}
