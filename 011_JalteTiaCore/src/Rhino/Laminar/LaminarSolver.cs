/*
 * Maintains a triangle mesh stored as flat half-edge lists and edits it in place. It forces
 * constraint edges in by flipping, flips flat triangles away and inserts points by splitting an
 * edge or a triangle. Half-edge e runs from Tri[e] to Tri[Next(e)], triangle t owns half-edges 3t
 * to 3t+2, and Half holds each twin or -1 on a boundary. Flip, SplitEdge and SplitTriangle keep
 * the twins, crease and cut flags and the per-vertex start half-edge consistent, so CollectStar
 * and FindEdge can still find edges by vertex pair afterwards. Requests that cannot be completed
 * increment Failed rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalteTia.Core.Rhino.Laminar
{
    sealed class LaminarSolver
    {
        /// <summary>
        /// Distance tolerance for a vertex lying on a segment and a point lying on an edge;
        /// InsertPoint's snap test of squared distance below 1e-12 is the same 1e-6.
        /// </summary>
        public const double Epsilon = 1e-06;
        /// <summary>
        /// Height tolerance: a triangle is flat when its second and third corner heights are within
        /// this of the first.
        /// </summary>
        const double FlatTolerance = 1e-09;
        /// <summary>
        /// Scratch buffers refilled by CollectStar, one for InsertEdge and one for FindEdge, so
        /// neither caller's star is overwritten by the other's call.
        /// </summary>
        readonly List<int> insertStar = new();
        readonly List<int> findStar = new();
        /// <summary>
        /// For each vertex, one half-edge leaving it, or -1 when no triangle uses the vertex;
        /// CollectStar starts here, so every topology change re-records the affected triangles.
        /// </summary>
        readonly List<int> vertexEdge;
        readonly List<double> xs;
        readonly List<double> ys;
        readonly List<double> zs;
        readonly List<int> corners;
        readonly List<int> twins;
        /// <summary>
        /// One flag per half-edge; MarkEdge sets both halves, and the flip and split routines move
        /// the flags to whichever half-edge takes over the same vertex pair.
        /// </summary>
        readonly List<bool> creases;
        readonly List<bool> cuts;
        /// <summary>
        /// One entry per triangle: Active must match across every edge InsertEdge flips, and Orig
        /// holds the input triangle each triangle was split from.
        /// </summary>
        readonly List<bool> actives;
        readonly List<int> origins;
        /// <summary>
        /// Maps an input triangle to itself plus every triangle split off it; null until the first
        /// split.
        /// </summary>
        Dictionary<int, List<int>> children;
        int failed;

        public LaminarSolver(double[] x, double[] y, double[] z, int[] triangles, int[] halfEdges, bool[] active = null, bool[] crease = null)
        {
            xs = x.ToList();
            ys = y.ToList();
            zs = z.ToList();
            corners = triangles.ToList();
            twins = halfEdges.ToList();
            // Missing crease flags default to false per half-edge, missing active flags to true
            // per triangle, and each triangle starts as its own origin.
            creases = crease == null ? new bool[triangles.Length].ToList() : crease.ToList();
            cuts = new bool[triangles.Length].ToList();
            actives = active == null ? Enumerable.Repeat(true, triangles.Length / 3).ToList() : active.ToList();
            origins = Enumerable.Range(0, triangles.Length / 3).ToList();
            // Each vertex ends up holding the last half-edge in the input that starts at it.
            vertexEdge = Enumerable.Repeat(-1, x.Length).ToList();
            for (var edge = 0; edge < triangles.Length; edge++)
                vertexEdge[triangles[edge]] = edge;
        }

        /// <summary>
        /// The lists are handed out directly, so callers see every later edit and their own changes
        /// affect the mesh.
        /// </summary>
        public List<double> X => xs;
        public List<double> Y => ys;
        public List<double> Z => zs;
        public List<int> Tri => corners;
        public List<int> Half => twins;
        public List<bool> Crease => creases;
        public List<bool> Cut => cuts;
        public List<bool> Active => actives;
        public List<int> Orig => origins;
        public int Failed { get => failed; private set => failed = value; }
        // Next and previous half-edge within the same triangle.
        static int Next(int edge) => edge % 3 == 2 ? edge - 2 : edge + 1;
        static int Prev(int edge) => edge % 3 == 0 ? edge + 2 : edge - 1;
        /// <summary>
        /// Orientation test on X and Y only, delegated to Terrain.Delaunay.
        /// </summary>
        double Orient(int a, int b, int c) => Terrain.Delaunay.Orient(X[a], Y[a], X[b], Y[b], X[c], Y[c]);
        /// <summary>
        /// Sets both directions of the pair; a negative twin marks the edge as boundary without
        /// touching any other entry.
        /// </summary>
        void Link(int edge, int twin) { Half[edge] = twin; if (twin >= 0) Half[twin] = edge; }
        /// <summary>
        /// Points each corner's vertex at the half-edge that leaves it in this triangle.
        /// </summary>
        void RecordTriangle(int triangle) { for (var corner = 0; corner < 3; corner++) vertexEdge[Tri[triangle * 3 + corner]] = triangle * 3 + corner; }

        // Half-edges leaving the vertex, starting at its recorded half-edge.
        void CollectStar(int vertex, List<int> result)
        {
            result.Clear();
            var start = vertexEdge[vertex];
            if (start < 0)
                return;
            var edge = start;
            var closed = false;
            while (true)
            {
                result.Add(edge);
                // Prev(edge) ends at the vertex, so its twin is the next half-edge leaving it
                // around the fan.
                var twin = Half[Prev(edge)];
                if (twin < 0)
                    break;
                edge = twin;
                if (edge == start)
                {
                    closed = true;
                    break;
                }
            }

            if (closed)
                return;

            // The first walk stopped at a boundary, so the fan is open; walk the other way from
            // the start to collect the half-edges on that side too.
            edge = start;
            while (true)
            {
                var twin = Half[edge];
                if (twin < 0)
                    break;
                // Half[edge] arrives at the vertex, so the half-edge after it leaves the vertex
                // again.
                edge = Next(twin);
                if (edge == start)
                    break;
                result.Add(edge);
            }
        }

        /// <summary>
        /// Returns a half-edge from `from` to `to`; if only the reverse half-edge exists, as on a
        /// boundary, it returns that one as the Prev of an outgoing half-edge. Returns -1 when the
        /// vertices are not adjacent, so callers that need a direction must read Tri of the result.
        /// </summary>
        public int FindEdge(int from, int to)
        {
            CollectStar(from, findStar);
            foreach (var edge in findStar)
                if (Tri[Next(edge)] == to)
                    return edge;

            foreach (var edge in findStar)
            {
                var previous = Prev(edge);
                if (Tri[previous] == to)
                    return previous;
            }

            return -1;
        }

        /// <summary>
        /// For an interior edge start→end with apex in its triangle and opposite in the twin's,
        /// requires both triangles the flip would create, (apex, start, opposite) and (opposite,
        /// end, apex), to have orientation strictly above zero; flips of non-convex or degenerate
        /// quads are refused.
        /// </summary>
        bool CanFlip(int edge)
        {
            var twin = Half[edge];
            var apex = Tri[Prev(edge)];
            var start = Tri[edge];
            var end = Tri[Next(edge)];
            var opposite = Tri[Prev(twin)];
            return Orient(apex, start, opposite) > 0.0 && Orient(opposite, end, apex) > 0.0;
        }

        /// <summary>
        /// Turns the quad's diagonal in place: the edge's triangle becomes (opposite, end, apex)
        /// and the twin's becomes (apex, start, opposite). Edge takes the twin and flags of the old
        /// opposite→end side and twin those of the old apex→start side, while prev and twinPrev
        /// become the new diagonal with its flags cleared.
        /// </summary>
        void Flip(int edge)
        {
            var twin = Half[edge];
            var prev = Prev(edge);
            var twinPrev = Prev(twin);
            var apex = Tri[prev];
            var opposite = Tri[twinPrev];
            Tri[edge] = opposite;
            Tri[twin] = apex;
            var twinPrevTwin = Half[twinPrev];
            var prevTwin = Half[prev];
            var twinPrevCrease = Crease[twinPrev];
            var twinPrevCut = Cut[twinPrev];
            var prevCrease = Crease[prev];
            var prevCut = Cut[prev];
            Link(edge, twinPrevTwin);
            Crease[edge] = twinPrevCrease;
            Cut[edge] = twinPrevCut;
            Link(twin, prevTwin);
            Crease[twin] = prevCrease;
            Cut[twin] = prevCut;
            Link(prev, twinPrev);
            Crease[prev] = Crease[twinPrev] = false;
            Cut[prev] = Cut[twinPrev] = false;
            // A vertex's recorded half-edge may now start elsewhere, so both triangles are
            // re-recorded.
            RecordTriangle(edge / 3);
            RecordTriangle(twin / 3);
        }

        void MarkEdge(int edge, bool cut)
        {
            // Both halves are flagged so the edge reads the same from either triangle.
            var flags = cut ? Cut : Crease;
            flags[edge] = true;
            if (Half[edge] >= 0)
                flags[Half[edge]] = true;
        }

        /// <summary>
        /// True only for a vertex strictly between the endpoints, with projection parameter t in
        /// (0, 1) and distance to the line below Epsilon. For example, segment (0,0)→(10,0) and
        /// vertex (4, 5e-7) give t = 0.4 and distance 5e-7, so true; endpoints and zero-length
        /// segments give false.
        /// </summary>
        bool OnSegment(int from, int to, int vertex)
        {
            if (vertex == from || vertex == to)
                return false;
            var dx = X[to] - X[from];
            var dy = Y[to] - Y[from];
            var len2 = dx * dx + dy * dy;
            if (len2 <= 0.0)
                return false;
            var fx = X[vertex] - X[from];
            var fy = Y[vertex] - Y[from];
            var t = (fx * dx + fy * dy) / len2;
            return t > 0.0 && t < 1.0 && Math.Abs(fx * dy - fy * dx) / Math.Sqrt(len2) < Epsilon;
        }

        // Makes the two vertices an edge marked as cut or crease, flipping crossed edges;
        // optionally restores the Delaunay property around the flipped edges.
        public void InsertEdge(int from, int to, bool restoreDelaunay, bool cut)
        {
            // A segment broken at an intermediate vertex is pushed back as two pieces and handled
            // like any other request.
            var stack = new Stack<(int, int)>();
            stack.Push((from, to));
            var steps = 0;
            while (stack.Count > 0)
            {
                var (start, end) = stack.Pop();
                if (start == end)
                    continue;
                // The step cap, and endpoints that no triangle uses, count as failures instead of
                // looping or walking from -1.
                if (++steps > 1000000 || vertexEdge[start] < 0 || vertexEdge[end] < 0) { Failed++; continue; }
                {
                    var existing = FindEdge(start, end);
                    if (existing >= 0) { MarkEdge(existing, cut); continue; }
                    CollectStar(start, insertStar);
                    var split = -1;
                    var crossing = -1;
                    foreach (var edge in insertStar)
                    {
                        var next = Tri[Next(edge)];
                        var prev = Tri[Prev(edge)];
                        // Another mesh vertex lies on the segment: split at that vertex.
                        if (OnSegment(start, end, next)) { split = next; break; }
                        if (OnSegment(start, end, prev)) { split = prev; break; }
                    }

                    // Picks the fan triangle whose far edge the segment passes through, meaning
                    // end lies strictly between its two other vertices by orientation.
                    if (split < 0)
                        foreach (var edge in insertStar)
                        {
                            if (Orient(start, Tri[Next(edge)], end) <= 0.0 || Orient(start, Tri[Prev(edge)], end) >= 0.0)
                                continue;
                            crossing = Next(edge);
                            break;
                        }

                    // Push order makes (start, split) pop first.
                    if (split >= 0) { stack.Push((split, end)); stack.Push((start, split)); continue; }
                    if (crossing < 0) { Failed++; continue; }
                    var crossed = new List<(int, int)>();
                    var clear = true;
                    // Walks across the triangles the segment passes, storing each crossed edge as
                    // a vertex pair because flips renumber half-edges. A crease, cut, boundary,
                    // change in Active or more steps than half-edges stops the walk before any
                    // flip.
                    var current = crossing;
                    do
                    {
                        var twin = Half[current];
                        if (Crease[current] || Cut[current] || twin < 0 || Active[current / 3] != Active[twin / 3] || crossed.Count > Tri.Count) { clear = false; break; }
                        crossed.Add((Tri[current], Tri[Next(current)]));
                        var opposite = Tri[Prev(twin)];
                        if (opposite == end) break;
                        if (OnSegment(start, end, opposite)) { split = opposite; break; }
                        // Picks which of the twin triangle's two remaining edges to cross next
                        // from the side of the line start→end that the opposite vertex lies on.
                        current = Orient(start, end, opposite) > 0.0 ? Next(twin) : Prev(twin);
                    } while (true);

                    if (split >= 0) { stack.Push((split, end)); stack.Push((start, split)); continue; }
                    if (!clear) { Failed++; continue; }
                    var pending = new Queue<(int, int)>(crossed);
                    var resolved = new List<(int, int)>();
                    // Caps dequeues at 4n²+64; for 3 crossed edges that is 100 attempts before the
                    // insertion is counted as failed, keeping the flips already made.
                    long budget = 4L * crossed.Count * crossed.Count + 64;
                    var aborted = false;
                    while (pending.Count > 0)
                    {
                        var (edgeStart, edgeEnd) = pending.Dequeue();
                        var flipEdge = FindEdge(edgeStart, edgeEnd);
                        if (--budget < 0 || flipEdge < 0 || Half[flipEdge] < 0) { aborted = true; break; }
                        // A non-convex quad is requeued and retried after its neighbours have been
                        // flipped.
                        if (!CanFlip(flipEdge)) { pending.Enqueue((edgeStart, edgeEnd)); continue; }
                        var apex = Tri[Prev(flipEdge)];
                        var opposite = Tri[Prev(Half[flipEdge])];
                        Flip(flipEdge);
                        // The new diagonal still crosses only if it avoids both endpoints and its
                        // ends lie strictly on opposite sides (sign product -1); otherwise it is
                        // kept for the Delaunay pass.
                        if (apex == start || apex == end || opposite == start || opposite == end || Math.Sign(Orient(start, end, apex)) * Math.Sign(Orient(start, end, opposite)) >= 0)
                            resolved.Add((apex, opposite));
                        else
                            pending.Enqueue((apex, opposite));
                    }

                    // Once no crossing remains, the segment should exist as an edge and is looked
                    // up by its vertex pair.
                    var inserted = aborted ? -1 : FindEdge(start, end);
                    if (inserted < 0) { Failed++; continue; }
                    MarkEdge(inserted, cut);
                    if (!restoreDelaunay) continue;
                    // Up to 64 passes over the new diagonals. Each unconstrained interior one
                    // whose opposite vertex passes the InCircle test against its triangle is
                    // flipped if convex, and its entry is replaced by the new diagonal so later
                    // passes check that too. The passes stop after one with no flip, and the
                    // constraint just marked is skipped by the flag test.
                    var changed = true;
                    for (var pass = 0; changed && pass < 64; pass++)
                    {
                        changed = false;
                        for (var index = 0; index < resolved.Count; index++)
                        {
                            var (edgeStart, edgeEnd) = resolved[index];
                            var edge = FindEdge(edgeStart, edgeEnd);
                            if (edge < 0 || Half[edge] < 0 || Crease[edge] || Cut[edge]) continue;
                            var first = Tri[edge];
                            var second = Tri[Next(edge)];
                            var apex = Tri[Prev(edge)];
                            var opposite = Tri[Prev(Half[edge])];
                            if (!Terrain.Delaunay.InCircle(X[first], Y[first], X[second], Y[second], X[apex], Y[apex], X[opposite], Y[opposite]) || !CanFlip(edge))
                                continue;
                            Flip(edge);
                            resolved[index] = (apex, opposite);
                            changed = true;
                        }
                    }
                }
            }
        }

        // Flips non-crease edges of flat triangles towards neighbours of a different height;
        // returns the number of flat triangles left.
        public int ReduceFlatTriangles()
        {
            var count = Tri.Count / 3;
            // At most four passes, and each flat triangle flips at most one edge per pass; a pass
            // without flips ends the loop early.
            for (var pass = 0; pass < 4; pass++)
            {
                var flipped = false;
                for (var triangle = 0; triangle < count; triangle++)
                {
                    if (!IsFlat(triangle))
                        continue;
                    for (var corner = 0; corner < 3; corner++)
                    {
                        var edge = triangle * 3 + corner;
                        var twin = Half[edge];
                        if (Crease[edge] || Cut[edge] || twin < 0)
                            continue;
                        // Flips only when the neighbour's far vertex differs in height from this
                        // flat triangle by more than FlatTolerance, so the new diagonal joins
                        // different heights, and only when the quad is convex.
                        if (!(Math.Abs(Z[Tri[Prev(twin)]] - Z[Tri[edge]]) <= FlatTolerance) && CanFlip(edge))
                        {
                            Flip(edge);
                            flipped = true;
                            break;
                        }
                    }
                }

                if (!flipped)
                    break;
            }

            // Flips never change the triangle count, so the count taken at the start covers every
            // triangle.
            var flat = 0;
            for (var triangle = 0; triangle < count; triangle++)
                if (IsFlat(triangle))
                    flat++;
            return flat;
        }

        int AddVertex(double x, double y, double z)
        {
            // The new vertex has no half-edge until a split records a triangle that uses it.
            X.Add(x);
            Y.Add(y);
            Z.Add(z);
            vertexEdge.Add(-1);
            return X.Count - 1;
        }

        int AddTriangle(int a, int b, int c, int parent)
        {
            // The new triangle has boundary, unflagged half-edges and inherits Active and the
            // parent's input origin. Because the origin comes from the parent's Orig, a split of a
            // split triangle still registers under the input triangle.
            var id = Tri.Count / 3;
            Tri.Add(a);
            Tri.Add(b);
            Tri.Add(c);
            for (var corner = 0; corner < 3; corner++)
            {
                Half.Add(-1);
                Crease.Add(false);
                Cut.Add(false);
            }

            Active.Add(Active[parent]);
            var origin = Orig[parent];
            Orig.Add(origin);
            children ??= new();
            if (!children.TryGetValue(origin, out var list))
                children[origin] = list = new() { origin };
            list.Add(id);
            return id;
        }

        /// <summary>
        /// Splits edge start→end at a vertex on it: (start, end, apex) becomes (start, vertex,
        /// apex) and (vertex, end, apex) is added. An interior edge's neighbour is split the same
        /// way, giving four triangles instead of two. Both halves of the split edge keep its flags,
        /// and the new spokes to the apexes start unflagged.
        /// </summary>
        void SplitEdge(int edge, int vertex)
        {
            var twin = Half[edge];
            var next = Next(edge);
            var prev = Prev(edge);
            var nextVertex = Tri[next];
            var prevVertex = Tri[prev];
            var triangle = edge / 3;
            var nextTwin = Half[next];
            var nextCrease = Crease[next];
            var nextCut = Cut[next];
            var added = AddTriangle(vertex, nextVertex, prevVertex, triangle);
            var addedEdge = added * 3;
            Tri[next] = vertex;
            Link(addedEdge + 1, nextTwin);
            Crease[addedEdge + 1] = nextCrease; Cut[addedEdge + 1] = nextCut;
            Link(next, addedEdge + 2);
            Crease[next] = Cut[next] = false;
            Crease[addedEdge] = Crease[edge];
            Cut[addedEdge] = Cut[edge];
            if (twin >= 0)
            {
                var twinPrev = Prev(twin);
                var twinApex = Tri[twinPrev];
                var twinTriangle = twin / 3;
                var twinPrevTwin = Half[twinPrev];
                var twinPrevCrease = Crease[twinPrev];
                var twinPrevCut = Cut[twinPrev];
                var twinAdded = AddTriangle(nextVertex, vertex, twinApex, twinTriangle);
                var twinAddedEdge = twinAdded * 3;
                Tri[twin] = vertex;
                Link(twinAddedEdge + 2, twinPrevTwin);
                Crease[twinAddedEdge + 2] = twinPrevCrease; Cut[twinAddedEdge + 2] = twinPrevCut;
                Link(twinPrev, twinAddedEdge + 1);
                Crease[twinPrev] = Cut[twinPrev] = false;
                // Joins the outer halves vertex→end and end→vertex; start→vertex and vertex→start
                // stay linked through the original edge and twin.
                Link(addedEdge, twinAddedEdge);
                Crease[twinAddedEdge] = Crease[twin];
                Cut[twinAddedEdge] = Cut[twin];
                RecordTriangle(twinTriangle);
                RecordTriangle(twinAdded);
            }

            RecordTriangle(triangle);
            RecordTriangle(added);
        }

        /// <summary>
        /// Replaces (a, b, c) by three triangles around the vertex. The original keeps its id as
        /// (a, b, vertex), while the new (b, c, vertex) and (c, a, vertex) take over the outer
        /// edges b→c and c→a with their twins and flags; the three spokes start unflagged.
        /// </summary>
        void SplitTriangle(int triangle, int vertex)
        {
            var first = triangle * 3;
            var second = first + 1;
            var third = first + 2;
            var a = Tri[first];
            var b = Tri[second];
            var c = Tri[third];
            var secondTwin = Half[second];
            var thirdTwin = Half[third];
            var secondCrease = Crease[second];
            var secondCut = Cut[second];
            var thirdCrease = Crease[third];
            var thirdCut = Cut[third];
            var left = AddTriangle(b, c, vertex, triangle) * 3;
            var right = AddTriangle(c, a, vertex, triangle) * 3;
            Tri[third] = vertex;
            Link(left, secondTwin);
            Crease[left] = secondCrease; Cut[left] = secondCut;
            Link(right, thirdTwin);
            Crease[right] = thirdCrease; Cut[right] = thirdCut;
            Link(second, left + 2);
            Link(left + 1, right + 2);
            Link(right + 1, third);
            Crease[second] = Cut[second] = false;
            Crease[third] = Cut[third] = false;
            RecordTriangle(triangle);
            RecordTriangle(left / 3);
            RecordTriangle(right / 3);
        }

        /// <summary>
        /// Signed distance from the point to the edge's line, positive to the left of start→end;
        /// for edge (0,0)→(2,0) and point (1, 0.5) it gives (2·0.5 − 0·1)/2 = 0.5. The 1e-300 floor
        /// avoids dividing by zero on a degenerate edge.
        /// </summary>
        double EdgeDistance(int edge, double x, double y)
        {
            var start = Tri[edge];
            var end = Tri[Next(edge)];
            var dx = X[end] - X[start];
            var dy = Y[end] - Y[start];
            var length = Math.Sqrt(dx * dx + dy * dy);
            return (dx * (y - Y[start]) - dy * (x - X[start])) / Math.Max(length, 1e-300);
        }

        // Inserts a point into the triangle derived from the given original triangle,
        // splitting an edge or the triangle and interpolating the height; returns the vertex or -1.
        public int InsertPoint(double x, double y, int origin)
        {
            var search = default(PointSearch);
            search.Mesh = this;
            search.X = x;
            search.Y = y;
            search.Triangle = -1;
            search.Best = double.NegativeInfinity;
            // Candidates are the input triangle and every triangle split from it; an input
            // triangle never split is the only candidate.
            if (children != null && children.TryGetValue(origin, out var candidates))
                foreach (var candidate in candidates)
                    Consider(candidate, ref search);
            else
                Consider(origin, ref search);

            // Rejects the point when its best triangle is more than 0.001 outside any of its edge
            // lines.
            if (search.Triangle < 0 || search.Best < -0.001)
                return -1;

            // A point within 1e-6 of a corner reuses that vertex rather than creating a duplicate.
            for (var corner = 0; corner < 3; corner++)
            {
                var vertex = Tri[search.Triangle * 3 + corner];
                double dx = X[vertex] - x;
                double dy = Y[vertex] - y;
                if (dx * dx + dy * dy < 1e-12)
                    return vertex;
            }

            // A point within Epsilon of an edge line, or beyond it, is put on that edge with
            // linearly interpolated height, t clamped to [0, 1]; t = 0.25 between heights 10 and
            // 20 gives 12.5.
            for (var corner = 0; corner < 3; corner++)
            {
                var edge = search.Triangle * 3 + corner;
                if (EdgeDistance(edge, x, y) >= Epsilon)
                    continue;
                var start = Tri[edge];
                var end = Tri[Next(edge)];
                double ex = X[end] - X[start];
                double ey = Y[end] - Y[start];
                double t = Math.Clamp((((x - X[start]) * ex) + ((y - Y[start]) * ey)) / Math.Max((ex * ex) + (ey * ey), 1e-300), 0.0, 1.0);
                var added = AddVertex(x, y, Z[start] + (t * (Z[end] - Z[start])));
                SplitEdge(edge, added);
                return added;
            }

            var p0 = Tri[search.Triangle * 3];
            var p1 = Tri[search.Triangle * 3 + 1];
            var p2 = Tri[search.Triangle * 3 + 2];
            // Barycentric weights of the point in (p0, p1, p2); the denominator is twice the
            // signed area, so a degenerate triangle falls back to the mean corner height. At p0
            // the weights are (1, 0, 0), giving Z[p0].
            double denominator = ((Y[p1] - Y[p2]) * (X[p0] - X[p2])) + ((X[p2] - X[p1]) * (Y[p0] - Y[p2]));
            double height;
            if (Math.Abs(denominator) < 1e-300) { height = (Z[p0] + Z[p1] + Z[p2]) / 3.0; }
            else
            {
                double w0 = ((Y[p1] - Y[p2]) * (x - X[p2]) + (X[p2] - X[p1]) * (y - Y[p2])) / denominator;
                double w1 = ((Y[p2] - Y[p0]) * (x - X[p2]) + (X[p0] - X[p2]) * (y - Y[p2])) / denominator;
                height = (w0 * Z[p0]) + (w1 * Z[p1]) + ((1.0 - w0 - w1) * Z[p2]);
            }

            var inserted = AddVertex(x, y, height);
            SplitTriangle(search.Triangle, inserted);
            return inserted;
        }

        /// <summary>
        /// Compares the second and third corners with the first only.
        /// </summary>
        bool IsFlat(int triangle) => Math.Abs(Z[Tri[triangle * 3]] - Z[Tri[triangle * 3 + 1]]) <= FlatTolerance && Math.Abs(Z[Tri[triangle * 3]] - Z[Tri[triangle * 3 + 2]]) <= FlatTolerance;

        void Consider(int triangle, ref PointSearch search)
        {
            // Keeps the triangle whose smallest edge distance is largest: that value is positive
            // when the point is left of all three edges, and among triangles that miss the point
            // it favours the one the point is least far outside.
            var distance = Math.Min(EdgeDistance(triangle * 3, search.X, search.Y), Math.Min(EdgeDistance(triangle * 3 + 1, search.X, search.Y), EdgeDistance(triangle * 3 + 2, search.X, search.Y)));
            if (distance > search.Best)
            {
                search.Best = distance;
                search.Triangle = triangle;
            }
        }

        /// <summary>
        /// Carries the query point and the best triangle so far between Consider calls.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        struct PointSearch
        {
            public LaminarSolver Mesh;
            public double X;
            public double Y;
            public double Best;
            public int Triangle;
        }
    }
}
