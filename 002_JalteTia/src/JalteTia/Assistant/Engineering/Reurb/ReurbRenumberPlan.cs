using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>One renumbering step: the lot at <paramref name="Handle"/> gets a new lot number.</summary>
public sealed record ReurbRenumberItem(string From, string To, ulong Handle, Vector3d At, LotOutline Outline);

/// <summary>A computed per-block renumbering plan.</summary>
public sealed record ReurbRenumberPlan(
    string Quadra,
    int Start,
    bool Reverse,
    bool Padded,
    IReadOnlyList<ReurbRenumberItem> Items);
