using B;
using System.Runtime.InteropServices;
using System.Threading;
using JalteTia.Core.Geometry;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// One stroke/fill bucket of a source entity, holding packed stroke, fill and area-boundary
/// data plus loose points. Linetype placement creates parts only when a distinct visibility
/// bucket appears.
/// </summary>
public sealed class GeometryPart : IDisposable
{
    private readonly VisibilityKey _visibility;
    private PathData? _stroke;
    private PathData? _fill;
    private PathData? _area;
    private List<SKPoint>? _points;
    // Lazily-handed-off Skia path views; the packed PathData above remains the source.
    private SKPath? _strokePath;
    private SKPath? _fillPath;

    // Boundary index over the stroke, built once for large boundaries and reused.
    private Hatch.PolygonIndex? _hatchIndex;

    internal GeometryPart(VisibilityKey visibility) => _visibility = visibility;

    public VisibilityKey Visibility => _visibility;

    /// <summary>Stroke chain of this part (packed).</summary>
    public PathData Stroke => _stroke ?? PathData.Empty;

    public PathData Fill => _fill ?? PathData.Empty;

    /// <summary>Polygon boundary used for area containment, when this part came from an
    /// area producer. Other parts have no boundary.</summary>
    public PathData Area => _area ?? PathData.Empty;

    /// <summary>
    /// CollectionsMarshal.AsSpan returns an empty span for a null list, so a part with no points
    /// yields an empty span without allocating.
    /// </summary>
    public ReadOnlySpan<SKPoint> Points => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_points);

    /// <summary>
    /// Buffers are created on first write, so untouched channels stay null and read as
    /// PathData.Empty through the getters above.
    /// </summary>
    internal PathData EnsureStroke(PoolBuffer? arena = null) => _stroke ??= new PathData(arena);
    internal PathData EnsureFill(PoolBuffer? arena = null) => _fill ??= new PathData(arena);
    internal PathData EnsureArea(PoolBuffer? arena = null) => _area ??= new PathData(arena);
    internal void AppendPoint(SKPoint point) => (_points ??= new List<SKPoint>(1)).Add(point);
    /// <summary>
    /// The Skia path is built from the packed data once, on first read; later changes to Stroke are
    /// not reflected in an already handed-off path.
    /// </summary>
    public SKPath StrokePath => Handoff(ref _strokePath, Stroke);
    public SKPath FillPath => Handoff(ref _fillPath, Fill);

    /// <summary>
    /// Whether the part's area boundary contains (<paramref name="x"/>,
    /// <paramref name="y"/>) within <paramref name="tolerance"/>. The point is in entity-local
    /// space; <see cref="EntityGeometry.ToLocal"/> maps world picks into it. False for parts
    /// without an area boundary.
    /// </summary>
    public bool AreaContains(float x, float y, float tolerance)
    {
        var boundary = _area;
        return boundary is not null && !boundary.IsEmpty && boundary.Contains(x, y, tolerance);
    }

    internal void TrimToFit()
    {
        _stroke?.Trim();
        _fill?.Trim();
        _area?.Trim();
        _points?.TrimExcess();
    }

    /// <summary>
    /// Concurrent first readers may each build a path, but only the one stored by CompareExchange
    /// is kept and returned; the loser disposes its copy, so every caller sees the same instance.
    /// </summary>
    private static SKPath Handoff(ref SKPath? slot, PathData data)
    {
        var cached = slot;
        if (cached is not null) return cached;

        var created = data.ToPath();
        var winner = Interlocked.CompareExchange(ref slot, created, null);
        if (winner is not null)
        {
            created.Dispose();
            return winner;
        }
        return created;
    }

    internal Hatch.PolygonIndex? HatchIndex(float tolerance)
    {
        // An index only pays off for large boundaries; it is rebuilt when the stroke's point
        // count changes or a tighter tolerance is asked for.
        int vertices = Stroke.PointCount;
        // Boundaries under 128 points return null, and callers fall back to testing the stroke
        // directly.
        if (vertices < 128) return null;

        var existing = _hatchIndex;
        // A cached index built with a coarser tolerance than requested is rebuilt; one with an
        // equal or finer tolerance is reused.
        if (existing is null || existing.SourcePointCount != vertices || existing.Tolerance > tolerance)
        {
            // The index is built at half the requested tolerance, floored at 1e-7 so a zero
            // tolerance still gives a positive value; e.g. 0.01 builds at 0.005.
            existing = Hatch.PolygonIndex.Create(Stroke, Math.Max(tolerance * 0.5f, 1e-7f));
            _hatchIndex = existing;
        }
        return existing;
    }

    /// <summary>
    /// Only the handed-off Skia paths are native and released here; the packed PathData and points
    /// stay readable.
    /// </summary>
    public void Dispose()
    {
        _hatchIndex = null;
        Interlocked.Exchange(ref _strokePath, null)?.Dispose();
        Interlocked.Exchange(ref _fillPath, null)?.Dispose();
    }
}
