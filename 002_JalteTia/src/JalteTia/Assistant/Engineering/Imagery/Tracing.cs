using System.Numerics;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.Operation.Buffer;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// One point picked on the picture, and whether it lies inside the area.
/// </summary>
public sealed record TraceSample(Vector3d Point, bool Inside);

/// <summary>
/// A shape drawn over the picture, to leave out of or add to the trace.
/// </summary>
public sealed record TraceShape(IReadOnlyList<Vector3d> Points, double Width = 0)
{
    /// <summary>An open line is a corridor of its <see cref="Width"/>; a closed one, and a point, is area.</summary>
    public NetTopologySuite.Geometries.Geometry ToGeometry() =>
        Width > 0 || Points.Count < 3
            ? (Points.Count == 1 ? (NetTopologySuite.Geometries.Geometry)GeometryOps.Point(Points[0]) : GeometryOps.Line(Points)).Buffer(
                Math.Max(Width, 1e-6) / 2, new BufferParameters { EndCapStyle = Points.Count == 1 ? EndCapStyle.Round : EndCapStyle.Flat })
            : GeometryOps.Valid(GeometryOps.Polygon(Points));
}

/// <summary>How the pixels were classified.</summary>
public sealed record TraceOptions
{
    /// <summary>
    /// Kind, threshold, samples and cluster count choose and steer the classification.
    /// </summary>
    public TraceKind Kind { get; init; }
    public double? Threshold { get; init; }
    public IReadOnlyList<TraceSample> Samples { get; init; } = [];
    public int Clusters { get; init; }
    /// <summary>
    /// Patches under this many square metres are dropped and holes under the hole limit are filled,
    /// with defaults of 200 and 100.
    /// </summary>
    public double MinPatchM2 { get; init; } = 200;
    public double MaxHoleM2 { get; init; } = 100;
    /// <summary>
    /// Morphological opening and closing distances in metres; zero skips them.
    /// </summary>
    public double OpenM { get; init; }
    public double CloseM { get; init; }
    /// <summary>
    /// Negative simplify and snap values are defaults distinct from an explicit zero.
    /// </summary>
    public double SimplifyM { get; init; } = -1;
    public bool Smooth { get; init; } = false;
    public double SnapM { get; init; } = -1;
    /// <summary>
    /// Shapes subtracted from or added to the classified area.
    /// </summary>
    public IReadOnlyList<TraceShape> Exclude { get; init; } = [];
    public IReadOnlyList<TraceShape> Include { get; init; } = [];
}

/// <summary>The classified area and how it was got at.</summary>
/// <param name="Area">The traced area, in drawing coordinates.</param>
/// <param name="Threshold">The grey-level cut it was traced at (Otsu's, or the one given).</param>
/// <param name="Otsu">Otsu's own cut, so a change to it can be seen against the automatic one.</param>
public sealed record TraceResult(
    NetTopologySuite.Geometries.Geometry Area,
    double Threshold,
    double Otsu,
    string Method,
    double PixelSize,
    int RemovedPatches,
    int FilledHoles)
{
    /// <summary>How many separate pieces the area has.</summary>
    public int Parts => Area.NumGeometries;
}
