/*
 * Computes a concave boundary for a point set, giving indices into the input list in
 * counter-clockwise order together with the neighbour count that produced it. Compute shifts the
 * points, drops near-duplicates on a grid and hands coordinate arrays to TraceHull, which walks
 * the boundary using the K nearest unused points at each step. K grows after each failed walk, and
 * when K reaches its cap the convex hull is used instead. Either boundary is then passed to
 * RefineHull, which pulls nearby inner points into long edges. All helpers share the same pair of
 * x and y arrays, indexed by position in the deduplicated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;

namespace JalteTia.Geo.Points;

/// <summary>
/// Concave hull of an arbitrary set of points, computed with the
/// k-nearest-neighbours approach and refined by inserting nearby inner points.
/// </summary>
public static class ConcaveHull
{
    /// <summary>
    /// Grid cell size for discarding near-duplicate points, and also the distance at which a point
    /// counts as lying on the boundary in IsInsideOrOnBoundary.
    /// </summary>
    private const double Tolerance = 0.001;

    /// <summary>Compute the concave hull of an arbitrary set of points.</summary>
    public static ConcaveHull.Result Compute(IReadOnlyList<Vector3d> points)
    {
        if (points.Count == 0)
        {
            // An empty input gives an empty boundary with K reported as 0.
            return new Result(Array.Empty<int>(), 0);
        }

        // Coordinates are shifted so the smallest X and Y become zero, and every later step works
        // on these shifted values.
        var num1 = points.Min( _ => _.X);
        var num2 = points.Min(_ => _.Y);

        var list = new List<int>();
        var hashSet = new HashSet<(long X, long Y)>();

        for (var index = 0; index < points.Count; ++index)
        {
            // The first point in each Tolerance-sized cell is kept and later ones are dropped. For
            // example, (0, 0) and (0.0004, 0) both round to key (0, 0), so the second is dropped,
            // while (0.0006, 0) gets key (1, 0) and is kept.
            if (hashSet.Add(((long)Math.Round((points[index].X - num1) / Tolerance),
                    (long)Math.Round((points[index].Y - num2) / Tolerance))))
            {
                list.Add(index);
            }
        }

        var array1 = list.Select(_ => points[_].X - num1).ToArray();
        var array2 = list.Select(_ => points[_].Y - num2).ToArray();
        var count = list.Count;

        // Three or fewer distinct points are returned directly as the boundary, with K equal to
        // that count.
        if (count <= 3)
        {
            var list1 = Enumerable.Range(0, count).ToList();
            // A negative cross product means the three points run clockwise, so the list is
            // reversed to give counter-clockwise order.
            if (count == 3 && ConcaveHull.Cross(array1, array2, 0, 1, 2) < 0.0)
                list1.Reverse();

            var list2 = new List<int>();
            list2.AddRange(list1.Select(i => list[i]));
            return new Result([.. list2], count);
        }

        // The walk starts with K = 3, the smallest number of neighbours tried.
        var num3 = 3;
        while (true)
        {
            var nums = ConcaveHull.TraceHull(array1, array2, num3);
            if (nums != null)
            {
                ConcaveHull.RefineHull(array1, array2, nums);
                var list2 = new List<int>();
                list2.AddRange(nums.Select(i => list[i]));
                return new Result([.. list2], num3);
            }

            if (num3 >= count - 1)
            {
                break;
            }

            // K rises by one up to 12 and then by half, rounded up, never passing count - 1. For
            // example, 3, 4, …, 12, 18, 27, 41 for a large set.
            num3 = Math.Min(count - 1, num3 < 12 ? num3 + 1 : (int)Math.Ceiling(num3 * 1.5));
        }

        // Every K up to count - 1 failed, so the convex hull is refined instead and K is reported
        // as count.
        var sortedVertices = ConcaveHull.ConvexHull(array1, array2);
        ConcaveHull.RefineHull(array1, array2, sortedVertices);
        var list3 = new List<int>();
        list3.AddRange(sortedVertices.Select(i => list[i]));
        return new Result([.. list3], count);
    }

    /// <summary>
    /// Makes the boundary more concave by inserting non-boundary points into edges longer than 1.2
    /// times the median nearest-neighbour spacing of the boundary vertices. The hull list is
    /// changed in place. After an insertion the index does not advance, so the new shorter edge
    /// from the same vertex is tested again.
    /// </summary>
    private static void RefineHull(double[] x, double[] y, List<int> hull)
    {
        // With fewer than six vertices nothing is inserted.
        if (hull.Count < 6)
        {
            return;
        }

        var anchor = new bool[x.Length];
        foreach (var num in hull)
        {
            anchor[num] = true;
        }

        var candidates = Enumerable.Range(0, x.Length).Where(i => !anchor[i]).ToList();
        // For each boundary vertex this takes its nearest other boundary vertex, then the middle
        // value after sorting. With six vertices that is the fourth smallest. It is the square
        // root of that value.
        var medianDistance =
            Math.Sqrt(hull.Select(i => hull.Where(j => j != i).Min(j => ConcaveHull.DistanceSquared(x, y, i, j)))
                .Order()
                .ElementAt(hull.Count / 2));
        var index = 0;
        while (index < hull.Count && candidates.Count > 0)
        {
            var vertex = hull[index];
            var vertexNext = hull[(index + 1) % hull.Count];
            var num1 = Math.Sqrt(ConcaveHull.DistanceSquared(x, y, vertex, vertexNext));
            var candidateIndex = -1;
            var num2 = double.MaxValue;
            // For example, with a median of 1, an edge of length 3 is examined, and a candidate
            // 0.5 from it can be inserted, while one 1.5 away cannot.
            if (num1 > 1.2 * medianDistance)
            {
                foreach (var vertex2 in candidates)
                {
                    // Candidates farther than the edge length from both endpoints are skipped
                    // before the segment distance is computed.
                    if (Math.Min(ConcaveHull.DistanceSquared(x, y, vertex2, vertex),
                            ConcaveHull.DistanceSquared(x, y, vertex2, vertexNext)) > num1 * num1)
                    {
                        continue;
                    }

                    var distance = ConcaveHull.PointSegmentDistance(x[vertex2], y[vertex2], x[vertex], y[vertex], x[vertexNext],
                        y[vertexNext]);
                    if (distance <= medianDistance && distance < num2)
                    {
                        (candidateIndex, num2) = (vertex2, distance);
                    }
                }
            }

            // A rejected or missing candidate moves on to the next edge. Otherwise the point is
            // inserted after the current vertex and leaves the candidate pool.
            if (candidateIndex < 0 || !ConcaveHull.CanInsert(x, y, hull, index, candidateIndex, candidates))
            {
                ++index;
            }
            else
            {
                hull.Insert(index + 1, candidateIndex);
                candidates.Remove(candidateIndex);
            }
        }
    }

    private static double DistanceSquared(double[] x, double[] y, int i, int j)
    {
        return ((x[i] - x[j]) * (x[i] - x[j])) + ((y[i] - y[j]) * (y[i] - y[j]));
    }

    /// <summary>
    /// Decides whether splitting the edge at pos into two edges through candidate keeps the
    /// boundary valid. No other candidate may fall inside the new triangle, and neither new edge
    /// may touch any other boundary edge.
    /// </summary>
    private static bool CanInsert(double[] x, double[] y, List<int> hull, int pos, int candidate, List<int> candidates)
    {
        var vertex = hull[pos];
        var vertexNext = hull[(pos + 1) % hull.Count];
        // A point that is almost collinear with the edge changes the shape too little to matter,
        // so it is accepted without further checks.
        if (Math.Abs(ConcaveHull.Cross(x, y, vertex, vertexNext, candidate)) < 1E-12)
        {
            return true;
        }

        // A pending point inside or on the triangle would end up outside the polygon after the
        // cut.
        foreach (var vertex2 in candidates)
        {
            if (vertex2 != candidate && ConcaveHull.IsInTriangle(x, y, vertex, candidate, vertexNext, vertex2))
            {
                return false;
            }
        }

        for (var index = 0; index < hull.Count; ++index)
        {
            var vertex2 = hull[index];
            var vertexNext2 = hull[(index + 1) % hull.Count];
            // The edge being split is skipped, because it is the one being replaced.
            if (index == pos)
            {
                continue;
            }

            // Edges that share the endpoint of the new edge are skipped, since SegmentsIntersect
            // counts a shared endpoint as a touch.
            if ((vertex2 != vertex && vertexNext2 != vertex &&
                 ConcaveHull.SegmentsIntersect(x, y, vertex, candidate, vertex2, vertexNext2)) ||
                (vertex2 != vertexNext && vertexNext2 != vertexNext &&
                 ConcaveHull.SegmentsIntersect(x, y, candidate, vertexNext, vertex2, vertexNext2)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true when q is inside or on triangle a, b, p, whatever the winding. All three cross
    /// products share a sign, and zeros are allowed.
    /// </summary>
    private static bool IsInTriangle(double[] x, double[] y, int a, int b, int p, int q)
    {
        var num1 = ConcaveHull.Cross(x, y, a, b, q);
        var num2 = ConcaveHull.Cross(x, y, b, p, q);
        var num3 = ConcaveHull.Cross(x, y, p, a, q);
        return (num1 >= 0.0 && num2 >= 0.0 && num3 >= 0.0) || (num1 <= 0.0 && num2 <= 0.0 && num3 <= 0.0);
    }

    /// <summary>
    /// Walks the boundary from the lowest point, choosing at each step among the K nearest unused
    /// points, and returns the vertex list once the walk gets back to the start. It returns null
    /// when no step is possible, so the caller can retry with a larger K.
    /// </summary>
    private static List<int> TraceHull(double[] x, double[] y, int K)
    {
        var count = x.Length;
        var index1 = 0;
        for (var index2 = 1; index2 < count; ++index2)
        {
            // The start is the point with the smallest y, and on a tie the smallest x. This point
            // always lies on the boundary.
            if (y[index2] < y[index1] || (y[index2] == y[index1] && x[index2] < x[index1]))
                index1 = index2;
        }

        var flagArray = new bool[count];
        Array.Fill(flagArray, true);
        flagArray[index1] = false;
        var list = new List<int>() { index1 };
        var index = index1;
        // The previous direction is held as the vector from the current vertex back to the
        // previous one, and it starts as (-1, 0).
        double num1 = -1.0;
        double num2 = 0.0;
        var sortBuffer = new List<(int I, double D)>(K + 1);
        while (true)
        {
            // The start point is made selectable again once three vertices exist, so the polygon
            // can close.
            if (list.Count == 3)
            {
                flagArray[index1] = true;
            }

            sortBuffer.Clear();
            for (var index2 = 0; index2 < count; ++index2)
            {
                if (flagArray[index2])
                {
                    var distance = ((x[index2] - x[index]) * (x[index2] - x[index])) +
                                   ((y[index2] - y[index]) * (y[index2] - y[index]));
                    // Builds the K nearest available points by squared distance. The buffer is
                    // kept sorted so that its last entry is the farthest, and a nearer point
                    // replaces that entry.
                    if (sortBuffer.Count < K)
                    {
                        sortBuffer.Add((index2, distance));
                    }
                    else
                    {
                        if (!(distance < sortBuffer[^1].D))
                        {
                            continue;
                        }

                        sortBuffer[^1] = (index2, distance);
                    }

                    sortBuffer.Sort((a, b) => a.D.CompareTo(b.D));
                }
            }

            if (sortBuffer.Count == 0)
                return null;
            var previousAngle = Math.Atan2(num2, num1);
            // Each candidate is scored by the previous angle minus its own direction, normalized
            // and rounded to about 1e-7 radians, and the highest score is preferred, with ties
            // going to the nearer point. For example, at the start the previous angle is π, so a
            // point to the right scores π and a point straight above scores π/2, and the walk
            // therefore turns counter-clockwise.
            var source = sortBuffer.Select(candidate =>
                    (Index: candidate.Item1, Distance: candidate.Item2,
                        Angle: Math.Round(ConcaveHull.NormalizeAngle(previousAngle -
                                                        Math.Atan2(y[candidate.Item1] - y[index],
                                                            x[candidate.Item1] - x[index])) *
                                          10000000.0)))
                .OrderByDescending(candidate => candidate.Angle).ThenBy(candidate => candidate.Distance)
                .Select(candidate => candidate.Index);
            var num3 = -1;
            foreach (var num4 in source)
            {
                // A candidate is accepted only if the new edge crosses no earlier edge. Closing to
                // the start also requires every remaining point to lie inside or on the polygon.
                if (ConcaveHull.CreatesIntersection(x, y, list, num4, index1) ||
                    (num4 == index1 && !ConcaveHull.AllPointsInside(x, y, list)))
                    continue;
                num3 = num4;
                break;
            }

            if (num3 < 0)
                return null;
            if (num3 == index1)
                return list;
            list.Add(num3);
            flagArray[num3] = false;
            // The back-direction is stored as the vector from the new vertex to the one it came
            // from.
            var num5 = x[index] - x[num3];
            num2 = y[index] - y[num3];
            num1 = num5;
            index = num3;
        }
    }

    /// <summary>
    /// Maps any angle into the range [0, 2π). For example, -π/2 becomes 3π/2.
    /// </summary>
    private static double NormalizeAngle(double value)
    {
        const double num = Math.PI * 2;
        var num1 = value % num;
        return num1 < 0.0 ? num1 + num : num1;
    }

    /// <summary>
    /// Tests the edge from the last hull vertex to pos against each earlier edge. The final edge is
    /// excluded because it shares the last vertex.
    /// </summary>
    private static bool CreatesIntersection(double[] x, double[] y, List<int> hull, int pos, int candidate)
    {
        var vertex = hull[hull.Count - 1];
        // When pos equals candidate, the edge closes the loop, so the first edge, which starts at
        // that same point, is skipped as well.
        for (var index = pos == candidate ? 1 : 0; index < hull.Count - 2; ++index)
        {
            if (ConcaveHull.SegmentsIntersect(x, y, vertex, pos, hull[index], hull[index + 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool AllPointsInside(double[] x, double[] y, List<int> hull)
    {
        var hashSet = new HashSet<int>(hull);
        for (var index = 0; index < x.Length; ++index)
        {
            if (!hashSet.Contains(index) && !ConcaveHull.IsInsideOrOnBoundary(x, y, hull, x[index], y[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses an even-odd ray cast to the right, but a point within Tolerance of any edge returns
    /// true straight away.
    /// </summary>
    private static bool IsInsideOrOnBoundary(double[] x, double[] y, List<int> hull, double xp, double yp)
    {
        var inside = false;
        var n = hull.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var xi = x[hull[j]];
            var yi = y[hull[j]];
            var xj = x[hull[i]];
            var yj = y[hull[i]];
            if (ConcaveHull.PointSegmentDistance(xp, yp, xi, yi, xj, yj) <= Tolerance)
            {
                return true;
            }

            // The division runs only when the edge straddles yp, so yj never equals yi there.
            if ((yi > yp) != (yj > yp) && xp < (((xj - xi) * (yp - yi)) / (yj - yi)) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Projects p onto the line through a and b, clamps the parameter to [0, 1], and returns the
    /// distance to that closest point. A zero-length segment uses a itself.
    /// </summary>
    private static double PointSegmentDistance(double px, double py, double ax, double ay, double bx, double by)
    {
        double num1;
        double num2;
        var num3 = (num1 = bx - ax) * num1 + (num2 = by - ay) * num2;
        var x = num3 <= 0.0 ? 0.0 : Math.Clamp(((px - ax) * num1 + ((py - ay) * num2)) / num3, 0.0, 1.0);
        var num4 = ax + (x * num1) - px;
        double num5;
        var num6 = ay + (x * num2) - py;
        var num7 = num4;
        return Math.Sqrt((num7 * num7) + (num5 = num6 * num6));
    }

    /// <summary>
    /// Returns twice the signed area of a, b, c, which is positive when c lies left of a→b. For
    /// example, (0,0), (1,0), (0,1) gives 1.
    /// </summary>
    private static double Cross(double[] x, double[] y, int a, int b, int c)
    {
        return ((x[b] - x[a]) * (y[c] - y[a])) - ((y[b] - y[a]) * (x[c] - x[a]));
    }

    /// <summary>
    /// Strict sign changes detect a proper crossing. Otherwise, any endpoint that lies exactly on
    /// the other segment also counts, so touching and collinear overlap both return true.
    /// </summary>
    private static bool SegmentsIntersect(double[] x, double[] y, int a, int b, int c, int d)
    {
        var num1 = ConcaveHull.Cross(x, y, c, d, a);
        var num2 = ConcaveHull.Cross(x, y, c, d, b);
        var num3 = ConcaveHull.Cross(x, y, a, b, c);
        var num4 = ConcaveHull.Cross(x, y, a, b, d);
        if (((num1 > 0.0 && num2 < 0.0) || (num1 < 0.0 && num2 > 0.0)) &&
            ((num3 > 0.0 && num4 < 0.0) || (num3 < 0.0 && num4 > 0.0)))
        {
            return true;
        }

        return (num1 == 0.0 && ConcaveHull.IsWithinBounds(x, y, c, d, a)) ||
               (num2 == 0.0 && ConcaveHull.IsWithinBounds(x, y, c, d, b)) ||
               (num3 == 0.0 && ConcaveHull.IsWithinBounds(x, y, a, b, c)) ||
               (num4 == 0.0 && ConcaveHull.IsWithinBounds(x, y, a, b, d));
    }

    /// <summary>
    /// Bounding-box test, which means p lies on segment ab when it is used together with a zero
    /// cross product.
    /// </summary>
    private static bool IsWithinBounds(double[] x, double[] y, int a, int b, int p)
    {
        return Math.Min(x[a], x[b]) <= x[p] && x[p] <= Math.Max(x[a], x[b]) && Math.Min(y[a], y[b]) <= y[p] &&
               y[p] <= Math.Max(y[a], y[b]);
    }

    /// <summary>
    /// Monotone-chain convex hull. It makes a lower pass over the points sorted by x then y and an
    /// upper pass over them in reverse, and returns the vertices counter-clockwise.
    /// </summary>
    private static List<int> ConvexHull(double[] x, double[] y)
    {
        var sortedVertices = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ThenBy(i => y[i]).ToList();
        var lowerChain = new List<int>();
        foreach (var sortedVertices2 in new List<int>[]
                     { sortedVertices, Enumerable.Reverse(sortedVertices).ToList() })
        {
            // The pass start count keeps the upper pass from popping vertices of the lower chain.
            var num1 = lowerChain.Count;
            foreach (var num2 in sortedVertices2)
            {
                // A cross product of zero or less means the turn is clockwise or straight, so the
                // middle point is removed and collinear points are dropped.
                while (lowerChain.Count >= num1 + 2 &&
                       ConcaveHull.Cross(x, y, lowerChain[lowerChain.Count - 2], lowerChain[lowerChain.Count - 1], num2) <=
                       0.0)
                {
                    lowerChain.RemoveAt(lowerChain.Count - 1);
                }

                lowerChain.Add(num2);
            }

            // The last point of each pass is removed because it is the first point of the next
            // pass.
            lowerChain.RemoveAt(lowerChain.Count - 1);
        }

        return lowerChain;
    }

    /// <summary>Result of the hull computation.</summary>
    /// <param name="Boundary">Indices (into the input array) of the boundary subset, in hull order.</param>
    /// <param name="K">The (possibly adapted) number of neighbours used.</param>
    public sealed record Result(IReadOnlyList<int> Boundary, int K);
    
}
