namespace JalteTia.Core.Geometry;

/// <summary>
/// NURBS evaluation (Boor) — used only to build LWPOLYLINE *approximations* of spline edges
/// (draft feed / measuring). JalteTia shapes hold line/arc chains and the spline stays the
/// DXF passthrough, so the polyline is derived, never a second source of truth.
/// </summary>
public static class NurbsCurve
{
    /// <summary>Tessellate a (rational) NURBS into a dense polyline. <paramref name="segmentsPerSpan"/>
    /// samples per knot span.</summary>
    public static List<Vector3d> Tessellate (
        int degree,
        IReadOnlyList<Vector3d> controlPoints,
        IReadOnlyList<double> knots,
        IReadOnlyList<double>? weights,
        int segmentsPerSpan = 8
    )
    {
        var result = new List<Vector3d>();
        int n = controlPoints.Count;
        if (n == 0) return result;
        // A valid clamped or unclamped curve needs n + degree + 1 knots and more control points
        // than its degree; anything else is returned as its control polygon.
        if (degree < 1 || n <= degree || knots.Count != n + degree + 1)
        {
            // degenerate — fall back to the control polygon
            result.AddRange(controlPoints);
            return result;
        }

        // Weights are used only when there is one per control point and at least one differs from
        // 1, so all-unit weights take the cheaper non-rational path.
        bool hasWeights = weights is not null && weights.Count == n && weights.Any(w => Math.Abs(w - 1.0) > 1e-12);
        // The valid parameter range runs from knots[degree] to knots[n]; knots outside it only
        // shape the end spans.
        double uStart = knots[degree], uEnd = knots[n];
        for (int span = degree; span < n; span++)
        {
            double u0 = knots[span], u1 = knots[span + 1];
            // Zero-length spans from repeated knots add no geometry and are skipped, so doubled
            // knots do not produce duplicate samples.
            if (u1 - u0 <= 1e-14) continue;
            for (int s = 0; s < segmentsPerSpan; s++)
            {
                // Each span samples its start only; the next span's start or the final evaluation
                // supplies the end, keeping joints free of duplicates.
                double u = u0 + (u1 - u0) * s / segmentsPerSpan;
                result.Add(Evaluate(degree, controlPoints, knots, hasWeights ? weights : null, span, u));
            }
        }

        // The end parameter is evaluated once in the last non-degenerate span so the curve closes
        // exactly on its final point.
        result.Add(Evaluate(degree, controlPoints, knots, hasWeights ? weights : null, FindSpan(n, degree, uEnd, knots), uEnd));
        // When every span was degenerate only the end point exists; prepending the start keeps at
        // least two points for a drawable polyline.
        if (result.Count == 1) result.Insert(0, Evaluate(degree, controlPoints, knots, hasWeights ? weights : null, FindSpan(n, degree, uStart, knots), uStart));
        return result;
    }

    /// <summary>Knot span containing <paramref name="u"/> (the last non-degenerate span at the end).</summary>
    private static int FindSpan (int n, int degree, double u, IReadOnlyList<double> knots)
    {
        // At u == knots[n] a binary search would land past the last span; walking back over
        // repeated end knots picks the last span with length.
        if (u >= knots[n])
        {
            int span = n - 1;
            while (span > degree && knots[span] >= knots[span + 1]) span--;
            return span;
        }
        int lo = degree, hi = n;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (u < knots[mid]) hi = mid;
            else lo = mid;
        }
        return lo;
    }

    /// <summary>De Boor evaluation at span <paramref name="span"/>, parameter <paramref name="u"/>.</summary>
    private static Vector3d Evaluate (
        int degree,
        IReadOnlyList<Vector3d> controlPoints,
        IReadOnlyList<double> knots,
        IReadOnlyList<double>? weights,
        int span,
        double u
    )
    {
        Span<double> x = stackalloc double[degree + 1], y = stackalloc double[degree + 1], z = stackalloc double[degree + 1], w = stackalloc double[degree + 1];
        for (int j = 0; j <= degree; j++)
        {
            // The clamp keeps indices in range if a caller passes a span at the edge of the valid
            // range.
            int index = Math.Clamp(j + span - degree, 0, controlPoints.Count - 1);
            double wj = weights is not null ? weights[index] : 1.0;
            x[j] = controlPoints[index].X * wj;
            y[j] = controlPoints[index].Y * wj;
            z[j] = controlPoints[index].Z * wj;
            w[j] = wj;
        }

        for (int level = 1; level <= degree; level++)
            for (int j = degree; j >= level; j--)
            {
                int i = j + span - degree;
                double span2 = knots[i + degree - level + 1] - knots[i];
                // A repeated knot gives a zero denominator; a blend factor of 0 keeps the earlier
                // point instead of dividing by zero.
                double a = span2 <= 1e-300 ? 0.0 : (u - knots[i]) / span2;
                x[j] = (1 - a) * x[j - 1] + a * x[j];
                y[j] = (1 - a) * y[j - 1] + a * y[j];
                z[j] = (1 - a) * z[j - 1] + a * z[j];
                w[j] = (1 - a) * w[j - 1] + a * w[j];
            }

        // Homogeneous coordinates are divided by the blended weight; a zero weight falls back to 1
        // so the point stays finite.
        double ww = Math.Abs(w[degree]) < 1e-300 ? 1.0 : w[degree];
        return new Vector3d(x[degree] / ww, y[degree] / ww, z[degree] / ww);
    }

    /// <summary>AutoCAD fit-data → polyline: >= 3 fit points interpolate as a C1
    /// Catmull-Rom spline (a spline edge *through* its recorded points — drawn and measured
    /// against the polyline); fewer points are returned as recorded.</summary>
    public static List<Vector3d> InterpolateFitPoints (IReadOnlyList<Vector3d> fit, bool closed, int segmentsPerSpan = 8)
    {
        var result = new List<Vector3d>();
        int count = fit.Count;
        if (count < 3)
        {
            result.AddRange(fit);
            return result;
        }

        // Closed curves wrap indices, e.g. with 4 points Pt(-1) is fit[3]; open curves repeat the
        // end points as phantom neighbours.
        Vector3d Pt (int i) => fit[closed ? (i % count + count) % count : Math.Clamp(i, 0, count - 1)];
        // A closed curve adds one span from the last fit point back to the first.
        int spans = closed ? count : count - 1;
        for (int i = 0; i < spans; i++)
        {
            Vector3d p0 = Pt(i - 1), p1 = Pt(i), p2 = Pt(i + 1), p3 = Pt(i + 2);
            for (int s = 0; s < segmentsPerSpan; s++) result.Add(CatmullRom(p0, p1, p2, p3, (double) s / segmentsPerSpan));
        }
        result.Add(closed ? fit[0] : fit[count - 1]);
        return result;
    }

    /// <summary>Centripetal (alpha = 0.5) Catmull-Rom over t in [t1, t2] — passes exactly
    /// through p1 and p2, which keeps the polyline faithful to the recorded fit points.</summary>
    private static Vector3d CatmullRom (Vector3d p0, Vector3d p1, Vector3d p2, Vector3d p3, double f)
    {
        // Knot spacing is the square root of chord length; the 1e-9 floor stops coincident points
        // giving zero-width intervals and division by zero.
        static double KnotStep (double t, Vector3d a, Vector3d b) => t + Math.Max(Math.Sqrt(Vector3d.Distance(a, b)), 1e-9);

        double t0 = 0, t1 = KnotStep(t0, p0, p1), t2 = KnotStep(t1, p1, p2), t3 = KnotStep(t2, p2, p3);
        double t = t1 + (t2 - t1) * f;
        var a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        var a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        var a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        var b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        var b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }
}
