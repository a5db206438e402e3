using System;
using System.Collections.Generic;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;

namespace JalteTia.Editor.Input;

/// <summary>
/// Editable state captured by the HATCH / GRADIENT dialog.
/// </summary>
public sealed record HatchDialogState
{
    /// <summary>Whether the dialog was launched for HATCH or GRADIENT.</summary>
    public HatchDialogKind Kind { get; init; }

    /// <summary>Selected pattern or gradient name.</summary>
    public string PatternName { get; init; } = aho.aqe.an();

    /// <summary>Hatch scale multiplier.</summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>Spacing applied when the selected pattern is <c>USER</c>.</summary>
    public double Spacing { get; init; } = 1.0;

    /// <summary>Rotation in degrees.</summary>
    public double AngleDegrees { get; init; }

    /// <summary>True when the second direction is added.</summary>
    public bool Double { get; init; }

    /// <summary>Selected gradient name.</summary>
    public string GradientName { get; init; } = aho.aqe.Hj();

    /// <summary>True when the gradient is centred on the boundary.</summary>
    public bool GradientCentered { get; init; } = true;

    /// <summary>Island detection style.</summary>
    public HatchStyle Style { get; init; } = HatchStyle.Normal;

    /// <summary>True when the dialog wants the hatch to remain associative with its boundary.</summary>
    public bool Associative { get; init; } = true;

    /// <summary>True when island detection is active.</summary>
    public bool IslandDetection { get; init; } = true;

    /// <summary>True when each boundary becomes a separate hatch entity.</summary>
    public bool Separate { get; init; }

    /// <summary>True when the dialog edits an existing hatch.</summary>
    public bool IsEdit { get; init; }

    /// <summary>Boundary count.</summary>
    public int AreaCount { get; init; }

    /// <summary>Every supported pattern name, used to seed the combo box list.</summary>
    public IReadOnlyList<string> PatternNames { get; init; } = Array.Empty<string>();

    /// <summary>Every built-in gradient name.</summary>
    public IReadOnlyList<string> GradientNames { get; init; } = HatchGradient.Names;

    /// <summary>True when the gradient uses a single colour.</summary>
    public bool GradientSingleColor { get; init; }

    /// <summary>First gradient colour.</summary>
    public CadColor GradientColor1 { get; init; } = HatchGradient.Default.Color1;

    /// <summary>Second / tint gradient colour.</summary>
    public CadColor GradientColor2 { get; init; } = HatchGradient.Default.Color2;

    /// <summary>Gradient tint value.</summary>
    public double GradientTint { get; init; } = HatchGradient.Default.Tint;

    /// <summary>Freeform colour expression.</summary>
    public string Color { get; init; } = aho.aqe.ao();

    /// <summary>Target layer.</summary>
    public string Layer { get; init; } = aho.aqe.ao();

    /// <summary>Transparency as entered in the dialog.</summary>
    public string Transparency { get; init; } = aho.aqe.ao();

    /// <summary>Available layer names.</summary>
    public IReadOnlyList<string> LayerNames { get; init; } = Array.Empty<string>();

    /// <summary>Hatch / boundary draw order.</summary>
    public HatchDrawOrder DrawOrder { get; init; } = HatchDrawOrder.BehindBoundary;

    /// <summary>True when <see cref="OriginPoint" /> replaces the boundary default.</summary>
    public bool SpecifiedOrigin { get; init; }

    /// <summary>Hatch origin.</summary>
    public Vector3d? OriginPoint { get; init; }

    /// <summary>True when the origin follows a corner of the boundary bounding box.</summary>
    public bool OriginFromExtents { get; init; }

    /// <summary>Selected origin corner preset.</summary>
    public string OriginCorner { get; init; } = aho.aqe.aO();

    /// <summary>True when the chosen origin should be stored as the default.</summary>
    public bool StoreOrigin { get; init; }

    /// <summary>True when the hatch should keep its source boundary entities.</summary>
    public bool RetainBoundary { get; init; }

    /// <summary>Boundary gap tolerance.</summary>
    public double GapTolerance { get; init; }

    /// <summary>True when an edited hatch should retain its source hatch origin.</summary>
    public bool InheritSourceOrigin { get; init; }

    /// <summary>Optional preview builder. Returned entities are drawn in the dialog's preview pane.</summary>
    public Func<HatchDialogState, IReadOnlyList<Entity>> Preview { get; init; }
}
