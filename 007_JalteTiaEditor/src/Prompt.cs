using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>What a command puts in front of the operator when it asks for something.</summary>
public abstract class PromptBase
{
    /// <summary>
    /// Shown while the prompt is pending – it is the only record of what is being
    /// asked on the line where the answer appears, so it is required.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Defaults to KeywordList.None rather than null, so code that reads it never has to test for
    /// null.
    /// </summary>
    public KeywordList Keywords { get; init; } = KeywordList.None;

    /// <summary>Whether a bare return is an answer rather than a <em>None</em>.</summary>
    public bool AllowNone { get; init; }

    /// <summary>
    /// Where <c>@</c> means. Absent on the first prompt of a command – there is
    /// nothing relative to it yet.
    /// </summary>
    public Vector3d? BasePoint { get; init; }

    /// <summary>The entities to draw as a preview for the current cursor position.</summary>
    public Func<Vector3d, IReadOnlyList<Entity>>? Preview { get; init; }

    /// <summary>The message for an answer that cannot be used.</summary>
    public string? InvalidMessage { get; init; }

    /// <summary>Whether the cursor is shown as an object-picking cursor while the prompt is pending.</summary>
    public bool ObjectCursor { get; init; }

    public DynamicDimensions? Dimensions { get; init; }

    /// <summary>The vertices an answer can be, for a prompt that asks for a vertex.</summary>
    public IReadOnlyList<PickVertex>? PickVertices { get; init; }

    /// <summary>What kind of object a pick is expected to hit.</summary>
    public PickFilter? Pick { get; init; }

    /// <summary>A second preview, drawn dotted.</summary>
    public Func<Vector3d, IReadOnlyList<Entity>>? DottedPreview { get; init; }

    /// <summary>
    /// Called when the operator presses Tab:
    /// <code>
    /// Tab = () => { prefer.Layer = true; return true; };
    /// </code>
    /// </summary>
    public Func<bool>? Tab { get; init; }

    /// <summary>A second readout for the same line, refreshed while the prompt is pending.</summary>
    /// <remarks>Return <c>null</c> to say nothing.</remarks>
    public Func<string?>? Status { get; init; }
}

/// <summary>A point, in whatever space the running command is working in.</summary>
public sealed class PointPrompt : PromptBase
{
    /// <summary>Turns typed text into the index of a vertex, or <c>null</c>.</summary>
    public Func<string, int?>? FindVertex { get; init; }
}

/// <summary>
/// A length answer. RequirePositive defaults to true, so a zero distance has to be opted into.
/// </summary>
public sealed class DistancePrompt : PromptBase
{
    /// <summary>A bare return offers this; <c>null</c> makes a bare return an error.</summary>
    public double? Default { get; init; }

    /// <summary>Whether the answer offered must be greater than zero (a fillet radius) rather than may be zero (one edge into another).</summary>
    public bool RequirePositive { get; init; } = true;
}

/// <summary>A number that is an angle rather than a length.</summary>
public sealed class AnglePrompt : PromptBase
{
    /// <summary>Radians, as everywhere in this library.</summary>
    public double? Default { get; init; }

    /// <summary>
    /// This marks the angle as a direction rather than a plain size of angle.
    /// </summary>
    public bool IsDirection { get; init; }
}

public sealed class IntegerPrompt : PromptBase
{
    public int? Default { get; init; }
    /// <summary>
    /// The default range is 1 to 32767, so zero and negative counts are outside it unless Min is
    /// lowered.
    /// </summary>
    public int  Min     { get; init; } = 1;
    public int  Max     { get; init; } = 32767;
}
