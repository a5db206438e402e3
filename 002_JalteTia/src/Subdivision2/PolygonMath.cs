/*
 * Geometry helpers that work on closed rings of points in the XY plane, with every result's Z set
 * to zero. A curve entity is first flattened by TessellateEntity into a ring without repeated
 * vertices. The other methods take rings like that: area, centroid and perimeter; point
 * containment and distance; half-plane and convex clipping; overlap tests; and a best-first grid
 * search for the interior point farthest from the boundary. The class is static and keeps no
 * state, so its methods can be called in any order.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;

namespace Subdivision2;

/// <summary>
///     Planar-polyline operations on flattened curve boundaries: shoelace
///     area/centroid, winding, point-in-polygon, half-plane polygon clipping,
///     and the Polylabel pole of inaccessibility. Operates on the
///     plan projection (Z ignored).
/// </summary>
internal static class PolygonMath
{
    /// <summary>
    /// One threshold used for lengths, squared lengths and cross products alike, so its effective
    /// meaning depends on the scale of the quantity it is compared with.
    /// </summary>
    public const double Tolerance = 1e-9;

    /// <summary>
    ///     Flatten a closed planar curve entity into an (unattached) polyline
    ///     vertex list, or null if the entity isn't a closed planar curve.
    /// </summary>
    public static List<Vector3d> TessellateEntity(Entity einzugeben)
    {
        PlanarCurve pc = PlanarCurve.From(einzugeben);

        if (pc == null)
        {
            return null;
        }

        // A curve that is not flagged closed still counts as closed when its ends meet within
        // Tolerance, but only if Count exceeds 2.
        bool bGeschlossen = pc.Closed || (pc.Count > 2 && (pc.StartPoint - pc.EndPoint).Length < Tolerance);

        if (!bGeschlossen)
        {
            return null;
        }

        var ptPunkte = new List<Vector3d>();

        foreach (Seg seg in pc.Segs)
        {
            // Arcs get one step per π/32 of sweep, with at least 4 steps. A sweep of π/2 gives
            // ceil(16 − 1e-6) = 16; the small subtraction stops rounding noise from adding a step.
            // Straight segments get a single step.
            int nSchritte = seg is ArcSeg arcSeg
                ? Math.Max(4, (int)Math.Ceiling(Math.Abs(arcSeg.Sweep) / (Math.PI / 32.0) - 1e-6))
                : 1;

            for (var i = 0; i < nSchritte; i++)
            {
                // Parameters run from 0 up to but not including 1, so each segment's end point is
                // left out and the next segment's start supplies it.
                Vector3d ptP = seg.PointAt((double)i / nSchritte);
                ptPunkte.Add(new Vector3d(ptP.X, ptP.Y, 0.0));
            }
        }

        // The closing point equals the first vertex and is removed here, along with any
        // zero-length steps.
        return RemoveDuplicatePoints(ptPunkte);
    }

    /// <summary>
    ///     Drop consecutive duplicates and a closing repeat so the ring holds
    ///     each vertex exactly once.
    /// </summary>
    public static List<Vector3d> RemoveDuplicatePoints(List<Vector3d> ptPunkte)
    {
        var ptAergebnis = new List<Vector3d>();

        foreach (Vector3d ptP in ptPunkte)
        {
            if (ptAergebnis.Count == 0 || (ptP - ptAergebnis[ptAergebnis.Count - 1]).Length > Tolerance)
            {
                ptAergebnis.Add(ptP);
            }
        }

        // Trailing points that coincide with the first vertex are removed, so a ring given as
        // A,B,C,A comes back as A,B,C.
        while (ptAergebnis.Count > 1 && (ptAergebnis[0] - ptAergebnis[ptAergebnis.Count - 1]).Length <= Tolerance)
        {
            ptAergebnis.RemoveAt(ptAergebnis.Count - 1);
        }

        return ptAergebnis;
    }

    /// <summary>Signed shoelace area (positive = counter-clockwise).</summary>
    public static double SignedArea(IReadOnlyList<Vector3d> ptRing)
    {
        if (ptRing.Count == 0)
        {
            return 0.0;
        }

        double dSumme = 0.0;
        // Coordinates are taken relative to the first vertex, which keeps the products small when
        // drawing coordinates are large. For the CCW unit square (0,0),(1,0),(1,1),(0,1) the terms
        // are 0, 1, 1, 0, and the result is 2/2 = 1.
        Vector3d ptOrigin = ptRing[0];

        for (var i = 0; i < ptRing.Count; i++)
        {
            Vector3d ptB = ptRing[(i + 1) % ptRing.Count];
            dSumme += (ptRing[i].X - ptOrigin.X) * (ptB.Y - ptOrigin.Y) -
                      (ptB.X - ptOrigin.X) * (ptRing[i].Y - ptOrigin.Y);
        }

        return dSumme / 2.0;
    }

    public static double Area(IReadOnlyList<Vector3d> ptRing) => Math.Abs(SignedArea(ptRing));

    /// <summary>Perimeter / cut length of the closed ring.</summary>
    public static double Perimeter(IReadOnlyList<Vector3d> ptRing)
    {
        double dLaenge = 0.0;

        for (var i = 0; i < ptRing.Count; i++)
        {
            dLaenge += (ptRing[(i + 1) % ptRing.Count] - ptRing[i]).Length;
        }

        return dLaenge;
    }

    /// <summary>Area-weighted (true) centroid; falls back to the vertex average.</summary>
    public static Vector3d Centroid(IReadOnlyList<Vector3d> ptRing)
    {
        double dA = SignedArea(ptRing);

        // A ring with near-zero area would divide by zero below, so the plain vertex average is
        // returned instead.
        if (Math.Abs(dA) < Tolerance)
        {
            return new Vector3d(
                ptRing.Average(deleg => deleg.X),
                ptRing.Average(deleg => deleg.Y),
                0.0);
        }

        Vector3d ptOrigin = ptRing[0];
        double dCx = 0.0, dCy = 0.0;

        for (var i = 0; i < ptRing.Count; i++)
        {
            double dX0 = ptRing[i].X - ptOrigin.X, dY0 = ptRing[i].Y - ptOrigin.Y;
            Vector3d ptB = ptRing[(i + 1) % ptRing.Count];
            double dX1 = ptB.X - ptOrigin.X, dY1 = ptB.Y - ptOrigin.Y;
            double dCross = dX0 * dY1 - dX1 * dY0;
            dCx += (dX0 + dX1) * dCross;
            dCy += (dY0 + dY1) * dCross;
        }

        // Standard polygon centroid formula, computed in coordinates shifted to the first vertex
        // and then shifted back.
        return new Vector3d(ptOrigin.X + dCx / (6.0 * dA), ptOrigin.Y + dCy / (6.0 * dA), 0.0);
    }

    public static (Vector3d Min, Vector3d Max) BoundingBox(IEnumerable<Vector3d> ptPunkte)
    {
        // An empty sequence leaves these seeds untouched, which returns an inverted box from
        // MaxValue to MinValue.
        double dMinX = double.MaxValue, dMinY = double.MaxValue;
        double dMaxX = double.MinValue, dMaxY = double.MinValue;

        foreach (Vector3d ptP in ptPunkte)
        {
            dMinX = Math.Min(dMinX, ptP.X);
            dMinY = Math.Min(dMinY, ptP.Y);
            dMaxX = Math.Max(dMaxX, ptP.X);
            dMaxY = Math.Max(dMaxY, ptP.Y);
        }

        return (new Vector3d(dMinX, dMinY, 0.0), new Vector3d(dMaxX, dMaxY, 0.0));
    }

    /// <summary>
    /// Even-odd crossing test along a ray toward +X. A point lying exactly on an edge may be
    /// reported as either inside or outside.
    /// </summary>
    public static bool IsPointInPolygon(IReadOnlyList<Vector3d> ptRing, Vector3d ptP)
    {
        var bDrin = false;

        for (int i = 0, j = ptRing.Count - 1; i < ptRing.Count; j = i++)
        {
            Vector3d ptV = ptRing[i];
            Vector3d ptU = ptRing[j];

            // The first clause requires the edge to straddle ptP.Y, which also guarantees ptU.Y ≠
            // ptV.Y, so the division that follows never divides by zero.
            if ((ptV.Y > ptP.Y) != (ptU.Y > ptP.Y) &&
                ptP.X < (ptU.X - ptV.X) * (ptP.Y - ptV.Y) / (ptU.Y - ptV.Y) + ptV.X)
            {
                bDrin = !bDrin;
            }
        }

        return bDrin;
    }

    /// <summary>Distance from a point to segment AB (plan).</summary>
    public static double DistanceToSegment(Vector3d ptP, Vector3d ptA, Vector3d ptB)
    {
        Vector3d ptV = ptB - ptA;
        double dSq = ptV.X * ptV.X + ptV.Y * ptV.Y;
        // A degenerate segment makes dT zero, so the result is the distance to A. Otherwise the
        // projection parameter is clamped to the segment ends.
        double dT = dSq < Tolerance
            ? 0.0
            : Math.Clamp(((ptP.X - ptA.X) * ptV.X + (ptP.Y - ptA.Y) * ptV.Y) / dSq, 0.0, 1.0);
        double dDx = ptP.X - (ptA.X + ptV.X * dT);
        double dDy = ptP.Y - (ptA.Y + ptV.Y * dT);
        return Math.Sqrt(dDx * dDx + dDy * dDy);
    }

    /// <summary>
    ///     Signed distance from a point to a closed ring boundary (positive
    ///     inside, negative outside).
    /// </summary>
    public static double SignedDistanceToPolygon(IReadOnlyList<Vector3d> ptRing, Vector3d ptP)
    {
        double dMin = double.MaxValue;

        for (var i = 0; i < ptRing.Count; i++)
        {
            dMin = Math.Min(dMin, DistanceToSegment(ptP, ptRing[i], ptRing[(i + 1) % ptRing.Count]));
        }

        // The magnitude is the nearest-edge distance and the sign comes from the even-odd test, so
        // the boundary-case behaviour of IsPointInPolygon carries over.
        return IsPointInPolygon(ptRing, ptP) ? dMin : -dMin;
    }

    /// <summary>
    ///     Polylabel: a point inside the ring maximizing distance to
    ///     the boundary. <paramref name="dPrecisionM" /> are drawing units — a
    ///     pole away from the optimum by less than this is accepted.
    /// </summary>
    public static Vector3d FindPoleOfInaccessibility(IReadOnlyList<Vector3d> ptRing, double dPrecisionM = 0.0)
    {
        (Vector3d ptMin, Vector3d ptMax) = BoundingBox(ptRing);
        double dW = ptMax.X - ptMin.X, dH = ptMax.Y - ptMin.Y;
        // The starting cell size is the shorter bounding-box side. A 200×50 box gives 50-unit
        // cells (4×1 of them, each with half-size 25) and a default precision of 200/1000 = 0.2.
        double dCell = Math.Min(dW, dH);

        if (dCell < Tolerance)
        {
            // A flat or empty-width box has no area to search, so the min corner is returned.
            return ptMin;
        }

        dPrecisionM = dPrecisionM > 0.0 ? dPrecisionM : Math.Max(dW, dH) / 1000.0;

        // Each queue entry holds a cell centre, a half-size and a signed distance. The priority is
        // the negated upper bound, so the min-queue hands out the most promising cell first.
        var queue = new PriorityQueue<(Vector3d c, double h, double d), double>();

        // Grid-sample the bbox as the initial cells.
        for (double dX = ptMin.X; dX < ptMax.X; dX += dCell)
        {
            for (double dY = ptMin.Y; dY < ptMax.Y; dY += dCell)
            {
                EnqueueCell(new Vector3d(dX + dCell / 2, dY + dCell / 2, 0.0), dCell / 2, ptRing, queue);
            }
        }

        // The centroid and the box centre seed the best candidate, so pruning has a finite bar
        // from the first dequeue.
        Vector3d ptCen = Centroid(ptRing);
        (Vector3d c, double d) best = (ptCen, SignedDistanceToPolygon(ptRing, ptCen));
        Vector3d ptBox = new(ptMin.X + dW / 2, ptMin.Y + dH / 2, 0.0);
        double dBox = SignedDistanceToPolygon(ptRing, ptBox);

        if (dBox > best.d)
        {
            best = (ptBox, dBox);
        }

        var nIter = 0;

        // Refinement stops after 20000 dequeues, so the running time has an upper bound even when
        // the precision is very fine.
        while (queue.Count > 0 && nIter++ < 20000)
        {
            (Vector3d c, double h, double d) cell = queue.Dequeue();

            if (cell.d > best.d)
            {
                best = (cell.c, cell.d);
            }

            // No point in a square of half-size h lies farther than h√2 from its centre. So d +
            // h√2 bounds every distance inside this cell.
            double dUpper = cell.d + cell.h * Math.Sqrt(2.0);

            // If this cell cannot beat the current best by more than the precision, it is dropped
            // rather than split.
            if (dUpper - best.d <= dPrecisionM)
            {
                continue;
            }

            // The cell is split into four quarters of half the half-size, centred at ±dH2 from the
            // parent centre.
            double dH2 = cell.h / 2;
            EnqueueCell(new Vector3d(cell.c.X - dH2, cell.c.Y - dH2, 0.0), dH2, ptRing, queue);
            EnqueueCell(new Vector3d(cell.c.X + dH2, cell.c.Y - dH2, 0.0), dH2, ptRing, queue);
            EnqueueCell(new Vector3d(cell.c.X - dH2, cell.c.Y + dH2, 0.0), dH2, ptRing, queue);
            EnqueueCell(new Vector3d(cell.c.X + dH2, cell.c.Y + dH2, 0.0), dH2, ptRing, queue);
        }

        return best.c;
    }

    private static void EnqueueCell(Vector3d ptC, double dH, IReadOnlyList<Vector3d> ptRing,
        PriorityQueue<(Vector3d c, double h, double d), double> queue)
    {
        double dD = SignedDistanceToPolygon(ptRing, ptC);
        // The priority is the negated optimistic bound d + h√2, which is the same bound that the
        // pruning step checks.
        queue.Enqueue((ptC, dH, dD), -(dD + dH * Math.Sqrt(2.0)));
    }

    /// <summary>
    ///     Sutherland–Hodgman clip of a ring against one half-plane: keeps the
    ///     part where the point's projection on the normal is at least the
    ///     offset (or at most, when inverted).
    /// </summary>
    public static List<Vector3d> ClipByHalfPlane(IReadOnlyList<Vector3d> ptRing, Vector3d ptNormal, double dOffset,
        bool bInvert)
    {
        // Packs the side flag, offset and normal into one tuple that SideDistance reads for both
        // ends of every edge.
        var st = (Inside: bInvert, Offset: dOffset, Normal: ptNormal);
        var ptErgebnis = new List<Vector3d>();

        for (var i = 0; i < ptRing.Count; i++)
        {
            Vector3d ptA = ptRing[i];
            Vector3d ptB = ptRing[(i + 1) % ptRing.Count];
            double dDa = SideDistance(ptA, ref st);
            double dDb = SideDistance(ptB, ref st);

            // Each edge emits its start point when it is kept, then the crossing point when the
            // edge changes side. The output therefore stays in ring order.
            if (dDa >= 0.0)
            {
                ptErgebnis.Add(ptA);
            }

            if ((dDa >= 0.0) != (dDb >= 0.0))
            {
                // This is linear interpolation to the zero of the side distance. For example, dDa
                // = 2 and dDb = −1 give t = 2/3. The signs differ, so the denominator is nonzero.
                double dT = dDa / (dDa - dDb);
                ptErgebnis.Add(ptA + (ptB - ptA) * dT);
            }
        }

        // Vertices lying exactly on the line can produce repeated points, and these are removed
        // here.
        return RemoveDuplicatePoints(ptErgebnis);
    }

    /// <summary>
    /// Both products ignore Z. Cross is the Z component of the 3D cross product, positive when ptY
    /// lies counter-clockwise from ptX.
    /// </summary>
    public static double Dot(Vector3d ptX, Vector3d ptY) => ptX.X * ptY.X + ptX.Y * ptY.Y;

    public static double Cross(Vector3d ptX, Vector3d ptY) => ptX.X * ptY.Y - ptX.Y * ptY.X;

    public static Vector3d RotateAround(Vector3d ptP, Vector3d ptOrigin, double dRad)
    {
        double dC = Math.Cos(dRad), dS = Math.Sin(dRad);
        double dX = ptP.X - ptOrigin.X, dY = ptP.Y - ptOrigin.Y;
        // Standard counter-clockwise rotation by dRad about ptOrigin; the input Z is dropped.
        return new Vector3d(ptOrigin.X + dX * dC - dY * dS, ptOrigin.Y + dX * dS + dY * dC, 0.0);
    }

    public static bool SegmentsProperlyIntersect(Vector3d ptA, Vector3d ptB, Vector3d ptC, Vector3d ptD)
    {
        double dD1 = Cross(ptB - ptA, ptC - ptA);
        double dD2 = Cross(ptB - ptA, ptD - ptA);
        double dD3 = Cross(ptD - ptC, ptA - ptC);
        double dD4 = Cross(ptD - ptC, ptB - ptC);
        // Cross products grow with segment length, so the tolerance is scaled by the longer
        // segment. Touching, shared endpoints and collinear overlap all return false.
        double dEps = Tolerance * Math.Max(1.0, Math.Max((ptB - ptA).Length, (ptD - ptC).Length));
        return ((dD1 > dEps && dD2 < -dEps) || (dD1 < -dEps && dD2 > dEps)) &&
               ((dD3 > dEps && dD4 < -dEps) || (dD3 < -dEps && dD4 > dEps));
    }

    /// <summary>
    ///     True when every vertex of the second ring lies inside the first, no
    ///     edges properly cross, and no vertex of the first lies strictly
    ///     inside the (convex) second ring.
    /// </summary>
    public static bool AreDisjoint(IReadOnlyList<Vector3d> ptPoly, IReadOnlyList<Vector3d> ptGeneral)
    {
        // Three checks run in order. First, every vertex of ptGeneral must pass the even-odd test
        // in ptPoly. Second, no pair of edges may cross properly. Third, no ptPoly vertex may lie
        // strictly inside ptGeneral, judged by the convex test.
        if (!ptGeneral.All(deleg => IsPointInPolygon(ptPoly, deleg)))
        {
            return false;
        }

        for (var i = 0; i < ptGeneral.Count; i++)
        {
            for (var j = 0; j < ptPoly.Count; j++)
            {
                if (SegmentsProperlyIntersect(ptGeneral[i], ptGeneral[(i + 1) % ptGeneral.Count], ptPoly[j],
                        ptPoly[(j + 1) % ptPoly.Count]))
                {
                    return false;
                }
            }
        }

        return !ptPoly.Any(deleg => IsPointInsideConvex(ptGeneral, deleg));
    }

    /// <summary>Point strictly inside a convex ring (either winding).</summary>
    public static bool IsPointInsideConvex(IReadOnlyList<Vector3d> ptRing, Vector3d ptP)
    {
        var nSign = 0;

        for (var i = 0; i < ptRing.Count; i++)
        {
            // The sign of the cross product tells which side of edge i the point lies on. A convex
            // ring of either winding gives the same sign on every edge for an interior point.
            double dD = Cross(ptRing[(i + 1) % ptRing.Count] - ptRing[i], ptP - ptRing[i]);

            // A value near zero means the point is on or close to an edge line. This counts as not
            // strictly inside.
            if (Math.Abs(dD) < Tolerance)
            {
                return false;
            }

            int nSVZeichen = Math.Sign(dD);

            if (nSign != 0 && nSVZeichen != nSign)
            {
                return false;
            }

            nSign = nSVZeichen;
        }

        return true;
    }

    /// <summary>
    ///     True when two convex rings overlap (separating-axis theorem,
    ///     edge normals of both). Touching does not count as overlap.
    /// </summary>
    public static bool ConvexPolygonsOverlap(
        IReadOnlyList<Vector3d> ptA,
        IReadOnlyList<Vector3d> ptB,
        double dEps = Tolerance)
    {
        foreach (IReadOnlyList<Vector3d> ptRing in new[]
                 {
                     ptA, ptB,
                 })
        {
            for (var i = 0; i < ptRing.Count; i++)
            {
                Vector3d ptE = ptRing[(i + 1) % ptRing.Count] - ptRing[i];
                // The edge normals are not normalized, so projections and the tolerance below
                // share the normal's length as a scale factor.
                var ptN = new Vector3d(-ptE.Y, ptE.X, 0.0);
                (double dAMin, double dAMax) = ProjectOnto(ptA, ptN);
                (double dBMin, double dBMax) = ProjectOnto(ptB, ptN);
                double dTol = dEps * Math.Max(ptN.Length, Tolerance);
                // Any axis with a gap, or with an overlap no larger than dTol, separates the
                // rings. This is why merely touching rings return false.
                if (dAMax <= dBMin + dTol || dBMax <= dAMin + dTol)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static (double Min, double Max) ProjectOnto(IReadOnlyList<Vector3d> ptRing, Vector3d ptAxis)
    {
        // An empty ring returns (MaxValue, MinValue), an interval that lies on no side of any
        // other.
        double dMin = double.MaxValue, dMax = double.MinValue;

        foreach (Vector3d ptP in ptRing)
        {
            double dDist = Dot(ptP, ptAxis);
            dMin = Math.Min(dMin, dDist);
            dMax = Math.Max(dMax, dDist);
        }

        return (dMin, dMax);
    }

    /// <summary>True when a simple planar ring turns one consistent way (no reflex vertices).</summary>
    public static bool IsConvex(IReadOnlyList<Vector3d> ptRing)
    {
        var nSign = 0;

        for (var i = 0; i < ptRing.Count; i++)
        {
            double dKreuz = Cross(ptRing[(i + 1) % ptRing.Count] - ptRing[i],
                ptRing[(i + 2) % ptRing.Count] - ptRing[(i + 1) % ptRing.Count]);

            // Collinear or repeated vertices give a near-zero turn and are skipped, so they
            // neither confirm nor break convexity.
            if (Math.Abs(dKreuz) < Tolerance)
            {
                continue;
            }

            if (nSign != 0 && Math.Sign(dKreuz) != nSign)
            {
                return false;
            }

            nSign = Math.Sign(dKreuz);
        }

        return true;
    }

    /// <summary>
    ///     Area of the part of the first ring that lies inside the convex
    ///     second ring (Sutherland–Hodgman, either winding); zero when they
    ///     don't overlap.
    /// </summary>
    public static double IntersectionArea(IReadOnlyList<Vector3d> ptCut, IReadOnlyList<Vector3d> ptClip)
    {
        bool bCcw = SignedArea(ptClip) > 0;
        List<Vector3d> ptAnker = ptCut.ToList();

        for (var i = 0; i < ptClip.Count && ptAnker.Count >= 3; i++)
        {
            Vector3d ptA = ptClip[i];
            Vector3d ptB = ptClip[(i + 1) % ptClip.Count];
            Vector3d ptE = ptB - ptA;
            // The normal is chosen to point toward the clip ring's interior: the left normal for
            // CCW, the right normal for CW. The offset Dot(A, N) places each edge on its
            // half-plane boundary.
            Vector3d ptN = bCcw ? new Vector3d(-ptE.Y, ptE.X, 0.0) : new Vector3d(ptE.Y, -ptE.X, 0.0);
            // The subject ring is clipped by each edge in turn. The loop stops early once fewer
            // than 3 vertices remain. For example, a 2×2 square at the origin clipped by the 2×2
            // square spanning 1..3 leaves area 1.
            ptAnker = ClipByHalfPlane(ptAnker, ptN, Dot(ptA, ptN), false);
        }

        return ptAnker.Count >= 3 ? Area(ptAnker) : 0.0;
    }

    /// <summary>
    ///     Rectangle ring centred at a point and rotated about it by the given
    ///     angle (corners in CCW order).
    /// </summary>
    public static List<Vector3d> CreateRectanglePolygon(Vector3d ptC, double dWidth, double dHeight, double dRotRad)
    {
        // The corners are built around the origin in CCW order and then offset to ptC. Rotation
        // preserves that winding.
        Vector3d[] ptCorners =
        [
            new(-dWidth / 2, -dHeight / 2, 0.0),
            new(dWidth / 2, -dHeight / 2, 0.0),
            new(dWidth / 2, dHeight / 2, 0.0),
            new(-dWidth / 2, dHeight / 2, 0.0),
        ];

        return ptCorners.Select(ptP => RotateAround(ptC + ptP, ptC, dRotRad)).ToList();
    }

    // --- Internals ---

    private static double SideDistance(Vector3d ptP, ref (bool Inside, double Offset, Vector3d Normal) st) =>
        st.Inside ? st.Offset - Dot(ptP, st.Normal) : Dot(ptP, st.Normal) - st.Offset;
}
