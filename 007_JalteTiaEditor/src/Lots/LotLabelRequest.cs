/*
 * Bundles a lot's outline, polyline and number with an optional block, front hint or front line,
 * and an init-only occupant.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Entities;

namespace JalteTia.Editor.Lots;

public sealed record LotLabelRequest(
    LotOutline Outline,
    Polyline Polyline,
    string Number,
    string? Quadra = null,
    Vector3d? FrontHint = null,
    (Vector3d Start, Vector3d End)? FrontLine = null)
{
    public string? Occupant { get; init; }
}
