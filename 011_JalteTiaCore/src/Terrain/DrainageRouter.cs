using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.Core.Terrain;

/// <summary>Routes the drain along any polyline.</summary>
public static class DrainageRouter
{
    /// <summary>Grade-stake spacing in metres.</summary>
    public const double StationStep = 20.0;

    /// <summary>Computes the programme for <paramref name="points"/>: bottoms, depths, warnings.</summary>
    /// <param name="model">Ground at any point.</param>
    /// <param name="points">Centre line (X, Y).</param>
    /// <param name="options">Section and programme.</param>
    /// <param name="startBottom">HIGH END level; default is one minimum depth below the ground.</param>
    /// <param name="inflows">Ditches and culvert outfalls entering along the way.</param>
    public static DrainageRoute Evaluate(ISurfaceModel model, IReadOnlyList<(double X, double Y)> points,
        DitchOptions options, double? startBottom = null, IReadOnlyList<DitchInflow>? inflows = null)
    {
        var warnings = new List<string>();

        // De-dupe consecutive coincident vertices so no sample has zero spacing.
        var pts = points.Where((p, i) => i == 0 || Math.Abs(p.X - points[i - 1].X) + Math.Abs(p.Y - points[i - 1].Y) > 1e-9).ToList();
        // Fewer than two distinct vertices gives no segment to route along.
        if (pts.Count < 2) return new DrainageRoute { Points = pts, Bottoms = pts.Select(p => double.NaN).ToList(), Grounds = pts.Select(p => double.NaN).ToList(), Samples = [], Options = options, Warnings = [Br.DrainageCouldNotBeRouted] };

        // Cumulative length along the piecewise-linear centre line.
        var stations = new double[pts.Count];
        for (var i = 1; i < pts.Count; i++)
            stations[i] = stations[i - 1] + Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
        var length = stations[^1];

        // Pipe gradient along the centre line, densified so the measured ground is true.
        var sampleStep = Math.Clamp(length / 3000.0, Math.Min(0.5, Math.Max(options.BaseWidth, 0.1)), 50.0);
        var samples = new List<DitchSample>();
        var coarseMeasured = false;
        for (var i = 0; i < pts.Count - 1; i++)
        {
            var segment = stations[i + 1] - stations[i];
            // Every segment gets at least one sample. Its end vertex is left out because the next
            // segment starts there, and the final vertex is added after the loop.
            for (var k = 0; k < Math.Max(1, (int)Math.Ceiling(segment / sampleStep)); k++)
            {
                var t = (double)k / Math.Max(1, (int)Math.Ceiling(segment / sampleStep));
                var x = pts[i].X + (pts[i + 1].X - pts[i].X) * t;
                var y = pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t;
                var elevation = model.ElevationAt(x, y);
                coarseMeasured |= double.IsNaN(elevation);
                samples.Add(new DitchSample(stations[i] + segment * t, x, y, elevation, double.NaN));
            }
        }
        var last = pts[^1];
        var lastElevation = model.ElevationAt(last.X, last.Y);
        coarseMeasured |= double.IsNaN(lastElevation);
        samples.Add(new DitchSample(length, last.X, last.Y, lastElevation, double.NaN));

        // A surface with a hole in it cannot be graded, so say so.
        if (coarseMeasured)
        {
            warnings.Add(Br.DrainageSurfaceNoDataDetected);
            var first = samples.FindIndex(sample => !double.IsNaN(sample.Ground));
            if (first < 0) return new DrainageRoute { Points = pts, Bottoms = pts.Select(p => double.NaN).ToList(), Grounds = pts.Select(p => double.NaN).ToList(), Samples = [], Options = options, Length = length, Warnings = [Br.DrainageGroundNotMeasurable] };
            // Unmeasured ground before the first measured sample takes that sample's value. Later
            // gaps carry the previous measured value forward.
            var fill = samples[first].Ground;
            for (var i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                if (double.IsNaN(sample.Ground)) samples[i] = sample with { Ground = fill };
                else fill = sample.Ground;
            }
        }

        // Any drain emptying in from a ditch or an outfall pins the floor to that level.
        double[]? constraints = null;
        if (inflows is { Count: > 0 })
        {
            constraints = new double[samples.Count];
            Array.Fill(constraints, double.PositiveInfinity);
            foreach (var inflow in inflows)
            {
                var nearest = NearestSample(samples, inflow.Station);
                // Several inflows snapping to the same sample keep the lowest bottom.
                constraints[nearest] = Math.Min(constraints[nearest], inflow.Bottom);
            }
        }

        var deepest = options.DeepestAllowed;
        var states = new DitchState[samples.Count];
        {
            var first = samples[0];
            var forward = startBottom ?? first.Ground - options.MinDepth;

            // Forward: as low as gravity and the minimum depth allow.
            var end = forward;
            // A supplied start bottom is still pushed down to minimum depth and to any inflow at
            // the first sample.
            end = Math.Min(end, first.Ground - options.MinDepth);
            if (constraints is not null) end = Math.Min(end, constraints[0]);
            var minBottom = end;
            var requiredDepth = first.Ground - minBottom;
            // The start bottom is lifted to the digging limit if the requested level lies deeper,
            // so the first sample never goes below ground minus the deepest allowed depth.
            var maximum = Math.Max(end, first.Ground - deepest);
            samples[0] = first with { Bottom = maximum };
            forward = maximum;
            var minDepth = maximum;
            for (var i = 1; i < samples.Count; i++)
            {
                var sample = samples[i];
                var run = sample.Station - samples[i - 1].Station;
                var ground = sample.Ground;
                // minBottom is the profile that ignores the digging limit. It falls at least
                // MinSlope per metre and stays MinDepth below ground. requiredDepth records the depth that
                // profile would need.
                minBottom = Math.Min(minBottom - options.MinSlope * run, ground - options.MinDepth);
                // relaxed is the actual profile continued from the previous bottom. It falls by
                // MinSlope times the run, or deeper where the ground calls for minimum cover.
                var relaxed = Math.Min(forward - options.MinSlope * run, ground - options.MinDepth);
                if (constraints is not null)
                {
                    minBottom = Math.Min(minBottom, constraints[i]);
                    relaxed = Math.Min(relaxed, constraints[i]);
                }
                requiredDepth = Math.Max(requiredDepth, ground - minBottom);

                // The digging limit wins — without this the bottom could pass below it.
                var limited = ground - deepest;
                // The 1e-9 tolerance stops rounding noise from flagging a sample that sits exactly
                // on the limit.
                if (relaxed >= limited - 1e-9)
                {
                    forward = relaxed;
                }
                else
                {
                    // Rising means the limit forces the bottom above the previous bottom, so it
                    // climbs against the flow. Slow means it still falls, but by less than
                    // MinSlope.
                    states[i] = limited > forward + 1e-9 ? DitchState.Rising : DitchState.Slow;
                    forward = limited;
                }
                // This holds the highest bottom reached so far, which is reported as Crest. It is
                // compared with the start bottom when choosing the rising warning.
                minDepth = Math.Max(minDepth, forward);
                samples[i] = sample with { Bottom = forward };
            }

            // The contiguous runs of constraint — each becomes one record in the output.
            var stretches = new List<DitchStretch>();
            for (var i = 1; i < samples.Count; i++)
            {
                if (states[i] == DitchState.Flows) continue;
                var first2 = i;
                while (i + 1 < samples.Count && states[i + 1] == states[first2]) i++;
                // Each stretch starts at the sample before its first flagged one, so it covers the
                // run that leads into the constraint. Consecutive samples with the same state
                // merge into one record.
                stretches.Add(new DitchStretch(samples[first2 - 1].Station, samples[i].Station, states[first2]));
            }

            // Earthwork and depth for the report.
            var volume = 0.0;
            var maxDepth = 0.0;
            for (var i = 0; i < samples.Count; i++)
            {
                maxDepth = Math.Max(maxDepth, samples[i].Depth);
                // The average end-area rule gives the volume. For example, a 2 m run with section
                // areas of 1 m² and 3 m² gives 2 × (1 + 3) / 2 = 4 m³.
                if (i > 0) volume += (samples[i].Station - samples[i - 1].Station) * (options.SectionArea(samples[i - 1].Depth) + options.SectionArea(samples[i].Depth)) / 2.0;
            }

            // Every ground rise of at least 2 cm along the line.
            var rises = new List<DitchRise>();
            double? riseStart = null;
            var riseRun = 0.0;
            for (var i = 1; i < samples.Count; i++)
            {
                var rise = samples[i].Ground - samples[i - 1].Ground;
                // Flat steps within 1e-6 neither extend a rise nor close it. Only a real fall ends
                // the run, so a rise with a level shelf in it counts as one.
                if (rise > 0.000001)
                {
                    riseStart ??= samples[i - 1].Station;
                    riseRun += rise;
                }
                else if (riseStart is double start && samples[i].Ground < samples[i - 1].Ground - 0.000001)
                {
                    if (riseRun >= 0.02) rises.Add(new DitchRise(start, samples[i - 1].Station, riseRun));
                    riseStart = null;
                    riseRun = 0;
                }
            }
            // A rise still open at the end of the line is closed at the last station.
            if (riseStart is double open0 && riseRun >= 0.02) rises.Add(new DitchRise(open0, samples[^1].Station, riseRun));

            // The centre-line vertices plus the break points of the simplified bottom profile.
            var kept = new SortedSet<double>(stations);
            // Simplifying in (station, bottom) space with a tolerance of 0.01 keeps every grade
            // break larger than 1 cm of bottom level. The original centre-line vertices are always
            // kept as well.
            foreach (var index in SimplifyIndices(samples.Select(s => (s.Station, s.Bottom)).ToList(), tolerance: 0.01)) kept.Add(samples[index].Station);
            var merged = new List<double>();
            // Stations closer than 1e-6 are collapsed so that no output segment has zero length.
            foreach (var station in kept) if (merged.Count == 0 || station - merged[^1] > 1e-6) merged.Add(station);
            pts = merged.Select(station => (Interpolate(samples, station, s => s.X), Interpolate(samples, station, s => s.Y))).ToList();
            stations = merged.ToArray();
            var grounds = stations.Select(station => Interpolate(samples, station, s => s.Ground)).ToList();
            var bottoms = stations.Select(station => Interpolate(samples, station, s => s.Bottom)).ToList();

            // The gentlest fall of the bottom between kept vertices.
            var gentlest = double.PositiveInfinity;
            for (var i = 0; i < pts.Count - 1; i++)
            {
                var run = stations[i + 1] - stations[i];
                // This is the smallest bottom fall per metre across kept segments. It is negative
                // where the bottom rises, and it stays 0 when no segment has length.
                if (run > 1e-9) gentlest = Math.Min(gentlest, (bottoms[i] - bottoms[i + 1]) / run);
            }

            if (stretches.Count > 0)
            {
                var reason = deepest < options.MaxDepth - 1e-9
                    ? Tr.DrainageDepthCappedByWidth(options.StripWidth, deepest)
                    : Tr.DrainageDepthCapped(deepest);
                var rising = stretches.Where(s => s.State == DitchState.Rising).ToList();
                var slow = stretches.Where(s => s.State == DitchState.Slow).ToList();
                if (rising.Count > 0)
                    warnings.Add(Tr.DrainageBottomCheckRising(Runs(rising), minDepth >= samples[0].Bottom + 0.02 ? Tr.DrainageRisingRashBeginning : Tr.DrainageRisingAtHighEnd, requiredDepth, reason));
                if (slow.Count > 0)
                    warnings.Add(Tr.DrainageBottomCheckSlow(Runs(slow), reason));
            }

            return new DrainageRoute { Points = pts, Bottoms = bottoms, Grounds = grounds, Samples = samples, Options = options, Length = length, MinBottomSlope = double.IsInfinity(gentlest) ? 0 : gentlest, MaxDepth = maxDepth, Excavation = volume, Rises = rises, Stretches = stretches, Crest = minDepth, RequiredDepth = requiredDepth, Warnings = warnings, WithinLimits = !coarseMeasured && stretches.Count == 0 };
        }
    }

    static string Runs(List<DitchStretch> stretches)
    {
        var first = Tr.DrainageStretch(StationLabel(stretches[0].From), StationLabel(stretches[0].To));
        return stretches.Count == 1 ? first : Tr.DrainageStretches(stretches.Count, first);
    }

    /// <summary>Station label counted in grade stakes of <see cref="StationStep"/> metres.</summary>
    public static string StationLabel(double station)
    {
        // The 1e-6 nudge keeps a station like 39.9999999 on stake 2 instead of 1 plus 19.99 m.
        var number = (int)Math.Floor((station + 1e-6) / StationStep);
        var remainder = station - number * StationStep;
        // For example, 45.5 m gives "2+5,50", with sv-SE writing the decimal comma. Remainders
        // under 5 mm print as the bare stake number.
        return remainder < 0.005 ? number.ToString(CultureInfo.InvariantCulture) : $"{number}+{remainder.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"))}";
    }

    /// <summary>Index of the sample station nearest to <paramref name="station"/> (binary search).</summary>
    public static int NearestSample(IReadOnlyList<DitchSample> samples, double station)
    {
        var lo = 0;
        var hi = samples.Count - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (samples[mid].Station <= station) lo = mid; else hi = mid;
        }
        // On a tie the lower index wins. Stations outside the range map to the first or last
        // sample.
        return Math.Abs(samples[lo].Station - station) <= Math.Abs(samples[hi].Station - station) ? lo : hi;
    }

    /// <summary>The sample at <paramref name="station"/>, linearly interpolated between samples.</summary>
    public static DitchSample SampleAt(IReadOnlyList<DitchSample> samples, double station)
    {
        if (samples.Count == 0) return default;
        var lo = 0;
        var hi = samples.Count - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (samples[mid].Station <= station) lo = mid; else hi = mid;
        }
        var a = samples[lo];
        var b = samples[hi];
        var run = b.Station - a.Station;
        // The clamp makes stations outside the sample range return the end sample. When two
        // samples share a station, the lower one is returned.
        var t = run <= 1e-12 ? 0 : Math.Clamp((station - a.Station) / run, 0.0, 1.0);
        return new DitchSample(
            Station: a.Station + run * t,
            X: a.X + (b.X - a.X) * t,
            Y: a.Y + (b.Y - a.Y) * t,
            Ground: a.Ground + (b.Ground - a.Ground) * t,
            Bottom: a.Bottom + (b.Bottom - a.Bottom) * t);
    }

    static double Interpolate(List<DitchSample> samples, double station, Func<DitchSample, double> value)
    {
        var lo = 0;
        var hi = samples.Count - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (samples[mid].Station <= station) lo = mid; else hi = mid;
        }
        var a = samples[lo];
        var b = samples[hi];
        var run = b.Station - a.Station;
        var t = run <= 1e-12 ? 0 : Math.Clamp((station - a.Station) / run, 0.0, 1.0);
        return value(a) + (value(b) - value(a)) * t;
    }

    /// <summary>The water of this depression that the drain lets out: what lies between its spill
    /// level and the level the drain starts at.</summary>
    /// <param name="startBottom">Elevation at which the drain begins.</param>
    /// <returns>The volume of this depression above the level the drain leaves behind.</returns>
    public static double DrainedVolume(DrainageStudy study, AccumulationItem item, double startBottom)
    {
        var grid = study.Grid;
        var groups = study.Analysis.DepressionOf;
        var z = grid.Z;
        var volume = 0.0;
        for (var i = 0; i < z.Length; i++)
        {
            if (groups[i] != item.Id) continue;
            // The volume per cell is the water between the spill level and the higher of the cell
            // floor and the drain start. For example, with spill 10, start 9 and z 8: rim 2 −
            // floor 1 = 1 m, which is then multiplied by the cell area.
            var rim = Math.Max(item.SpillZ - z[i], 0);
            var floor = Math.Max(Math.Min(item.SpillZ, startBottom) - z[i], 0);
            volume += rim - floor;
        }
        return volume * grid.CellArea;
    }

    /// <summary>The points kept by Douglas–Peucker simplification within <paramref name="tolerance"/>.</summary>
    public static List<(double X, double Y)> Simplify(IReadOnlyList<(double X, double Y)> points, double tolerance)
    {
        var kept = SimplifyIndices(points, tolerance).ToHashSet();
        return points.Where((p, i) => kept.Contains(i)).ToList();
    }

    /// <summary>Indices of the vertices kept by the simplification, in order.</summary>
    public static List<int> SimplifyIndices(IReadOnlyList<(double X, double Y)> points, double tolerance)
    {
        // With fewer than three points there is nothing to drop, so every index is kept.
        if (points.Count <= 2) return Enumerable.Range(0, points.Count).ToList();
        var keep = new bool[points.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int First, int Last)>();
        stack.Push((0, points.Count - 1));
        while (stack.Count > 0)
        {
            var (first, last) = stack.Pop();
            var (ax, ay) = points[first];
            var (bx, by) = points[last];
            var dx = bx - ax;
            var dy = by - ay;
            var length = dx * dx + dy * dy;
            var worst = -1;
            // Starting at the tolerance means only points strictly farther than it can split a
            // segment.
            var worstDistance = tolerance;
            for (var i = first + 1; i < last; i++)
            {
                var (x, y) = points[i];
                // The distance is measured to the segment, not to the infinite line. When the ends
                // coincide, it is the distance to that point.
                var t = length <= 1e-18 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / length, 0.0, 1.0);
                var px = ax + t * dx - x;
                var py = ay + t * dy - y;
                var distance = Math.Sqrt(px * px + py * py);
                if (distance > worstDistance) { worstDistance = distance; worst = i; }
            }
            if (worst < 0) continue;
            keep[worst] = true;
            stack.Push((first, worst));
            stack.Push((worst, last));
        }
        return Enumerable.Range(0, points.Count).Where(i => keep[i]).ToList();
    }
}
