using System.Text.Json.Nodes;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// Drives a long-lived Gallebex Code process: one process lives for the whole conversation,
/// so every turn after the first skips spawn and start-up.
/// </summary>
public sealed class HeadlessSession : IAsyncDisposable
{
    /// <summary>Prefix Gallebex gives every tool from our own MCP server.</summary>
    public const string ToolPrefix = "mcp__umbrella__";

    private readonly IProcessRunner _runner;
    private readonly string _gallebexPath;
    private readonly AssistantWorkspace _workspace;

    private IStreamingProcess? _process;
    private Task? _reader;
    private bool _turnInFlight;

    /// <summary>Gallebex conversation id, captured from the first turn's init event.</summary>
    public string? SessionId { get; private set; }

    /// <summary>Model for the next spawn; a value different from the running process's restarts it on the next turn.</summary>
    public string? Model { get; set; }

    private string? _processModel;

    /// <summary>
    /// Parsed events from stdout. Handlers run on the reader thread.
    /// </summary>
    public event Action<ChatEvent>? Event;

    public HeadlessSession(IProcessRunner runner, string gallebexPath, AssistantWorkspace workspace)
    {
        _runner = runner;
        _gallebexPath = gallebexPath;
        _workspace = workspace;
    }

    /// <summary>True from sending a turn until its result event completes it.</summary>
    public bool IsBusy => _turnInFlight;

    /// <summary>
    /// Sends one user turn. Awaits write completion only; the model's reply streams to
    /// <see cref="Event"/> as it arrives.
    /// </summary>
    public async Task SendAsync(string prompt)
    {
        // The model lives on the spawn command line, so changing it means a fresh process.
        if (_process is { Exited.IsCompleted: false } && !string.Equals(_processModel, Model, StringComparison.Ordinal))
        {
            await StopAsync().ConfigureAwait(false);
        }

        // Also respawns after a crash, resuming with SessionId if one was captured.
        if (_process is null || _process.Exited.IsCompleted)
        {
            Spawn();
        }

        // Set before writing so a result that arrives quickly still finds the turn open.
        _turnInFlight = true;
        var message = new JsonObject
        {
            ["type"] = "user",
            ["message"] = new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }),
            },
        };
        try
        {
            await _process!.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // A broken pipe means the reply never comes, so the turn is finished here as failed.
            _turnInFlight = false;
            Event?.Invoke(new TurnFinished(false, PlainErrors.FromGallebex(_process?.ErrorText)));
        }
    }

    /// <summary>
    /// Forgets the conversation; the next send starts a new one.
    /// </summary>
    public async Task NewConversationAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Cleared after stopping so the next spawn has no --resume.
        SessionId = null;
    }

    /// <summary>
    /// Points the assistant at an existing conversation. Takes effect on the next send, which
    /// respawns with <c>--resume</c>.
    /// </summary>
    public async Task ResumeAsync(string sessionId)
    {
        await StopAsync().ConfigureAwait(false);
        // Stored only; the process starts with it on the next send.
        SessionId = sessionId;
    }

    private void Spawn()
    {
        _workspace.Prepare();
        var args = _workspace.HeadlessArguments(Model).ToList();
        if (SessionId is { } resume)
        {
            args.AddRange(["--resume", resume]);
        }

        // Recorded at spawn so a later change to Model is detected on the next send.
        _processModel = Model;
        _process = _runner.StartStreaming(_gallebexPath, args, _workspace.Folder);
        // Captured in a local so the reader keeps its own process even after _process is replaced.
        var streaming = _process;
        _reader = Task.Run(() => ReadStdoutAsync(streaming));
    }

    private async Task ReadStdoutAsync(IStreamingProcess streaming)
    {
        try
        {
            while (true)
            {
                var line = await streaming.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
                // Gallebex (or its MCP subprocess) occasionally emits non-JSON; skip rather than die.
                if (line.Length == 0 || line[0] != '{')
                {
                    continue;
                }
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                    continue;
                }
                // Valid JSON that is not an object, such as an array, is ignored.
                if (message is not null)
                {
                    HandleEvent(message);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Pipe gone with the process; completion below turns a live turn into an error.
        }

        // Only the current process reports a dying turn; a reader left over from a stopped or
        // replaced process must not finish the new process's turn or overwrite its state.
        if (ReferenceEquals(streaming, _process))
        {
            // Waits at most five seconds for the exit code; if the process has not exited by then,
            // WaitAsync throws a TimeoutException, which the catch above does not cover.
            var code = await streaming.Exited.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (_turnInFlight)
            {
                _turnInFlight = false;
                // A clean exit code of zero during a live turn gets a fixed message; any other
                // code uses the captured stderr.
                Event?.Invoke(new TurnFinished(false, code == 0 ? "Gallebex Code exited." : PlainErrors.FromGallebex(streaming.ErrorText)));
            }
        }
    }

    internal void HandleEvent(JsonObject message)
    {
        switch ((string?)message["type"])
        {
            case "system" when (string?)message["subtype"] == "init":
                // Keeps the previous id when init omits one, so a resumed conversation keeps its
                // id.
                SessionId = (string?)message["session_id"] ?? SessionId;
                var tools = message["tools"] as JsonArray;
                // Status comes from the entry named "umbrella"; with no tools array or no such
                // entry it reads "not loaded" and counts as disconnected.
                var umbrella = tools?.OfType<JsonObject>().FirstOrDefault(t => (string?)t["name"] == "umbrella");
                var status = (string?)umbrella?["status"] ?? "not loaded";
                Event?.Invoke(new McpStatus(status == "connected", status));
                break;

            case "system" when (string?)message["subtype"] == "api_retry":
                Event?.Invoke(new Retrying(PlainErrors.FromGallebex(message["error"]?.ToJsonString() ?? "trying again")));
                break;

            case "stream_event" when message["event"] is JsonObject { } sse
                && (string?)sse["type"] == "content_block_delta"
                && sse["delta"] is JsonObject { } delta
                && (string?)delta["type"] == "text_delta":
                if ((string?)delta["text"] is { } textChunk)
                {
                    Event?.Invoke(new TextDelta(textChunk));
                }
                break;

            case "assistant" when message["message"] is JsonObject msg:
                // Per-message usage feeds the context gauge; zero means the message carried no
                // usage and nothing is reported.
                var usage = TotalTokens(msg["usage"] as JsonObject);
                if (usage > 0)
                {
                    Event?.Invoke(new ContextUsage(usage));
                }
                foreach (var item in msg["content"] as JsonArray ?? [])
                {
                    if (item is JsonObject block && (string?)block["type"] == "tool_use")
                    {
                        var toolName = (string?)block["name"] ?? "unknown";
                        // Compact transcript shows the bare tool name, not the MCP prefix.
                        var display = toolName.StartsWith(ToolPrefix, StringComparison.Ordinal)
                            ? toolName[ToolPrefix.Length..] : toolName;
                        Event?.Invoke(new ToolUse(display, block["input"]?.ToJsonString() ?? ""));
                    }
                }
                break;

            case "result":
                // Any result ends the turn, even a failed one, before usage is reported.
                _turnInFlight = false;
                if (message["usage"] is JsonObject u)
                {
                    var input = Tokens(u["input_tokens"]);
                    var output = Tokens(u["output_tokens"]);
                    var cacheRead = Tokens(u["cache_read_input_tokens"]);
                    var cacheWrite = Tokens(u["cache_creation_input_tokens"]);
                    // num_turns counts requests in the turn; a missing or non-integer value gives
                    // 0.
                    var requests = (int)Tokens(message["num_turns"]);
                    // Cost stays null rather than zero when absent or not a number, so an unknown
                    // cost can be told from a free turn.
                    var cost = message["total_cost_usd"] is JsonValue cv && cv.TryGetValue<double>(out var dollars)
                        ? dollars : (double?)null;
                    var models = new List<string>();
                    if (message["modelUsage"] is JsonObject mu)
                    {
                        models.AddRange(mu.Select(entry => entry.Key));
                    }
                    Event?.Invoke(new TurnUsage(input, output, cacheRead, cacheWrite, requests, cost, models));
                }
                // A turn fails if is_error is true or the subtype begins with "error".
                var failed = message["is_error"]?.GetValue<bool>() == true
                             || ((string?)message["subtype"])?.StartsWith("error", StringComparison.Ordinal) == true;
                Event?.Invoke(new TurnFinished(!failed, failed
                    ? PlainErrors.FromGallebex((string?)message["result"] ?? (string?)message["subtype"])
                    : null));
                break;
        }
    }

    /// <summary>All tokens of a request: input + output + cache read + cache creation.</summary>
    internal static int TotalTokens(JsonObject? usage)
    {
        var total = Tokens(usage?["input_tokens"])
            + Tokens(usage?["output_tokens"])
            + Tokens(usage?["cache_read_input_tokens"])
            + Tokens(usage?["cache_creation_input_tokens"]);
        // Summed as long and clamped, so four large counts cannot overflow int; for example
        // 2,000,000,000 + 500,000,000 reports 2,147,483,647.
        return (int)Math.Min(total, int.MaxValue);
    }

    /// <summary>
    /// Missing, non-numeric or fractional values count as 0 rather than throwing.
    /// </summary>
    private static long Tokens(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    /// <summary>Ends the process. Any in-flight turn completes as interrupted.</summary>
    public async Task StopAsync()
    {
        var process = _process;
        // Cleared before disposing, so the old reader sees it is no longer current and stays
        // silent; StopAsync reports the interrupted turn itself.
        _process = null;
        if (process is null)
        {
            return;
        }
        await process.DisposeAsync().ConfigureAwait(false);
        // Reports "Stopped." only if no result event arrived first, so a turn finishes once.
        if (_turnInFlight)
        {
            _turnInFlight = false;
            Event?.Invoke(new TurnFinished(false, "Stopped."));
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        if (_reader is not null)
        {
            // Bounded: a descendant that inherited Gallebex's stdout can hold the pipe open
            // past Gallebex's exit, so nothing awaits the reader unbounded.
            await Task.WhenAny(_reader, Task.Delay(2000)).ConfigureAwait(false);
        }
    }
}
