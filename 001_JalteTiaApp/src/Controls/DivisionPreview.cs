using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls;

/// <summary>What the canvas overlays while a division is being set up or adjusted: the matrix, the
/// parcels, the cut or adjustment lines, the draggable handles, the zones, the base sides and the
/// fixed line, plus an optional status line.</summary>
public sealed record DivisionPreview
{
    public IReadOnlyList<DivisionPreviewParcel> Parcels { get; init; } = [];
    /// <summary>Adjustment lines (an adjusted solution).</summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Lines { get; init; } = [];
    /// <summary>Cut lines (a plain solution).</summary>
    public IReadOnlyList<IReadOnlyList<Vector3d>> Cuts { get; init; } = [];
    public IReadOnlyList<DivisionPreviewHandle> Handles { get; init; } = [];
    public IReadOnlyList<DivisionPreviewZone> Zones { get; init; } = [];
    /// <summary>The matrix outline.</summary>
    public IReadOnlyList<Vector3d> Matrix { get; init; } = [];
    public (Vector3d, Vector3d)? BaseSide { get; init; }
    public IReadOnlyList<(Vector3d First, Vector3d Second)> BaseSides { get; init; } = [];
    public IReadOnlyList<Vector3d> FixedLine { get; init; } = [];
    /// <summary>The set-up stage, before any solution: the matrix is drawn strong and no handle is live.</summary>
    public bool Before { get; init; }
    public string? Status { get; init; }
    public bool HideLabels { get; init; }
}

public sealed record DivisionPreviewParcel(
    IReadOnlyList<IReadOnlyList<Vector3d>> Pieces,
    int Aci,
    string Label,
    Vector3d LabelAt);
public sealed record DivisionPreviewHandle(
    Vector3d Point,
    bool Fixed,
    string Tip,
    AdjustRole? Role = null,
    bool Locked = false);
public sealed record DivisionPreviewZone(
    IReadOnlyList<Vector3d> Shape,
    IReadOnlyList<Vector3d> Clearance);

/// <summary>The phase of a division-handle drag.</summary>
public enum DivisionDragPhase { Press, Move, End }

/// <summary>What a division handle moves: the direction's pivot, a fixed point of a part, or a cut's end.</summary>
public enum DivisionHandleKind { Pivot, Fixed, End }
