using System.Collections.Generic;

namespace JalteTia.Editor;
/// <summary>
/// Result of <see cref="InteractiveAction.SelectFromScreen"/> /
/// <see cref="InteractiveAction.SelectOnScreen"/>. Either side may be null —
/// entities when the user picked drawable geometry, keyword when they typed
/// one of the registered keywords (whatever those happen to be — the
/// editor doesn't know about specific commands).
///
/// <para>The <i>kind</i> of selection that was made (Crossing / Window /
/// WindowPolygon / CrossingPolygon, and the trailing modifier variants
/// Add / Remove / Previous / Undo) is reported per-region on
/// <see cref="Regions"/> so a command can branch its post-selection
/// behaviour on it (for example, AutoCAD-style "single-click selects
/// the whole group" rule, where a click and a touching window/crossing
/// both promote to enclosing group while a fence and a crossing polygon
/// do not).</para>
/// </summary>
/// <param name="Regions">
/// The clicks / drags recorded during this selection. Empty when the gesture
/// was a Previous (recall), Undo, Cancel, or keyword-only input. For a
/// successful <c>SELECT</c> the first entry is the initial gesture and any
/// subsequent entries come from <c>Add</c>/<c>Remove</c> prompts that the
/// user answered.
/// </param>
public sealed record SelectionOutcome(List<Core.Entities.Entity>? Entities, string? Keyword, IReadOnlyList<SelectionRegion> Regions)
{
    /// <summary>
    /// True when the user pressed Esc (or equivalent). Lets commands
    /// distinguish a cancel from a successful empty click without checking
    /// every field.
    /// </summary>
    public bool IsCancel => Entities is null && Keyword is null;
}
