/*
 * Stands in for a running instance so stdio host tests have something to connect to. The
 * constructor opens a single-client pipe, writes a discovery record for this process into a fresh
 * temp folder, and starts the serve loop. That loop reads newline-delimited JSON-RPC and replies
 * to each request by id. Disposal closes the pipe, waits for the loop, then deletes the folder.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;

namespace JalteTia.StdioHost.Tests;

/// <summary>
/// Test double for a running instance: advertises itself in a discovery folder under this test
/// process's pid, listens on the pipe name InstanceInfo gives, answers initialize and echoes
/// tools/call back as a text result naming the id it received.
/// </summary>
internal sealed class FakeInstance : IAsyncDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly Task _serve;

    public string Folder { get; } = Directory.CreateTempSubdirectory("bridge-test-").FullName;

    public FakeInstance()
    {
        var pipeName = InstanceInfo.PipeName(Environment.ProcessId);
        // The pipe exists before the discovery record names it.
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        new InstanceInfo { ProcessId = Environment.ProcessId, Pipe = pipeName, Drawing = "test.dwg", StartedUtc = DateTime.UtcNow }.Write(Folder);
        _serve = ServeAsync();
    }

    private async Task ServeAsync()
    {
        await _pipe.WaitForConnectionAsync();
        // leaveOpen keeps the pipe alive past the reader and writer; DisposeAsync owns it.
        using var reader = new StreamReader(_pipe, new UTF8Encoding(false), false, -1, leaveOpen: true);
        using var writer = new StreamWriter(_pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync() is { } line)
        {
            var msg = JsonNode.Parse(line)!.AsObject();
            var id = msg["id"];
            // Messages without an id are notifications and get no reply.
            if (id == null) continue;
            // Any method other than tools/call gets the initialize answer.
            JsonObject result = (string?)msg["method"] == "tools/call"
                ? new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = "upstream id " + id.ToJsonString() }) }
                : new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject() };
            // DeepClone is needed because the id node still belongs to msg.
            await writer.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result }.ToJsonString());
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync();
        // Closing the pipe ends the loop; faults and timeouts are ignored so cleanup still runs.
        try { await _serve.WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception) { }
        Directory.Delete(Folder, true);
    }
}
