/*
 * Finds street centrelines in a free-area polygon by building a medial graph and refining it in
 * stages. The boundary is sampled about every metre and Delaunay-triangulated; accepted triangles
 * become nodes at their circumcentres, and each is linked to its neighbours across wide boundary
 * gaps. The graph is pruned, cut into chains between junctions, and turned into paths; paths
 * running along existing polylines are dropped. The remaining paths are split at sharp corners,
 * smoothed, named from hints and labels, and joined straight through junctions. Paths, junction
 * nodes, the Set union-find indices and the Next links are shared state, and each stage relies on
 * what the one before it left.
 */
using System.Linq;
using NetTopologySuite.Algorithm.Locate;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.LinearReferencing;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Triangulate;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// All distances are converted to drawing units by dividing by MetersPerUnit, so a constant of 2 m
/// at 0.001 m per unit becomes 2000 units.
/// </summary>
public static class ReurbStreetFinder
{
    // Constants, in meters
    public const double SampleStep     = 1.0;   // boundary sampling step
    /// <summary>
    /// A Delaunay edge shorter than this never links its two triangles, so passages narrower than
    /// this are cut.
    /// </summary>
    public const double MinWidth       = 2.0;   // minimum gap a medial edge may cross
    /// <summary>
    /// Measured as chain length plus tip radius minus junction radius, so a spur that ends inside a
    /// wide junction's clearance counts as shorter.
    /// </summary>
    public const double MinStub        = 4.0;   // minimum spur length
    public const double MinDeadEnd     = 10.0;  // minimum cul-de-sac length
    public const int    MinDeadEndLots = 5;     // and minimum lots fronting
    /// <summary>
    /// Measured as chain length plus both end radii; shorter isolated chains are deleted outright.
    /// </summary>
    public const double MinLoose       = 10.0;  // minimum length of a chain free at both ends
    /// <summary>
    /// Allowed deviation from a straight line between two path ends, converted to radians in
    /// MergeThrough.
    /// </summary>
    public const double Straight       = 35.0;  // degrees: largest bend still continued through a junction
    /// <summary>
    /// Smallest turning angle, measured over a span either side of a vertex, at which SplitCorners
    /// cuts a long path.
    /// </summary>
    public const double Corner         = 50.0;  // degrees: bend that splits a path

    /// <summary>
    /// At is in drawing units; Angle is read in radians through Math.Cos and Math.Sin when labels
    /// vote.
    /// </summary>
    public sealed record Label(string Name, Vector3d At, double Angle);
    /// <summary>
    /// A path with at least half its points inside Shape, boundary included, takes this hint's data
    /// and trimmed name.
    /// </summary>
    public sealed record Hint(Geometry Shape, ReurbAxisData Data);

    // Geometry in drawing units. Obstacles = the lots a dead end must front. Reach (meters) =
    // widest opening still taken as a street. Existing = polylines already drawn; paths that
    // mostly run along them are left out. TakenNames = names already in use.
    public sealed record Request(
        Geometry                            Free,
        Geometry                            Nucleus,
        IReadOnlyList<Geometry>             Obstacles,
        double                              MetersPerUnit,
        double                              Reach,
        IReadOnlyList<Label>                Labels,
        IReadOnlyList<Hint>                 Hints,
        IReadOnlyList<IReadOnlyList<Vector3d>> Existing,
        IReadOnlyCollection<string>         TakenNames)
    {
        // Leave out streets that lie under no hint.
        public bool OnlyHinted { get; init; }
    }

    /// <summary>
    /// Points are in drawing units; Length and the three widths are in metres, and widths are
    /// clearance diameters.
    /// </summary>
    public sealed record Street(IReadOnlyList<Vector3d> Points, ReurbAxisData Data, double Length,
                                double MinWidth, double MaxWidth, double MeanWidth, bool DeadEnd)
    {
        public string Measures()
        {
            // A spread under 0.3 m shows only the mean: MinWidth 7.9, MaxWidth 8.1 and MeanWidth
            // 8.0 give "8.0 m".
            var bounds = MaxWidth - MinWidth < 0.3
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{MeanWidth:0.0} m")
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{MinWidth:0.0}–{MaxWidth:0.0} m");
            // Invariant culture keeps the decimal point whatever the machine locale, e.g. "84.3 m
            // × 8.0 m, dead end".
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Length:0.0} m × {bounds}")
                + (DeadEnd ? ", dead end" : string.Empty);
        }
    }

    /// <summary>
    /// Planar distance; Z is ignored throughout this class.
    /// </summary>
    private static double Dist(Vector3d a, Vector3d b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// 2-D cross product: the sine of the angle between unit vectors, and the sign of the turn.
    /// </summary>
    private static double Det(Vector3d a, Vector3d b) => a.X * b.Y - a.Y * b.X;

    private static Vector3d Unit(Vector3d v)
    {
        var length = Math.Sqrt(Dot(v, v));
        // Near-zero vectors map to Zero, which Extent treats as no direction and answers with zero
        // length.
        return length < 1e-12 ? Vector3d.Zero : new Vector3d(v.X / length, v.Y / length, 0);
    }

    private static double MedianOf(IEnumerable<double> values)
    {
        var sorted = values.Order().ToList();
        // For an even count this takes the upper middle value, so {1, 2, 3, 4} gives 3; an empty
        // sequence gives 0.
        return sorted.Count != 0 ? sorted[sorted.Count / 2] : 0.0;
    }

    // Street axes of the free area: a medial graph from a Delaunay triangulation of its sampled
    // boundary, pruned, split into paths, joined through junctions and named.
    public static List<Street> Find(Request r, CancellationToken cancel = default)
    {
        var metersPerUnit = r.MetersPerUnit;
        if (r.Free.IsEmpty) return new List<Street>();

        var graph = BuildGraph(r, cancel);
        // Null means fewer than three distinct samples; an empty adjacency means no triangle pair
        // passed the width and reach tests.
        if (graph == null || graph.Adjacency.Count == 0) return new List<Street>();

        var obstacles = new STRtree<int>();
        // Envelopes are indexed once here, and IsDeadEndStreet queries them repeatedly while
        // counting fronting lots.
        for (var i = 0; i < r.Obstacles.Count; i++) obstacles.Insert(r.Obstacles[i].EnvelopeInternal, i);
        // Only the nucleus outline is kept, so Extent's nucleus distance is measured to its
        // boundary, not to its interior.
        var nucleus = r.Nucleus.Boundary;

        Prune(graph, r, obstacles, nucleus, cancel);
        if (graph.Adjacency.Count == 0) return new List<Street>();

        // Paths are built from the pruned graph, so removed spurs and wide passages never reach
        // this step.
        var (paths, nodes) = BuildPaths(graph);
        cancel.ThrowIfCancellationRequested();

        if (r.Existing.Count > 0)
        {
            // Polylines with fewer than two points cannot form a line and are skipped.
            var existing = r.Existing.Where(p => p.Count >= 2).Select(p => (Geometry)GeometryOps.Line(p)).ToList();
            if (existing.Count > 0)
            {
                // One facet index over all existing lines answers the per-point distance queries
                // in AlongExisting.
                var index = new IndexedFacetDistance(GeometryOps.Factory.BuildGeometry(existing));
                paths = paths.Where(p => !AlongExisting(p, index)).ToList();
            }
        }

        // SplitCorners replaces paths with pieces and appends nodes, so the Set indices are
        // invalid until the loop below resets each one to its list position.
        SplitCorners(paths, nodes, metersPerUnit);
        for (var i = 0; i < paths.Count; i++)
        {
            Smooth(paths[i], metersPerUnit);
            // MergeThrough uses Set as a union-find parent index into this list, so it must equal
            // the path's own index before merging.
            paths[i].Set = i;
        }
        // Names are assigned before merging because MergeThrough refuses to join paths whose names
        // differ.
        AssignNames(paths, r, metersPerUnit);
        MergeThrough(paths, nodes, metersPerUnit);
        return BuildStreets(paths, nodes, r, nucleus);
    }

    // The medial graph: one node per accepted Delaunay triangle (at its circumcentre), linked to
    // the neighbour across every edge wide enough to pass between. Null if the area is too small.
    private static StreetGraph? BuildGraph(Request request, CancellationToken cancel)
    {
        var metersPerUnit = request.MetersPerUnit;
        // Sampling step in drawing units: at 0.001 m per unit the 1 m step is 1000 units.
        var step = SampleStep / metersPerUnit;
        var samples = new List<SamplePoint>();
        // Maps each distinct sample coordinate to its index; coordinates compare by X and Y, so a
        // repeated point keeps its first ring and position.
        var index = new Dictionary<Coordinate, int>();
        // Ring counter shared across all polygons, so every ring of every polygon gets a distinct
        // index for Spans.
        var ring = 0;
        foreach (var polygon in ReurbStreetOrganizer.PolygonsOf(request.Free))
        {
            Sample(polygon.ExteriorRing, ring++, step, samples, index);
            foreach (var hole in polygon.InteriorRings) Sample(hole, ring++, step, samples, index);
        }
        // A triangulation needs at least three distinct sites.
        if (samples.Count < 3) return null;

        cancel.ThrowIfCancellationRequested();
        var builder = new DelaunayTriangulationBuilder();
        // The sites are the index keys, so duplicates are already removed and each triangle corner
        // can be mapped back to a sample.
        builder.SetSites(index.Keys.ToList());
        // Passing false leaves out triangles touching the triangulation's outer frame.
        var triangles = builder.GetSubdivision().GetTriangleCoordinates(false);
        cancel.ThrowIfCancellationRequested();

        var count        = triangles.Count;
        var circumX      = new double[count];
        var circumY      = new double[count];
        var circumRadius = new double[count];
        // Per-triangle cache for Accepts: 0 unknown, 1 accepted, -1 rejected.
        var verdicts     = new sbyte[count];
        // Three sample indices per triangle, stored flat at 3t, 3t+1 and 3t+2.
        var vertices     = new int[count * 3];
        var locator      = new IndexedPointInAreaLocator(
            GeometryOps.Factory.CreateMultiPolygon(ReurbStreetOrganizer.PolygonsOf(request.Free).ToArray()));
        // Largest circumradius accepted: a Reach of 20 m at 1 m per unit allows 14.2 units.
        var maxRadius    = request.Reach * 0.71 / metersPerUnit;
        var minEdge      = MinWidth / metersPerUnit;

        var graph = new StreetGraph(circumX, circumY, circumRadius);
        // Holds each undirected edge until its second triangle appears; hull edges belong to one
        // triangle and are never linked.
        var open = new Dictionary<long, int>(count * 2);
        for (var t = 0; t < count; t++)
        {
            var corners = triangles[t];
            var known = true;
            for (var k = 0; k < 3; k++)
            {
                // A corner not found among the samples leaves the triangle marked rejected and its
                // edges unregistered.
                if (index.TryGetValue(corners[k], out var id)) vertices[3 * t + k] = id;
                else known = false;
            }
            if (!known)
            {
                verdicts[t] = -1;
                continue;
            }

            for (var k = 0; k < 3; k++)
            {
                var u = vertices[3 * t + k];
                var v = vertices[3 * t + (k + 1) % 3];
                // Packs the smaller index into the high 32 bits so both triangles get the same
                // key: u=5 and v=3 give (3 << 32) | 5.
                var key = u < v ? (long)u << 32 | (uint)v : (long)v << 32 | (uint)u;
                // On the second sighting the entry is removed; Spans runs first, so circumcentres
                // are computed only for wide edges.
                if (!open.Remove(key, out var other)) open[key] = t;
                else if (Spans(u, v) && Accepts(other) && Accepts(t)) graph.AddEdge(other, t);
            }
        }
        return graph;

        // A triangle is accepted if its circumcentre lies inside the area within the reach.
        // The answer is cached per triangle.
        bool Accepts(int triangle)
        {
            // Cached verdicts skip the circumcentre and point-in-area work on later calls.
            if (verdicts[triangle] != 0) return verdicts[triangle] > 0;

            // Marked rejected first, so every early return below leaves a cached rejection.
            verdicts[triangle] = -1;
            var a = samples[vertices[3 * triangle]];
            var b = samples[vertices[3 * triangle + 1]];
            var c = samples[vertices[3 * triangle + 2]];

            var center = Triangle.Circumcentre(new Coordinate(a.X, a.Y), new Coordinate(b.X, b.Y), new Coordinate(c.X, c.Y));
            // Collinear corners give a non-finite circumcentre, and such triangles are rejected.
            if (!double.IsFinite(center.X) || !double.IsFinite(center.Y)) return false;

            var radius = Math.Sqrt((center.X - a.X) * (center.X - a.X) + (center.Y - a.Y) * (center.Y - a.Y));
            // Only Exterior rejects, so a circumcentre exactly on the boundary is accepted.
            if (radius > maxRadius || locator.Locate(center) == Location.Exterior) return false;

            // Positions and radii are stored only for accepted triangles; these arrays become the
            // graph's node data.
            circumX[triangle]      = center.X;
            circumY[triangle]      = center.Y;
            circumRadius[triangle] = radius;
            verdicts[triangle]     = 1;
            return true;
        }

        // An edge is a real gap if it is wide enough and joins two rings, or two points of one
        // ring more than three times its length apart along the ring.
        bool Spans(int u, int v)
        {
            var p = samples[u];
            var q = samples[v];
            var d = Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
            // Gaps narrower than MinWidth are never crossed.
            if (d < minEdge) return false;
            // Points on different rings, such as an outer ring and a hole, always bound a real
            // passage.
            if (p.Ring != q.Ring) return true;

            var apart = Math.Abs(p.Along - q.Along);
            // The shorter way around the ring is compared with three times the gap: d=3 with 8
            // along the ring is rejected, with 20 accepted.
            return Math.Min(apart, p.RingLength - apart) > 3 * d;
        }
    }

    private static void Sample(LineString ring, int ringIndex, double step, List<SamplePoint> samples, Dictionary<Coordinate, int> index)
    {
        // The ring is closed, so walking its segments covers it once; each segment emits its start
        // and interior points but not its end.
        var coordinates = ring.Coordinates;
        var ringLength = ring.Length;
        var along = 0.0;
        for (var i = 0; i + 1 < coordinates.Length; i++)
        {
            var a = coordinates[i];
            var b = coordinates[i + 1];
            var length = a.Distance(b);
            // A segment is cut into ceil(length/step) equal parts, at least one: length 2.5 with
            // step 1 gives t = 0, 1/3 and 2/3.
            for (int parts = Math.Max(1, (int)Math.Ceiling(length / step)), k = 0; k < parts; k++)
            {
                var t = (double)k / parts;
                var c = new Coordinate(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                // Along is the arc length from the ring start; duplicates are not added, so a
                // sample keeps its first ring and position.
                if (index.TryAdd(c, samples.Count)) samples.Add(new SamplePoint(c.X, c.Y, ringIndex, along + length * t, ringLength));
            }
            along += length;
        }
    }

    // Removes loose chains, spurs that are neither long nor real dead ends, and passages wider
    // than the reach, until nothing changes.
    private static void Prune(StreetGraph graph, Request request, STRtree<int> obstacles, Geometry nucleus, CancellationToken cancel)
    {
        var metersPerUnit = request.MetersPerUnit;
        // Tips already accepted as dead ends; later passes keep them without running the costly
        // dead-end test again.
        var kept = new HashSet<int>();
        bool again;
        do
        {
            cancel.ThrowIfCancellationRequested();
            var changed = true;
            while (changed)
            {
                changed = false;
                // Tips are snapshotted, and each is rechecked below because removals earlier in
                // the same pass change degrees.
                foreach (var tip in graph.Adjacency.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList())
                {
                    if (graph.Degree(tip) != 1) continue;

                    var chain = graph.WalkChain(tip, graph.Adjacency[tip][0]);
                    var last = chain[^1];
                    var length = graph.PathLength(chain);
                    // The far end is also a tip, so the chain is free at both ends.
                    if (graph.Degree(last) <= 1)
                    {
                        // With MinLoose 10 m at 1 m per unit, a chain of length 6 with end radii
                        // 1.5 and 1.5 totals 9 and is removed.
                        if (length + graph.Radii[tip] + graph.Radii[last] < MinLoose / metersPerUnit)
                        {
                            chain.ForEach(graph.RemoveNode);
                            changed = true;
                        }
                        continue;
                    }

                    // A spur survives only if it is long enough and is, or was before, a real dead
                    // end.
                    if (length + graph.Radii[tip] - graph.Radii[last] >= MinStub / metersPerUnit
                        && (kept.Contains(tip) || IsDeadEndStreet(graph, chain, request, obstacles, nucleus)))
                    {
                        kept.Add(tip);
                        continue;
                    }
                    // The junction at the chain's end is kept; losing an edge may turn it into a
                    // degree-two node or a new tip, hence another pass.
                    for (var i = 0; i + 1 < chain.Count; i++) graph.RemoveNode(chain[i]);
                    changed = true;
                }
            }

            // Second phase: remove chains whose interior is wider than the reach, then repeat spur
            // pruning if anything changed.
            again = false;
            // Directed pairs, with each walked chain's reverse added, so each chain between
            // non-degree-two nodes is examined once.
            var seen = new HashSet<(int, int)>();
            // Cycles made only of degree-two nodes have no start node here and are not checked.
            foreach (var node in graph.Adjacency.Keys.Where(n => graph.Degree(n) != 2).ToList())
            {
                foreach (var next in (graph.Adjacency.TryGetValue(node, out var l) ? l : new List<int>()).ToList())
                {
                    // Skips nodes emptied and edges cut by earlier removals in this loop.
                    if (graph.Degree(node) == 0 || !graph.Adjacency[node].Contains(next) || !seen.Add((node, next))) continue;

                    var chain = graph.WalkChain(node, next);
                    seen.Add((chain[^1], chain[^2]));
                    // Only interior nodes are measured; a median clearance above Reach/2 means the
                    // opening is wider than Reach.
                    if (chain.Count > 2
                        && MedianOf(chain.Skip(1).Take(chain.Count - 2).Select(id => graph.Radii[id])) > request.Reach / 2 / metersPerUnit)
                    {
                        for (var i = 1; i + 1 < chain.Count; i++) graph.RemoveNode(chain[i]);
                        again = true;
                    }
                }
            }
        } while (again);
    }

    // A spur is kept as a cul-de-sac if its open end runs into the nucleus, or if it is long
    // enough and enough lots front it.
    private static bool IsDeadEndStreet(StreetGraph graph, List<int> chain, Request request, STRtree<int> obstacles, Geometry nucleus)
    {
        var metersPerUnit = request.MetersPerUnit;
        // Chain[0] is the tip; its clearance radius sets how far the probe and extension look.
        var radius  = graph.Radii[chain[0]];
        var probe   = graph.PositionOf(chain[0]);
        var far     = graph.PositionOf(chain[0]);
        var walked  = 0.0;
        var probeAt = 0.0;
        var reach   = Math.Max(10 / metersPerUnit, 3 * radius);
        // Walks inward up to the tip radius plus the reach; probe ends at the last node within the
        // tip radius that is not the chain's last node.
        for (var i = 1; i < chain.Count && walked < radius + reach; i++)
        {
            walked += graph.DistanceBetween(chain[i - 1], chain[i]);
            far = graph.PositionOf(chain[i]);
            if (walked <= radius && i + 1 < chain.Count)
            {
                probeAt = walked;
                probe = far;
            }
        }
        // Points from the inner node back through the probe, past the open end of the spur.
        var direction = Unit(probe - far);
        // The extension limit covers the probe's offset from the tip plus four tip radii and 1 m.
        var (length, stopped, atNucleus) = Extent(request.Free, nucleus, probe, direction, 4 * radius + probeAt + 1 / metersPerUnit, metersPerUnit);
        // How far the free area continues past the tip itself.
        var beyond = length - probeAt;
        // A spur whose extension stops against the nucleus is always a dead end.
        if (stopped && atNucleus) return true;

        var endRadius = graph.Radii[chain[^1]];
        // Path length plus the extension, minus the junction clearance, must reach MinDeadEnd.
        if (graph.PathLength(chain) + beyond - endRadius < MinDeadEnd / metersPerUnit) return false;

        var fronting = new HashSet<int>();
        var along = 0.0;
        var total = graph.PathLength(chain);
        // Every other node is tested, and the loop stops once MinDeadEndLots distinct lots are
        // found.
        for (var i = 0; i + 1 < chain.Count && fronting.Count < MinDeadEndLots; i += 2)
        {
            // Adds the two steps from node i-2 to node i, so along is the chain distance from the
            // tip to node i.
            if (i > 0) along += graph.DistanceBetween(chain[i - 2], chain[i - 1]) + graph.DistanceBetween(chain[i - 1], chain[i]);
            // Nodes within the junction's radius of the far end are skipped; the search radius is
            // the node clearance plus 0.3 m.
            if (total - along > endRadius) Near(graph.PositionOf(chain[i]), graph.Radii[chain[i]] + 0.3 / metersPerUnit);
        }
        // Where the extension stops, lots within 0.5 m of that point also count.
        if (stopped) Near(probe + direction * length, 0.5 / metersPerUnit);
        return fronting.Count >= MinDeadEndLots;

        // Adds the lots within distance of at.
        void Near(Vector3d at, double distance)
        {
            // The envelope query narrows the candidates, and the exact distance test decides; the
            // set ignores lots already counted.
            var box   = new Envelope(at.X - distance, at.X + distance, at.Y - distance, at.Y + distance);
            var point = GeometryOps.Point(at);
            foreach (var id in obstacles.Query(box))
            {
                if (!fronting.Contains(id) && request.Obstacles[id].Distance(point) <= distance) fronting.Add(id);
            }
        }
    }

    // How far the free area continues from p along direction, at most reach; whether it ends
    // before reach, and whether that end lies on the nucleus boundary.
    private static (double Length, bool Stopped, bool AtNucleus) Extent(Geometry free, Geometry nucleus,
        Vector3d p, Vector3d direction, double reach, double metersPerUnit)
    {
        // A zero direction, from Unit on a degenerate vector, or a non-positive reach yields no
        // extent.
        if (direction == Vector3d.Zero || reach <= 0) return (0, false, false);

        var at     = 0.05 / metersPerUnit; // seen this close = it is already against it
        var ray    = GeometryOps.Line([p, p + direction * reach]);
        // The ray may leave and re-enter the area, giving several pieces; only pieces starting at
        // p count below.
        var probe  = ray.Intersection(free);
        var length = 0.0;
        for (var i = 0; i < probe.NumGeometries; i++)
        {
            if (probe.GetGeometryN(i) is not LineString { IsEmpty: false } q) continue;
            var start  = q.Coordinates[0];
            var end    = q.Coordinates[^1];
            var ds     = Math.Sqrt(Math.Pow(start.X - p.X, 2) + Math.Pow(start.Y - p.Y, 2));
            var de     = Math.Sqrt(Math.Pow(end.X   - p.X, 2) + Math.Pow(end.Y   - p.Y, 2));
            var touch  = Math.Min(ds, de);
            // Only a piece touching p, its farther end, gives the extent; if no piece touches p,
            // the length stays 0 and the result is a stop at p itself.
            if (touch <= at) length = Math.Max(length, Math.Max(ds, de));
        }
        // Reaching the full reach means the area did not end, reported as not stopped with zero
        // length.
        if (length >= reach - at) return (0, false, false);

        var hit = p + direction * length;
        // Whether the stop point lies within 5 cm of the nucleus outline.
        return (length, true, nucleus.Distance(GeometryOps.Point(hit)) <= at);
    }

    // Splits the graph into chains between junctions and tips, merges junctions joined by very
    // short links into nodes, and turns the other chains into paths.
    private static (List<StreetPath> Paths, List<StreetNode> Nodes) BuildPaths(StreetGraph graph)
    {
        var chains = new List<List<int>>();
        var seen = new HashSet<(int, int)>();
        // Chains start at every junction and tip and follow each edge; the reverse pair is
        // recorded so a chain is not walked again from its other end.
        foreach (var start in graph.Adjacency.Keys.Where(n => graph.Degree(n) != 2).ToList())
        {
            foreach (var next in graph.Adjacency[start])
            {
                if (!seen.Add((start, next))) continue;

                var chain = graph.WalkChain(start, next);
                seen.Add((chain[^1], chain[^2]));
                chains.Add(chain);
            }
        }

        // Nodes left uncovered lie on cycles of degree-two nodes only.
        var covered = new HashSet<int>(chains.SelectMany(c => c));
        foreach (var node in graph.Adjacency.Keys.ToList())
        {
            if (covered.Contains(node)) continue;

            // Walking such a cycle returns to its first node, so the loop chain starts and ends at
            // the same node.
            var loop = graph.WalkChain(node, graph.Adjacency[node][0]);
            covered.UnionWith(loop);
            chains.Add(loop);
        }

        var mergedTo = new Dictionary<int, int>();
        // Compared by reference, since short links are identified by chain object rather than
        // content.
        var shortLinks = new HashSet<List<int>>(ReferenceEqualityComparer.Instance);
        foreach (var chain in chains)
        {
            var a = chain[0];
            var b = chain[^1];
            // Two distinct junctions joined by a link no longer than 0.75 of the larger radius
            // become one node: radii 4 and 3 with a link of 2.5 qualify, since 2.5 ≤ 3.
            if (a != b && graph.Degree(a) >= 3 && graph.Degree(b) >= 3
                && graph.PathLength(chain) <= 0.75 * Math.Max(graph.Radii[a], graph.Radii[b]))
            {
                mergedTo[RootOf(a)] = RootOf(b);
                shortLinks.Add(chain);
            }
        }

        var nodes = new List<StreetNode>();
        var nodeOf = new Dictionary<int, int>();
        // Each union-find group of junctions becomes one StreetNode at the members' mean position,
        // with their largest radius.
        foreach (var group in graph.Adjacency.Keys.Where(n => graph.Degree(n) >= 3).GroupBy(RootOf))
        {
            var members = group.ToList();
            foreach (var member in members) nodeOf[member] = nodes.Count;
            nodes.Add(new StreetNode
            {
                Center = new Vector3d(members.Average(id => graph.XCoords[id]), members.Average(id => graph.YCoords[id]), 0),
                Radius = members.Max(id => graph.Radii[id]),
            });
        }

        var paths = new List<StreetPath>();
        foreach (var chain in chains.Where(c => !shortLinks.Contains(c)))
        {
            var path = new StreetPath();
            foreach (var id in chain)
            {
                var at = graph.PositionOf(id);
                // Coincident circumcentres, as from cocircular samples, collapse into one point
                // keeping the larger clearance.
                if (path.Points3.Count > 0 && Dist(path.Points3[^1], at) < 1e-9)
                {
                    path.Radii[^1] = Math.Max(path.Radii[^1], graph.Radii[id]);
                    continue;
                }
                // Stations are cumulative arc lengths, so Length is the last station.
                path.Stations.Add(path.Points3.Count != 0 ? path.Stations[^1] + Dist(path.Points3[^1], at) : 0.0);
                path.Points3.Add(at);
                path.Radii.Add(graph.Radii[id]);
            }
            // Paths with fewer than two distinct points are dropped.
            if (path.Points3.Count < 2) continue;

            // Each end refers to its junction node, or -1 at a tip or on a loop made of degree-two
            // nodes.
            path.Cluster[0] = nodeOf.TryGetValue(chain[0], out var first) ? first : -1;
            path.Cluster[1] = nodeOf.TryGetValue(chain[^1], out var last) ? last : -1;
            path.Median = MedianOf(path.Radii);
            path.Set = paths.Count;
            paths.Add(path);
        }
        return (paths, nodes);

        // Follows merge links to the group's root; a self-link, which arises when two roots are
        // already equal, also ends the walk.
        int RootOf(int n)
        {
            while (mergedTo.TryGetValue(n, out var next) && next != n) n = next;
            return n;
        }
    }

    // Moving average of the points along the path, weighted by the spacing.
    private static void Smooth(StreetPath path, double metersPerUnit)
    {
        // The window is the larger of 5 m and twice the median clearance.
        var window = Math.Max(5 / metersPerUnit, 2 * path.Median);
        var count = path.Points3.Count;
        // Short paths, or paths with fewer than five points, keep their shape.
        if (count < 5 || path.Length < 2 * window) return;

        var original = path.Points3.ToList();
        var from = 0;
        for (var i = 1; i + 1 < count; i++)
        {
            var s = path.Stations[i];
            // The half-window shrinks near both ends, so the window stays centred; the two end
            // points are not moved.
            var half = Math.Min(window, Math.Min(s, path.Length - s));
            while (path.Stations[from] < s - half) from++;

            var x = 0.0;
            var y = 0.0;
            var weight = 0.0;
            for (var j = from; j < count && path.Stations[j] <= s + half; j++)
            {
                // Each point weighs half the gap between its neighbours, so densely spaced points
                // do not dominate.
                var w = (path.Stations[Math.Min(count - 1, j + 1)] - path.Stations[Math.Max(0, j - 1)]) / 2;
                x += original[j].X * w;
                y += original[j].Y * w;
                weight += w;
            }
            // Reads come from the unsmoothed copy, so earlier updates in this loop do not feed
            // into later points.
            if (weight > 0) path.Points3[i] = new Vector3d(x / weight, y / weight, 0);
        }
        // Stations and Length are recomputed for the moved points; the radii stay as they were.
        for (var i = 1; i < count; i++) path.Stations[i] = path.Stations[i - 1] + Dist(path.Points3[i - 1], path.Points3[i]);
    }

    // At least half of the path lies within its own width of an existing polyline.
    private static bool AlongExisting(StreetPath path, IndexedFacetDistance existing)
    {
        var near = 0;
        for (var i = 0; i < path.Points3.Count; i++)
        {
            // A point counts as near if an existing line is within its own clearance radius.
            if (existing.Distance(GeometryOps.Point(path.Points3[i])) <= path.Radii[i]) near++;
        }
        // Half is enough: 5 of 10 points near gives true.
        return near * 2 >= path.Points3.Count;
    }

    // Hints claim the paths that lie mostly inside them; labels vote for the nearest path,
    // preferring one running along the label.
    private static void AssignNames(List<StreetPath> paths, Request request, double metersPerUnit)
    {
        if (paths.Count == 0) return;

        foreach (var hint in request.Hints)
        {
            var locator = new IndexedPointInAreaLocator(hint.Shape);
            // Paths claimed by an earlier hint are skipped, so the first matching hint in the list
            // wins.
            foreach (var path in paths.Where(p => p.Hint == null))
            {
                var inside = path.Points3.Count(p => locator.Locate(new Coordinate(p.X, p.Y)) != Location.Exterior);
                if (inside * 2 >= path.Points3.Count)
                {
                    path.Hint = hint.Data;
                    path.Name = hint.Data.Name.Trim();
                }
            }
        }

        var lines = paths.Select(p => GeometryOps.Line(p.Points3)).ToList();
        var votes = paths.Select(_ => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var label in request.Labels)
        {
            var at = GeometryOps.Point(label.At);
            // The label's angle in radians gives its reading direction.
            var heading = new Vector3d(Math.Cos(label.Angle), Math.Sin(label.Angle), 0);
            var best = (Index: -1, Cost: double.MaxValue);
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                var distance = lines[i].Distance(at);
                // Paths farther than their median clearance plus 3 m cannot receive this label.
                if (distance > path.Median + 3 / metersPerUnit) continue;

                var along  = new LengthIndexedLine(lines[i]).Project(at.Coordinate);
                // The path direction at the label is taken over 2 m either side of its projection,
                // clamped to the path ends.
                var ahead  = path.PointAt(Math.Min(path.Length, along + 2 / metersPerUnit));
                var behind = path.PointAt(Math.Max(0, along - 2 / metersPerUnit));
                // The absolute cross product of unit vectors is the sine of the angle, so labels
                // within about 20°, in either reading direction, are aligned.
                var aligned = Math.Abs(Det(heading, Unit(ahead - behind))) < 0.35;
                // A misaligned path pays the full cutoff distance, so an aligned path at 2.5 beats
                // a misaligned one at 0.5 with median 1 (cost 4.5).
                var cost = distance + (aligned ? 0 : path.Median + 3 / metersPerUnit);
                if (cost < best.Cost) best = (i, cost);
            }
            // Votes are counted per name, ignoring case.
            if (best.Index >= 0) votes[best.Index][label.Name] = votes[best.Index].GetValueOrDefault(label.Name) + 1;
        }

        for (var i = 0; i < paths.Count; i++)
        {
            // Only paths without a hint name take the name with the most votes.
            if (paths[i].Name == null && votes[i].Count > 0) paths[i].Name = votes[i].MaxBy(v => v.Value).Key;
        }
    }

    // At each junction pairs up the path ends that continue each other most straightly, then
    // joins the paths of each pair into one street, unless their names differ.
    private static void MergeThrough(List<StreetPath> paths, List<StreetNode> nodes, double metersPerUnit)
    {
        var maxDeviation = Straight * Math.PI / 180;
        var links = new List<(double Deviation, StreetPath A, int EndA, StreetPath B, int EndB, int Node)>();
        for (var n = 0; n < nodes.Count; n++)
        {
            var node = nodes[n];
            var ends = new List<(StreetPath Path, int End, Vector3d Direction)>();
            foreach (var path in paths)
            {
                for (var end = 0; end < 2; end++)
                {
                    if (path.Cluster[end] != n) continue;

                    // The direction sample lies max(6 m, 1.5 × node radius) in, capped at the path
                    // length, or at half of it when both ends meet this node.
                    var reach = Math.Min(Math.Max(6 / metersPerUnit, 1.5 * node.Radius),
                        path.Cluster[1 - end] == n ? path.Length / 2 : path.Length);
                    // The direction runs from the node centre toward the sample point on the path.
                    ends.Add((path, end, Unit(path.PointAtSide(end, reach) - node.Center)));
                }
            }

            var pairs = new List<(double Deviation, int A, int B)>();
            for (var a = 0; a < ends.Count; a++)
            {
                for (var b = a + 1; b < ends.Count; b++)
                {
                    // Two ends of the same path are never paired, and neither are ends whose names
                    // conflict.
                    if (ends[a].Path == ends[b].Path || NamesDiffer(ends[a].Path.Name, ends[b].Path.Name)) continue;

                    // Deviation is π minus the angle between directions, so opposite directions
                    // (straight through) give 0 and directions 150° apart give 30°.
                    var deviation = Math.PI - Math.Acos(Math.Clamp(Dot(ends[a].Direction, ends[b].Direction), -1, 1));
                    if (deviation <= maxDeviation) pairs.Add((deviation, a, b));
                }
            }

            var used = new HashSet<int>();
            // Greedy pairing, straightest first, so each path end is paired at most once per node.
            foreach (var (deviation, a, b) in pairs.OrderBy(p => p.Deviation))
            {
                if (used.Contains(a) || used.Contains(b)) continue;

                used.Add(a);
                used.Add(b);
                links.Add((deviation, ends[a].Path, ends[a].End, ends[b].Path, ends[b].End, n));
            }
        }

        // Links from all nodes are applied straightest first; joining into the same set is
        // skipped, which keeps the joined paths free of cycles.
        foreach (var (_, from, fromEnd, to, toEnd, node) in links.OrderBy(l => l.Deviation))
        {
            var rootFrom = SetOf(from);
            var rootTo = SetOf(to);
            // Names are checked again on the roots, since a root may have inherited a name from
            // earlier joins.
            if (rootFrom == rootTo || NamesDiffer(paths[rootFrom].Name, paths[rootTo].Name)) continue;

            // The surviving root keeps its own name and hint and fills a missing one from the
            // absorbed set.
            paths[rootTo].Name ??= paths[rootFrom].Name;
            paths[rootTo].Hint ??= paths[rootFrom].Hint;
            paths[rootFrom].Set = rootTo;
            // The links in both directions let BuildStreets walk a street from either end.
            from.Next[fromEnd] = (to, toEnd);
            to.Next[toEnd] = (from, fromEnd);
            // Records the pass-through so CenterOf can place the joined street's point inside the
            // junction.
            nodes[node].Through.Add((from, fromEnd, to, toEnd));
        }

        foreach (var path in paths)
        {
            var root = paths[SetOf(path)];
            path.Name = root.Name;
            path.Hint = root.Hint;
        }
        // Set is flattened to the root, so BuildStreets can group paths by it directly.
        foreach (var path in paths) path.Set = SetOf(path);

        int SetOf(StreetPath p)
        {
            // Follows parent indices until a path is its own parent.
            var s = p.Set;
            while (paths[s].Set != s) s = paths[s].Set;
            return s;
        }
    }

    /// <summary>
    /// A missing or empty name never conflicts; names are compared only in their folded form.
    /// </summary>
    private static bool NamesDiffer(string? x, string? y) =>
        !string.IsNullOrEmpty(x) && !string.IsNullOrEmpty(y) && ReurbLists.Fold(x) != ReurbLists.Fold(y);

    // How much of a path's end lies inside the junction it meets.
    private static double JunctionCut(StreetPath path, int end, List<StreetNode> nodes)
    {
        // Cut back by 1.2 node radii, but at most 0.45 of the path: radius 5 and length 10 give
        // min(6, 4.5) = 4.5. Nodes added by SplitCorners have radius 0 and cut nothing.
        return path.Cluster[end] >= 0
             ? Math.Min(1.2 * nodes[path.Cluster[end]].Radius, 0.45 * path.Length)
             : 0.0;
    }

    // Where the streets passing through a junction meet: the crossing of the first two, else
    // the point of the first nearest to the junction centre.
    private static Vector3d CenterOf(StreetNode node, List<StreetNode> nodes)
    {
        // Each through pair gives a segment from the cut point on one path to the cut point on the
        // other.
        var segments = node.Through
            .Select(t => (t.From.PointAtSide(t.FromEnd, JunctionCut(t.From, t.FromEnd, nodes)),
                          t.To.PointAtSide(t.ToEnd, JunctionCut(t.To, t.ToEnd, nodes))))
            .ToList();
        // A junction that no street passes through uses its mean centre.
        if (segments.Count == 0) return node.Center;

        if (segments.Count >= 2)
        {
            var (a, b) = segments[0];
            var (c, d) = segments[1];
            var r = b - a;
            var s = d - c;
            var denominator = Det(r, s);
            if (Math.Abs(denominator) > 1e-12)
            {
                var t = Det(c - a, s) / denominator;
                var u = Det(c - a, r) / denominator;
                // Solves a + r·t = c + s·u; only a strict interior crossing of both segments is
                // used.
                if (t > 0 && t < 1 && u > 0 && u < 1) return a + r * t;
            }
        }

        var (p, q) = segments[0];
        var direction = q - p;
        var lengthSquared = Dot(direction, direction);
        if (lengthSquared < 1e-18) return node.Center;
        // Projects the junction centre onto the first segment, clamped to its endpoints.
        return p + direction * Math.Clamp(Dot(node.Center - p, direction) / lengthSquared, 0, 1);
    }

    private static List<Street> BuildStreets(List<StreetPath> paths, List<StreetNode> nodes, Request request, Geometry nucleus)
    {
        var metersPerUnit = request.MetersPerUnit;
        // Junction centres are computed once, so every street through a node uses the same point.
        var centers = nodes.Select(n => CenterOf(n, nodes)).ToList();

        var axes = new List<(List<Vector3d> Path, List<double> Widths, bool DeadEnd, string? Name, ReurbAxisData? Hint)>();
        foreach (var group in paths.GroupBy(p => p.Set))
        {
            var members = group.ToList();
            // With OnlyHinted, a street is dropped only if none of its paths carries a hint.
            if (request.OnlyHinted && members.TrueForAll(p => p.Hint == null)) continue;

            // The walk starts at a member with an unlinked end; Side is that end, 0 checked first.
            var (first, side) = members
                .Select(p => (Path: p, Side: !p.Next[0].HasValue ? 0 : !p.Next[1].HasValue ? 1 : -1))
                .FirstOrDefault(x => x.Side >= 0);
            // A group in which every member is linked at both ends has no start and yields no
            // street.
            if (first == null) continue;

            var points = new List<Vector3d>();
            var widths = new List<double>();
            var deadEnd = false;
            var current = first;
            // Caps the walk at paths.Count + 1 steps.
            var guard = 0;
            while (current != null && guard++ <= paths.Count)
            {
                var other = 1 - side;
                // Side is the end the walk enters by, and other is the end it leaves by; both are
                // trimmed by the junction cut.
                var from = JunctionCut(current, side, nodes);
                var to = current.Length - JunctionCut(current, other, nodes);
                Vector3d? start;
                Vector3d? finish;
                if (current.Cluster[side] >= 0)
                {
                    start = centers[current.Cluster[side]];
                }
                else
                {
                    bool met;
                    (from, start, met) = EndCap(current, side, request, nucleus);
                    deadEnd |= met;
                }
                if (current.Cluster[other] >= 0)
                {
                    finish = centers[current.Cluster[other]];
                }
                else
                {
                    // The exit end uses the same cap, with the cut measured from that end.
                    var (cut, end, met) = EndCap(current, other, request, nucleus);
                    finish = end;
                    to = current.Length - cut;
                    deadEnd |= met;
                }

                if (start.HasValue) Add(start.Value);
                var line = new List<Vector3d> { current.PointAtSide(side, from) };
                for (var k = 0; k < current.Points3.Count; k++)
                {
                    var v = side == 0 ? k : current.Points3.Count - 1 - k;
                    var at = side == 0 ? current.Stations[v] : current.Length - current.Stations[v];
                    // Only vertices strictly between the two cut points are kept, and only they
                    // contribute widths, as diameters in metres.
                    if (at <= from || at >= to) continue;

                    line.Add(current.Points3[v]);
                    widths.Add(2 * current.Radii[v] * metersPerUnit);
                }
                line.Add(current.PointAtSide(side, to));
                // Simplification tolerance is the larger of 0.3 m and 0.16 of the median
                // clearance.
                Simplify(line, Math.Max(0.3 / metersPerUnit, 0.16 * current.Median)).ForEach(Add);
                if (finish.HasValue) Add(finish.Value);

                // The next path's entering end comes from the link; its start point is the same
                // junction centre, and Add drops it as a duplicate.
                if (current.Next[other] is not { } next)
                {
                    current = null;
                    side = 0;
                    continue;
                }
                (current, side) = next;
            }
            if (points.Count < 2) continue;

            // A street with no interior vertices reports twice the first member's median clearance
            // as its width.
            if (widths.Count == 0) widths.Add(2 * members[0].Median * metersPerUnit);
            // MergeThrough gave all members their root's name and hint, so the first member speaks
            // for the street.
            axes.Add((points, widths, deadEnd, members[0].Name, members[0].Hint));

            void Add(Vector3d point)
            {
                // Points within 1e-6 m of the previous one are skipped.
                if (points.Count == 0 || Dist(points[^1], point) > 1e-6 / metersPerUnit) points.Add(point);
            }
        }

        // Taken names: those in use + those carried by the streets found.
        var taken = new HashSet<string>(request.TakenNames.Select(ReurbLists.Fold), StringComparer.Ordinal);
        // Names carried by found streets are reserved too, so generated numbers avoid them.
        foreach (var axis in axes.Where(a => !string.IsNullOrEmpty(a.Name))) taken.Add(ReurbLists.Fold(axis.Name!));

        // Named streets keep their name; the rest are numbered, longest first.
        var streets = new List<Street>();
        var number = 1;
        // Numbering goes by length, longest first: unnamed streets of 120 and 80 units get numbers
        // 1 and 2 unless those are taken.
        foreach (var (path, widths, deadEnd, name, hint) in axes.OrderByDescending(a => PolylineLength(a.Path)))
        {
            var data = hint?.Clone() ?? new ReurbAxisData();
            // Every street produced here is marked Auto, whether its data came from a hint or not.
            data.Auto = true;
            if (!string.IsNullOrEmpty(name))
            {
                data.Name = name;
            }
            else
            {
                string candidate;
                // The counter keeps rising until a folded candidate is not yet taken; Add also
                // reserves the chosen name.
                do { candidate = $"{ReurbLists.DefaultPrefix}{number++.ToString(System.Globalization.CultureInfo.InvariantCulture)}"; }
                while (!taken.Add(ReurbLists.Fold(candidate)));
                data.Name = candidate;
                // Only generated names are marked provisional.
                data.Provisional = true;
            }

            streets.Add(new Street(path, data, PolylineLength(path) * metersPerUnit,
                widths.Min(), widths.Max(), widths.Average(), deadEnd));
        }
        return streets;
    }

    // Where an open path end is cut back to, the point its extension reaches, and whether it
    // stops against something other than the nucleus.
    private static (double Cut, Vector3d? End, bool DeadEnd) EndCap(StreetPath path, int end, Request request, Geometry nucleus)
    {
        var metersPerUnit = request.MetersPerUnit;
        var s = 0.0;
        // Walks in from the end until the clearance drops to 1.4 × median or the walk passes half
        // the path; s is that distance from the end.
        for (var i = 0; i < path.Points3.Count; i++)
        {
            var w = end == 0 ? i : path.Points3.Count - 1 - i;
            var d = end == 0 ? path.Stations[w] : path.Length - path.Stations[w];
            if (path.Radii[w] <= 1.4 * path.Median || d > path.Length / 2) { s = d; break; }
        }
        // Moves one median further in, but not past the larger of s and half the length: length
        // 20, median 2 and s=3 give min(5, 10) = 5.
        s = Math.Min(s + path.Median, Math.Max(s, path.Length / 2));
        var p = path.PointAtSide(end, s);
        // The inward point lies max(10 m, 3 medians) further in, so the direction follows the
        // path's trend rather than its last wobble.
        var inward = path.PointAtSide(end, Math.Min(path.Length, s + Math.Max(10 / metersPerUnit, 3 * path.Median)));
        var direction = Unit(p - inward);
        // Looks out to five median clearances plus 1 m beyond the cut point.
        var (length, stopped, atNucleus) = Extent(request.Free, nucleus, p, direction, 5 * path.Median + 1 / metersPerUnit, metersPerUnit);
        // Only a stop at a positive distance gives an end point to extend to.
        Vector3d? reached = stopped && length > 0 ? p + direction * length : null;
        return (s, reached, stopped && !atNucleus);
    }

    // Splits each long path at its sharp corners into pieces joined by new nodes.
    private static void SplitCorners(List<StreetPath> paths, List<StreetNode> nodes, double metersPerUnit)
    {
        var minAngle  = Corner * Math.PI / 180;
        var minLength = 15 / metersPerUnit;

        // Walks backwards, so inserting pieces does not shift the paths still to be visited.
        for (var r = paths.Count - 1; r >= 0; r--)
        {
            var path = paths[r];
            // Only paths at least twice the 15 m end margin long can be split.
            if (path.Length < 2 * minLength) continue;
            // Turning is measured over the larger of 8 m and three median clearances on each side.
            var span = Math.Max(8 / metersPerUnit, 3 * path.Median);

            // Corners away from both ends; of the corners close together only the sharpest.
            var cuts = new List<double>();
            var best = (At: -1.0, Angle: 0.0);
            for (var i = 1; i + 1 < path.Points3.Count; i++)
            {
                var at = path.Stations[i];
                // Corners within 15 m of either end are ignored.
                if (at < minLength || path.Length - at < minLength) continue;

                var p = path.Points3[i];
                // Angle between the incoming direction, from span before, and the outgoing one, to
                // span after; 0 means straight.
                var angle = Math.Acos(Math.Clamp(Dot(Unit(p - path.PointAt(at - span)), Unit(path.PointAt(at + span) - p)), -1, 1));
                if (angle < minAngle) continue;

                // A corner more than span past the current best closes that cluster, whose
                // sharpest corner becomes a cut.
                if (best.At >= 0 && at - best.At > span)
                {
                    cuts.Add(best.At);
                    best = (-1, 0);
                }
                if (angle > best.Angle) best = (at, angle);
            }
            if (best.At >= 0) cuts.Add(best.At);
            // A cut under 15 m after the cut before it in the list is dropped.
            cuts = cuts.Where((c, j) => j == 0 || c - cuts[j - 1] >= minLength).ToList();
            if (cuts.Count == 0) continue;

            var pieces = new List<StreetPath>();
            var from = 0.0;
            var node = path.Cluster[0];
            foreach (var to in cuts.Append(path.Length))
            {
                var piece = new StreetPath();
                // Piece ends are interpolated and take the path's median clearance.
                AppendPoint(piece, path.PointAt(from), path.Median);
                for (var v = 0; v < path.Points3.Count; v++)
                {
                    // Vertices strictly between the two cuts keep their own clearance.
                    if (path.Stations[v] <= from || path.Stations[v] >= to) continue;

                    AppendPoint(piece, path.Points3[v], path.Radii[v]);
                }
                AppendPoint(piece, path.PointAt(to), path.Median);

                piece.Cluster[0] = node;
                if (to < path.Length)
                {
                    // Each cut becomes a node with radius 0 that links this piece's end to the
                    // next piece's start.
                    nodes.Add(new StreetNode { Center = path.PointAt(to), Radius = 0 });
                    node = nodes.Count - 1;
                    piece.Cluster[1] = node;
                }
                else
                    piece.Cluster[1] = path.Cluster[1];

                piece.Median = MedianOf(piece.Radii);
                piece.Name = path.Name;
                piece.Hint = path.Hint;
                // Set is left at its default here and is reset in Find after splitting.
                if (piece.Points3.Count >= 2) pieces.Add(piece);

                from = to;
            }

            paths.RemoveAt(r);
            paths.InsertRange(r, pieces);
        }
    }

    private static double PolylineLength(List<Vector3d> path)
    {
        var length = 0.0;
        // Planar length, in drawing units.
        for (var i = 0; i + 1 < path.Count; i++) length += Dist(path[i], path[i + 1]);
        return length;
    }

    // Douglas–Peucker: keeps the vertices that stray more than t from the chord.
    private static List<Vector3d> Simplify(List<Vector3d> p, double t)
    {
        // Fewer than three points are returned as the same list.
        if (p.Count < 3) return p;

        var keep = new bool[p.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int A, int B)>();
        // An explicit stack of index ranges replaces recursion; the first and last points are
        // always kept.
        stack.Push((0, p.Count - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            var chord = p[b] - p[a];
            var l = Math.Sqrt(Dot(chord, chord));

            var d = 0.0;
            var farthest = -1;
            for (var i = a + 1; i < b; i++)
            {
                // Distance is measured to the chord's infinite line, or to its start when the
                // chord has zero length.
                var e = l < 1e-12 ? Dist(p[i], p[a]) : Math.Abs(Det(chord, p[i] - p[a])) / l;
                if (e <= d) continue;

                (farthest, d) = (i, e);
            }

            if (farthest < 0 || d <= t) continue;
            keep[farthest] = true;
            stack.Push((a, farthest));
            stack.Push((farthest, b));
        }
        return p.Where((_, i) => keep[i]).ToList();
    }

    private static void AppendPoint(StreetPath path, Vector3d point, double radius)
    {
        // Near-duplicate points are skipped, so stations stay strictly increasing.
        if (path.Points3.Count != 0 && Dist(path.Points3[^1], point) <= 1e-9) return;

        path.Stations.Add(path.Points3.Count != 0 ? path.Stations[^1] + Dist(path.Points3[^1], point) : 0.0);
        path.Points3.Add(point);
        path.Radii.Add(radius);
    }

    /// <summary>
    /// Ring is the global ring index, Along the arc length from the ring start, and RingLength the
    /// ring's perimeter.
    /// </summary>
    private readonly record struct SamplePoint(double X, double Y, int Ring, double Along, double RingLength);

    // Nodes with their positions and clearance radii, and the adjacency between them.
    private sealed class StreetGraph
    {
        /// <summary>
        /// Arrays are indexed by triangle number; only triangles with edges appear in Adjacency.
        /// </summary>
        public StreetGraph(double[] x, double[] y, double[] r)
        { XCoords = x; YCoords = y; Radii = r; Adjacency = new(); }

        public double[] XCoords { get; }
        public double[] YCoords { get; }
        public double[] Radii { get; }
        public Dictionary<int, List<int>> Adjacency { get; }

        /// <summary>
        /// Self-links and repeated edges are ignored; lists start with room for three, the most
        /// neighbours a triangle has.
        /// </summary>
        public void AddEdge(int a, int b)
        {
            if (a == b) return;
            var adj   = Adjacency.TryGetValue(a, out var l) ? l : (Adjacency[a] = new(3));
            if (!adj.Contains(b)) adj.Add(b);
            var adjTo = Adjacency.TryGetValue(b, out var m) ? m : (Adjacency[b] = new(3));
            if (!adjTo.Contains(a)) adjTo.Add(a);
        }

        private void Cut(int a, int b)
        {
            if (Adjacency.TryGetValue(a, out var l))
            {
                l.Remove(b);
                // A node left with no edges is removed, so Degree reads 0 and iteration over
                // Adjacency never sees it.
                if (l.Count == 0) Adjacency.Remove(a);
            }
        }

        /// <summary>
        /// Neighbours lose their link to a first; any neighbour left isolated disappears from
        /// Adjacency as well.
        /// </summary>
        public void RemoveNode(int a)
        {
            if (!Adjacency.TryGetValue(a, out var l)) return;
            foreach (var b in l.ToList()) Cut(b, a);
            Adjacency.Remove(a);
        }

        public int Degree(int a) => Adjacency.TryGetValue(a, out var l) ? l.Count : 0;

        public Vector3d PositionOf(int a) => new(XCoords[a], YCoords[a], 0);

        public double DistanceBetween(int u, int v) =>
            Math.Sqrt((XCoords[u] - XCoords[v]) * (XCoords[u] - XCoords[v]) + (YCoords[u] - YCoords[v]) * (YCoords[u] - YCoords[v]));

        public double PathLength(List<int> p)
        {
            var length = 0.0;
            for (var i = 0; i + 1 < p.Count; i++) length += DistanceBetween(p[i], p[i + 1]);
            return length;
        }

        // The chain from a through `to`, along nodes of degree two, up to a junction, a tip or
        // back to a.
        public List<int> WalkChain(int a, int to)
        {
            // Requires an edge from a to `to`; each step takes the degree-two node's other
            // neighbour, and the walk ends at the first node of another degree or on returning to
            // a.
            var p = new List<int> { a, to };
            var b = a;
            var c = to;
            while (c != a && Degree(c) == 2)
            {
                var q = Adjacency[c];
                var d = q[0] == b ? q[1] : q[0];
                p.Add(d);
                (b, c) = (c, d);
            }
            return p;
        }
    }

    private sealed class StreetPath
    {
        /// <summary>
        /// Points3, Radii and Stations are parallel lists, one entry per point.
        /// </summary>
        public List<Vector3d> Points3 { get; } = new();
        public List<double> Radii { get; } = new();
        public List<double> Stations { get; } = new();
        /// <summary>
        /// Node index at the start (0) and end (1), or -1 when that end meets no node.
        /// </summary>
        public int[] Cluster { get; } = { -1, -1 };
        /// <summary>
        /// Needs at least one point.
        /// </summary>
        public double Length => Stations[^1];
        public double Median { get; set; }
        public string? Name { get; set; }
        public ReurbAxisData? Hint { get; set; }
        /// <summary>
        /// Union-find parent index into the paths list; after MergeThrough it holds the street's
        /// root.
        /// </summary>
        public int Set { get; set; }
        /// <summary>
        /// For each end, the path and end it continues into through a junction, or null.
        /// </summary>
        public (StreetPath Path, int End)?[] Next { get; } = new (StreetPath Path, int End)?[2];

        /// <summary>
        /// Interpolates linearly by station and clamps to the ends: with stations 0, 4 and 10, s=7
        /// falls halfway between points 1 and 2.
        /// </summary>
        public Vector3d PointAt(double s)
        {
            if (s <= 0) return Points3[0];
            for (var i = 0; i + 1 < Points3.Count; i++)
            {
                if (s <= Stations[i + 1])
                {
                    var span = Stations[i + 1] - Stations[i];
                    return span < 1e-12 ? Points3[i] : Points3[i] + (Points3[i + 1] - Points3[i]) * ((s - Stations[i]) / span);
                }
            }
            return Points3[^1];
        }

        /// <summary>
        /// Distance s is measured from the given end, so end 1 counts back from Length.
        /// </summary>
        public Vector3d PointAtSide(int end, double s) => PointAt(end == 0 ? s : Length - s);
    }

    private sealed class StreetNode
    {
        public Vector3d Center { get; set; }
        /// <summary>
        /// Nodes added by SplitCorners have radius 0, so no junction cut applies at them.
        /// </summary>
        public double Radius { get; set; }
        /// <summary>
        /// Pairs of path ends joined through this node, in the order MergeThrough joined them.
        /// </summary>
        public List<(StreetPath From, int FromEnd, StreetPath To, int ToEnd)> Through { get; } = new();
    }
}
