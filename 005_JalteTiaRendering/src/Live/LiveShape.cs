/*
 * Turns newly added entities into something that can be drawn progressively. Create builds a
 * display list for only those entities and merges their world bounds and widest batch width. For a
 * single entity, it also splits the stroke paths into per-contour phases and gathers the fills
 * into one wipe region. Reveal then maps a progress fraction onto that material: it traces whole
 * phases in order, cuts the current one partway, and once the strokes are done sweeps a rotated
 * quad across the fills. LiveItem, LiveStep and LivePlan describe timing, grouping item indexes
 * into timed steps whose latest end sets the plan's length.
 */
using System.Runtime.CompilerServices;
using SkiaSharp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Live;

/// <summary>One or more new entities flattened for progressive drawing.</summary>
public sealed class LiveShape : IDisposable
{
    /// <summary>Shapes above this contour count fade in instead of being traced.</summary>
    public const int MaxTraceContours = 900;

    /// <summary>
    /// Each phase is one non-empty stroke contour; its length sits at the same index in
    /// _phaseLengths, and the two lists are always reordered together.
    /// </summary>
    private readonly List<SKPath> _phases = new();
    private readonly List<double> _phaseLengths = new();
    private SKPath? _wipe;
    /// <summary>
    /// The wipe axis defaults to (1, 0), so Rotate is the identity until Tube sets a fitted axis;
    /// the origin and max values bound the fill points along and across that axis.
    /// </summary>
    private float _ux = 1, _uy, _originX, _maxX, _originY, _maxY;
    /// <summary>
    /// Distance the wipe travels along its axis, counted after all phases in Length; it stays 0
    /// when there are no fills.
    /// </summary>
    private double _wipeReveal;

    private LiveShape(DisplayList list, IReadOnlyList<Entity> entities)
    {
        List = list;
        Entities = entities;
    }

    public DisplayList List { get; }

    public IReadOnlyList<Entity> Entities { get; }

    public LiveKind Kind { get; private set; } = LiveKind.Fade;

    public Vector3d Origin { get; private set; }

    public LiveBox? Bounds { get; private set; }

    /// <summary>Total path length at 100%.</summary>
    public double Length => _phaseLengths.Sum() + _wipeReveal;

    public double WorldWidth { get; private set; }

    /// <summary>Stroke and fill outline of a single-entity shape.</summary>
    public SKPath? Outline { get; private set; }

    /// <summary>
    /// Uses the identity hash of the first entity's Layer object rather than a value hash, so
    /// shapes group only when they share the same layer instance.
    /// </summary>
    public int Group => Entities.Count > 0 ? RuntimeHelpers.GetHashCode(Entities[0].Layer) : 0;

    public static bool IsTraced(Entity entity) => entity is Line or Polyline or Arc or Circle or Ellipse or Spline
        or JalteTia.Core.Entities.Text or MText or Dimension or Leader;

    public static LiveShape Create(DisplayListBuilder builder, Document document, BlockDefinition space, IReadOnlyList<Entity> entities)
    {
        // Bounds are merged only from geometries that report bounds, so Bounds stays null when
        // none do.
        var list = builder.BuildSubset(document, space, entities);
        var shape = new LiveShape(list, entities);
        LiveBox? box = null;
        foreach (var geometry in list.Entities)
        {
            if (!geometry.HasBounds)
            {
                continue;
            }

            var rect = list.WorldBounds(geometry);
            var part = new LiveBox(rect.MinX, rect.MinY, rect.MaxX, rect.MaxY);
            box = box is { } existing ? existing.Union(part) : part;
        }

        shape.Bounds = box;
        foreach (var batch in list.Batches)
        {
            shape.WorldWidth = Math.Max(shape.WorldWidth, batch.WorldWidth);
        }

        if (entities.Count == 1 && list.ByEntity.TryGetValue(entities[0], out var geometry0))
        {
            // Origin must be set before Configure, because SortDimensionParts subtracts it from
            // the dimension points to compare them with path coordinates.
            shape.Origin = geometry0.Origin;
            shape.Configure(geometry0, IsTraced(entities[0]));
        }
        else
        {
            // Multi-entity shapes get no phases or wipe, so Kind stays Fade and Length is 0.
            shape.Origin = list.Origin;
        }
        return shape;
    }

    private void Configure(EntityGeometry geometry, bool traced)
    {
        var outline = new SKPath();
        SKPath? fills = null;
        foreach (var part in geometry.Parts)
        {
            if (!part.Stroke.IsEmpty)
            {
                var path = part.StrokePath;
                outline.AddPath(path);
                using var measure = new SKPathMeasure(path);
                do
                {
                    var length = measure.Length;
                    if (length <= 0)
                    {
                        continue;
                    }

                    var contour = new SKPath();
                    // Copies the whole contour as its own path starting with a move, so Reveal can
                    // append or cut it independently.
                    measure.GetSegment(0, length, contour, true);
                    _phases.Add(contour);
                    _phaseLengths.Add(length);
                } while (measure.NextContour());
            }

            if (!part.Fill.IsEmpty)
            {
                fills ??= new SKPath();
                fills.AddPath(part.FillPath);
                outline.AddPath(part.FillPath);
            }
        }

        if (geometry.Root is Dimension dimension)
        {
            SortDimensionParts(dimension);
        }

        Outline = outline;
        if (fills != null)
        {
            _wipe = fills;
            Tube(fills);
        }

        // Trace needs a traced entity type, something to reveal, and no more than MaxTraceContours
        // phases; anything else fades in.
        Kind = traced && (_phases.Count > 0 || _wipe != null) && _phases.Count <= MaxTraceContours ? LiveKind.Trace : LiveKind.Fade;
    }

    /// <summary>
    /// For rotated and aligned dimensions, moves short two-point contours that run across the
    /// measuring direction and touch either definition point to the front, keeping the relative
    /// order of both groups. Nothing changes if no contour, or every contour, matches.
    /// </summary>
    private void SortDimensionParts(Dimension dimension)
    {
        if (dimension.Type != DimensionType.Rotated && dimension.Type != DimensionType.Aligned)
        {
            return;
        }

        double dx, dy;
        if (dimension.Type == DimensionType.Aligned)
        {
            dx = dimension.SecondPoint.X - dimension.FirstPoint.X;
            dy = dimension.SecondPoint.Y - dimension.FirstPoint.Y;
        }
        else
        {
            dx = Math.Cos(dimension.Rotation);
            dy = Math.Sin(dimension.Rotation);
        }

        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return;
        }

        dx /= length;
        dy /= length;
        var foundation = new[] { dimension.FirstPoint, dimension.SecondPoint };
        bool TransverseAt(SKPath contour, double metric)
        {
            if (contour.PointCount != 2)
            {
                return false;
            }

            var first = contour.GetPoint(0);
            var last = contour.GetPoint(1);
            // For a straight two-point contour, metric is its length, so this is the absolute
            // cosine between it and the measuring direction. A segment from (0,0) to (0,10) with
            // direction (1,0) gives 0 and passes; anything within 60 degrees of the direction
            // exceeds 0.5 and is rejected.
            var transverse = Math.Abs((last.X - first.X) * dx + (last.Y - first.Y) * dy) / Math.Max(metric, 1e-12);
            if (transverse > 0.5)
            {
                return false;
            }
            foreach (var point in foundation)
            {
                var px = point.X - Origin.X;
                var py = point.Y - Origin.Y;
                var distance = Math.Min(Math.Sqrt((first.X - px) * (first.X - px) + (first.Y - py) * (first.Y - py)),
                    Math.Sqrt((last.X - px) * (last.X - px) + (last.Y - py) * (last.Y - py)));
                // An endpoint within 35% of the contour's length from a definition point counts as
                // touching it; for a 10-unit contour that is 3.5 units.
                if (distance <= metric * 0.35)
                {
                    return true;
                }
            }

            return false;
        }

        var firstIndexes = new List<int>();
        var secondIndexes = new List<int>();
        for (var i = 0; i < _phases.Count; i++)
        {
            (TransverseAt(_phases[i], _phaseLengths[i]) ? firstIndexes : secondIndexes).Add(i);
        }

        if (firstIndexes.Count == 0 || firstIndexes.Count == _phases.Count)
        {
            return;
        }

        var indexes = firstIndexes.Concat(secondIndexes).ToList();
        var phases = indexes.Select(i => _phases[i]).ToList();
        var lengths = indexes.Select(i => _phaseLengths[i]).ToList();
        _phases.Clear();
        _phases.AddRange(phases);
        _phaseLengths.Clear();
        _phaseLengths.AddRange(lengths);
    }

    /// <summary>
    /// Fits the principal axis of the fill's points from their covariance and records their extents
    /// along and across it. Collinear points (0,0), (2,0) and (4,0) give suu 8, svv 0 and suv 0, so
    /// the angle is 0, the axis is (1, 0), and _wipeReveal is 4.
    /// </summary>
    private void Tube(SKPath path)
    {
        var points = path.Points;
        if (points.Length == 0)
        {
            return;
        }
        double sumx = 0, sumy = 0;
        foreach (var p in points)
        {
            sumx += p.X;
            sumy += p.Y;
        }
        sumx /= points.Length;
        sumy /= points.Length;
        double suu = 0, suv = 0, svv = 0;
        foreach (var p in points)
        {
            suu += (p.X - sumx) * (p.X - sumx);
            svv += (p.Y - sumy) * (p.Y - sumy);
            suv += (p.X - sumx) * (p.Y - sumy);
        }
        var angle = 0.5 * Math.Atan2(2 * suv, suu - svv);
        var cosine = Math.Cos(angle);
        var sine = Math.Sin(angle);
        double ux = cosine, uy = sine;
        // Flips the axis so its dominant component is positive, so the wipe runs toward increasing
        // x, or toward increasing y for a mostly vertical fill.
        if (Math.Abs(ux) < Math.Abs(uy) ? uy < 0 : ux < 0)
        {
            ux = -ux;
            uy = -uy;
        }
        _ux = (float)ux;
        _uy = (float)uy;
        _originX = _originY = float.MaxValue;
        _maxX = _maxY = float.MinValue;
        foreach (var p in points)
        {
            var along = p.X * _ux + p.Y * _uy;
            var across = -p.X * _uy + p.Y * _ux;
            _originX = (float)Math.Min(_originX, along);
            _maxX = (float)Math.Max(_maxX, along);
            _originY = (float)Math.Min(_originY, across);
            _maxY = (float)Math.Max(_maxY, across);
        }
        // The floor keeps the wipe distance positive for fills with no extent along the axis.
        _wipeReveal = Math.Max(_maxX - _originX, 1e-9);
    }

    /// <summary>Appends the drawn part at the given progress to the strokes and returns the drawing front. Once fills are revealed, sets the wipe quad.</summary>
    public SKPoint? Reveal(double progress, SKPath strokes, out SKPoint[]? wipe)
    {
        wipe = null;
        // With phases of 10 and 20 and a wipe of 5, Length is 35; progress 0.5 gives 17.5, which
        // draws the first phase whole and the second up to 7.5, and the front lands at that point.
        var target = Math.Clamp(progress, 0, 1) * Length;
        SKPoint? front = null;
        for (var i = 0; i < _phases.Count; i++)
        {
            if (target >= _phaseLengths[i])
            {
                strokes.AddPath(_phases[i]);
                target -= _phaseLengths[i];
                continue;
            }

            if (target > 0)
            {
                using var measure = new SKPathMeasure(_phases[i]);
                measure.GetSegment(0, (float)target, strokes, true);
                if (measure.GetPosition((float)target, out var position))
                {
                    front = position;
                }
            }

            // Returns here while a phase is still partial, so the wipe starts only after every
            // stroke is complete.
            return front;
        }

        if (_wipe != null && target > 0)
        {
            // The quad is padded by 5% of the fill's larger extent; the leading edge gets the
            // padding only once the wipe has fully traveled, so a partial wipe stops exactly at
            // the revealed distance.
            var margin = Math.Max(_maxY - _originY, _maxX - _originX) * 0.05f;
            var left = _originX - margin;
            var right = _originX + (float)Math.Min(target, _wipeReveal) + (target >= _wipeReveal ? margin : 0f);
            var bottom = _originY - margin;
            var top = _maxY + margin;
            wipe = new[] { Rotate(left, bottom), Rotate(right, bottom), Rotate(right, top), Rotate(left, top) };
            if (target < _wipeReveal)
            {
                // The front is the middle of the leading edge while the wipe is moving, and null
                // once it is finished.
                front = Rotate(right, (bottom + top) / 2f);
            }
        }

        return front;
    }

    /// <summary>
    /// Maps along/across coordinates back to path coordinates, inverting the projection used in
    /// Tube.
    /// </summary>
    private SKPoint Rotate(float u, float v) => new(u * _ux - v * _uy, u * _uy + v * _ux);

    public void Dispose()
    {
        foreach (var phase in _phases)
        {
            phase.Dispose();
        }
        _phases.Clear();
        _wipe?.Dispose();
        _wipe = null;
        Outline?.Dispose();
        Outline = null;
        // The shape owns its display list and disposes it along with every path it created.
        List.Dispose();
    }
}

/// <summary>One entity's draw time and treatment.</summary>
/// <param name="LengthPx">Path length at the view scale.</param>
public readonly record struct LiveItem(double LengthPx, LiveKind Kind, int Group = 0);

/// <summary>Entities that draw together over one span.</summary>
public sealed record LiveStep(IReadOnlyList<int> Items, double StartMs, double DurationMs, LiveKind Kind)
{
    /// <summary>
    /// End time in milliseconds.
    /// </summary>
    public double EndMs => StartMs + DurationMs;
}

/// <summary>The timeline for one animation.</summary>
public sealed record LivePlan(IReadOnlyList<LiveStep> Steps, bool Waves)
{
    public static readonly LivePlan Empty = new(Array.Empty<LiveStep>(), false);

    /// <summary>
    /// Takes the latest end rather than the last step's end, since steps may overlap or be out of
    /// order; an empty plan lasts 0 ms.
    /// </summary>
    public double TotalMs => Steps.Count == 0 ? 0 : Steps.Max(s => s.EndMs);
}
