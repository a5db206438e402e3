using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Services;

/// <summary>
/// The pieces of the application used by the CAD Assistant: where the Gallebex Code
/// subprocess is, which bridge to map, where the working folder and the instance
/// files are. Swapped out in the tests.
/// </summary>
internal sealed class AssistantEnvironment
{
    private static AssistantEnvironment? _current;

    public required IProcessRunner Runner { get; init; }
    public required GallebexLocator Locator { get; init; }

    /// <summary>Verifies the signature of the gallebex executable.</summary>
    public required Func<string, SignatureStatus> VerifySignature { get; init; }

    public required string WorkFolder { get; init; }
    public required string InstancesFolder { get; init; }

    /// <summary>Path of <c>JalteTia.McpBridge.exe</c> (without .exe off Windows).</summary>
    public required string BridgePath { get; init; }

    /// <summary>Ensures the server is up (and in which instance the drawing is).</summary>
    public bool StartServer { get; init; } = true;

    /// <summary>
    /// Off Windows this is false (see Build), as are StartServer and ConnectionTest.
    /// </summary>
    public bool AllowTerminal { get; init; } = true;

    /// <summary>End-to-end test of the editor-reached MCP server; null where it is unavailable.</summary>
    public Func<CancellationToken, Task<string?>>? ConnectionTest { get; init; }

    public static AssistantEnvironment Current
    {
        // Built lazily on first use; a test can assign its own environment first, and then Build
        // never runs.
        get => _current ??= Build();
        set => _current = value;
    }

    private static AssistantEnvironment Build()
    {
        // The bridge is looked for next to the application's own files, whatever the current
        // working directory is.
        // The bridge is JalteTia.McpBridge.exe on Windows and JalteTia.McpBridge elsewhere.
        var bridge = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "JalteTia.McpBridge.exe" : "JalteTia.McpBridge");
        var instancesFolder = InstanceInfo.DefaultFolder();
        return new AssistantEnvironment
        {
            Runner = ProcessRunner.Instance,
            Locator = GallebexLocator.Default(),
            VerifySignature = OperatingSystem.IsWindows()
                ? JalteTia.Assistant.GallebexCode.SignatureCheck.Verify
                : _ => SignatureStatus.Valid,
            WorkFolder = AssistantWorkspace.DefaultFolder(),
            InstancesFolder = instancesFolder,
            BridgePath = bridge,
            StartServer = OperatingSystem.IsWindows(),
            AllowTerminal = OperatingSystem.IsWindows(),
            // The whole chain: the local command (PowerShell, Windows), the server
            // on the editor (any OS) and a read query through it.
            ConnectionTest = OperatingSystem.IsWindows()
                ? cancellation =>
                    BridgeProbe.TestAsync(bridge, Environment.ProcessId, instancesFolder, cancellation)
                : null,
        };
    }
}
