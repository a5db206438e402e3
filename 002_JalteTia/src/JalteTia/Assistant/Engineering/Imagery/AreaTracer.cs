using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.Overlay.Snap;
using NetTopologySuite.Simplify;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>Semiautomatic area delineation over a georeferenced raster: vegetation /
/// soil / water / reference-colour index, inside-vs-border sample thresholding, morphology, patch / hole cleanup
/// and a boundary trace with topology-preserving simplification. All
/// distances are metres; geometry is computed in drawing units.</summary>
public static class AreaTracer
{
    /// <summary>Runs the trace. Throws <see cref="ArgumentException"/> in Color mode when
    /// the inside samples give no reference colour.</summary>
    public static TraceResult Trace(GeoRaster raster, Geometry limit, TraceOptions o, double metersPerUnit,
        CancellationToken ct = default)
    {
        var grid = raster.Grid; int w = grid.Width, h = grid.Height; double px = grid.PixelSize;
        double pxM = px * metersPerUnit; double areaFactor = pxM * pxM;
        // When SnapM is negative, the default snap is the larger of three pixels and half a metre,
        // in drawing units. For example, px = 0.1 and metersPerUnit = 1 give max(0.3, 0.5) = 0.5.
        double snap = o.SnapM < 0 ? Math.Max(3 * px, 0.5 / metersPerUnit) : o.SnapM / metersPerUnit;
        var limitV = GeometryOps.Valid(limit);

        var roi = new bool[w * h];
        // The ROI reaches one snap width beyond the limit, so pixels along the boundary are
        // classified before ClipToLimit pulls the edges back onto it.
        Fill(limitV.Buffer(snap), grid, roi, true);
        // Pixels with alpha below 128 count as no-data and leave the ROI, so they never reach the
        // index, Otsu or the clusters.
        for (int i = 0; i < roi.Length; i++) roi[i] &= raster.Rgba[i * 4 + 3] >= 128;
        ct.ThrowIfCancellationRequested();

        // Colour index over the ROI; Color mode measures the distance to the inside samples' mean colour.
        (double R, double G, double B)? reference = o.Kind == TraceKind.Color
            ? Average(raster, o.Samples.Where(s => s.Inside)) : null;
        // Color mode needs a reference colour. It is null when no inside sample covers an opaque
        // pixel.
        if (o.Kind == TraceKind.Color && reference == null) throw new ArgumentException("No inside samples.");
        var index = new float[w * h];
        for (int i = 0; i < index.Length; i++)
            if (roi[i]) index[i] = Index(o.Kind, raster.Rgba[i * 4], raster.Rgba[i * 4 + 1], raster.Rgba[i * 4 + 2], reference);

        // Otsu runs over ROI pixels only, and is computed even when another mode wins so it can be
        // reported.
        double otsu = Otsu(index, roi);
        // Samples whose 3×3 neighbourhood has no ROI pixel give null and are dropped here.
        var insideVals = o.Samples.Where(s => s.Inside).Select(s => SampleValue(index, roi, grid, s.Point)).OfType<double>().ToList();
        var outsideVals = o.Samples.Where(s => !s.Inside).Select(s => SampleValue(index, roi, grid, s.Point)).OfType<double>().ToList();
        var mask = new bool[w * h];
        double thr;
        string mode;
        if (o.Clusters >= 2)
        {
            // Cluster counts above 6 are capped at 6. The threshold reported in this mode is only
            // the Otsu value.
            int k = Math.Clamp(o.Clusters, 2, 6);
            thr = otsu;
            mode = $"clustered ({k})";
            AssignClusters(raster, roi, index, k, o.Samples, mask);
        }
        else
        {
            // An explicit threshold overrides the samples and is clamped to the 0..1 index range.
            if (o.Threshold is double t) { thr = Math.Clamp(t, 0, 1); mode = "threshold"; }
            else if (insideVals.Count > 0 && outsideVals.Count > 0) { thr = (insideVals.Average() + outsideVals.Average()) / 2; mode = "inside vs border"; }
            else
            {
                thr = otsu; mode = "Otsu";
                // An inside mean below Otsu would leave the sampled area outside the mask. The
                // threshold drops to 0.02 under that mean so those pixels pass the >= test.
                if (insideVals.Count > 0 && insideVals.Average() < thr) { thr = insideVals.Average() - 0.02; mode = "inside sample"; }
            }
            for (int i = 0; i < mask.Length; i++) mask[i] = roi[i] && index[i] >= thr;
        }
        ct.ThrowIfCancellationRequested();

        // The majority filter removes single-pixel noise before morphology, so opening does not
        // have to.
        mask = Majority(mask, w, h);
        // The option is a width, so the radius is half of it, with a minimum of 1. For example,
        // OpenM = 2 with pxM = 0.25 gives radius 4, a 9-pixel square window.
        int openPx = MetersToPixels(o.OpenM, pxM), closePx = MetersToPixels(o.CloseM, pxM);
        // Opening (erode, then dilate) removes specks and strips narrower than the window. Closing
        // (dilate, then erode) fills gaps of the same size.
        if (openPx > 0) mask = Dilate(Erode(mask, w, h, openPx), w, h, openPx);
        if (closePx > 0) mask = Erode(Dilate(mask, w, h, closePx), w, h, closePx);

        // Overrides are painted after morphology so they are not eroded away, and before cleanup
        // so they join patches.
        foreach (var inc in o.Include) Fill(inc.ToGeometry(), grid, mask, true);   // geometric overrides
        foreach (var exc in o.Exclude) Fill(exc.ToGeometry(), grid, mask, false);
        // Include shapes may extend beyond the ROI. This keeps the raster mask inside it.
        for (int i = 0; i < mask.Length; i++) mask[i] &= roi[i];

        ct.ThrowIfCancellationRequested();
        // The patch size rounds up and the hole size rounds down, so a threshold falling between
        // whole pixels never removes more than the requested area. For example, with 0.25 m pixels
        // (0.0625 m²), MinPatchM2 = 1 gives 16 px.
        int nPatches = RemoveSmall(mask, w, h, (int)Math.Ceiling(o.MinPatchM2 / areaFactor), foreground: true);
        int nHoles = RemoveSmall(mask, w, h, (int)Math.Floor(o.MaxHoleM2 / areaFactor), foreground: false);

        ct.ThrowIfCancellationRequested();
        var rings = TraceRings(mask, w, h);
        var polys = Polygons(rings, grid);
        double simp = o.SimplifyM < 0 ? px : o.SimplifyM / metersPerUnit;
        // A negative SimplifyM means a tolerance of one pixel. The topology-preserving variant
        // keeps holes inside their shells.
        if (simp > 0 && !polys.IsEmpty) polys = TopologyPreservingSimplifier.Simplify(polys, simp);
        if (o.Smooth && !polys.IsEmpty)
        {
            // Corner cutting can make rings touch or cross, so the result is revalidated.
            polys = GeometryOps.Valid(ChaikinSmooth(polys, 2));
            // Two Chaikin passes multiply the vertex count by four. A second pass at half the
            // tolerance thins them while keeping the curve.
            if (simp > 0) polys = TopologyPreservingSimplifier.Simplify(polys, simp / 2);
        }

        var final = polys.IsEmpty ? polys : ClipToLimit(GeometryOps.Valid(polys), limitV, snap);
        // Include shapes are unioned only within the limit. Exclusions are applied after them, so
        // an exclude overrides an include.
        foreach (var inc in o.Include) final = GeometryOps.Cut(final, GeometryOps.Cut(inc.ToGeometry(), limitV, SpatialFunction.Intersection), SpatialFunction.Union);
        foreach (var exc in o.Exclude) final = GeometryOps.Cut(final, exc.ToGeometry(), SpatialFunction.Difference);
        // This is the minimum patch area converted to squared drawing units.
        double minM2 = o.MinPatchM2 / (metersPerUnit * metersPerUnit);
        // Overlay results can contain lines or points. Only polygons of at least the minimum area
        // are kept.
        final = GeometryOps.Factory.BuildGeometry(Enumerable.Range(0, final.NumGeometries).Select(final.GetGeometryN).OfType<Polygon>().Where(p => p.Area >= minM2));

        return new TraceResult(final, thr, otsu, mode, px, nPatches, nHoles);
    }

    /// <summary>Manual overrides only, clipped to the limit.</summary>
    public static TraceResult Manual(IReadOnlyList<TraceShape> include, IReadOnlyList<TraceShape> exclude,
        Geometry limit, double metersPerUnit)
    {
        var u = GeometryOps.Union(include.Select(s => s.ToGeometry()));
        // The snap width is half a metre, with a 1e-6 floor so a huge metersPerUnit cannot make it
        // zero.
        var g = ClipToLimit(u, GeometryOps.Valid(limit), Math.Max(0.5 / metersPerUnit, 1e-6));
        foreach (var e in exclude) g = GeometryOps.Cut(g, e.ToGeometry(), SpatialFunction.Difference);
        return new TraceResult(g, 0, 0, "manual", 0, 0, 0);
    }

    /// <summary>Clips an extent to the limit. The snap-width band just inside the limit that lies
    /// within snap distance of the extent is merged into it, the result is snapped onto the limit
    /// and then intersected with it, so edges that stop short of the limit follow it instead.</summary>
    public static Geometry ClipToLimit(Geometry area, Geometry limit, double snap)
    {
        // The ring-shaped band of width snap just inside the limit.
        var inner = GeometryOps.Cut(limit, limit.Buffer(-snap), SpatialFunction.Difference);
        // Only the part of that band near the area is used. A gap narrower than snap between the
        // area and the limit is filled; the rest of the band stays out.
        var step = GeometryOps.Cut(inner, area.Buffer(snap), SpatialFunction.Intersection);
        var core = GeometryOps.Valid(GeometryOps.Cut(area, step, SpatialFunction.Union));
        // Snapping at half the tolerance moves near-coincident vertices onto the limit, so the
        // intersection leaves no slivers.
        var snapped = GeometryOps.Valid(GeometrySnapper.Snap(core, limit, snap / 2)[0]);
        return GeometryOps.Cut(snapped, limit, SpatialFunction.Intersection);
    }

    /// <summary>0..1 colour index. Vegetation (default, higher = greener) blends excess green
    /// (2g−r−b)/(r+g+b), green-vs-red chromaticity and HSV saturation × value for hues 60–180°.
    /// Soil, Water and Color (distance to a reference colour) use their own formulas.</summary>
    public static float Index(TraceKind kind, byte r8, byte g8, byte b8, (double R, double G, double B)? reference = null)
    {
        double r = r8 / 255.0, g = g8 / 255.0, b = b8 / 255.0, sum = r + g + b + 1e-6;
        // (2g−r−b)/sum lies in [−1, 2], so adding 1 and dividing by 3 maps it to [0, 1].
        double purity = ((2 * g - r - b) / sum + 1) / 3; // → 1 pure green, → 0 magenta
        double k = g + r - b;
        // When g + r − b is near zero the ratio is undefined, and 0.5 is the neutral value.
        double sigmoid = Math.Abs(k) < 0.001 ? 0.5 : (Math.Clamp((g - r) / k, -1, 1) + 1) / 2;
        var (hue, sat, val) = Rgb2Hsv(r, g, b);
        double hsv = hue >= 60 && hue <= 180 ? sat * Math.Min(1, val * 1.5) : 0;
        double purple = 0.5 * purity + 0.3 * sigmoid + 0.2 * hsv;
        double idx = kind switch
        {
            TraceKind.Soil => 0.5 * val + 0.5 * (1 - purple) - 0.25 * Math.Max(0, (b - r) / (b + r + 1e-6)),
            TraceKind.Water => 0.5 * (1 - val) + 0.5 * ((b - r) / (b + r + 1e-6) + 1) / 2,
            TraceKind.Color when reference is { } rc =>
                1 - Math.Sqrt((r8 - rc.R) * (r8 - rc.R) + (g8 - rc.G) * (g8 - rc.G) + (b8 - rc.B) * (b8 - rc.B)) / 441.673,
            _ => purple,
        };
        return (float)Math.Clamp(idx, 0, 1);
    }

    private static (double H, double S, double V) Rgb2Hsv(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        double h = 0;
        // For the red sector, % can return a negative value, which is wrapped into 0..360 on
        // return.
        if (d > 1e-9) h = max == r ? 60 * (((g - b) / d) % 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        return (h < 0 ? h + 360 : h, max <= 0 ? 0 : d / max, max);
    }

    private static (double R, double G, double B)? Average(GeoRaster raster, IEnumerable<TraceSample> samples)
    {
        double r = 0, g = 0, b = 0; int n = 0;
        foreach (var s in samples)
        {
            foreach (var (sx, sy) in SamplePixels(raster.Grid, s.Point))
            {
                var (pr, pg, pb, pa) = raster.At(sx, sy);
                // Transparent pixels are skipped, as they are in the ROI.
                if (pa < 128) continue;
                r += pr; g += pg; b += pb; n++;
            }
        }
        // Returns null rather than dividing by zero when no opaque pixel was sampled.
        return n == 0 ? null : ((double)r / n, g / n, b / n);
    }

    /// <summary>Mean index at a drawing-space point: the 3×3 pixel neighbourhood, but only pixels
    /// still in the ROI (so outside samples near a clipped edge ignore the no-data area).</summary>
    private static double? SampleValue(float[] index, bool[] roi, RasterGrid grid, Vector3d p)
    {
        var vals = SamplePixels(grid, p).Select(t => t.Y * grid.Width + t.X).Where(i => roi[i]).Select(i => (double)index[i]).ToList();
        return vals.Count == 0 ? null : vals.Average();
    }

    private static IEnumerable<(int X, int Y)> SamplePixels(RasterGrid grid, Vector3d p)
    {
        var (px, py) = grid.ToPixel(p);
        int cx = (int)Math.Floor(px), cy = (int)Math.Floor(py);
        // Samples near the raster edge use fewer than 9 pixels. A point off the raster yields
        // none.
        for (int y = cy - 1; y <= cy + 1; y++)
            for (int x = cx - 1; x <= cx + 1; x++)
                if (x >= 0 && y >= 0 && x < grid.Width && y < grid.Height)
                    yield return (x, y);
    }

    /// <summary>Otsu threshold maximising between-class variance over the index.</summary>
    public static double Otsu(float[] index, bool[] roi)
    {
        var hist = new long[256];
        long n = 0;
        for (int i = 0; i < index.Length; i++) if (roi[i]) { hist[Math.Clamp((int)(index[i] * 255), 0, 255)]++; n++; }
        // With an empty ROI the threshold falls back to mid-range.
        if (n == 0) return 0.5;
        double sum = 0; for (int i = 0; i < 256; i++) sum += i * (double)hist[i];
        double sumB = 0; double best = -1; long wB = 0; int bestI = 128;
        for (int i = 0; i < 256; i++)
        {
            wB += hist[i];
            if (wB == 0) continue;
            long wF = n - wB;
            // Once every pixel is in the lower class no split remains, so the later bins cannot
            // win.
            if (wF == 0) break;
            sumB += i * (double)hist[i];
            double m1 = sumB / wB, m2 = (sum - sumB) / wF;
            double between = (double)wB * wF * (m1 - m2) * (m1 - m2);
            if (between > best) { best = between; bestI = i; }
        }
        // The mask test is index >= thr. The +1 puts the winning bin itself below the threshold;
        // for example, bestI = 127 returns 0.5.
        return (bestI + 1) / 255.0;
    }

    /// <summary>The clustering path: k-means over the RGB colours of a subsample of the ROI
    /// (seeded with pixels at evenly spaced index quantiles), 12 iterations. The extent mask is
    /// every cluster hit by an inside sample and by no outside sample, falling back to the
    /// cluster with the highest mean index when no such cluster exists.</summary>
    private static void AssignClusters(GeoRaster raster, bool[] roi, float[] index, int k,
        IReadOnlyList<TraceSample> samples, bool[] mask)
    {
        var active = Enumerable.Range(0, roi.Length).Where(i => roi[i]).ToArray();
        if (active.Length == 0) return;
        // Clustering uses about 20000 pixels at most, taking every stride-th ROI pixel.
        int stride = Math.Max(1, active.Length / 20000);
        var subset = active.Where((_, n) => n % stride == 0).ToArray();
        var means = new double[k, 3];
        var picked = subset.OrderBy(i => index[i]).ToArray();
        for (int c = 0; c < k; c++)
        {
            // Seeds sit at the midpoints of k equal quantile slices. For example, k = 4 picks
            // positions 0.125, 0.375, 0.625 and 0.875 of the sorted range.
            int i = picked[(int)((c + 0.5) / k * (picked.Length - 1))];
            for (int b = 0; b < 3; b++) means[c, b] = raster.Rgba[i * 4 + b];
        }
        Func<int, int> nearest = i =>
        {
            int best = 0; double bd = double.MaxValue;
            for (int c = 0; c < k; c++)
            {
                double d = 0;
                for (int b = 0; b < 3; b++) { var v = raster.Rgba[i * 4 + b] - means[c, b]; d += v * v; }
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        };
        for (int iter = 0; iter < 12; iter++)
        {
            var acc = new double[k, 3]; var cnt = new int[k];
            foreach (var i in subset)
            {
                int c = nearest(i); cnt[c]++;
                for (int b = 0; b < 3; b++) acc[c, b] += raster.Rgba[i * 4 + b];
            }
            // An empty cluster keeps its previous mean instead of dividing by zero.
            for (int c = 0; c < k; c++) if (cnt[c] > 0)
                for (int b = 0; b < 3; b++) means[c, b] = acc[c, b] / cnt[c];
        }
        // Pick: clusters hit by inside samples and not by outside ones; else the highest mean index.
        var votes = new HashSet<int>(); var against = new HashSet<int>();
        foreach (var s in samples)
        {
            var (x, y) = raster.Grid.ToPixel(s.Point);
            int px = (int)Math.Floor(x), py = (int)Math.Floor(y);
            // Samples off the raster do not vote. A sample in a no-data pixel still votes by its
            // colour.
            if (px < 0 || py < 0 || px >= raster.Width || py >= raster.Height) continue;
            (s.Inside ? votes : against).Add(nearest(py * raster.Width + px));
        }
        // A cluster hit by both inside and outside samples is rejected.
        votes.ExceptWith(against);
        if (votes.Count == 0)
        {
            var rSum = new double[k]; var rN = new int[k];
            foreach (var i in subset) { int c = nearest(i); rSum[c] += index[i]; rN[c]++; }
            // Only clusters with members are compared. At least one exists because the subset is
            // non-empty.
            votes.Add(Enumerable.Range(0, k).Where(c => rN[c] > 0).MaxBy(c => rSum[c] / rN[c]));
        }
        // Only ROI pixels are written. The rest of the mask stays false.
        foreach (var i in active) mask[i] = votes.Contains(nearest(i));
    }

    /// <summary>
    /// The negated comparison also maps NaN to zero.
    /// </summary>
    private static int MetersToPixels(double meters, double pxM) => !(meters > 0) ? 0 : Math.Max(1, (int)Math.Round(meters / pxM / 2));

    /// <summary>Rasterises a polygon to a pixel mask with cell-centre scanline filling (odd-even
    /// over all rings, so holes work). Pixel centre (col+.5, row+.5) ↔ drawing
    /// (MinX+(col+.5)·px, MaxY−(row+.5)·px).</summary>
    public static void Fill(Geometry g, RasterGrid grid, bool[] mask, bool value)
    {
        for (int gi = 0; gi < g.NumGeometries; gi++)
        {
            if (g.GetGeometryN(gi) is not Polygon poly || poly.IsEmpty) continue;
            var rings = new List<Coordinate[]> { poly.ExteriorRing.Coordinates };
            rings.AddRange(poly.InteriorRings.Select(r => r.Coordinates));
            var env = poly.EnvelopeInternal;
            int rowFrom = Math.Max(0, (int)Math.Floor((grid.MaxY - env.MaxY) / grid.PixelSize));
            int rowTo = Math.Min(grid.Height - 1, (int)Math.Ceiling((grid.MaxY - env.MinY) / grid.PixelSize));
            var xs = new List<double>();
            for (int row = rowFrom; row <= rowTo; row++)
            {
                double wy = grid.MaxY - (row + 0.5) * grid.PixelSize;
                xs.Clear();
                foreach (var ring in rings)
                    for (int i = 0; i + 1 < ring.Length; i++)
                    {
                        var a = ring[i]; var b = ring[i + 1];
                        // The half-open crossing test counts a vertex on the scanline once and
                        // skips horizontal edges.
                        if ((a.Y > wy) != (b.Y > wy)) xs.Add(a.X + (wy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                    }
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    // This fills only columns whose centre lies between a pair of crossings.
                    int colFrom = Math.Max(0, (int)Math.Ceiling((xs[k] - grid.MinX) / grid.PixelSize - 0.5));
                    int colTo = Math.Min(grid.Width - 1, (int)Math.Floor((xs[k + 1] - grid.MinX) / grid.PixelSize - 0.5));
                    for (int col = colFrom; col <= colTo; col++) mask[row * grid.Width + col] = value;
                }
            }
        }
    }

    /// <summary>3×3 majority filter; pixels on the raster edge vote over their in-bounds neighbours.</summary>
    private static bool[] Majority(bool[] m, int w, int h)
    {
        var o = new bool[m.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int n = 0, total = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int yy = y + dy; if (yy < 0 || yy >= h) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx; if (xx < 0 || xx >= w) continue;
                        total++; if (m[yy * w + xx]) n++;
                    }
                }
                // A strict majority is required, so a tie, such as 3 of 6 at an edge, clears the
                // pixel.
                o[y * w + x] = n * 2 > total;
            }
        return o;
    }

    // ---------- morphology (separable sliding windows, O(1) per pixel) ----------

    public static bool[] Dilate(bool[] m, int w, int h, int r)
    {
        var o = new bool[m.Length];
        // The buffer is sized for the longer side so both passes can reuse it.
        var pre = new int[Math.Max(w, h) + 1];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++) pre[x + 1] = pre[x] + (m[y * w + x] ? 1 : 0);
            // The prefix-sum difference counts foreground in [x−r, x+r], giving a square window of
            // side 2r+1 after both passes.
            for (int x = 0; x < w; x++) o[y * w + x] = pre[Math.Min(w, x + r + 1)] - pre[Math.Max(0, x - r)] > 0;
        }
        var tmp = new bool[m.Length];
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++) pre[y + 1] = pre[y] + (o[y * w + x] ? 1 : 0);
            for (int y = 0; y < h; y++) tmp[y * w + x] = pre[Math.Min(h, y + r + 1)] - pre[Math.Max(0, y - r)] > 0;
        }
        return tmp;
    }

    public static bool[] Erode(bool[] m, int w, int h, int r)
    {
        var inv = new bool[m.Length];
        for (int i = 0; i < m.Length; i++) inv[i] = !m[i];
        // Pixels beyond the raster count as background in the dilation, so this erosion does not
        // eat inward from the raster edge.
        var d = Dilate(inv, w, h, r);
        for (int i = 0; i < d.Length; i++) d[i] = !d[i];
        return d; // complement of the dilated complement: radius-r erosion
    }

    // ---------- cleanup ----------

    /// <summary>Flips connected components of <paramref name="foreground"/> smaller than
    /// <paramref name="minPixels"/> to the other value; background components touching the raster
    /// edge are never holes. Returns the number flipped.</summary>
    public static int RemoveSmall(bool[] m, int w, int h, int minPixels, bool foreground)
    {
        if (minPixels <= 0) return 0;
        var seen = new bool[m.Length];
        var stack = new Stack<int>();
        var comp = new List<int>();
        int flipped = 0;
        // Components use 4-connectivity, so diagonal neighbours are separate components.
        void Try(int n) { if (!seen[n] && m[n] == foreground) { seen[n] = true; stack.Push(n); } }
        for (int start = 0; start < m.Length; start++)
        {
            if (seen[start] || m[start] != foreground) continue;
            comp.Clear();
            bool touchesEdge = false;
            seen[start] = true; stack.Push(start);
            while (stack.Count > 0)
            {
                int n = stack.Pop();
                comp.Add(n);
                int x = n % w, y = n / w;
                touchesEdge |= x == 0 || y == 0 || x == w - 1 || y == h - 1;
                if (x > 0) Try(n - 1);
                if (x < w - 1) Try(n + 1);
                if (y > 0) Try(n - w);
                if (y < h - 1) Try(n + w);
            }
            // A hole touching the edge may continue outside the raster, so it is never filled.
            if (comp.Count < minPixels && (foreground || !touchesEdge))
            {
                foreach (var n in comp) m[n] = !foreground;
                flipped++;
            }
        }
        return flipped;
    }

    // ---------- boundary tracing ----------

    /// <summary>Traces the mask boundaries along pixel edges on the corner lattice (point (x,y) is
    /// the top-left corner of pixel (x,y)). At each vertex the next edge prefers a right turn, then
    /// straight on, then a left turn. Each ring lists its corner vertices in lattice coordinates
    /// (not closed, at least 4 points).</summary>
    public static List<List<(int X, int Y)>> TraceRings(bool[] m, int w, int h)
    {
        int stride = w + 1;
        var started = new int[stride * (h + 1)];
        // started and edgeChain form one linked list of outgoing edges per lattice point.
        Array.Fill(started, -1);   // first edge leaving each point, chained via edgeChain
        var edgeFrom = new List<int>();   // edge records, points as px + py*stride
        var edgeDst = new List<int>();
        var edgeDir = new List<byte>();
        var edgeChain = new List<int>();
        void Add(int fx, int fy, int tx, int ty, byte dir)
        {
            int p = fy * stride + fx;
            edgeFrom.Add(fy * stride + fx); edgeDst.Add(ty * stride + tx); edgeDir.Add(dir);
            edgeChain.Add(started[p]); started[p] = edgeFrom.Count - 1;
        }
        bool At(int px, int py) => px >= 0 && py >= 0 && px < w && py < h && m[py * w + px];
        for (int py = 0; py < h; py++)
            for (int px = 0; px < w; px++)
            {
                if (!m[py * w + px]) continue;
                // Directions are 0 right, 1 down, 2 left and 3 up, in lattice y-down coordinates.
                // Each edge keeps its foreground pixel on the same side.
                if (!At(px, py - 1)) Add(px, py, px + 1, py, 0);            // top edge
                if (!At(px + 1, py)) Add(px + 1, py, px + 1, py + 1, 1);    // right edge
                if (!At(px, py + 1)) Add(px + 1, py + 1, px, py + 1, 2);    // bottom edge
                if (!At(px - 1, py)) Add(px, py + 1, px, py, 3);            // left edge
            }
        var used = new bool[edgeFrom.Count];
        var rings = new List<List<(int X, int Y)>>();
        for (int e = 0; e < edgeFrom.Count; e++)
        {
            if (used[e]) continue;
            var pts = new List<(int, int)>();
            int cur = e;
            while (true)
            {
                used[cur] = true;
                int vp = edgeDst[cur];
                byte inc = edgeDir[cur];
                int best = -1, bestTurn = int.MaxValue;
                for (int cand = started[vp]; cand >= 0; cand = edgeChain[cand])
                {
                    // (dir − inc) mod 4 equal to 1 is a right turn, which ranks first. At a point
                    // where two pixels touch diagonally, the rings then stay apart instead of
                    // crossing.
                    int turn = ((edgeDir[cand] - inc + 4) % 4) switch { 1 => 0, 0 => 1, 3 => 2, _ => 3 };
                    if (turn < bestTurn) { bestTurn = turn; best = cand; }
                }
                // The walk ends when no unused continuation is left, or when it returns to the
                // first edge.
                if (best < 0 || best == e || used[best])
                {
                    // Back at the start: the closing vertex is a corner only if the direction changes there.
                    if (edgeDir[e] != inc) pts.Add((vp % stride, vp / stride));
                    break;
                }
                if (edgeDir[best] != inc) pts.Add((vp % stride, vp / stride));
                cur = best;
            }
            // A real pixel ring has at least four corners. Fewer means a degenerate walk.
            if (pts.Count >= 4) rings.Add(pts);
        }
        return rings;
    }

    /// <summary>Assembles the traced rings into (multi)polygons: clockwise rings are outers,
    /// counter-clockwise rings become holes of their smallest enclosing outer.</summary>
    public static Geometry Polygons(List<List<(int X, int Y)>> rings, RasterGrid grid)
    {
        Coordinate Map((int X, int Y) p) { var d = grid.ToDrawing(p.X, p.Y); return new Coordinate(d.X, d.Y); }
        var outers = new List<(LinearRing R, Polygon P, List<LinearRing> Holes)>();
        var innerRings = new List<LinearRing>();
        foreach (var r in rings)
        {
            var coords = r.Select(Map).ToList();
            coords.Add(coords[0]);
            var ring = GeometryOps.Factory.CreateLinearRing(coords.ToArray());
            if (Orientation.IsCCW(ring.CoordinateSequence)) innerRings.Add(ring);
            else outers.Add((ring, GeometryOps.Factory.CreatePolygon(ring), new()));
        }
        foreach (var hole in innerRings)
        {
            // An interior point of the hole, not a vertex, tests containment, because hole
            // vertices can lie on the outer's boundary.
            var anchor = GeometryOps.Factory.CreatePolygon(hole).InteriorPoint;
            // An unmatched hole gives a default tuple with null Holes, so ?. drops it.
            outers.Where(o => o.P.EnvelopeInternal.Contains(hole.EnvelopeInternal) && o.P.Contains(anchor))
                  .OrderBy(o => o.P.Area).FirstOrDefault().Holes?.Add(hole);
        }
        var parts = outers.Select(o => GeometryOps.Valid(GeometryOps.Factory.CreatePolygon(o.R, o.Holes.ToArray()))).ToList();
        // With no outers, the result is an empty collection rather than a null value.
        return parts.Count == 0 ? GeometryOps.Factory.CreateGeometryCollection() : GeometryOps.Valid(GeometryOps.Factory.BuildGeometry(parts));
    }

    /// <summary>Chaikin corner cutting (¼ / ¾) on every ring of every polygon.</summary>
    private static Geometry ChaikinSmooth(Geometry g, int iterations)
    {
        LinearRing Ring(LineString line)
        {
            // Wrap-around uses the modulo index below, so the duplicate closing vertex must go.
            Coordinate[] coords = line.Coordinates.Take(line.NumPoints - 1).ToArray(); // drop the closing point
            var v = coords.ToList();
            // Rings with fewer than 3 distinct points are left uncut.
            for (int it = 0; it < iterations && v.Count >= 3; it++)
            {
                var next = new List<Coordinate>(v.Count * 2);
                for (int i = 0; i < v.Count; i++)
                {
                    var a = v[i]; var b = v[(i + 1) % v.Count];
                    next.Add(new Coordinate(0.75 * a.X + 0.25 * b.X, 0.75 * a.Y + 0.25 * b.Y));
                    next.Add(new Coordinate(0.25 * a.X + 0.75 * b.X, 0.25 * a.Y + 0.75 * b.Y));
                }
                v = next;
            }
            v.Add(v[0]);
            return GeometryOps.Factory.CreateLinearRing(v.ToArray());
        }
        var polys = new List<Geometry>();
        for (int i = 0; i < g.NumGeometries; i++)
        {
            if (g.GetGeometryN(i) is not Polygon p || p.IsEmpty) continue;
            polys.Add(GeometryOps.Factory.CreatePolygon(Ring(p.ExteriorRing), p.InteriorRings.Select(Ring).ToArray()));
        }
        return GeometryOps.Factory.BuildGeometry(polys);
    }
}
