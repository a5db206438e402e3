using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;

namespace JalteTia.Editor.Commands;

/// <summary>
/// A requested change to an existing hatch. Every property is <c>null</c> when that
/// property is to stay unchanged.
/// </summary>
public sealed record HatchChange
{
    /// <summary>The hatch pattern the hatch should fill with, or <c>null</c> for "unchanged".</summary>
    public string? Pattern { get; init; }

    /// <summary>Pattern scale factor, or <c>null</c> for "unchanged".</summary>
    public double? Scale { get; init; }

    /// <summary>Line spacing (world units) for a line fill, or <c>null</c> for "unchanged".</summary>
    public double? Spacing { get; init; }

    /// <summary>Pattern rotation angle (degrees, counter-clockwise), or <c>null</c> for "unchanged".</summary>
    public double? AngleDegrees { get; init; }

    /// <summary>Double-hatch at 90°, or <c>null</c> for "unchanged".</summary>
    public bool? Double { get; init; }

    /// <summary>The fill's transparency, or <c>null</c> for "unchanged".</summary>
    public string? Transparency { get; init; }

    /// <summary>The hatch's colour, or <c>null</c> for "unchanged".</summary>
    public string? Color { get; init; }

    /// <summary>The hatch's background fill colour, or <c>null</c> for "unchanged".</summary>
    public string? Background { get; init; }

    /// <summary>The hatch's layer, or <c>null</c> for "unchanged".</summary>
    public string? Layer { get; init; }

    /// <summary>The hatch style, or <c>null</c> for "unchanged".</summary>
    public HatchStyle? Style { get; init; }

    /// <summary>Whether the hatch follows its boundary, or <c>null</c> for "unchanged".</summary>
    public bool? Associative { get; init; }

    /// <summary>The pattern origin, or <c>null</c> for "unchanged".</summary>
    public Vector3d? Origin { get; init; }

    /// <summary>The first gradient colour, or <c>null</c> for "unchanged".</summary>
    public CadColor? GradientColor1 { get; init; }

    /// <summary>The second gradient colour, or <c>null</c> for "unchanged".</summary>
    public CadColor? GradientColor2 { get; init; }

    /// <summary><c>true</c> when no property is to be changed.</summary>
    public bool IsEmpty => this == new HatchChange();
}
