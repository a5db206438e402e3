namespace JalteTia.Assistant.Mcp;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;

/// <summary>A question the agent asks the user mid-turn, shown in the chat box between turns.</summary>
/// <param name="Question">The question text, one line, e.g. "Rounded corners included?".</param>
/// <param name="Options">Short answers offered as buttons the user can click rather than type.</param>
public sealed record UserQuestion(string Question, IReadOnlyList<string> Options)
{
    /// <summary>
    /// Defaults to true, so free typing stays allowed alongside the buttons unless a caller sets
    /// this false when making the question.
    /// </summary>
    public bool AllowText { get; init; } = true;
}

/// <summary>The user's reply to a question: a clicked option, free text, or neither (<see cref="Answered"/> false = the user declined or cancelled).
/// For a choice, <see cref="Text"/> holds the option's text and <see cref="Option"/> its position.</summary>
public sealed record UserAnswer(bool Answered, string Text, int? Option = null);

/// <summary>A live point/entity pick the agent asks the user to make in the 3D view.</summary>
/// <param name="Kind">What is being picked, by which the UI picks its handler and cursor hints.</param>
/// <param name="Message">Short prompt the status strip shows while the pick runs.</param>
public sealed record UserPickRequest(UserPickKind Kind, string Message)
{
    /// <summary>The plane the picked points are put on, or null to keep their own Z.</summary>
    public double? PlanarZ { get; init; }

    /// <summary>How many points the pick takes.</summary>
    public int Count { get; init; } = 1;
}

/// <summary>
/// Done says whether the pick finished. Points and Entities carry what was picked, and Problem,
/// null by default, holds an optional note on the outcome.
/// </summary>
public sealed record UserPickResult(bool Done, IReadOnlyList<Vector3d> Points, IReadOnlyList<Entity> Entities, string? Problem = null);

/// <summary>Proposed changes awaiting sign-off: the user sees each step beside its <see cref="Thumbnails"/> picture and approves or denies the whole batch.
/// <see cref="Preview"/> is the replay of the outcome on a throwaway overlay.</summary>
/// <param name="ToolName">The call that proposed it, wire style e.g. <c>"entity_create"</c>.</param>
/// <param name="Title">A short sentence for the user, e.g. "Add a fainter copy of E-5".</param>
/// <param name="Detail">What exactly, object refs included enough to judge ("E-5 → copy 127042B96C2 on P-Lawn-4"); shown monospace under the title.</param>
/// <param name="Caution">A factual remark worth judging just below the detail.</param>
public sealed record ApprovalRequest(
    string ToolName, 
    string Title, 
    string Detail, 
    string? Caution = null)
{
    /// <summary>
    /// Null when the request carries no preview. Init-only, so it cannot change after the record is
    /// built.
    /// </summary>
    public TrialChanges? Preview { get; init; }

    /// <summary>
    /// Optional images, each held as raw bytes. Nothing here ties their count to the count of
    /// steps.
    /// </summary>
    public IReadOnlyList<byte[]>? Thumbnails { get; init; }

    /// <summary>
    /// Null is allowed, so readers must handle a request that carries no step list.
    /// </summary>
    public IReadOnlyList<ApprovalStep>? Steps { get; init; }

    /// <summary>
    /// Starts at 1 unless the caller sets it otherwise. The code gives no upper bound and no check
    /// against any total.
    /// </summary>
    public int Part { get; init; } = 1;

    /// <summary>
    /// False by default.
    /// </summary>
    public bool Remote { get; init; }
}

/// <summary>One proposed step in an approval batch: its own tool, title, and plain-factual text,
/// reviewed as a step, not as its tool name.</summary>
public sealed record ApprovalStep(string Tool, string Title, string Text);

/// <summary>One preview's worth of a batch: steps of the same tool, reviewed on one screen.
/// The user answers the preview as a unit.</summary>
public sealed record ApprovalGroup(string Tool, string Label, IReadOnlyList<ApprovalStep> Steps)
{
    /// <summary>How many steps make this preview.</summary>
    public int Count => this.Steps.Count;
}
