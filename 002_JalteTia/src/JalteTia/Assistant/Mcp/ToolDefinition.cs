using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Mcp;

/// <summary>What a tool touches — the input to the automatic safety decision.</summary>
public sealed record ToolDefinition(
    string Name,
    string Title,
    string Description,
    JsonObject InputSchema,
    ToolKind Kind,
    Func<ToolContext, Task<ToolOutcome>> Run,
    Func<ToolArgs, string>? Describe = null)
{
    /// <summary>The user-visible name of one call for these arguments. Null
    /// falls back to the title.</summary>
    public Func<ToolArgs, string>? Describe { get; init; } = Describe;

    /// <summary>
    /// The impact note shown on approval; read it through CautionFor, which absorbs argument
    /// errors.
    /// </summary>
    public Func<ToolArgs, string>? Caution { get; init; }

    /// <summary>Per-tool deadline, set by the registration that declares it.
    /// When unset the server's global default applies.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Whether these arguments ask for a dry run only.</summary>
    public Func<ToolArgs, bool>? DryRun { get; init; }

    public bool CompactResponse { get; init; } = true;

    /// <summary>Never-null form of <see cref="DryRun"/>: structurally invalid
    /// arguments report <c>false</c> rather than throwing
    /// <see cref="ToolArgumentException"/>.</summary>
    public bool IsDryRun(ToolArgs args)
    {
        // A dry-run check must never block the approval path, so bad arguments count as a real
        // run.
        try { return DryRun?.Invoke(args) ?? false; }
        catch (ToolArgumentException) { return false; }
    }

    /// <summary>
    /// Handler for tools that work on files in allowed folders rather than on an open drawing.
    /// </summary>
    public Func<FileToolContext, Task<ToolOutcome>>? RunFiles { get; init; }

    public Func<FileToolContext, string>? FileCaution { get; init; }

    /// <summary>
    /// Rendered previews shown alongside a file tool's approval, computed from its context.
    /// </summary>
    public Func<FileToolContext, IReadOnlyList<byte[]>>? FileThumbnails { get; init; }

    /// <summary>Whether the tool changes the document — decides the undo
    /// boundary.</summary>
    public bool Modifies { get; init; }

    /// <summary>
    /// Handler for the tool that asks the user; it receives dialogs and a cancellation token
    /// instead of a document.
    /// </summary>
    public Func<AskToolContext, Task<ToolOutcome>>? RunAsk { get; init; }

    /// <summary>The impact note for these arguments — null when the call is
    /// contained and the approval vocabulary says so plainly.</summary>
    public string? CautionFor(ToolArgs args)
    {
        try { return Caution?.Invoke(args); }
        // The note is advisory; malformed input surfaces when the tool runs.
        catch (ToolArgumentException) { return null; }
    }

    /// <summary>The user-visible name of one call — approval card, trace,
    /// internal cancellations — never the protocol name.</summary>
    public string Summarize(ToolArgs args)
    {
        // A bad argument still yields a readable label, so the card and trace never show an empty
        // name.
        try { return Describe?.Invoke(args) ?? Title; }
        catch (ToolArgumentException) { return Title; }
    }
}
