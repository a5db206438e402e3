/*
 * Immutable, value-compared description of a named point group, tied to an Insert holder.
 */
using JalteTia.Core;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering;

public sealed record PointGroupInfo(
    string Name,
    string Description,
    int Points,
    bool Compact,
    Insert Holder,
    bool Hidden = false)
{
    /// <summary>
    /// Exact ordinal match against one fixed name, so any other spelling or spacing yields false.
    /// </summary>
    public bool IsAll => Name == "全部点";
    /// <summary>
    /// Returns just the Name, so lists and text displays show the group's name.
    /// </summary>
    public override string ToString() => Name;
}
