using JalteTia.Core.Entities;

namespace JalteTia.Core.Model.Editing;

/// <summary>The entities touched by one applied batch of edits, in apply order: Added lists
/// the added entities, Erased the erased ones, and Modified the (original, current) pairs.</summary>
public sealed record TrialChanges(IReadOnlyList<Entity> Added, IReadOnlyList<Entity> Erased,
    IReadOnlyList<(Entity Original, Entity Current)> Modified)
{
    /// <summary>Nothing changed (no entities added, erased or modified).</summary>
    public bool IsEmpty => Added.Count == 0 && Erased.Count == 0 && Modified.Count == 0;
}
