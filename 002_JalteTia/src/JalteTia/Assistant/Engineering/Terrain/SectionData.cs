namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Geometry data for a terrain cross-section.
/// </summary>
/// <param name="Station">Station chainage along the alignment.</param>
/// <param name="Left">Left boundary point (<c>X</c>, <c>Y</c>).</param>
/// <param name="Right">Right boundary point (<c>X</c>, <c>Y</c>).</param>
/// <param name="Ground">Ground polylines.</param>
public sealed record SectionData(
    double Station,
    (double X, double Y) Left,
    (double X, double Y) Right,
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Ground);
