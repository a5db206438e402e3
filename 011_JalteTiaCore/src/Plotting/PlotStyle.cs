using JalteTia.Core.Colors;

namespace JalteTia.Core.Plotting;

/// <summary>
/// One style of a <see cref="PlotStyleTable"/>: the overrides it applies to a drawn pen. Null
/// members (Color, LineWeightMm) keep the object's own value; the defaults are those a table
/// file falls back to when a member is absent.
/// </summary>
public sealed class PlotStyle
{
    public string Name { get; set; } = string.Empty;
    public string LocalizedName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Override color, or null to plot the object's color.</summary>
    public RgbColor? Color { get; set; }
    public bool Dither { get; set; } = true;
    public bool Grayscale { get; set; }
    /// <summary>Intensity 0..100; 100 is full color.</summary>
    public int Screen { get; set; } = 100;
    public int PhysicalPen { get; set; }
    public int VirtualPen { get; set; }
    public double LinePatternSize { get; set; } = 0.5;
    public int LineType { get; set; } = 31;
    public bool AdaptiveLineType { get; set; } = true;
    /// <summary>Override lineweight in millimetres, or null to plot the object's lineweight.</summary>
    public double? LineWeightMm { get; set; }
    public int FillStyle { get; set; } = 73;
    public int EndStyle { get; set; } = 4;
    public int JoinStyle { get; set; } = 5;
}

/// <summary>The pen a plot style table resolves a drawn color and lineweight to.</summary>
/// <param name="Color">The color stroked.</param>
/// <param name="LineWeightMm">The stroke width in millimetres.</param>
public readonly record struct PlotPen(RgbColor Color, double LineWeightMm);
