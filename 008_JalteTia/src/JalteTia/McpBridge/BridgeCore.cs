/*
 * Relays line-delimited JSON between a client on a text reader and writer and one instance reached
 * through IInstanceConnector, and adds two tools of its own for listing and choosing instances.
 * RunAsync passes each client line to HandleClientAsync, which answers a few methods itself and
 * relays the rest under fresh numeric keys recorded in m_Pending. A reader task per connection
 * matches the instance's answers to those keys, then either restores the client's id or completes
 * a waiter. Binding happens lazily through EnsureUpstreamAsync or on request through the select
 * tool, both via SwitchAsync under a gate. DisposeUpstream fails every pending entry when a
 * connection ends.
 */
using System.Text.Json.Nodes;
using Resources;
using JalteTia.Assistant.Mcp;

namespace JalteTia.McpBridge;

/// <summary>
/// Stdio MCP shim that relays tool calls to a running AutoCAD instance over the stream its
/// connector opens, and adds tools to list the instances and select the one to talk to.
/// </summary>
public sealed partial class BridgeCore
{
    public const string ListInstancesTool = "list_instances";
    public const string SelectInstanceTool = "select_instance";

    private const string ProtocolVersion = "2025-06-18";

    private readonly TextReader m_ClientIn;
    private readonly TextWriter m_ClientOut;
    /// <summary>
    /// Supplies instance listings and the stream for a chosen instance; List is called afresh on
    /// every lookup in this class, so listings are not cached here.
    /// </summary>
    private readonly IInstanceConnector m_Connector;
    /// <summary>
    /// When set, lazy binding looks only for this pid; the select tool can still bind any listed
    /// instance.
    /// </summary>
    private readonly int? m_PreferredInstance;
    private readonly Action<string> m_Log;
    /// <summary>
    /// Shared counter for upstream keys; Interlocked.Increment makes the first key 1, so 0 never
    /// names a real entry.
    /// </summary>
    private long m_NextUpstreamId;
    /// <summary>
    /// Current connection, or null while unbound; set by SwitchAsync, cleared by DisposeUpstream
    /// and read without a lock, so readers copy it to a local before use.
    /// </summary>
    private InstanceConnection? m_Upstream;
    /// <summary>
    /// Serializes writes to the client, since the client loop, reader tasks and unawaited tool
    /// errors all write to it.
    /// </summary>
    private readonly SemaphoreSlim m_ClientLock = new(1, 1);
    /// <summary>
    /// Keyed by upstream key; whoever removes an entry first is the only one that answers for it,
    /// so a relayed call never gets two replies.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, PendingRequest> m_Pending = new();
    /// <summary>
    /// Lets only one bind run at a time, so concurrent lazy binds end up on the same connection.
    /// </summary>
    private readonly SemaphoreSlim m_ConnectGate = new(1, 1);
    /// <summary>
    /// Protocol version sent in each handshake with an instance; the client's requested version
    /// overwrites it.
    /// </summary>
    private string m_ProtocolVersion = StringResources.GetString15();

    public BridgeCore(TextReader clientIn, TextWriter clientOut, IInstanceConnector connector,
                      int? preferredInstance, Action<string>? log = null)
    {
        m_ClientIn = clientIn;
        m_ClientOut = clientOut;
        m_Connector = connector;
        m_PreferredInstance = preferredInstance;
        // Without a logger, messages are discarded, so logging calls need no null checks.
        m_Log = log ?? (_ => { });
    }

    /// <summary>PID of the AutoCAD instance the upstream is bound to, if any.</summary>
    public int? ConnectedInstance => m_Upstream?.Instance.ProcessId;

    /// <summary>
    /// Handles client messages one at a time in arrival order; a relayed call returns once sent, so
    /// the instance's answers can reach the client while later lines are still being read.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var line = await m_ClientIn.ReadLineAsync(ct).ConfigureAwait(false);
            if (line == null) break; // the client closed the session
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Unparsable lines and JSON that isn't an object are skipped without any reply.
            var msg = ParseMessage(line);
            if (msg == null) continue;
            // A failure while handling one message is logged and the loop moves on to the next
            // line.
            try { await HandleClientAsync(msg, ct).ConfigureAwait(false); }
            catch (Exception ex) { m_Log("client message failed: " + ex.Message); }
        }

        // Once input ends, the instance connection is dropped and calls still pending on it fail.
        DisposeUpstream();
    }

    /// <summary>
    /// Returns null for malformed JSON and also for valid JSON whose root is not an object, such as
    /// an array.
    /// </summary>
    private static JsonObject? ParseMessage(string line)
    {
        // BOM leniency for Windows shells that prepend one even to piped input.
        try { return JsonNode.Parse(line.TrimStart('\uFEFF')) as JsonObject; }
        catch (Exception ex) when (MalformedLine(ex)) { return null; }
    }

    /// <summary>
    /// ObjectDisposedException derives from InvalidOperationException and is excluded, so a write
    /// to a disposed stream in the reader loop escapes the per-line catch and ends that loop.
    /// </summary>
    private static bool MalformedLine(Exception ex) =>
        ex is System.Text.Json.JsonException
           or (InvalidOperationException and not ObjectDisposedException)
           or ArgumentException or FormatException or InvalidCastException;

    private static JsonNode? IdOf(JsonObject msg)
    {
        try { return msg[StringResources.GetString16()]; }
        catch (Exception ex) when (MalformedLine(ex)) { return null; }
    }

    // ------------------------------------------------------------------ client -> upstream

    private async Task HandleClientAsync(JsonObject msg, CancellationToken ct)
    {
        // Messages without a method, including answers the client sends, are ignored and never
        // reach the instance.
        var method = (string?)msg[StringResources.GetString36()];
        var id = msg[StringResources.GetString16()];
        if (method == null) return;

        // Answered locally: the reply echoes the requested protocol version and names this bridge
        // with its assembly Version.
        if (method == StringResources.GetString68())
        {
            // Stored so that later handshakes with instances use the client's version; falls back
            // to the default when the request carries none.
            m_ProtocolVersion = (string?)msg[StringResources.GetString52()]?[StringResources.GetString69()]
                                ?? StringResources.GetString15();
            await ReplyAsync(id, new JsonObject
            {
                [StringResources.GetString69()] = m_ProtocolVersion,
                [StringResources.GetString70()] = new JsonObject
                {
                    [StringResources.GetString79()] = new JsonObject { [StringResources.GetString80()] = true }
                },
                [StringResources.GetString81()] = new JsonObject
                {
                    [StringResources.GetString17()] = StringResources.GetString82(),
                    [StringResources.GetString18()] = StringResources.GetString83(),
                    [StringResources.GetString73()] = Version
                },
                [StringResources.GetString84()] = StringResources.GetString85()
            }).ConfigureAwait(false);
            return;
        }
        // This method gets an empty result locally, without touching any instance.
        if (method == StringResources.GetString77())
        {
            await ReplyAsync(id, new JsonObject()).ConfigureAwait(false);
            return;
        }
        // Tool listing and tool calls are handled here because the bridge adds tools of its own.
        if (method == StringResources.GetString78())
        {
            await ListToolsAsync(id, ct).ConfigureAwait(false);
            return;
        }
        if (method == StringResources.GetString64())
        {
            await CallToolAsync(msg, id, ct).ConfigureAwait(false);
            return;
        }

        // Messages whose method starts with this prefix are never relayed unchanged; all are
        // dropped except the one case below.
        if (method.StartsWith(StringResources.GetString86(), StringComparison.Ordinal))
        {
            // For this method the params carry a client request id; the message goes upstream only
            // if that id belongs to a call still pending, with the id swapped for its upstream key
            // so the instance can match it.
            if (method == StringResources.GetString87()
                && m_Upstream is { } upstream
                && msg[StringResources.GetString52()]?[StringResources.GetString88()] is { } target)
            {
                // A linear search by deep JSON equality, so a client id of 7 matches only the
                // number 7, not the string "7"; with no match the default pair's key 0 names no
                // entry and nothing is sent.
                var key = m_Pending.FirstOrDefault(p => JsonNode.DeepEquals(p.Value.ClientId, target)).Key;
                if (key != 0)
                {
                    // A clone is edited so the client's message stays intact.
                    var forwarded = (JsonObject)msg.DeepClone();
                    forwarded[StringResources.GetString52()]![StringResources.GetString88()] = key;
                    await SendUpstreamRawAsync(upstream, forwarded).ConfigureAwait(false);
                }
            }
            return;
        }

        // Anything else without an id expects no answer and is not relayed.
        if (id == null) return;
        // Requests with an id go to the instance, which is bound first if needed; with no instance
        // available the client gets an error naming the method.
        var connection = await EnsureUpstreamAsync(ct).ConfigureAwait(false);
        if (connection != null)
            await RouteRequestAsync(connection, msg, id, method).ConfigureAwait(false);
        else
            await ErrorAsync(id, -32601,
                string.Concat(StringResources.GetString89(), method, StringResources.GetString90())).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the instance for its tools first and then appends the bridge's two, so the bridge tools
    /// appear even with no instance or a timed-out request.
    /// </summary>
    private async Task ListToolsAsync(JsonNode? id, CancellationToken ct)
    {
        var tools = new JsonArray();
        var upstream = await EnsureUpstreamAsync(ct).ConfigureAwait(false);
        if (upstream != null)
        {
            var response = await SendUpstreamAsync(upstream, StringResources.GetString78(), new JsonObject(), ct)
                .ConfigureAwait(false);
            // Each node is cloned because a JsonNode can have only one parent, and the originals
            // still belong to the response.
            if (response?[StringResources.GetString31()]?[StringResources.GetString79()] is JsonArray remoteTools)
                foreach (var tool in remoteTools)
                    tools.Add(tool?.DeepClone());
        }

        tools.Add(ToolDescriptor(StringResources.GetString53(), StringResources.GetString91(), StringResources.GetString92(),
            new JsonObject
            {
                [StringResources.GetString33()] = StringResources.GetString93(),
                [StringResources.GetString94()] = new JsonObject()
            }));
        // The select tool's schema declares one property under the same key that the list tool
        // uses for a pid and CallToolAsync reads back, and names that key again in an array.
        tools.Add(ToolDescriptor(StringResources.GetString54(), StringResources.GetString95(), StringResources.GetString96(),
            new JsonObject
            {
                [StringResources.GetString33()] = StringResources.GetString93(),
                [StringResources.GetString94()] = new JsonObject
                {
                    [StringResources.GetString47()] = new JsonObject
                    {
                        [StringResources.GetString33()] = StringResources.GetString97(),
                        [StringResources.GetString19()] = StringResources.GetString98()
                    }
                },
                [StringResources.GetString99()] = new JsonArray(StringResources.GetString47())
            }));

        await ReplyAsync(id, new JsonObject { [StringResources.GetString79()] = tools }).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps a tool's name, title, description and input schema with a fixed annotations object
    /// holding one true and one false flag.
    /// </summary>
    private static JsonObject ToolDescriptor(string name, string title, string description, JsonObject inputSchema) => new()
    {
        [StringResources.GetString17()] = name,
        [StringResources.GetString18()] = title,
        [StringResources.GetString19()] = description,
        [StringResources.GetString20()] = inputSchema,
        [StringResources.GetString21()] = new JsonObject
        {
            [StringResources.GetString22()] = true,
            [StringResources.GetString23()] = false
        }
    };

    /// <summary>
    /// The tool name comes from params; the two bridge tools are served here, and every other name
    /// goes to the instance unchanged.
    /// </summary>
    private async Task CallToolAsync(JsonObject request, JsonNode? id, CancellationToken ct)
    {
        var name = (string?)request[StringResources.GetString52()]?[StringResources.GetString17()];
        if (name == StringResources.GetString53())
        {
            // Read once, so every listed entry is compared against the same bound pid when its
            // current flag is set.
            var current = m_Upstream?.Instance.ProcessId;
            // Start times are converted to local time and formatted with the invariant culture, so
            // the text doesn't vary with culture settings.
            var items = m_Connector.List().Select(i => (JsonNode)new JsonObject
            {
                [StringResources.GetString47()] = i.ProcessId,
                [StringResources.GetString48()] = i.Drawing,
                [StringResources.GetString49()] = i.StartedUtc.ToLocalTime()
                    .ToString(StringResources.GetString50(), System.Globalization.CultureInfo.InvariantCulture),
                [StringResources.GetString51()] = i.ProcessId == current
            }).ToArray();
            // The listing goes back as JSON text inside the tool result; when the connector lists
            // nothing, the client gets an empty array flagged as an error.
            await ToolResultAsync(id, new JsonObject { [StringResources.GetString3()] = new JsonArray(items) }.ToJsonString(),
                items.Length == 0).ConfigureAwait(false);
            return;
        }
        if (name == StringResources.GetString54())
        {
            var arguments = request[StringResources.GetString52()]?[StringResources.GetString55()];
            // A missing, non-numeric or out-of-range pid becomes 0 and is then looked up like any
            // other value; for example "abc" gives 0, and with no listed match the tool reports an
            // error naming that pid.
            int pid = arguments?[StringResources.GetString47()] is JsonValue jv
                      && jv.TryGetValue<int>(out var value) ? value : 0;
            var chosen = m_Connector.List().FirstOrDefault(i => i.ProcessId == pid);
            if (chosen == null)
            {
                await ToolResultAsync(id,
                    $"{StringResources.GetString56()}{pid}{StringResources.GetString57()}", true).ConfigureAwait(false);
                return;
            }
            // SwitchAsync returns true at once when this pid is already bound, so reselecting the
            // current instance succeeds without reconnecting.
            var switched = await SwitchAsync(chosen, ct).ConfigureAwait(false);
            await ToolResultAsync(id,
                switched ? $"{StringResources.GetString60()}{pid}{StringResources.GetString61()}{chosen.Drawing}{StringResources.GetString62()}"
                         : $"{StringResources.GetString58()}{pid}{StringResources.GetString59()}",
                !switched).ConfigureAwait(false);
            // After a successful switch the client gets the same notification that is sent when
            // the bound instance goes away.
            if (switched) await NotifyAsync(StringResources.GetString63()).ConfigureAwait(false);
            return;
        }
        // Every other tool is served by the connected instance.
        var upstream = await EnsureUpstreamAsync(ct).ConfigureAwait(false);
        // Without an instance, a tool call gets a tool error result, unlike other relayed
        // requests, which get a protocol error.
        if (upstream is null)
        {
            await ToolResultAsync(id, StringResources.GetString65(), true).ConfigureAwait(false);
            return;
        }
        await RouteRequestAsync(upstream, request, id, StringResources.GetString64()).ConfigureAwait(false);
    }

    /// <summary>
    /// Relays a client request to the instance under a fresh upstream key. The answer comes back
    /// through the reader, where HandleUpstreamAsync restores the client's id.
    /// </summary>
    private async Task RouteRequestAsync(InstanceConnection upstream, JsonObject request, JsonNode id, string method)
    {
        // Keys come from the same counter as the bridge's own calls, so both kinds share one key
        // space in m_Pending.
        var key = Interlocked.Increment(ref m_NextUpstreamId);
        // Registered before sending, so an answer arriving at once finds its entry.
        m_Pending[key] = new PendingRequest(id.DeepClone(), method, null);
        // The client's id is replaced by the numeric key, so client ids cannot collide with the
        // bridge's own requests.
        var forwarded = (JsonObject)request.DeepClone();
        forwarded[StringResources.GetString16()] = key;
        try
        {
            await SendUpstreamRawAsync(upstream, forwarded).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Only the one that removes the entry answers: DisposeUpstream may already have.
            if (m_Pending.TryRemove(key, out _))
                await ToolResultAsync(id, StringResources.GetString28(), true).ConfigureAwait(false);
        }
    }

    // ------------------------------------------------------------------ upstream discovery

    /// <summary>
    /// Returns the bound instance; otherwise binds the preferred instance, or the first one listed
    /// when none is preferred.
    /// </summary>
    private async Task<InstanceConnection?> EnsureUpstreamAsync(CancellationToken ct)
    {
        // Read once, because another task can clear m_Upstream at any moment.
        var current = m_Upstream;
        if (current != null) return current;

        var instances = m_Connector.List();
        InstanceInfo? target;
        // A preferred pid that is not listed yields no binding, even when other instances are
        // running.
        if (m_PreferredInstance is int preferred)
            target = instances.FirstOrDefault(i => i.ProcessId == preferred);
        else
            target = instances.FirstOrDefault();
        if (target == null) return null;
        // Returns whatever m_Upstream holds after the switch, which is null if the connection
        // ended in the meantime.
        return await SwitchAsync(target, ct).ConfigureAwait(false) ? m_Upstream : null;
    }

    /// <summary>
    /// Binds the chosen instance and returns whether its handshake got a result; on false, nothing
    /// remains bound.
    /// </summary>
    private async Task<bool> SwitchAsync(InstanceInfo chosen, CancellationToken ct)
    {
        // Waiting honours ct, so a cancelled caller throws before touching the current connection.
        await m_ConnectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (m_Upstream?.Instance.ProcessId == chosen.ProcessId) return true;
            // The old connection is torn down first, which fails every call still pending.
            DisposeUpstream();

            Stream stream;
            // Connection failures of these three kinds are logged by exception type and reported
            // as false; other exceptions reach the caller.
            try { stream = await m_Connector.ConnectAsync(chosen, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                m_Log($"{StringResources.GetString66()}{chosen.ProcessId}{StringResources.GetString67()}{ex.GetType().Name}");
                return false;
            }
            var upstream = new InstanceConnection(chosen, stream);
            m_Upstream = upstream;
            // The reader must run before the handshake is sent, because the handshake's answer
            // arrives only through it.
            _ = Task.Run(() => RunReaderAsync(upstream), CancellationToken.None);

            // The handshake carries the stored protocol version and this bridge's name and
            // Version, and waits no longer than SendUpstreamAsync's timeout.
            var response = await SendUpstreamAsync(upstream, StringResources.GetString68(), new JsonObject
            {
                [StringResources.GetString69()] = m_ProtocolVersion,
                [StringResources.GetString70()] = new JsonObject(),
                [StringResources.GetString71()] = new JsonObject
                {
                    [StringResources.GetString17()] = StringResources.GetString72(),
                    [StringResources.GetString73()] = Version
                }
            }, ct).ConfigureAwait(false);
            // A timeout, an error answer or a disposed connection all leave no result field, and
            // the new connection is then dropped.
            if (response?[StringResources.GetString31()] == null)
            {
                DisposeUpstream();
                return false;
            }
            // Sent without an id, so the instance gives it no answer.
            await SendUpstreamRawAsync(upstream, new JsonObject
            {
                [StringResources.GetString29()] = StringResources.GetString30(),
                [StringResources.GetString36()] = StringResources.GetString74()
            }).ConfigureAwait(false);
            m_Log($"{StringResources.GetString75()}{chosen.ProcessId}{StringResources.GetString59()}");
            return true;
        }
        finally { m_ConnectGate.Release(); }
    }

    /// <summary>
    /// Reads the instance's messages until its stream ends or the connection is stopped.
    /// </summary>
    private async Task RunReaderAsync(InstanceConnection upstream)
    {
        // Decodes UTF-8 unless a byte order mark says otherwise; leaveOpen keeps the stream usable
        // by the writer, and DisposeUpstream disposes the stream itself.
        using var reader = new StreamReader(upstream.Stream, new System.Text.UTF8Encoding(false),
                                            detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        try
        {
            // DisposeUpstream cancels Stop, which also cancels the pending read below.
            while (!upstream.Stop.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(upstream.Stop.Token).ConfigureAwait(false);
                if (line == null) break; // stream closed: the instance went away
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Malformed lines from the instance are skipped, as they are from the client.
                if (ParseMessage(line) is not { } msg) continue;
                // Only errors that look like a bad line are logged and skipped; I/O and disposal
                // errors end the loop through the outer catch.
                try { await HandleUpstreamAsync(upstream, msg).ConfigureAwait(false); }
                catch (Exception ex) when (MalformedLine(ex)) { m_Log(StringResources.GetString100() + ex.GetType().Name); }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException
                                        or System.Text.Json.JsonException) { }

        // A dead upstream fails loud rather than silently swallowing future requests: every
        // in-flight call gets a tool error and the next call tries to rebind.
        if (ReferenceEquals(m_Upstream, upstream))
        {
            // Runs only while this reader's connection is still bound; a reader whose connection
            // SwitchAsync already replaced exits without touching the new one.
            m_Log($"{StringResources.GetString101()}{upstream.Instance.ProcessId}{StringResources.GetString102()}");
            DisposeUpstream();
            await NotifyAsync(StringResources.GetString63()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sorts the instance's messages into answers, requests and notifications.
    /// </summary>
    private async Task HandleUpstreamAsync(InstanceConnection upstream, JsonObject msg)
    {
        var method = (string?)msg[StringResources.GetString36()];
        if (method == null)
        {
            // Response to one of our own calls or to a call relayed for the client.
            if (msg[StringResources.GetString16()] is not JsonValue v) return;
            // Non-integer ids, and keys whose entry is gone because it was answered, timed out or
            // failed, are dropped.
            if (!v.TryGetValue<long>(out var key)) return;
            if (!m_Pending.TryRemove(key, out var pending)) return;
            // A bridge call completes its waiter; a relayed answer gets the client's original id
            // back, e.g. upstream key 5 becomes the client's "a1", before going to the client.
            if (pending.Waiter != null) pending.Waiter.TrySetResult(msg);
            else
            {
                msg[StringResources.GetString16()] = pending.ClientId?.DeepClone();
                await SendClientAsync(msg).ConfigureAwait(false);
            }
            return;
        }

        // Requests from the instance never reach the client; each is answered at once with an
        // empty result.
        var id = msg[StringResources.GetString16()];
        if (id != null)
        {
            await SendUpstreamRawAsync(upstream, new JsonObject
            {
                [StringResources.GetString29()] = StringResources.GetString30(),
                [StringResources.GetString16()] = id.DeepClone(),
                [StringResources.GetString31()] = new JsonObject()
            }).ConfigureAwait(false);
            return;
        }

        // Other notifications pass through unchanged; this one is rebuilt with only its method, so
        // any params the instance sent are dropped.
        if (method != StringResources.GetString63()) await SendClientAsync(msg).ConfigureAwait(false);
        else await NotifyAsync(method).ConfigureAwait(false);
    }

    /// <summary>
    /// Calling this with nothing bound does nothing.
    /// </summary>
    private void DisposeUpstream()
    {
        var upstream = m_Upstream;
        if (upstream == null) return;
        m_Upstream = null;
        // Cancelling Stop ends the reader's pending read before the stream is disposed.
        upstream.Stop.Cancel();
        upstream.Stream.Dispose();
        // Each entry is removed before it is answered, so this loop and a concurrent remover in
        // RouteRequestAsync or HandleUpstreamAsync never both reply.
        foreach (var (key, pending) in m_Pending)
        {
            if (!m_Pending.TryRemove(key, out _)) continue;
            // A waiting bridge call gets an object with no result field, which SwitchAsync treats
            // as a failed handshake.
            pending.Waiter?.TrySetResult(new JsonObject
            {
                [StringResources.GetString24()] = new JsonObject
                {
                    [StringResources.GetString25()] = -32000,
                    [StringResources.GetString26()] = StringResources.GetString27()
                }
            });
            // A relayed call gets a tool error; the send is not awaited, since this method is
            // synchronous.
            if (pending.ClientId != null) _ = ToolResultAsync(pending.ClientId, StringResources.GetString28(), true);
        }
    }

    /// <summary>
    /// Sends a request on the bridge's own behalf and waits for its answer, returning null on
    /// timeout or a broken connection.
    /// </summary>
    private async Task<JsonObject?> SendUpstreamAsync(InstanceConnection upstream, string method, JsonObject parameters, CancellationToken ct)
    {
        var key = Interlocked.Increment(ref m_NextUpstreamId);
        // RunContinuationsAsynchronously keeps the reader task that completes this from running
        // the waiting caller's code inline.
        var completion = new TaskCompletionSource<JsonObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
        m_Pending[key] = new PendingRequest(null, method, completion);
        try
        {
            await SendUpstreamRawAsync(upstream, new JsonObject
            {
                [StringResources.GetString29()] = StringResources.GetString30(),
                [StringResources.GetString16()] = key,
                [StringResources.GetString36()] = method,
                [StringResources.GetString52()] = parameters
            }).ConfigureAwait(false);
            // Waits at most 10 seconds; if ct is cancelled, the OperationCanceledException is not
            // caught here.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or ObjectDisposedException)
        {
            // With the entry removed, a late answer finds nothing and is dropped.
            m_Pending.TryRemove(key, out _);
            return null;
        }
    }

    // ------------------------------------------------------------------ io

    private async Task SendClientAsync(JsonObject message)
    {
        // Each message is written and flushed as one line under the lock, so lines from different
        // tasks never interleave.
        await m_ClientLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await m_ClientOut.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
            await m_ClientOut.FlushAsync().ConfigureAwait(false);
        }
        finally { m_ClientLock.Release(); }
    }

    private static async Task SendUpstreamRawAsync(InstanceConnection upstream, JsonObject message)
    {
        await upstream.WriteGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The writer flushes on every write, so no explicit flush is needed here.
            await upstream.Writer.WriteLineAsync(message.ToJsonString()).ConfigureAwait(false);
        }
        finally { upstream.WriteGate.Release(); }
    }

    /// <summary>
    /// A null id is written as a JSON null.
    /// </summary>
    private Task ReplyAsync(JsonNode? id, JsonObject result) =>
        SendClientAsync(new JsonObject
        {
            [StringResources.GetString29()] = StringResources.GetString30(),
            [StringResources.GetString16()] = id?.DeepClone(),
            [StringResources.GetString31()] = result
        });

    private Task ErrorAsync(JsonNode? id, int code, string message) =>
        SendClientAsync(new JsonObject
        {
            [StringResources.GetString29()] = StringResources.GetString30(),
            [StringResources.GetString16()] = id?.DeepClone(),
            [StringResources.GetString24()] = new JsonObject
            {
                [StringResources.GetString25()] = code,
                [StringResources.GetString26()] = message
            }
        });

    /// <summary>
    /// Tool outcomes go back as a success reply carrying one text item and an error flag, not as a
    /// protocol error.
    /// </summary>
    private Task ToolResultAsync(JsonNode? id, string text, bool isError) =>
        ReplyAsync(id, new JsonObject
        {
            [StringResources.GetString32()] = new JsonArray(new JsonObject
            {
                [StringResources.GetString33()] = StringResources.GetString34(),
                [StringResources.GetString34()] = text
            }),
            [StringResources.GetString35()] = isError
        });

    /// <summary>
    /// Builds a message with a method but no id or params.
    /// </summary>
    private Task NotifyAsync(string method) =>
        SendClientAsync(new JsonObject
        {
            [StringResources.GetString29()] = StringResources.GetString30(),
            [StringResources.GetString36()] = method
        });

    private static string Version =>
        typeof(BridgeCore).Assembly.GetName().Version?.ToString(3) ?? StringResources.GetString37();

    // A request waiting for the instance's answer: relayed to the client under ClientId, or
    // completed through Waiter when the bridge itself asked.
    private sealed record PendingRequest(JsonNode? ClientId, string Method, TaskCompletionSource<JsonObject?>? Waiter);

    // One AutoCAD instance we are bound to. All writes to its stream go through WriteGate so
    // messages are never interleaved.
    private sealed class InstanceConnection(InstanceInfo instance, Stream stream)
    {
        public InstanceInfo Instance { get; } = instance;
        public Stream Stream { get; } = stream;
        /// <summary>
        /// Writes UTF-8 without a byte order mark and ends every message with the configured
        /// NewLine string.
        /// </summary>
        public StreamWriter Writer { get; } = new(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true, NewLine = StringResources.GetString41() };
        public SemaphoreSlim WriteGate { get; } = new(1, 1);
        /// <summary>
        /// DisposeUpstream cancels this to end the connection's reader.
        /// </summary>
        public CancellationTokenSource Stop { get; } = new();
    }
}
