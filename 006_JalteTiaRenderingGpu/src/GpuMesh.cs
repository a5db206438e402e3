using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.Rendering.Gpu;

/// <summary>
/// CPU-side flattened geometry for a display list at a specific mip band.
///
/// <para>
/// Build once per (list version, band), upload to the GPU, reuse every frame.
/// </para>
///
/// <para>
/// Layout
/// ──────
/// <list type="bullet">
///   <item>Segments is the flattened outline; each segment's Style holds the
///     index of the batch it came from.</item>
///   <item>Fill is the triangle list, three vertices per triangle.</item>
///   <item>Ranges maps each batch to its slices of both, its dash slot, its
///     even-odd flag and its bounds.</item>
/// </list>
/// </para>
///
/// <para>
/// Tolerance halves per band, so band b is exact to
/// <c>0.25 / 2^(b+1)</c> world units.
/// </para>
/// </summary>
public sealed class GpuMesh
{
    /// <summary>Pixel error budget.</summary>
    public const float TolerancePixels = 0.25f;

    /// <summary>
    /// Stride of one dash slot in <see cref="Dashes"/>, in floats: a
    /// <c>(period, count, ·, ·)</c> header then <see cref="MaxDashIntervals"/>
    /// interval values.
    /// </summary>
    public const int DashSlotFloats = 4 + MaxDashIntervals;

    /// <summary>
    /// Maximum on-off intervals per dash pattern that get a dash slot.
    /// Longer patterns get no slot (-1).
    /// </summary>
    public const int MaxDashIntervals = 16;

    readonly DisplayList _list;
    readonly int _listVersion;
    readonly int _band;
    readonly GpuSegment[] _segments;
    readonly int _segmentCount;
    readonly GpuFillVertex[] _fill;
    readonly int _fillCount;
    readonly BatchRange[] _ranges;
    readonly float[] _dashes;
    readonly int _dashSlots;
    readonly Dictionary<RenderBatch, BatchGeometry> _cache;

    GpuMesh(DisplayList list, int listVersion, int band,
        GpuSegment[] segments, int segmentCount,
        GpuFillVertex[] fill, int fillCount,
        BatchRange[] ranges, float[] dashes, int dashSlots,
        Dictionary<RenderBatch, BatchGeometry> cache)
    {
        _list = list;
        _listVersion = listVersion;
        _band = band;
        _segments = segments;
        _segmentCount = segmentCount;
        _fill = fill;
        _fillCount = fillCount;
        _ranges = ranges;
        _dashes = dashes;
        _dashSlots = dashSlots;
        _cache = cache;
    }

    public DisplayList List => _list;
    public int ListVersion => _listVersion;
    public int Band => _band;
    public GpuSegment[] Segments => _segments;
    public int SegmentCount => _segmentCount;
    public GpuFillVertex[] Fill => _fill;
    public int FillCount => _fillCount;
    public BatchRange[] Ranges => _ranges;

    /// <summary>
    /// Every interval table the ranges reference, <see cref="DashSlotFloats"/>
    /// floats per slot. Fixed stride so a range indexes it with one multiply.
    /// </summary>
    public float[] Dashes => _dashes;
    public int DashSlots => _dashSlots;

    /// <summary>
    /// The per-batch flatten cache this mesh was built against. Hand it back
    /// to <see cref="Build(DisplayList, int, GpuMesh?, bool)"/> on the next
    /// rebuild so only the batches whose version moved re-flatten — the rest
    /// reuse their geometry.
    /// </summary>
    public Dictionary<RenderBatch, BatchGeometry> Cache => _cache;

    /// <summary>
    /// Band for a scale: the floor of its base-2 logarithm.
    /// </summary>
    public static int BandOf(double scale)
    {
        // Scales at or below zero are clamped to 1e-30 and land near band -100. For example, a
        // scale of 3 gives band 1 and a scale of 0.5 gives band -1.
        return (int)Math.Floor(Math.Log2(Math.Max(scale, 1e-30)));
    }

    public static float ToleranceOf(int band)
    {
        // For example, band 0 gives 0.25 / 2 = 0.125, and band 2 gives 0.25 / 8 = 0.03125.
        return (float)(TolerancePixels / Math.Pow(2.0, band + 1));
    }

    public static GpuMesh Build(DisplayList list, int band, GpuMesh? previous = null, bool refreshCurves = false)
    {
        // No lock and no cancellation token are passed here, so this overload never takes the null
        // return and the result is always a mesh.
        return Build(list, list.Batches.ToArray(), list.Version, band, previous, refreshCurves, null, default)!;
    }

    /// <summary>
    /// Runs the per-batch flatten in parallel on at least this many batches.
    /// Below it the fork-join costs more than the work.
    /// </summary>
    internal static int ParallelFrom { get; set; } = 64;

    /// <summary>
    /// Flattens one frame's snapshot into fresh CPU geometry.
    /// </summary>
    /// <param name="list">The caller's display list — used only for identity bookkeeping on the result; the frame renders from this snapshot.</param>
    /// <param name="listVersion">The <see cref="DisplayList.Version"/> the snapshot was captured at.</param>
    /// <param name="syncRoot">
    /// When non-null, the mutator's lock: every path clone the flatten takes
    /// is made under it, and the flatten itself runs unlocked. If the list
    /// was disposed or its version moved past <paramref name="listVersion"/>,
    /// the build stops and returns null.
    /// </param>
    /// <param name="cancel">
    /// Checked between batches. The fork-join uses it too.
    /// </param>
    public static GpuMesh? Build(
        DisplayList list, RenderBatch[] batches, int listVersion, int band, GpuMesh? previous,
        bool refreshCurves, object? syncRoot, CancellationToken cancel)
    {
        // ReferenceEqualityComparer — the cache keys by IDENTITY, not by
        // value, so two distinct batches that compare equal never share
        // one flatten.
        var oldCache = previous != null && ReferenceEquals(previous.List, list)
            ? previous.Cache : null;
        var syncCache = new Dictionary<RenderBatch, BatchGeometry>(
            batches.Length, ReferenceEqualityComparer.Instance);

        // One tolerance for every batch: they must all agree on what "one
        // unit of Along" covers.
        var tolerance = ToleranceOf(band);

        // The fork-join runs only without a lock; with one, every path clone
        // must be taken under it, so the flatten stays serial.
        BatchGeometry[]? parallelFlatten = null;
        // The flatten forks only without a lock and only at or above ParallelFrom batches.
        // Cancellation then surfaces from Parallel.For rather than from the per-batch check.
        if (syncRoot == null && batches.Length >= ParallelFrom)
        {
            parallelFlatten = new BatchGeometry[batches.Length];
            // A cached batch is reused only when its version is unchanged. With refreshCurves set,
            // a batch that has curves and was flattened at another band is flattened again. This
            // is the same test as the serial branch below.
            Parallel.For(0, batches.Length,
                new ParallelOptions { CancellationToken = cancel },
                i =>
                {
                    var batch = batches[i];
                    parallelFlatten[i] = oldCache is not null
                                         && oldCache.TryGetValue(batch, out var reused)
                                         && reused.Version == batch.Version
                                         && !(refreshCurves && reused.HasCurves && reused.Band != band)
                        ? reused
                        : Flatten(batch, band, tolerance);
                });
            // Dictionary writes are kept out of the parallel loop; each worker writes only its own
            // array slot, and the cache is filled serially here.
            for (var i = 0; i < batches.Length; i++)
            {
                syncCache[batches[i]] = parallelFlatten[i];
            }
        }
        else
        {
            foreach (var batch in batches)
            {
                cancel.ThrowIfCancellationRequested();
                BatchGeometry geometry;
                if (oldCache is not null
                    && oldCache.TryGetValue(batch, out var reused)
                    && reused.Version == batch.Version
                    // With refreshCurves set, a band change re-flattens only
                    // the batches that have curves.
                    && (!(refreshCurves && reused.HasCurves)
                        || reused.Band == band))
                {
                    geometry = reused;
                }
                else if (syncRoot is null)
                {
                    geometry = Flatten(batch, band, tolerance);
                }
                else
                {
                    SKPath path;
                    int version;
                    lock (syncRoot)
                    {
                        // This check runs under the same lock as the clone below, so a clone is
                        // never taken from a list that changed after the snapshot's version.
                        if (list.IsDisposed || list.Version != listVersion)
                        {
                            // The mutator got ahead of this pass: this snapshot
                            // can never pack into a consistent mesh now. The
                            // caller rebuilds from a fresh snapshot.
                            return null;
                        }
                        // The clone is taken under the lock and the flatten below works on it
                        // unlocked, so the mutator is blocked only while the copy is made.
                        path = new SKPath(batch.Path);
                        version = batch.Version;
                    }
                    // The clone is disposed once its geometry is built; the geometry holds no
                    // reference to it.
                    using (path)
                    {
                        geometry = Flatten(batch, path, version, band, tolerance);
                    }
                }
                syncCache[batch] = geometry;
            }
        }

        return Pack(list, batches, listVersion, band, syncCache);
    }

    /// <summary>
    /// Packs every batch's flattened geometry into one combined mesh: the
    /// pure-data second half of a build.
    /// </summary>
    static GpuMesh Pack(
        DisplayList list, RenderBatch[] batches, int listVersion, int band,
        Dictionary<RenderBatch, BatchGeometry> cache)
    {
        var segCap = 0;
        var fillCap = 0;
        foreach (var batch in batches)
        {
            var geometry = cache[batch];
            segCap += geometry.Segments.Length;
            fillCap += geometry.Fill.Length;
        }

        // Both buffers have at least one element even when every batch is empty. SegmentCount and
        // FillCount still report the real totals, which can be zero.
        var segments = new GpuSegment[Math.Max(segCap, 1)];
        var fill = new GpuFillVertex[Math.Max(fillCap, 1)];
        var ranges = new BatchRange[batches.Length];
        var dashes = new List<float>();
        // Patterns are keyed by array identity, so two different arrays holding equal values each
        // get their own slot.
        var dashIndex = new Dictionary<float[], int>(ReferenceEqualityComparer.Instance);
        var segFirst = 0;
        var fillFirst = 0;
        // Packing is pure data — batch g writes only its own ranges[g],
        // segments[segFirst..), and fill[fillFirst..) slice, never another
        // batch's. The slice bases are computed first, as a serial sum, and
        // the copies fork-join. Gated at the same threshold as the flatten.
        var xp = batches.Length >= ParallelFrom;
        for (var g = 0; g < batches.Length; g++)
        {
            var batch = batches[g];
            var geometry = cache[batch];
            var segs = geometry.Segments;

            // Every segment of this batch says which batch it came from.
            if (!xp)
            {
                CopyGeometry(geometry, (uint)g, segments, segFirst, fill, fillFirst);
            }

            // Identical pattern arrays share one slot.
            var dashSlot = -1;
            var dash = batch.Dash;
            // A batch gets no slot (-1) when its pattern is null, empty, longer than
            // MaxDashIntervals, or when its period is not positive.
            if (dash is not null && dash.Length > 0 && dash.Length <= MaxDashIntervals
                && batch.DashPeriod > 0)
            {
                if (!dashIndex.TryGetValue(dash, out dashSlot))
                {
                    // Slot k starts at float k * DashSlotFloats. For example, slot 2 starts at 2 *
                    // 20 = 40.
                    dashSlot = dashIndex.Count;
                    dashIndex[dash] = dashSlot;
                    dashes.Add(batch.DashPeriod);
                    dashes.Add(dash.Length);
                    // These two header floats are always zero; they pad the header to four floats.
                    dashes.Add(0f);
                    dashes.Add(0f);
                    for (var i = 0; i < MaxDashIntervals; i++)
                    {
                        // Unused intervals are zero-filled, so every slot keeps the fixed stride.
                        dashes.Add(i < dash.Length ? dash[i] : 0f);
                    }
                }
            }

            ranges[g] = new BatchRange(
                segFirst, segs.Length,
                fillFirst, geometry.Fill.Length,
                dashSlot, geometry.EvenOdd,
                geometry.Bounds);

            // The slices are packed back to back in batch order, so range g starts where range g-1
            // ends.
            segFirst += segs.Length;
            fillFirst += geometry.Fill.Length;
        }

        // Pure per-range writes into disjoint buffer slices; only worth
        // forking past the threshold.
        if (xp)
        {
            // This pass runs only after the serial loop has set every range's SegmentFirst and
            // FillFirst.
            Parallel.For(0, batches.Length, g =>
            {
                var geometry = cache[batches[g]];
                CopyGeometry(geometry, (uint)g, segments, ranges[g].SegmentFirst, fill, ranges[g].FillFirst);
            });
        }

        return new GpuMesh(list, listVersion, band,
            segments, segFirst, fill, fillFirst, ranges, dashes.ToArray(),
            dashIndex.Count, cache);
    }

    static void CopyGeometry(BatchGeometry geometry, uint style, GpuSegment[] segments, int segBase, GpuFillVertex[] fill, int fillBase)
    {
        var segs = geometry.Segments;
        for (var i = 0; i < segs.Length; i++)
        {
            segments[segBase + i] = segs[i];
            // Style is set to the batch index, so the same cached geometry can land at a different
            // index in each mesh.
            segments[segBase + i].Style = style;
        }
        geometry.Fill.AsSpan().CopyTo(fill.AsSpan(fillBase));
    }

    /// <summary>Flattens one batch from its own path.</summary>
    public static BatchGeometry Flatten(RenderBatch batch, int band, float tolerance)
        => Flatten(batch, batch.Path, batch.Version, band, tolerance);

    /// <summary>Flattens one already-cloned path into its batch's geometry.</summary>
    static BatchGeometry Flatten(RenderBatch batch, SKPath path, int version, int band, float tolerance)
    {
        if (path.IsEmpty)
        {
            // An empty path yields no segments and no triangles, and its bounds are empty. It is
            // still cached under its version like any other batch.
            return new BatchGeometry(version, band, false, [], [], false, SKRect.Empty);
        }

        var hasCurves = PathFlattener.HasCurves(path);
        var evenOdd = path.FillType is SKPathFillType.EvenOdd or SKPathFillType.InverseEvenOdd;
        var bounds = path.Bounds;

        switch (batch.Kind)
        {
            case BatchKind.Stroke:
                // Open outlines: fan fill must not synthesize a closing edge.
                return new BatchGeometry(version, band, hasCurves,
                    FlattenSegments(path, tolerance), [], evenOdd, bounds);

            case BatchKind.WideStroke:
            {
                // The stroke's outline is fed to the fan, so the fill pass
                // draws the full stroke width.
                using var paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = batch.WorldWidth,
                    StrokeCap = SKStrokeCap.Butt,
                    StrokeJoin = SKStrokeJoin.Miter,
                };
                using var outline = new SKPath();
                // The resolution scale is TolerancePixels / tolerance = 2^(band+1), so the stroke
                // outline follows the band's precision. For example, band 0 gives a scale of 2.
                paint.GetFillPath(path, outline, TolerancePixels / tolerance);
                // The stroke reaches half its width past the path's bounds.
                bounds.Inflate(batch.WorldWidth / 2f, batch.WorldWidth / 2f);
                // Stroke geometry is always marked as having curves and as not even-odd, whatever
                // the source path holds.
                return new BatchGeometry(version, band, true,
                    FlattenSegments(path, tolerance),
                    FlattenFan(outline, tolerance),
                    false, bounds);
            }

            default:
                return new BatchGeometry(version, band, hasCurves,
                    [], FlattenFan(path, tolerance), evenOdd, bounds);
        }
    }

    /// <summary>
    /// Flattens a path into a polyline written as consecutive segment pairs.
    /// Segments carry Style 0 here and are stamped with their batch index
    /// when the mesh is packed.
    /// </summary>
    public static GpuSegment[] FlattenSegments(SKPath path, float tolerance)
    {
        // The capacity is only an initial size hint; the list grows as needed.
        var output = new List<GpuSegment>(Math.Max(path.PointCount, 4));
        PathFlattener.Flatten(path, tolerance, (points, _) =>
        {
            // Along restarts at zero for each contour. Zero-length steps add no segment and no
            // distance. For example, the points (0,0), (3,4), (3,4), (6,8) give two segments with
            // Along values 0 and 5.
            float along = 0;
            for (var i = 1; i < points.Length; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                var length = SKPoint.Distance(a, b);
                if (length <= 0)
                {
                    continue;
                }

                output.Add(new GpuSegment
                {
                    Ax = a.X,
                    Ay = a.Y,
                    Bx = b.X,
                    By = b.Y,
                    Along = along,
                });
                along += length;
            }
        });
        return output.ToArray();
    }

    /// <summary>
    /// Triangle fan from each contour's first point.
    /// </summary>
    public static GpuFillVertex[] FlattenFan(SKPath path, float tolerance)
    {
        var output = new List<GpuFillVertex>(Math.Max(path.PointCount * 3, 4));
        PathFlattener.Flatten(path, tolerance, (points, _) =>
        {
            var hub = points[0];
            // A contour of n points yields n-2 triangles, and one with fewer than three points
            // yields none. For example, a four-point square gives two triangles, which is six
            // vertices.
            for (var i = 1; i + 1 < points.Length; i++)
            {
                output.Add(new GpuFillVertex { X = hub.X, Y = hub.Y });
                output.Add(new GpuFillVertex { X = points[i].X, Y = points[i].Y });
                output.Add(new GpuFillVertex { X = points[i + 1].X, Y = points[i + 1].Y });
            }
        });
        return output.ToArray();
    }
}
