using JalteTia.Core.Entities;

namespace JalteTia.Editor.Drafting;

/// <summary>
/// One snap candidate: an entity paired with its stamp value.
/// </summary>
public readonly record struct SnapCandidate(Entity Entity, object Stamp);
