/*
 * Flattens a path into one point array split into runs, and buckets its segments into a uniform
 * grid with roughly half as many cells as segments, so that queries examine only the segments near
 * them. The constructor builds everything, and nothing changes afterwards. Distance and Intersects
 * follow the same order: single-point runs first, then an early exit when the query misses the
 * path's bounds, then the wide segments, then either the grid cells under the query or a scan of
 * every segment. Visible instead walks every segment in order, culling against the view and
 * thinning points closer than a tolerance.
 */
using SkiaSharp;

namespace JalteTia.Rendering.Shx;

/// <summary>
/// A path's flattened points plus a uniform-grid segment index, for fast hit-testing and culled
/// drawing. Segments that cover many cells are kept out of the grid and scanned directly; when a
/// query would visit more cells than the path has segments, the whole path is scanned instead.
/// </summary>
internal sealed class PathIndex
{
    public const int MaximumRunLength = 128;

    // Segments covering more cells than this are kept out of the grid and scanned directly.
    private const int DirectSegmentLimit = 64;

    /// <summary>
    /// Together with the cell-size floor in the constructor, this caps the grid at 4096 cells per
    /// axis.
    /// </summary>
    private const int MaximumGridSide = 4096;

    /// <summary>
    /// All runs' points back to back; segment i joins points[i] and points[i + 1].
    /// </summary>
    private readonly SKPoint[] points;
    /// <summary>
    /// endsAt[i] is true when points[i] ends its run, so the pair (i, i + 1) bridges two runs and
    /// is not a segment; every segment loop checks it.
    /// </summary>
    private readonly bool[] endsAt;

    // Runs of a single point: they have no segment, so they are tested as dots.
    private readonly int[] dots;

    // Segments too wide for the grid.
    private readonly int[] wide;

    // The grid: segments are bucketed by (cellY * cellsX + cellX). `bucket` is a CSR layout,
    // `start` holding each cell's offset into it.
    private readonly int[] start;

    /// <summary>
    /// Segment indices grouped by cell: cell c owns bucket[start[c]] up to bucket[start[c + 1]]. A
    /// segment sits in every cell its bounding box covers.
    /// </summary>
    private readonly int[] bucket;

    private readonly float minX;
    private readonly float minY;
    private readonly float maxX;
    private readonly float maxY;
    private readonly float cellSize;
    private readonly int cellsX;
    private readonly int cellsY;
    private readonly int segmentCount;

    private PathIndex(PathData source, float tolerance)
    {
        SourcePointCount = source.PointCount;
        var hasCurves = source.HasCurves;
        // A path without curves is flattened without a tolerance, so the stored tolerance reads 0.
        Tolerance = hasCurves ? tolerance : 0f;
        var runs = hasCurves
            ? PathConverter.FlattenWithin(source, tolerance)
            : PathConverter.Flatten(source, 16);

        var total = 0;
        foreach (var run in runs)
        {
            total += run.Count;
        }

        points = new SKPoint[total];
        endsAt = new bool[total];
        var single = new List<int>();
        var n = 0;
        var lowX = float.MaxValue;
        var lowY = float.MaxValue;
        var highX = float.MinValue;
        var highY = float.MinValue;
        foreach (var run in runs)
        {
            if (run.Count == 0)
            {
                continue;
            }

            // A single-point run adds no segment, so it is kept as a dot; n is still the index of
            // its only point.
            if (run.Count == 1)
            {
                single.Add(n);
            }

            foreach (var point in run)
            {
                points[n++] = point;
                lowX = Math.Min(lowX, point.X);
                lowY = Math.Min(lowY, point.Y);
                highX = Math.Max(highX, point.X);
                highY = Math.Max(highY, point.Y);
            }

            // Marking the run's last point keeps any segment from joining it to the next run.
            endsAt[n - 1] = true;
            segmentCount += run.Count - 1;
        }

        dots = single.ToArray();

        minX = lowX;
        minY = lowY;
        maxX = highX;
        maxY = highY;

        // With no points the bounds stay at MaxValue and MinValue, so this difference is negative
        // infinity and clamps to 0; the fallbacks below then end at cellSize 1 and a single cell.
        var width = Math.Max(maxX - minX, 0f);
        var height = Math.Max(maxY - minY, 0f);
        // For a 100 × 50 box with 200 segments, scale is 100 and cellSize is sqrt(50) ≈ 7.07,
        // giving 15 × 8 cells.
        var scale = Math.Max(segmentCount / 2, 1);
        cellSize = (float)Math.Sqrt((double)width * height / scale);
        // Zero area, as for a purely horizontal or vertical path, yields zero; then the longer
        // side is split into scale cells.
        if (!(cellSize > 0f) || !float.IsFinite(cellSize))
        {
            cellSize = Math.Max(width, height) / scale;
        }

        if (!(cellSize > 0f) || !float.IsFinite(cellSize))
        {
            cellSize = 1f;
        }

        cellSize = Math.Max(cellSize, Math.Max(width, height) / MaximumGridSide);

        cellsX = Math.Clamp((int)(width / cellSize) + 1, 1, MaximumGridSide);
        cellsY = Math.Clamp((int)(height / cellSize) + 1, 1, MaximumGridSide);

        // Counts go in at cell + 1, so after the prefix sum count[c] is where cell c starts and
        // count[c + 1] where it ends.
        var count = new int[cellsX * cellsY + 1];
        var wideList = new List<int>();
        for (var i = 0; i < total - 1; i++)
        {
            if (endsAt[i])
            {
                continue;
            }

            LineExtent(points[i], points[i + 1], out var x0, out var y0, out var x1, out var y1);
            // A segment spanning more than 64 cells would fill too many buckets, so it is tested
            // directly by every query that reaches the bounds.
            if ((x1 - x0 + 1) * (y1 - y0 + 1) > DirectSegmentLimit)
            {
                wideList.Add(i);
                continue;
            }

            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    count[y * cellsX + x + 1]++;
                }
            }
        }

        wide = wideList.ToArray();

        for (var i = 1; i < count.Length; i++)
        {
            count[i] += count[i - 1];
        }

        start = count;
        bucket = new int[count[count.Length - 1]];
        var next = new int[cellsX * cellsY];
        var skip = new HashSet<int>(wideList);
        // This pass must match the counting pass, so it uses the same LineExtent and skips exactly
        // the wide segments; next[cell] is each cell's fill cursor.
        for (var i = 0; i < total - 1; i++)
        {
            if (endsAt[i] || (skip.Count > 0 && skip.Contains(i)))
            {
                continue;
            }

            LineExtent(points[i], points[i + 1], out var x0, out var y0, out var x1, out var y1);
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var cell = y * cellsX + x;
                    bucket[start[cell] + next[cell]++] = i;
                }
            }
        }
    }

    /// <summary>
    /// Point count of the source path before flattening.
    /// </summary>
    public int SourcePointCount { get; }
    public ReadOnlySpan<SKPoint> Points => points;
    public ReadOnlySpan<bool> Ends => endsAt;
    public float Tolerance { get; }

    public static PathIndex From(PathData source, float resolution) => new(source, resolution);

    /// <summary>Convenience for paths that need no curve data (fonts, construction geometry).</summary>
    public static PathIndex From(SKPath source, float resolution) =>
        new(PathData.From(source), resolution);

    private void LineExtent(
        SKPoint start,
        SKPoint end,
        out int cellX0,
        out int cellY0,
        out int cellX1,
        out int cellY1)
    {
        cellX0 = CellX(Math.Min(start.X, end.X));
        cellX1 = CellX(Math.Max(start.X, end.X));
        cellY0 = CellY(Math.Min(start.Y, end.Y));
        cellY1 = CellY(Math.Max(start.Y, end.Y));
    }

    /// <summary>
    /// Positions outside the bounds clamp to the edge cells, so query ranges beyond the path still
    /// map onto the grid.
    /// </summary>
    private int CellX(float x) => (int)Math.Clamp((x - minX) / cellSize, 0f, cellsX - 1);

    private int CellY(float y) => (int)Math.Clamp((y - minY) / cellSize, 0f, cellsY - 1);

    /// <summary>
    /// Each segment within searchRadius has its nearest point inside the query square and in a cell
    /// of its own extent, so such distances are exact. A larger result only reflects what was
    /// visited, and float.MaxValue means nothing was.
    /// </summary>
    public float Distance(SKPoint point, float searchRadius)
    {
        var best = float.MaxValue;
        // Dots are measured before the bounds test, so they count even when the query misses the
        // path.
        foreach (var dot in dots)
        {
            best = Math.Min(best, SKPoint.Distance(point, points[dot]));
        }

        if (
            point.X + searchRadius < minX ||
            point.X - searchRadius > maxX ||
            point.Y + searchRadius < minY ||
            point.Y - searchRadius > maxY)
        {
            return best;
        }

        foreach (var index in wide)
        {
            best = Math.Min(best, HitTester.Distance(point, points[index], points[index + 1]));
        }

        var x0 = CellX(point.X - searchRadius);
        var x1 = CellX(point.X + searchRadius);
        var y0 = CellY(point.Y - searchRadius);
        var y1 = CellY(point.Y + searchRadius);

        // A query covering more cells than the path has segments is cheaper as a plain scan.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) >= segmentCount)
        {
            // Reached when the query covers at least as many cells as there are segments; with no
            // segments this branch always runs and finds nothing.
            for (var index = 0; index < points.Length - 1; index++)
            {
                if (!endsAt[index])
                {
                    best = Math.Min(best, HitTester.Distance(point, points[index], points[index + 1]));
                }
            }

            return best;
        }

        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                var cell = y * cellsX + x;
                // A segment bucketed in several cells is measured again, which leaves the minimum
                // unchanged.
                for (var i = start[cell]; i < start[cell + 1]; i++)
                {
                    var index = bucket[i];
                    best = Math.Min(best, HitTester.Distance(point, points[index], points[index + 1]));
                }
            }
        }

        return best;
    }

    /// <summary>True iff some part of the path lies in <paramref name="region"/>.</summary>
    public bool Intersects(SKRect region)
    {
        // The first dot or segment found in the region ends the search.
        foreach (var dot in dots)
        {
            if (region.Contains(points[dot]))
            {
                return true;
            }
        }

        if (region.Right < minX || region.Left > maxX || region.Bottom < minY || region.Top > maxY)
        {
            return false;
        }

        foreach (var index in wide)
        {
            if (SegmentTouches(region, index))
            {
                return true;
            }
        }

        var x0 = CellX(region.Left);
        var x1 = CellX(region.Right);
        var y0 = CellY(region.Top);
        var y1 = CellY(region.Bottom);
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) >= segmentCount)
        {
            for (var index = 0; index < points.Length - 1; index++)
            {
                if (!endsAt[index] && SegmentTouches(region, index))
                {
                    return true;
                }
            }

            return false;
        }

        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                var cell = y * cellsX + x;
                for (var i = start[cell]; i < start[cell + 1]; i++)
                {
                    if (SegmentTouches(region, bucket[i]))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    // An endpoint inside the region, or the segment crossing it.
    private bool SegmentTouches(SKRect region, int index) =>
        region.Contains(points[index]) ||
        region.Contains(points[index + 1]) ||
        HitTester.Intersects(points[index], points[index + 1], region);

    /// <summary>
    /// Starts a new figure with MoveTo after every culled segment or run break. Inside a drawn
    /// stretch, a point closer than tolerance to the last drawn point is held back and drawn only
    /// if the stretch ends on it.
    /// </summary>
    public SKPath Visible(SKRect view, float tolerance)
    {
        var visible = new SKPath();
        // Squared lengths avoid a square root: tolerance 0.5 gives 0.25, so from anchor (0, 0) the
        // point (0.3, 0) is held back (0.09) and (0.6, 0) is drawn (0.36), dropping (0.3, 0).
        var threshold = tolerance * tolerance;
        var previousDrawn = false;
        var previousSkipped = false;
        var anchor = default(SKPoint);
        var skipped = default(SKPoint);

        for (var p = 0; p < points.Length - 1; p++)
        {
            var a = points[p];
            var b = points[p + 1];
            // A segment is kept when its bounding box overlaps the view, so a diagonal one may
            // pass while missing the view itself.
            var bounds = !endsAt[p] &&
                         Math.Max(a.X, b.X) >= view.Left &&
                         Math.Min(a.X, b.X) <= view.Right &&
                         Math.Max(a.Y, b.Y) >= view.Top &&
                         Math.Min(a.Y, b.Y) <= view.Bottom;
            if (!bounds)
            {
                // Drawing the held-back point makes the stretch end where its last kept segment
                // did.
                if (previousDrawn && previousSkipped)
                {
                    visible.LineTo(skipped);
                }

                previousDrawn = false;
                previousSkipped = false;
                continue;
            }

            if (!previousDrawn)
            {
                visible.MoveTo(a);
                anchor = a;
                previousDrawn = true;
            }

            var dx = b.X - anchor.X;
            var dy = b.Y - anchor.Y;
            // A run's last point is always drawn, so thinning never removes a run's end.
            if (dx * dx + dy * dy < threshold && !endsAt[p + 1])
            {
                skipped = b;
                previousSkipped = true;
            }
            else
            {
                visible.LineTo(b);
                anchor = b;
                previousSkipped = false;
            }
        }

        // The final stretch may still hold a point back.
        if (previousDrawn && previousSkipped)
        {
            visible.LineTo(skipped);
        }

        return visible;
    }
}
