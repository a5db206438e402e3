/*
 * Immutable records that carry TIN build settings, warning text with a position, and cut/fill
 * volume results as totals and per-station values.
 */
namespace JalteTia.Core.Terrain;

public sealed record TinBuildOptions
{
    public double MaxEdgeLength { get; init; }
    /// <summary>
    /// This and MinimizeFlatAreas default to true; the numeric options default to 0.
    /// </summary>
    public bool AutoTrim { get; init; } = true;
    public double MinBorderAngle { get; init; }
    public double ContourSpacing { get; init; }
    public bool MinimizeFlatAreas { get; init; } = true;
}

public sealed record TinWarning(string Text, double X, double Y);

public sealed record VolumeResult(double Cut, double Fill, double CutArea, double FillArea, double Area)
{
    /// <summary>
    /// Positive when fill exceeds cut, so Fill 30 and Cut 50 give -20.
    /// </summary>
    public double Net => Fill - Cut;

    /// <summary>
    /// Only the two volumes are scaled and the areas are kept, so Cut 100 with cutFactor 1.1
    /// becomes 110 while CutArea stays the same.
    /// </summary>
    public VolumeResult WithFactors(double cutFactor, double fillFactor) =>
        this with { Cut = Cut * cutFactor, Fill = Fill * fillFactor };
}

public sealed record SectionVolume(
    double Station,
    double CutArea,
    double FillArea,
    double CutVolume,
    double FillVolume,
    double CutTotal,
    double FillTotal);
