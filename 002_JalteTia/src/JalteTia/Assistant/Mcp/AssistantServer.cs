using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Localization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp.Remote;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Serves the assistant's tools through the MCP protocol over a named pipe
/// (<see cref="PipeName"/>).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AssistantServer : IAsyncDisposable
{
    /// <summary>Server name shown by the connecting client.</summary>
    public const string ServerName = "jaltetia";

    /// <summary>Guidance handed to the connecting model.</summary>
    public const string Instructions =
        "Ferramentas do JalteTia, um programa de CAD 2D. Coordenadas em unidades do " +
        "desenho (WCS), ângulos em graus anti-horários a partir do eixo X. Use " +
        "get_drawing_info antes de desenhar, query_entities para achar objetos (handles) e " +
        "get_view_image para conferir o resultado. Cada pedido vira um passo de desfazer. " +
        "Arquivos: só desenhos, só nas pastas permitidas pelo usuário (list_folder, " +
        "open_drawing, save, save_as...); nunca apague, mova nem renomeie arquivos.";

    private readonly AssistantEngine engine;
    private readonly CancellationTokenSource cts = new();
    private readonly List<Task> sessions = [];
    private Task? accept;
    private int clients;

    /// <summary>Raised when a client connects or disconnects (for a status line).</summary>
    public event EventHandler? ClientsChanged;

    /// <summary>Raised on a pipe failure (the caller can tell the user the server stopped).</summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// Raised when a single session ends with an unexpected error; unlike <see cref="Failed"/>,
    /// the server keeps accepting other clients.
    /// </summary>
    public event Action<Exception>? SessionFailed;

    public AssistantServer(AssistantEngine engine, string pipeName)
    {
        this.engine = engine;
        PipeName = pipeName;
    }

    /// <summary>Named pipe this server accepts connections on.</summary>
    public string PipeName { get; }

    /// <summary>Clients currently connected.</summary>
    public int ConnectedClients => Volatile.Read(ref clients);

    /// <summary>Starts accepting connections on a background task.</summary>
    public void Start() => accept ??= Task.Run(ListenAsync);

    /// <summary>Stops accepting and closes the live sessions.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the accept loop and signals every session before they are awaited.
        await cts.CancelAsync().ConfigureAwait(false);
        Task[] pending;
        // Copied under the lock because the accept loop may still add to the list until it sees
        // the cancellation.
        lock (sessions) pending = [.. sessions];
        try
        {
            if (accept is not null) await accept.ConfigureAwait(false);
            // Sessions end once the client's pipe drops; give them a moment, then let go.
            await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // A client that never disconnects is left to the process exiting.
        }
        // Disposed last, after nothing still waits on the token, including in the timeout case.
        cts.Dispose();
    }

    /// <summary>Creates one pipe instance reachable only by the current user.</summary>
    public static NamedPipeServerStream CreatePipe(string name, bool first = false)
    {
        // Elsewhere than Windows the pipe is a Unix socket in the user's temporary folder, which
        // carries no access list of its own.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None));
        var security = new PipeSecurity();
        // Protecting the ACL drops inherited entries, so only the rules added below apply to this
        // pipe.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var owner = WindowsIdentity.GetCurrent().User
                    ?? throw new InvalidOperationException("User account not available.");
        security.SetOwner(owner);
        security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Deny entries win over allows, so a caller that comes in over the network is refused even
        // when it runs as the same user.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        // MaxAllowedServerInstances lets a new instance be created for the next client while
        // earlier sessions still hold theirs; buffer sizes of 0 leave them to the system.
        return NamedPipeServerStreamAcl.Create(
            name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            0, 0, security);
    }

    private async Task ListenAsync()
    {
        try
        {
            await RunServerAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stopped on purpose.
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
        }
    }

    private async Task RunServerAsync(CancellationToken ct)
    {
        // Only the very first instance asks for FirstPipeInstance, so creation fails if another
        // process already owns this pipe name; later instances join the pipe this server created.
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream stream;
            try
            {
                stream = CreatePipe(PipeName, first);
                // Cleared only after a successful create, so a retry after an IOException still
                // claims the first instance.
                first = false;
            }
            catch (IOException)
            {
                // The pipe could not be created (its name may still be taken); try again shortly.
                await Task.Delay(500, ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await stream.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException)
            {
                // The client vanished while connecting; accept the next one.
                await stream.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            // The list is shared with DisposeAsync, which copies it under the same lock.
            lock (sessions)
            {
                // Drop tasks that already ended so a long-running server does not keep
                // every finished session in this list.
                sessions.RemoveAll(static t => t.IsCompleted);
                // The connection task is started with CancellationToken.None so it always runs and
                // disposes its stream; shutdown reaches the session through ct instead.
                sessions.Add(Task.Run(() => RunConnectionAsync(stream, ct), CancellationToken.None));
            }
        }
    }

    private async Task RunConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // Counted before any await so ConnectedClients includes the client while its session runs;
        // the finally block always undoes it.
        Interlocked.Increment(ref clients);
        ClientsChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            // The session owns the pipe: it is disposed here whichever way the session ends.
            await using (pipe.ConfigureAwait(false))
            {
                await RunSessionAsync(engine, pipe, pipe, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
                                     or ObjectDisposedException)
        {
            // The client went away mid-session; not actionable here.
        }
        catch (Exception ex)
        {
            SessionFailed?.Invoke(ex);
        }
        finally
        {
            Interlocked.Decrement(ref clients);
            ClientsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs one MCP session over the given streams until either side closes them. When
    /// <paramref name="remote"/> is given, each tool call is registered with it so the user
    /// can stop the call.
    /// </summary>
    public static async Task RunSessionAsync(
        AssistantEngine engine, Stream input, Stream output, CancellationToken ct,
        RemoteCallGate? remote = null)
    {
        // The same stream may be passed as both input and output, as the named pipe is.
        var transport = new StreamServerTransport(input, output, AssistantServer.ServerName);
        var server = McpServer.Create(transport, CreateOptions(engine, remote));
        try
        {
            await server.RunAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Disposed in finally so the server is released even when RunAsync throws or is
            // cancelled.
            await ((IAsyncDisposable)server).DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The MCP server options wired to the engine.</summary>
    public static McpServerOptions CreateOptions(AssistantEngine engine, RemoteCallGate? remote = null) => new()
    {
        ServerInfo = new Implementation
        {
            Name = AssistantServer.ServerName,
            Title = StringTable.GetString314(),
            Version = typeof(AssistantServer).Assembly.GetName().Version?.ToString(3) ?? StringTable.GetString315()
        },
        ServerInstructions = Instructions,
        Capabilities = new ServerCapabilities
        {
            Tools = new ToolsCapability { ListChanged = false }
        },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult
            {
                Tools = [.. engine.AvailableTools.Select(ToProtocolTool)]
            }),
            CallToolHandler = async (request, ct) =>
            {
                // Every call is refused while the engineering seal reports a problem, before the
                // arguments are even parsed.
                var rejected = AssistantServer.CreateSealError();
                if (rejected is not null) return rejected;
                var name = request.Params?.Name ?? string.Empty;
                // The arguments are round-tripped through JSON text to get a mutable JsonObject;
                // anything other than an object becomes null.
                JsonObject? args = request.Params?.Arguments is { } raw
                    ? JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(raw)) as JsonObject
                    : null;
                ToolOutcome outcome;
                if (remote is null)
                {
                    outcome = await engine.CallForModelAsync(name, args, ct).ConfigureAwait(false);
                }
                else
                {
                    // The title shown to the user falls back to the raw tool name when no known
                    // tool matches it.
                    var titleTool = engine.Tools.FirstOrDefault(tool => tool.Name == name)?.Title;
                    string? title = titleTool ?? name;
                    // The registration is disposed when the call finishes, so a finished call no
                    // longer shows as stoppable.
                    using var running = remote.Begin(name, title, ct);
                    try
                    {
                        // running.Token is used instead of ct so a stop from the user also cancels
                        // the call.
                        outcome = await engine.CallForModelAsync(name, args, running.Token,
                            remote.Origin).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (running.StoppedByUser)
                    {
                        outcome = ToolOutcome.Error(StringTable.StringAt17399() + title + StringTable.StringAt17400());
                    }
                }
                var result = new CallToolResult
                {
                    IsError = outcome.IsError,
                    Content = [new TextContentBlock { Text = outcome.Text }]
                };
                // A rendered image, when present, follows the text block as a second content item.
                if (outcome.Png is { } png)
                    result.Content.Add(ImageContentBlock.FromBytes(png, StringTable.StringAt17401()));
                return result;
            }
        }
    };

    /// <summary>
    /// Returns null when the seal reports no problem, meaning the call may go ahead.
    /// </summary>
    internal static CallToolResult? CreateSealError()
    {
        var reason = EngineeringSeal.Problem();
        return reason is null
            ? null
            : new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = StringTable.GetString317() + reason + StringTable.GetString318() }]
            };
    }

    internal static Tool ToProtocolTool(ToolDefinition tool) => new()
    {
        Name = tool.Name,
        Title = tool.Title,
        Description = tool.Description,
        InputSchema = System.Text.Json.JsonSerializer.SerializeToElement(tool.InputSchema),
        Annotations = new ToolAnnotations
        {
            Title = tool.Title,
            ReadOnlyHint = tool.Kind is ToolKind.Read or ToolKind.View or ToolKind.Ask
                           || (tool.Kind is ToolKind.Files && !tool.Modifies),
            DestructiveHint = CommandAccess.DestructiveTools.ContainsKey(tool.Name),
            OpenWorldHint = false
        }
    };
}
