using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// A live adjust-mode drag handle. <see cref="Line"/> indexes into the adjusted
/// layout's lines, <see cref="Role"/> + <see cref="Index"/> identify which stored
/// point (exit / break / entry) the handle edits, <see cref="Point"/> is where that
/// handle currently sits, and <see cref="Locked"/> mirrors that point's lock flag.
/// </summary>
public sealed record AdjustHandle(
    int Line,
    AdjustRole Role,
    int Index,
    Vector3d Point,
    bool Locked);
