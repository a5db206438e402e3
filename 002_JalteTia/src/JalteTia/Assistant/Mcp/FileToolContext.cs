using Subdivision2;
using JalteTia.Editor.Scripting;
using JalteTia.Geo;

namespace JalteTia.Assistant.Mcp;

/// <summary>What one file-interface tool is handed — no open document exists
/// and the tool may open none.</summary>
public sealed class FileToolContext
{
    /// <summary>
    /// No document parameter: a file tool has nothing open and must not open one.
    /// </summary>
    internal FileToolContext(IAssistantHost host, IAssistantFiles files, ToolArgs args)
    {
        Host = host;
        Files = files;
        Args = args;
    }

    public IAssistantHost Host { get; }

    public IAssistantFiles Files { get; }

    public ToolArgs Args { get; }

    /// <summary>
    /// Defaults to a fresh session, so nothing counts as created in it or allowed until one is
    /// supplied.
    /// </summary>
    public AssistantSession Session { get; init; } = new();

    /// <summary>True when the write would replace an existing file that was not
    /// created during this session and overwriting was not allowed.</summary>
    public bool Overwrites(string path) =>
        Session.OverwritesUserFile(path) && !Session.Allows(SessionAllowances.ExportFiles);

    /// <summary>True when the folder is outside every folder the model was
    /// handed and exporting files was not allowed.</summary>
    public bool Outside(string folder) =>
        !FileToolCatalog.IsWithinFolders(folder, Files.AllowedFolders) &&
        !Session.Allows(SessionAllowances.ExportFiles);
}
