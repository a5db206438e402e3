/*
 * Builds and refreshes the assistant's working folder. Prepare creates the .gallebex folder,
 * rewrites the knowledge snapshot when its version or files differ, and then writes settings.json
 * and the MCP config. The same allow and deny lists feed both the written settings and the
 * command-line arguments, so the agent gets the same permissions whether it runs headless or in a
 * terminal. The MCP config and the add command both point the server entry at the bridge path;
 * only the config also passes this process id through --pid.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// Compiled-in settings of the Umbrella assistant: the workspace folder with its Gallebex settings,
/// the MCP configuration and the knowledge snapshot, which is rewritten when its version changes.
/// </summary>
public sealed class AssistantWorkspace
{
    public const string ServerName = "umbrella";
    /// <summary>
    /// This pattern spells out ServerName, so the two must change together.
    /// </summary>
    public const string AllowedTools = "mcp__umbrella__*";
    public const string SkillTool = "Skill";
    public const string ReadTool = "Read";
    public const string McpConfigFile = "umbrella-mcp.json";

    private readonly string _folder, _bridgePath;
    /// <summary>Knowledge snapshot version pinned in the workspace, and the files in it.</summary>
    public const string KnowledgeManifest = ".gallebex/umbrella-ia.json";

    /// <summary>True when this Prepare wrote the knowledge snapshot (fresh cache or new version).</summary>
    public bool KnowledgeWritten { get; private set; }
    private readonly int _processId;

    public AssistantWorkspace(string folder, string bridgePath, int processId)
    {
        _folder = folder;
        _bridgePath = bridgePath;
        _processId = processId;
    }

    /// <summary>Where the user's own images live.</summary>
    public string AttachmentsFolder => Path.Combine(Folder, "attachments");

    /// <summary>Permits Read on everything below the attachments folder.</summary>
    public string AttachmentsReadRule => "Read(" + PosixRule(AttachmentsFolder) + "/**)";

    /// <summary>
    /// Gallebex applies permissions against a POSIX path, not the Windows one: `Read(/c/Users/..)`
    /// matches `C:\Users\..`.
    /// </summary>
    public static string PosixRule(string windowsPath)
    {
        // Example: C:\Users\A\ becomes C:/Users/A after trimming the trailing separator and
        // flipping slashes, and then /c/Users/A. A path without a drive, such as /home/x/, becomes
        // /home/x.
        string path = Path.GetFullPath(windowsPath).TrimEnd('\\', '/').Replace('\\', '/');
        return path.Length >= 2 && path[1] == ':'
            ? "/" + char.ToLowerInvariant(path[0]) + path[2..]
            : "/" + path.TrimStart('/');
    }

    public string Folder => _folder;
    public string BridgePath => _bridgePath;

    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTia", "assistant");

    public string McpConfigPath => Path.Combine(Folder, McpConfigFile);

    public void Prepare()
    {
        // The .gallebex folder must exist before the knowledge snapshot and settings.json are
        // written into it.
        Directory.CreateDirectory(Path.Combine(Folder, ".gallebex"));
        // KnowledgeWritten is set here on every call, so it should be read only after Prepare has
        // run.
        PrepareKnowledge();
        File.WriteAllText(Path.Combine(Folder, ".gallebex", "settings.json"),
            Settings().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Settings and the MCP config are rewritten on every call, whatever KnowledgeWritten says,
        // so the current bridge path and process id always reach the disk.
        File.WriteAllText(McpConfigPath, McpConfig().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private void PrepareKnowledge()
    {
        IReadOnlyDictionary<string, string> files = AssistantKnowledge.WorkspaceFiles();
        string version = AssistantKnowledge.Version(files);
        string manifestPath = Path.Combine(Folder, KnowledgeManifest);
        var (prior, priorFiles) = ReadManifest(manifestPath);
        // A missing or unreadable manifest gives a null prior version, which forces a write. So
        // does a deleted snapshot file, even when the version still matches.
        KnowledgeWritten = prior != version || files.Keys.Any(Absent);
        if (!KnowledgeWritten) return;

        // With no readable manifest there is no list of earlier files, so nothing is deleted.
        foreach (string stale in priorFiles ?? [])
        {
            string path = Path.GetFullPath(Path.Combine(Folder, stale));
            // Skips files that are still in the new set (they are overwritten below), entries that
            // resolve outside the folder (for example ../x), and files that are already gone.
            if (files.ContainsKey(stale) || !path.StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            File.Delete(path);
            string? directory = Path.GetDirectoryName(path);
            // Only the file's immediate parent is removed once it is empty; empty folders higher
            // up are left in place.
            if (directory != null && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        // Every file is written again, including ones whose content did not change.
        foreach ((string relative, string content) in files)
        {
            string path = Path.Combine(Folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        var manifest = new JsonObject
        {
            ["version"] = version,
            ["files"] = new JsonArray(files.Keys.Select(static file => (JsonNode)file).ToArray()),
        };
        // The manifest is written last. If an earlier write throws, the old version stays on disk
        // and the next Prepare tries the whole write again.
        File.WriteAllText(manifestPath, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static (string? Version, IReadOnlyList<string>? Files) ReadManifest(string path)
    {
        try
        {
            // Returns (null, null) when the file is missing, when it is not a JSON object, or when
            // it lacks a version.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject manifest
                || manifest["version"]?.GetValue<string>() is not { } version) return default;
            // A missing files array gives an empty list and null entries are dropped. A non-string
            // entry makes GetValue throw, and the catch then treats the whole manifest as absent.
            var files = (manifest["files"] as JsonArray ?? new JsonArray())
                .Select(static node => node?.GetValue<string>()).OfType<string>().ToList();
            return (version, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return default; }
    }

    /// <summary>Built-in tools the agent may not use.</summary>
    public static readonly string[] DeniedTools =
    ["Bash", "Edit", "MultiEdit", "NotebookEdit", "Write", "WebFetch", "WebSearch",
     "Agent", "CronCreate", "CronDelete", "CronList"];

    /// <summary>What the agent may not read: its own configuration and the bridge's folder.</summary>
    public static readonly string[] DeniedReads =
    ["Read(//**/.gallebex/**)", "Read(//**/.gallebex.json)", "Read(//**/umbrella-mcp.json)",
     "Read(//**/JalteTia/bridge/**)"];

    /// <summary>
    /// Relies on the implicit string-to-JsonNode conversion so that Select can feed the JsonArray.
    /// </summary>
    private static JsonNode DenyRule(string tool) => tool;

    private bool Absent(string relative) => !File.Exists(Path.Combine(Folder, relative));

    public JsonObject Settings() => new()
    {
        ["permissions"] = new JsonObject
        {
            ["allow"] = new JsonArray(AllowedTools, SkillTool, AttachmentsReadRule),
            ["deny"] = new JsonArray(DeniedTools.Concat(DeniedReads).Select(DenyRule).ToArray()),
            ["defaultMode"] = "default",
        },
    };

    public JsonObject McpConfig() => new()
    {
        ["mcpServers"] = new JsonObject
        {
            [ServerName] = new JsonObject
            {
                ["type"] = "stdio",
                ["command"] = BridgePath,
                ["args"] = new JsonArray("--pid", _processId.ToString(CultureInfo.InvariantCulture)),
            },
        },
    };

    /// <summary>
    /// Input and output both use stream-json. The model flag is added only when a non-blank name is
    /// given; otherwise the CLI chooses the model.
    /// </summary>
    public IReadOnlyList<string> HeadlessArguments(string? model = null)
    {
        var args = new List<string>
        {
            "--print", "--input-format", "stream-json", "--output-format", "stream-json",
            "--verbose", "--include-partial-messages",
        };
        args.AddRange(SecurityArguments());
        args.AddRange(["--permission-mode", "default"]);
        if (!string.IsNullOrWhiteSpace(model)) args.AddRange(["--model", model]);
        return args;
    }

    public IReadOnlyList<string> TerminalArguments() => SecurityArguments();

    /// <summary>
    /// Registers the bridge at user scope with no --pid argument, unlike McpConfig.
    /// </summary>
    public IReadOnlyList<string> McpAddArguments() => ["mcp", "add", "--scope", "user", "--transport", "stdio", ServerName, "--", BridgePath];

    private IReadOnlyList<string> SecurityArguments()
    {
        // --strict-mcp-config together with --mcp-config limits the agent to the generated config.
        // --tools narrows the built-ins to Read and Skill, while the allowed list also names the
        // jaltetia skill explicitly and the disallowed list reuses the deny lists from Settings.
        var args = new List<string>
        {
            "--strict-mcp-config", "--mcp-config", McpConfigPath,
            "--tools", ReadTool + "," + SkillTool,
            "--allowed-tools", AllowedTools + ",Skill(jaltetia),Skill(jaltetia:jaltetia)," + AttachmentsReadRule,
            "--disallowed-tools", string.Join(',', DeniedTools.Concat(DeniedReads)),
        };
        return args.ToArray();
    }
}
