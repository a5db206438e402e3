/*
 * Measures the earth that ditches remove from a terrain model by passing two views of one surface
 * to VolumeCalculator.Prismoidal. One is the original terrain, limited to triangles near the
 * ditches. The other is CarvedSurfaceModel, which reports the lower of the terrain and DitchZ.
 * CarvedSurfaceModel answers height, slope and profile queries from that minimum. Before lowering
 * vertices it subdivides the triangles near a channel, so the mesh follows the trench edge.
 */
namespace JalteTia.Core.Terrain;

public static class DitchVolume
{
    public static VolumeResult Excavation(ISurfaceModel model, DitchCarver carver, CancellationToken cancel = default)
    {
        // With no segments there is nothing to dig, so the surface is never walked.
        if (carver.Count == 0)
            return new VolumeResult(0, 0, 0, 0, 0);

        var filter = new FilteredDitchModel(model, carver);
        return VolumeCalculator.Prismoidal(filter, new CarvedSurfaceModel(model, carver), cancel);
    }

    /// <summary>
    /// Passes every query through to the wrapped model except triangle enumeration, which it
    /// narrows to the ditch area.
    /// </summary>
    private sealed class FilteredDitchModel(ISurfaceModel model, DitchCarver carver) : ISurfaceModel
    {
        public double ElevationAt(double x, double y) => model.ElevationAt(x, y);
        public SlopeInfo? SlopeAt(double x, double y) => model.SlopeAt(x, y);
        public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line) => model.Profile(line);
        public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100) => model.LowestPoints(max);
        public SurfaceStatistics Statistics => model.Statistics;
        public long TriangleCount => model.TriangleCount;

        public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit,
            (double MinX, double MinY, double MaxX, double MaxY)? area = null)
        {
            // The walk is clipped to the carver's widened bounds, intersected with any requested
            // area; an empty intersection visits nothing.
            var clip = (carver.MinX, carver.MinY, carver.MaxX, carver.MaxY);
            if (area is { } a)
            {
                clip = (Math.Max(clip.MinX, a.MinX), Math.Max(clip.MinY, a.MinY),
                    Math.Min(clip.MaxX, a.MaxX), Math.Min(clip.MaxY, a.MaxY));
                if (clip.MinX > clip.MaxX || clip.MinY > clip.MaxY) return;
            }

            // Only triangles whose bounding box Reaches accepts are passed on, and because that
            // test is loose, some of them lie just beside a footprint.
            model.ForEachTriangle((a, b, c) =>
            {
                if (carver.Reaches(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)),
                    Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y))))
                    visit(a, b, c);
            }, clip);
        }
    }
}

/// <summary>
/// A terrain view with the ditch trenches physically lowered into the mesh. The unmodified surface
/// stays around the channel, so a plan area that covers both banks and bottom measures the removed
/// prism instead of slicing off a flat top plane at the lowest burned sample.
/// </summary>
public sealed class CarvedSurfaceModel : ISurfaceModel
{
    private readonly ISurfaceModel model;
    private SurfaceStatistics? statistics;
    private readonly DitchCarver carver;

    public CarvedSurfaceModel(ISurfaceModel @base, DitchCarver carver)
    {
        model = @base;
        this.carver = carver;
    }

    public ISurfaceModel Base => model;
    public DitchCarver Carver => carver;

    public double ElevationAt(double x, double y)
    {
        var value = model.ElevationAt(x, y);
        // NaN marks no data and is returned unchanged; elsewhere an infinite DitchZ leaves the
        // terrain height as it is.
        return double.IsNaN(value) ? value : Math.Min(value, Carver.DitchZ(x, y));
    }

    public SlopeInfo? SlopeAt(double x, double y)
    {
        // Where the ditch does not cut below the terrain, DitchZ is infinite, or the terrain is
        // NaN, the comparison fails and the base slope is used.
        if (!(Carver.DitchZ(x, y) < model.ElevationAt(x, y) + 1e-9)) return model.SlopeAt(x, y);
        // Otherwise central differences of the carved height are used, with a step of a tenth of
        // the narrowest base clamped to 0.01 to 0.25, so a 1-wide base gives 0.1.
        var step = Math.Clamp(Carver.NarrowestBase / 10, .01, .25);
        var dx = (ElevationAt(x + step, y) - ElevationAt(x - step, y)) / (2 * step);
        var dy = (ElevationAt(x, y + step) - ElevationAt(x, y - step)) / (2 * step);
        // Direction is Atan2 of the negated gradient, so it points downhill; a NaN neighbour falls
        // back to the base slope.
        return double.IsNaN(dx) || double.IsNaN(dy) ? model.SlopeAt(x, y) : new SlopeInfo(Math.Sqrt(dx * dx + dy * dy), Math.Atan2(-dy, -dx));
    }

    public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line)
    {
        var combined = model.Profile(line).Select(s => (s.Station, s.X, s.Y)).ToList();
        // Extra samples are spaced at half the narrowest base, kept between 0.02 and 0.25, so the
        // trench cross-section shows in the profile.
        var spacing = Math.Max(Math.Min(Carver.NarrowestBase / 2, .25), .02);
        var station = 0.0;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (x0, y0) = line[i]; var (x1, y1) = line[i + 1];
            var span = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (Carver.Touches(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1)))
            {
                // A span of 3 at spacing 0.25 gives 12 intervals and 13 samples, and only samples
                // with a finite DitchZ are kept.
                var samples = Math.Min((int)Math.Ceiling(span / spacing), 200000);
                for (var j = 0; j <= samples; j++)
                {
                    var fraction = j / (double)Math.Max(samples, 1);
                    var x = x0 + (x1 - x0) * fraction;
                    var y = y0 + (y1 - y0) * fraction;
                    if (Carver.DitchZ(x, y) < double.PositiveInfinity)
                        combined.Add((station + span * fraction, x, y));
                }
            }
            station += span;
        }
        var details = new List<ProfileSample>();
        // Base and extra samples are merged, sorted by station and given carved heights, so two
        // samples can share a station.
        details.AddRange(combined.OrderBy(s => s.Station).Select(s => new ProfileSample(s.Station, s.X, s.Y, ElevationAt(s.X, s.Y))));
        return details;
    }

    public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100) => model.LowestPoints(max);

    /// <summary>
    /// Computed once and cached; only MinZ differs from the base, lowered to the deepest segment
    /// endpoint.
    /// </summary>
    public SurfaceStatistics Statistics => statistics ??= model.Statistics with { MinZ = Math.Min(model.Statistics.MinZ, Carver.MinBottom) };
    public long TriangleCount => model.TriangleCount;

    public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit,
        (double MinX, double MinY, double MaxX, double MaxY)? area = null)
    {
        // Splitting stops once a piece's box is at most two-thirds of the narrowest base, with a
        // floor of 0.05.
        var tolerance = Math.Max(Carver.NarrowestBase / 1.5, .05);
        model.ForEachTriangle((first, second, third) =>
        {
            if (!Carver.Reaches(Math.Min(first.X, Math.Min(second.X, third.X)), Math.Min(first.Y, Math.Min(second.Y, third.Y)),
                Math.Max(first.X, Math.Max(second.X, third.X)), Math.Max(first.Y, Math.Max(second.Y, third.Y))))
            {
                visit(first, second, third); return;
            }

            // A continuous free-form trench edge needs triangles fine enough to follow the drawn line;
            // bisect only the triangles that cross the channel footprint.
            void Split(SurfacePoint a, SurfacePoint b, SurfacePoint c, int depth)
            {
                var minX = Math.Min(a.X, Math.Min(b.X, c.X)); var minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                var maxX = Math.Max(a.X, Math.Max(b.X, c.X)); var maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                // Recursion stops at depth 8 (at most 4^8 = 65536 pieces), at the size tolerance,
                // or when the piece no longer reaches a ditch; only the leaves are lowered.
                if (depth >= 8 || Math.Max(maxX - minX, maxY - minY) <= tolerance || !Carver.Reaches(minX, minY, maxX, maxY))
                {
                    visit(Lower(a), Lower(b), Lower(c)); return;
                }
                // The four children are built from the edge midpoints, whose heights lie on the
                // unlowered base triangle.
                var ab = Midpoint(a, b); var bc = Midpoint(b, c); var ca = Midpoint(c, a);
                Split(a, ab, ca, depth + 1); Split(ab, b, bc, depth + 1);
                Split(ca, bc, c, depth + 1); Split(ab, bc, ca, depth + 1);
            }
            Split(first, second, third, 0);
        }, area);
    }

    private SurfacePoint Lower(SurfacePoint p)
    {
        // The ditch can only lower a vertex, and an infinite DitchZ leaves it at the terrain
        // height.
        var result = p with { Z = Math.Min(p.Z, carver.DitchZ(p.X, p.Y)) };
        return result;
    }

    internal static SurfacePoint Midpoint(SurfacePoint a, SurfacePoint b) =>
        new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
}
