using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace JalteTia.Assistant.Mcp;

/// <summary>Everything a tool is handed: the open document, the decoded
/// arguments, and the limits the server announced.</summary>
public sealed class ToolContext
{
    /// <summary>
    /// Built only inside the assembly, so the deadline, undo name and limits come from the server,
    /// not the tool.
    /// </summary>
    internal ToolContext(IAssistantHost host, Document document, ToolArgs args, AssistantLimits limits, DateTime deadline, string undoName)
    {
        Host = host;
        Document = document;
        Args = args;
        Limits = limits;
        Deadline = deadline;
        UndoName = undoName;
    }

    public IAssistantHost Host { get; }

    public Document Document { get; }

    public ToolArgs Args { get; }

    public AssistantLimits Limits { get; }

    public AssistantSession? AiSession { get; init; }

    /// <summary>
    /// Init-only so a tool cannot mark its own call approved after construction.
    /// </summary>
    internal bool Approved { get; init; }

    /// <summary>The engine-level kill switch and quota, re-evaluated at the
    /// mutation boundary. Null when no policy was published.</summary>
    internal Func<ToolDefinition, ToolArgs, string?>? Policy { get; init; }

    /// <summary>
    /// Carries session, approval and policy across, but Notes and Thumbnails start empty in the
    /// copy and the deadline is unchanged.
    /// </summary>
    internal ToolContext WithArgs(ToolArgs args) =>
        new(Host, Document, args, Limits, Deadline, UndoName)
            { AiSession = AiSession, Approved = Approved, Policy = Policy };

    public DateTime Deadline { get; }

    /// <summary>Written verbatim to the undo history.</summary>
    public string UndoName { get; }

    /// <summary>
    /// Compared against UtcNow, so Deadline must be given in UTC or the check is skewed by the
    /// local offset.
    /// </summary>
    public bool TimedOut => DateTime.UtcNow > Deadline;

    /// <summary>Degradations the result should admit to.</summary>
    public List<string> Notes { get; } = [];

    /// <summary>Rendered views a tool attaches to its result.</summary>
    public List<byte[]> Thumbnails { get; } = [];

    /// <summary>Whether the document is a trial document.</summary>
    public bool IsTrial => Document.Trial is not null;

    /// <summary>A fresh shell session for the work of one tool call.</summary>
    public EditorSession Session(ScriptEditorUi? ui) => Host.CreateSession(ui);
}
