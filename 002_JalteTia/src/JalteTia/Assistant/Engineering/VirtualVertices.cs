/*
 * Builds virtual survey vertices from points already in a document: parallel offset lines, line
 * intersections, bearing-and-distance traverses and alignments. Each builder takes VirtualRef
 * inputs (made by RefOf, At or Named) and returns VirtualVertex values whose east and north sigmas
 * come from Propagate, which differentiates the builder's own geometric function numerically.
 * Positions are planar drawing units, and meters are converted with PaperUnits.MetersPerUnit.
 * Create writes vertices as survey points with catalog names, and Place splices them into gleba
 * perimeters. For parallels, Parallel plans the lines, Apply writes points and polylines tagged
 * with "_PAR_PAR" JSON, and Borders and SetLimit read and update that tag.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Vértices virtuais construídos a partir de pontos já levantados: paralelas,
/// interseções, projeções e alinhamentos, com a incerteza de cada vértice
/// propagada pela própria função geométrica que o gera.
/// </summary>
public static class VirtualVertices
{
    /// <summary>
    /// Layer that receives parallel polylines; Apply passes the same text as a literal to
    /// PointSurvey.EnsureLayer.
    /// </summary>
    public const string ParallelLayer = "UMB-PARALELA";

    public const string ParallelRecordName = "UMB_PARALELA";

    /// <summary>Ângulo (graus) abaixo do qual a interseção recebe aviso.</summary>
    public const double NarrowAngleDeg = 15.0;

    /// <summary>Distância (m) até a qual dois pontos são tratados como o mesmo lugar.</summary>
    public const double PlaceToleranceM = 0.01;

    /// <summary>
    /// Numbers in warnings and notes are formatted with the invariant culture, so decimals always
    /// print with a dot whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Adapts Intersect to the array-in, point-out shape Propagate needs, with the four line points
    /// in order a, b, c, d. When the perturbed lines are parallel it returns m[0] instead of null,
    /// so the finite differences always get a value. The angle output is discarded.
    /// </summary>
    internal static JalteTia.Core.Geometry.Vector3d IntersectFourPoints(JalteTia.Core.Geometry.Vector3d[] m) {
        System.Nullable<JalteTia.Core.Geometry.Vector3d> n;
        double o;

        n = Intersect(m[0], m[1], m[2], m[3], out o);
        if (!n.HasValue) {
            return m[0];
        }
        return n.GetValueOrDefault();
    }

    /// <summary>
    /// Drops Z, because every distance and containment test here is planar.
    /// </summary>
    internal static Vector3d Flatten(Vector3d m)
    {
        return new Vector3d(m.X, m.Y, 0.0);
    }

    /// <summary>
    /// The reference keeps the caller's position, flattened, rather than the point's stored
    /// coordinates. Height prefers the ellipsoidal height and falls back to elevation. When SigmaX
    /// or SigmaY is missing, SigmaH is split by √2 so the two components add back to it in
    /// quadrature: SigmaH 0.05 gives 0.0354 for each. A missing SigmaZ becomes 0.
    /// </summary>
    public static VirtualRef RefOf(
        SurveyPoint p,
        JalteTia.Core.Geometry.Vector3d at)
    {
        string r = p.Name;
        JalteTia.Core.Geometry.Vector3d s = new(at.X, at.Y, 0.0);
        double? t = p.EllipsoidalHeight ?? p.Elevation;
        double? sigmaH = p.SigmaH;
        double u = p.SigmaX ?? (sigmaH.HasValue ? sigmaH.GetValueOrDefault() / Math.Sqrt(2d) : 0d);
        double v = p.SigmaY ?? (sigmaH.HasValue ? sigmaH.GetValueOrDefault() / Math.Sqrt(2d) : 0d);
        return new VirtualRef(r, s, t, u, v, p.SigmaZ.GetValueOrDefault());
    }

    public static VirtualRef At(
        Document d,
        JalteTia.Core.Geometry.Vector3d at)
    {
        // The 1 cm tolerance is turned into drawing units: at 0.001 m per unit it becomes 10
        // units. Candidates are filtered by planar distance, and the nearest survives.
        double r = PlaceToleranceM / PaperUnits.MetersPerUnit(d);
        (SurveyPoint Point, Vector3d Position) s = PointSurvey.Points(d)
            .Select((x) => (Point: x.Item2, Position: new Vector3d(x.Item1.InsertPoint.X, x.Item1.InsertPoint.Y, 0.0)))
            .Where(x => Vector3d.Distance(x.Position, new Vector3d(at.X, at.Y, 0.0)) <= r)
            .OrderBy(x => Vector3d.Distance(x.Position, at))
            .FirstOrDefault();
        // When no point lies within tolerance, FirstOrDefault returns the default tuple, whose
        // Point is null.
        SurveyPoint o = s.Point;
        if (o is null) {
            // An unnamed, zero-sigma reference marks a position that is not a surveyed point.
            // Parallel warns on such axis vertices, and empty names are left out of every
            // references list.
            return new VirtualRef(
                string.Empty,
                new JalteTia.Core.Geometry.Vector3d(at.X, at.Y, 0.0),
                null,
                0.0,
                0.0,
                0.0);
        }
        // The matched point's own insert position is used, not the clicked position.
        return RefOf(o, s.Position);
    }

    public static VirtualRef Named(
        Document d,
        string name)
    {
        // The name list is built in the same order as the points, so the index returned by
        // GeoPerimeter.Match maps straight back into p.
        System.Collections.Generic.List<System.ValueTuple<JalteTia.Core.Entities.Insert, JalteTia.Geo.Points.SurveyPoint>> p = PointSurvey.Points(d).ToList();
        System.Collections.Generic.List<string> q = new();
        q.AddRange(p.Select((x) => x.Item2.Name));
        System.Nullable<int> n = GeoPerimeter.Match(new System.Collections.ObjectModel.ReadOnlyCollection<string>(q), name.Trim());
        int r;
        if (n.HasValue) {
            r = n.GetValueOrDefault();
        } else {
            // An unmatched name throws instead of returning an empty reference, so callers get an
            // error rather than a vertex at the origin.
            throw new System.InvalidOperationException("Nenhum vértice com o nome “" + name + "”.");
        }
        int o = r;
        return RefOf(p[o].Item2, new JalteTia.Core.Geometry.Vector3d(p[o].Item1.InsertPoint.X, p[o].Item1.InsertPoint.Y, 0.0));
    }

    /// <summary>
    /// Null heights are skipped, not counted as zero. Heights 10.0, null and 12.0 give 11.0. With
    /// no height at all the result is null, which Parallel and the other builders carry into the
    /// vertex.
    /// </summary>
    public static double? MeanHeight(IEnumerable<VirtualRef> refs)
    {
        List<double> m = refs.Select((x) => x.Height).OfType<double>().ToList();
        if (m.Count != 0) {
            return Math.Round(m.Average(), 3);
        }
        return default(double?);
    }

    /// <summary>
    /// Incerteza da cota média de vértices independentes: √(Σσ²ₕ)/n.
    /// </summary>
    public static double? MeanSigmaH(IReadOnlyList<VirtualRef> refs)
    {
        // Worked example: two references with σ 0.02 give √(0.0004 + 0.0004) / 2 = 0.0141, rounded
        // to 0.014.
        List<VirtualRef> m = refs.Where((x) => x.SigmaH != null).ToList();
        if (m.Count != 0) {
            return Math.Round(Math.Sqrt(m.Sum((x) => x.SigmaH * x.SigmaH)) / m.Count, 3);
        }
        return default(double?);
    }

    /// <summary>
    /// Propaga σE/σN de cada referência pela função geométrica <paramref name="f"/>,
    /// com derivadas por diferenças centrais de 1 mm em leste e em norte.
    /// </summary>
    public static (double E, double N) Propagate(
        Func<JalteTia.Core.Geometry.Vector3d[], JalteTia.Core.Geometry.Vector3d> f,
        IReadOnlyList<VirtualRef> refs,
        double metersPerUnit)
    {
        // The step is 1 mm expressed in drawing units; a non-positive scale falls back to 1 unit.
        // For every reference and each of its two horizontal coordinates, f is evaluated at ±step
        // and the central difference gives the output's sensitivity. Each input coordinate is
        // treated as independent, so squared sensitivity times σ² is summed separately into the E
        // and N totals. For a midpoint of two references with σE 0.02 each, the sensitivities are
        // 0.5, giving √(2·0.25·0.0004) = 0.014.
        JalteTia.Core.Geometry.Vector3d[] m = refs.Select((r) => r.Position).ToArray();
        double n = 0.001 / ((metersPerUnit > 0.0) ? metersPerUnit : 1.0);
        double o = 0.0;
        double p = 0.0;
        for (int q = 0; q < m.Length; q++) {
            JalteTia.Core.Geometry.Vector3d[] array = new JalteTia.Core.Geometry.Vector3d[2]
            {
                new JalteTia.Core.Geometry.Vector3d(n, 0.0, 0.0),
                new JalteTia.Core.Geometry.Vector3d(0.0, n, 0.0)
            };
            foreach (JalteTia.Core.Geometry.Vector3d t in array) {
                // Fresh copies for each perturbation, so only one coordinate of one reference
                // moves and the other inputs stay at their measured positions.
                JalteTia.Core.Geometry.Vector3d[] u = (JalteTia.Core.Geometry.Vector3d[])m.Clone();
                JalteTia.Core.Geometry.Vector3d[] v = (JalteTia.Core.Geometry.Vector3d[])m.Clone();
                u[q] += t;
                v[q] -= t;
                JalteTia.Core.Geometry.Vector3d w = (f(u) - f(v)) * (1.0 / (2.0 * n));
                // The east step is the one with a nonzero X, so it is paired with σE and the north
                // step with σN.
                double x = ((t.X != 0.0) ? refs[q].SigmaE : refs[q].SigmaN);
                o += w.X * w.X * x * x;
                p += w.Y * w.Y * x * x;
            }
        }
        return (Math.Round(Math.Sqrt(o), 3), Math.Round(Math.Sqrt(p), 3));
    }

    /// <summary>
    /// Interseção das retas (a→b) e (c→d) no plano; <paramref name="angleDeg"/>
    /// recebe o ângulo entre elas. Retas paralelas devolvem nulo.
    /// </summary>
    public static System.Nullable<JalteTia.Core.Geometry.Vector3d> Intersect(
        JalteTia.Core.Geometry.Vector3d a,
        JalteTia.Core.Geometry.Vector3d b,
        JalteTia.Core.Geometry.Vector3d c,
        JalteTia.Core.Geometry.Vector3d d,
        out double angleDeg)
    {
        // o is the 2D cross product of the two directions; zero means the lines are parallel. The
        // angle uses |dot|, so it is always between 0 and 90°. Min(1.0) keeps acos defined when
        // rounding pushes the ratio above 1, and the 1E-300 floor avoids dividing by zero for a
        // zero-length direction.
        JalteTia.Core.Geometry.Vector3d m = b - a;
        JalteTia.Core.Geometry.Vector3d n = d - c;
        double o = m.X * n.Y - m.Y * n.X;
        double p = Math.Abs(JalteTia.Core.Geometry.Vector3d.Dot(m, n))
            / Math.Max(1E-300, m.Length * n.Length);
        angleDeg = Math.Acos(Math.Min(1.0, p)) * 180.0 / Math.PI;
        // The parallel test is relative to both lengths, so it behaves the same whatever the
        // drawing scale.
        if (Math.Abs(o) <= 1E-12 * m.Length * n.Length) {
            return null;
        }
        // q is the parameter along a→b, and it is not limited to [0, 1] because the lines are
        // infinite. For a=(0,0), b=(2,0), c=(1,−1), d=(1,1): o = 4, q = 0.5, the result is (1,0)
        // and the angle is 90°.
        double q = ((c.X - a.X) * n.Y - (c.Y - a.Y) * n.X) / o;
        return new JalteTia.Core.Geometry.Vector3d(a.X + m.X * q, a.Y + m.Y * q, 0.0);
    }

    /// <summary>
    /// Unit direction m→n rotated +90°: heading east (1,0) gives (0,1), north, which is the left
    /// side of travel.
    /// </summary>
    private static Vector3d LeftNormal(Vector3d m, Vector3d n)
    {
        Vector3d o = (n - m).Normalize();
        return new Vector3d(-o.Y, o.X, 0.0);
    }

    /// <summary>
    /// Vértice deslocado <paramref name="offset"/> para a esquerda do caminho
    /// <paramref name="prev"/>→<paramref name="p"/>→<paramref name="next"/>,
    /// na bissetriz das duas normais; nas pontas, na normal do único trecho.
    /// </summary>
    public static JalteTia.Core.Geometry.Vector3d OffsetVertex(
        System.Nullable<JalteTia.Core.Geometry.Vector3d> prev,
        JalteTia.Core.Geometry.Vector3d p,
        System.Nullable<JalteTia.Core.Geometry.Vector3d> next,
        double offset)
    {
        // At least one neighbour must be given; with neither, prev.Value throws. A missing
        // neighbour marks an end of an open path, and only the one adjacent segment's normal is
        // used there.
        JalteTia.Core.Geometry.Vector3d m;
        JalteTia.Core.Geometry.Vector3d n;
        if (!prev.HasValue && next.HasValue) {
            m = next.GetValueOrDefault();
            return p + LeftNormal(p, m) * offset;
        }
        if (!next.HasValue && prev.HasValue) {
            n = prev.GetValueOrDefault();
            return p + LeftNormal(n, p) * offset;
        }
        JalteTia.Core.Geometry.Vector3d o = LeftNormal(prev.Value, p);
        JalteTia.Core.Geometry.Vector3d q = LeftNormal(p, next.Value);
        double r = JalteTia.Core.Geometry.Vector3d.Dot(o, q);
        // For interior vertices the miter point is p + (o+q)·offset/(1+r). Its projection on each
        // normal is exactly offset, so it lies on both offset lines. At a 90° corner r = 0 and the
        // point sits offset·√2 from p. When the normals are nearly opposite (r ≈ −1, the path
        // doubles back), the division would explode, so the first normal alone is used.
        if (!(r <= -0.999999999999)) {
            return p + (o + q) * (offset / (1.0 + r));
        }
        return p + o * offset;
    }

    /// <summary>
    /// Perímetros paralelos à linha-base, à esquerda e/ou à direita, opcionalmente
    /// recortados pelo contorno <paramref name="clip"/>.
    /// </summary>
    public static JalteTia.Assistant.Engineering.ParallelResult Parallel(
        Document d,
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef> axis,
        bool closed,
        double? leftM,
        double? rightM,
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef>? clip = null,
        bool chamfer = false,
        double maxMiter = 4.0,
        string confrontante = "",
        string limit = "")
    {
        // Warnings accumulate in n and are returned with the borders rather than thrown. Only a
        // baseline with fewer than 2 vertices is an error.
        double m = PaperUnits.MetersPerUnit(d);
        List<string> n = new();
        if (axis.Count < 2) {
            throw new System.InvalidOperationException("A linha de base precisa de ao menos 2 vértices.");
        }
        foreach (VirtualRef r in axis.Where((x) => x.Name.Length == 0)) {
            n.Add("Vértice da linha de base em E " + r.Position.X.ToString("0.00", Invariant) + ", N " + r.Position.Y.ToString("0.00", Invariant) + " não é um ponto levantado: entra sem incerteza própria.");
        }
        List<JalteTia.Assistant.Engineering.ParallelBorder> o = new();
        (string Side, double? Meters)[] list = new (string Side, double? Meters)[]
        {
            ("Esquerda", leftM),
            ("Direita", rightM)
        };
        // Each side is built only when its distance is given and positive, so a null or zero side
        // is skipped without a warning.
        foreach ((string item2, double? item3) in list) {
            if (!(item3.HasValue && item3.GetValueOrDefault() > 0.0)) {
                continue;
            }
            // Left is a positive offset and right a negative one, both in drawing units: 5 m to
            // the right at 0.001 m per unit gives −5000.
            double num = (item2 == "Esquerda" ? 1 : -1) * item3.Value / m;
            List<OffsetCandidate> list2 = Offset(axis, closed, num, chamfer, maxMiter, n, m);
            List<IReadOnlyList<JalteTia.Assistant.Engineering.VirtualVertex>> list3;
            // A clip contour with fewer than 3 vertices encloses no area, so the whole offset line
            // is kept as one piece, back to its first vertex when the axis is closed.
            if (clip != null && clip.Count >= 3) {
                // Process cuts the offset line into the pieces lying inside the clip contour,
                // adding an intersection vertex at each crossing.
                list3 = Process(list2, axis, closed, num, clip, m);
            } else {
                list3 = new List<IReadOnlyList<VirtualVertex>>
                {
                    list2.Select((x) => x.Vertex).Concat(closed ? [list2[0].Vertex] : []).ToList()
                };
            }
            // Pieces with fewer than 2 vertices cannot form a line and are dropped; a side left
            // with none gets a warning instead of a border.
            List<IReadOnlyList<JalteTia.Assistant.Engineering.VirtualVertex>> list4 = list3.Where((x) => x.Count >= 2).ToList();
            if (list4.Count == 0) {
                n.Add("Deslocamento " + item2 + " sem pontos úteis — não foi gerado.");
                continue;
            }
            // Confrontante and limit are copied onto every vertex with record `with` copies only
            // when at least one of them is non-empty.
            if (confrontante.Length > 0 || limit.Length > 0) {
                list4 = list4
                    .Select((x) => (IReadOnlyList<VirtualVertex>)x.Select((v) => v with
                    {
                        Confrontante = confrontante,
                        Limit = limit
                    }).ToList())
                    .ToList();
            }
            // The border keeps the distance in meters as the user gave it, alongside the
            // sign-aware cardinal direction.
            o.Add(new JalteTia.Assistant.Engineering.ParallelBorder(item2, Cardinal(axis, num), item3.Value, list4));
        }
        return new JalteTia.Assistant.Engineering.ParallelResult(o, n);
    }

    /// <summary>
    /// Sums each segment's left normal weighted by its length, giving the net direction the left
    /// side faces. The sign of offset flips it for the right side. Only consecutive pairs are
    /// summed, so the closing segment of a closed axis does not contribute.
    /// </summary>
    private static string Cardinal(
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef> axis,
        double offset)
    {
        JalteTia.Core.Geometry.Vector3d zero = JalteTia.Core.Geometry.Vector3d.Zero;
        for (int i = 0; i + 1 < axis.Count; i++) {
            zero += LeftNormal(axis[i].Position, axis[i + 1].Position) * JalteTia.Core.Geometry.Vector3d.Distance(axis[i].Position, axis[i + 1].Position);
        }
        zero *= (double)Math.Sign(offset);
        // Atan2(X, Y) gives an azimuth clockwise from north, shifted into [0, 360). An axis from
        // (0,0) to (10,0) gives a sum of (0,10), azimuth 0 and "norte" on the left; on the right
        // it gives (0,−10), azimuth 180 and "sul".
        double num = (Math.Atan2(zero.X, zero.Y) * 180.0 / Math.PI + 360.0) % 360.0;
        string[] array = new string[8] { "norte", "nordeste", "leste", "sudeste", "sul", "sudoeste", "oeste", "noroeste" };
        // Rounds to the nearest 45° sector; 337.5° and above round to 8, which % 8 maps back to
        // "norte".
        return array[(int)Math.Round(num / 45.0) % 8];
    }

    /// <summary>
    /// Axis is the index of the axis vertex the candidate came from. Two consecutive candidates
    /// with the same Axis form a chamfer pair, and Process relies on that to recognise the bevel
    /// segment.
    /// </summary>
    private sealed record OffsetCandidate(
        JalteTia.Assistant.Engineering.VirtualVertex Vertex,
        int Axis,
        bool Chamfer);

    private static List<OffsetCandidate> Offset(
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef> axis,
        bool closed,
        double offset,
        bool chamfer,
        double maxMiter,
        List<string> warnings,
        double metersPerUnit)
    {
        // Produces at least one candidate per axis vertex, in axis order; a chamfered vertex
        // yields two.
        int count = axis.Count;
        List<OffsetCandidate> list = new();
        for (int i = 0; i < count; i++) {
            // On a closed axis the ends wrap around, so every vertex has both neighbours and gets
            // a miter or a chamfer.
            int? prevIndex = i > 0 ? i - 1 : closed ? count - 1 : (int?)null;
            int? nextIndex = i < count - 1 ? i + 1 : closed ? 0 : (int?)null;
            List<JalteTia.Assistant.Engineering.VirtualRef> list2 = new();
            if (prevIndex.HasValue) {
                list2.Add(axis[prevIndex.GetValueOrDefault()]);
            }
            list2.Add(axis[i]);
            if (nextIndex.HasValue) {
                list2.Add(axis[nextIndex.GetValueOrDefault()]);
            }
            // Position of axis[i] inside list2: 1 when a previous neighbour precedes it, otherwise
            // 0.
            int current = prevIndex.HasValue ? 1 : 0;
            // Rebuilds the offset vertex from whatever positions Propagate passes in, so the
            // uncertainty of each neighbour, and not only axis[i], reaches the result.
            Func<Vector3d[], Vector3d> offsetAt = (pts) => OffsetVertex(
                prevIndex.HasValue ? (Vector3d?)pts[0] : null,
                pts[current],
                nextIndex.HasValue ? (Vector3d?)pts[current + 1] : null,
                offset);
            JalteTia.Core.Geometry.Vector3d v2 = offsetAt(list2.Select((x) => x.Position).ToArray());
            // Miter ratio: 1 on a straight run or at an end, √2 at a 90° corner, and √(2/(1+r)) in
            // general. The default limit of 4 is exceeded once the normals differ by more than
            // about 151°.
            double miter = JalteTia.Core.Geometry.Vector3d.Distance(v2, axis[i].Position) / Math.Abs(offset);
            if (miter > maxMiter && prevIndex.HasValue && nextIndex.HasValue) {
                // Without chamfer the warning is recorded and control falls through to the miter
                // vertex below. The reported distance is converted back to meters.
                warnings.Add("Vértice do eixo #" + Name(axis[i]) + ": deslocamento " + (miter * Math.Abs(offset) * metersPerUnit).ToString("0.##", Invariant) + " m — " + (chamfer ? "canto desbastado (bisel)." : "bico contornado:"));
                if (chamfer) {
                    // The first pair (prev, i) gives the end of the incoming offset segment and
                    // the second (i, next) the start of the outgoing one. Both are axis[i] shifted
                    // by that segment's own normal, and both carry Axis = i.
                    foreach ((int start, int end) in new[] { (prevIndex.Value, i), (i, nextIndex.Value) }) {
                        bool isForward = end == i;
                        VirtualRef[] pair = new VirtualRef[2] { axis[start], axis[end] };
                        // isForward selects axis[i] within the pair: pts[1] in (prev, i) and
                        // pts[0] in (i, next).
                        Func<Vector3d[], Vector3d> chamferPoint = (pts) => (isForward ? pts[1] : pts[0]) + LeftNormal(pts[0], pts[1]) * offset;
                        (double n, double o) = Propagate(chamferPoint, pair, metersPerUnit);
                        list.Add(new OffsetCandidate(
                            new VirtualVertex(
                                chamferPoint(pair.Select((x) => x.Position).ToArray()),
                                SigefVertexType.Virtual,
                                "Paralela",
                                axis[i].Height,
                                n,
                                o,
                                axis[i].Height.HasValue ? Math.Round(axis[i].SigmaH, 3) : (double?)null,
                                new SingleItemList<string>(axis[i].Name))
                            {
                                Note = "Paralela"
                            },
                            i,
                            true));
                    }
                    // A chamfered vertex contributes only its two bevel points, never the miter
                    // point.
                    continue;
                }
            }
            (double n2, double o2) = Propagate(offsetAt, list2, metersPerUnit);
            List<string> list3 = new();
            // Empty names are filtered out, so an unsurveyed axis vertex leaves the references
            // list empty.
            list3.AddRange(new string[1] { axis[i].Name }.Where((x) => x.Length > 0));
            list.Add(new OffsetCandidate(
                new VirtualVertex(
                    v2,
                    SigefVertexType.Virtual,
                    "Paralela",
                    axis[i].Height,
                    n2,
                    o2,
                    axis[i].Height.HasValue ? Math.Round(axis[i].SigmaH, 3) : (double?)null,
                    new System.Collections.ObjectModel.ReadOnlyCollection<string>(list3)),
                i,
                false));
        }
        return list;
    }

    /// <summary>
    /// Label used in messages; an unnamed reference is shown by its coordinates to two decimals.
    /// </summary>
    private static string Name(JalteTia.Assistant.Engineering.VirtualRef r)
    {
        if (r.Name.Length <= 0) {
            return "E " + r.Position.X.ToString("0.00", Invariant) + ", N " + r.Position.Y.ToString("0.00", Invariant);
        }
        return r.Name;
    }

    /// <summary>
    /// Recorta a paralela pelo contorno: mantém os trechos que ficam dentro dele,
    /// com um vértice de interseção em cada cruzamento.
    /// </summary>
    private static List<IReadOnlyList<JalteTia.Assistant.Engineering.VirtualVertex>> Process(
        List<OffsetCandidate> off,
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef> axis,
        bool closed,
        double offset,
        IReadOnlyList<JalteTia.Assistant.Engineering.VirtualRef> clip,
        double metersPerUnit)
    {
        // The axis segment (pts[0], pts[1]) is offset and intersected with the clip edge (pts[2],
        // pts[3]). The crossing is computed from axis and clip references rather than from the
        // candidate vertices, so Propagate can push their sigmas into the crossing. Parallel lines
        // fall back to pts[2].
        Func<Vector3d[], Vector3d> offsetIntersection = (pts) =>
            Intersect(
                pts[0] + LeftNormal(pts[0], pts[1]) * offset,
                pts[1] + LeftNormal(pts[0], pts[1]) * offset,
                pts[2],
                pts[3],
                out _) ?? pts[2];
        // The bevel at axis vertex pts[1] joins the offsets of (pts[0], pts[1]) and (pts[1], pts[2]);
        // it is intersected with the clip edge (pts[3], pts[4]).
        Func<Vector3d[], Vector3d> bevelIntersection = (pts) =>
            Intersect(
                pts[1] + LeftNormal(pts[0], pts[1]) * offset,
                pts[1] + LeftNormal(pts[1], pts[2]) * offset,
                pts[3],
                pts[4],
                out _) ?? pts[3];
        List<JalteTia.Core.Geometry.Vector3d> list = clip.Select((r) => r.Position).ToList();
        // Number of offset segments: candidates minus one on an open axis, plus the closing
        // segment back to off[0] on a closed one. Chamfer pairs raise the candidate count above
        // the axis count.
        int num = off.Count + (closed ? 1 : 0) - 1;
        List<bool> list3 = new();
        for (int i = 0; i < off.Count; i++) {
            list3.Add(PolygonContains(list, off[i].Vertex.Position));
        }
        List<IReadOnlyList<JalteTia.Assistant.Engineering.VirtualVertex>> list4 = new();
        List<JalteTia.Assistant.Engineering.VirtualVertex> list5 = new();
        // A piece starts at the first candidate only if that candidate is inside the contour;
        // otherwise it starts at the first crossing.
        if (list3[0]) {
            list5.Add(off[0].Vertex);
        }
        // Each segment between consecutive candidates is tested against every clip edge, and every
        // crossing is stored with its parameter T along the segment.
        for (int j = 0; j < num; j++) {
            OffsetCandidate fvm = off[j];
            OffsetCandidate fvm2 = off[(j + 1) % off.Count];
            List<(double T, JalteTia.Assistant.Engineering.VirtualVertex V)> list6 = new();
            for (int k = 0; k < clip.Count; k++) {
                JalteTia.Assistant.Engineering.VirtualRef r = clip[k];
                JalteTia.Assistant.Engineering.VirtualRef r2 = clip[(k + 1) % clip.Count];
                System.Nullable<double> p = SegmentIntersection(fvm.Vertex.Position, fvm2.Vertex.Position, r.Position, r2.Position);
                if (p.HasValue) {
                    double item = p.GetValueOrDefault();
                    int axis2 = fvm.Axis;
                    // Consecutive candidates share an axis index only for a bevel pair. In that
                    // case the segment between them is the bevel at that axis vertex, built from
                    // the previous, current and next axis vertices.
                    bool bevel = fvm2.Axis == fvm.Axis;
                    // For a plain segment the references are the two axis vertices it offsets. For
                    // a bevel they are the previous, current and next axis vertices, as
                    // bevelIntersection expects, followed by the two clip-edge ends.
                    int num2 = bevel ? (fvm.Axis + 1) % axis.Count : fvm2.Axis;
                    List<JalteTia.Assistant.Engineering.VirtualRef> list7 = bevel
                        ? new List<JalteTia.Assistant.Engineering.VirtualRef> { axis[(axis2 - 1 + axis.Count) % axis.Count], axis[axis2], axis[num2], r, r2 }
                        : new List<JalteTia.Assistant.Engineering.VirtualRef> { axis[axis2], axis[num2], r, r2 };
                    Func<Vector3d[], Vector3d> crossing = bevel ? bevelIntersection : offsetIntersection;
                    JalteTia.Core.Geometry.Vector3d v2 = crossing(list7.Select((y) => y.Position).ToArray());
                    (double n, double o) = Propagate(crossing, list7, metersPerUnit);
                    // The conditioning angle is measured against the clip edge using the bevel
                    // segment itself, or the axis segment, which is parallel to its offset.
                    Intersect(bevel ? fvm.Vertex.Position : list7[0].Position, bevel ? fvm2.Vertex.Position : list7[1].Position, r.Position, r2.Position, out double angle);
                    List<string> list8 = new();
                    list8.AddRange(list7.Select((x) => x.Name).Where((x) => x.Length > 0));
                    // Height and height sigma are averaged over every reference used, clip
                    // vertices included; a sharp crossing gets a warning note.
                    list6.Add((item, new JalteTia.Assistant.Engineering.VirtualVertex(v2, SigefVertexType.Virtual, "Interseção da paralela", MeanHeight(list7), n, o, MeanSigmaH(list7), new System.Collections.ObjectModel.ReadOnlyCollection<string>(list8))
                    {
                        Note = angle < NarrowAngleDeg
                            ? "Ângulo de " + angle.ToString("0.##", Invariant) + "° entre as retas: interseção mal condicionada."
                            : string.Empty
                    }));
                }
            }
            // Crossings are taken in order along the segment. Each one closes the current piece,
            // which is kept only if the midpoint of its last stretch is inside the contour, and
            // then a new piece starts at the crossing. Example: candidates outside and crossings
            // at T 0.3 and 0.7 give one kept piece [X1, X2].
            foreach (var item3 in list6.OrderBy((x) => x.T)) {
                JalteTia.Assistant.Engineering.VirtualVertex item4 = item3.V;
                list5.Add(item4);
                if (list5.Count >= 2 && PolygonContains(list, (list5[list5.Count - 1].Position + list5[list5.Count - 2].Position) * 0.5)) {
                    list4.Add(list5);
                }
                list5 = new List<VirtualVertex> { item4 };
            }
            // An inside candidate extends the open piece; on a closed axis the last segment ends
            // at off[0], so the piece returns to its start.
            if (PolygonContains(list, fvm2.Vertex.Position) && (j + 1 < off.Count || closed)) {
                list5.Add(fvm2.Vertex);
            }
        }
        // The trailing piece is kept under the same midpoint-inside test.
        if (list5.Count >= 2 && PolygonContains(list, (list5[list5.Count - 1].Position + list5[list5.Count - 2].Position) * 0.5)) {
            list4.Add(list5);
        }
        // A vertex equal (by record equality) to the one before it is dropped, for example a
        // crossing equal to an adjacent candidate; the closing vertex of a closed piece stays.
        return list4.Select((x) => (IReadOnlyList<VirtualVertex>)x.Where((v, i) => i == 0 || v != x[i - 1]).ToList()).ToList();
    }

    /// <summary>
    /// Parâmetro T do cruzamento do segmento (a→b), estritamente entre as pontas,
    /// com o segmento (c→d), pontas incluídas.
    /// </summary>
    private static System.Nullable<double> SegmentIntersection(
        JalteTia.Core.Geometry.Vector3d a,
        JalteTia.Core.Geometry.Vector3d b,
        JalteTia.Core.Geometry.Vector3d c,
        JalteTia.Core.Geometry.Vector3d d)
    {
        // Uses the same cross-product formula as Intersect, with a fixed 1E-15 threshold for
        // parallel segments.
        JalteTia.Core.Geometry.Vector3d m = b - a;
        JalteTia.Core.Geometry.Vector3d n = d - c;
        double o = m.X * n.Y - m.Y * n.X;
        if (Math.Abs(o) < 1E-15) {
            return null;
        }
        double p = ((c.X - a.X) * n.Y - (c.Y - a.Y) * n.X) / o;
        double q = ((c.X - a.X) * m.Y - (c.Y - a.Y) * m.X) / o;
        // p must lie strictly inside (0, 1) on a→b, so crossings at its own ends are not counted,
        // while q may touch c or d. For a→b from (0,0) to (2,0) and c→d from (1,−1) to (1,1), p =
        // 0.5 and q = 0.5.
        if (!(p > 1E-12) || !(p < 0.999999999999) || !(q >= 0.0) || !(q <= 1.0)) {
            return null;
        }
        return p;
    }

    private static bool PolygonContains(
        IReadOnlyList<JalteTia.Core.Geometry.Vector3d> ring,
        JalteTia.Core.Geometry.Vector3d m)
    {
        // Even-odd ray casting toward +X: each ring edge that straddles the horizontal line
        // through m and crosses it to the right toggles the flag. A point exactly on the boundary
        // may come out either way.
        bool flag = false;
        int n = 0;
        int l = ring.Count - 1;
        while (n < ring.Count) {
            JalteTia.Core.Geometry.Vector3d r = ring[n];
            JalteTia.Core.Geometry.Vector3d v = ring[l];
            // The straddle test guarantees v.Y ≠ r.Y, so the division never hits zero.
            if (r.Y > m.Y != v.Y > m.Y && m.X < (v.X - r.X) * (m.Y - r.Y) / (v.Y - r.Y) + r.X) {
                flag = !flag;
            }
            // l trails n by one, so each pass tests the edge from the previous vertex to the
            // current one, starting with the closing edge.
            l = n++;
        }
        return flag;
    }

    /// <summary>Vértice na interseção das retas (a→b) e (c→e), com o ângulo entre elas.</summary>
    public static (VirtualVertex Vertex, double AngleDeg) Intersection(
        Document d,
        VirtualRef a,
        VirtualRef b,
        VirtualRef c,
        VirtualRef e)
    {
        VirtualRef[] m = new VirtualRef[4] { a, b, c, e };
        // The vertex uses the exact intersection, while Propagate reuses IntersectFourPoints on
        // the same four references for the sigmas.
        System.Nullable<Vector3d> r = Intersect(a.Position, b.Position, c.Position, e.Position, out double n);
        Vector3d o;
        if (r.HasValue) {
            o = r.GetValueOrDefault();
        } else {
            throw new System.InvalidOperationException("As retas " + Name(a) + "–" + Name(b) + " e " + Name(c) + "–" + Name(e) + " são paralelas: não se cruzam.");
        }
        (double p, double q) = Propagate(IntersectFourPoints, m, PaperUnits.MetersPerUnit(d));
        List<string> names = new();
        // Only named references are listed, so Place recognises an intersection only when all four
        // references are surveyed points.
        names.AddRange(m.Select((x) => x.Name).Where((x) => x.Length > 0));
        // The method text is shared with the clipped parallel crossings, and Place treats both
        // kinds alike.
        VirtualVertex vertex = new VirtualVertex(o, SigefVertexType.Virtual, "Interseção da paralela", MeanHeight(m), p, q, MeanSigmaH(m), new System.Collections.ObjectModel.ReadOnlyCollection<string>(names))
        {
            Note = n < NarrowAngleDeg
                ? "Ângulo de " + n.ToString("0.##", Invariant) + "° entre as retas: interseção mal condicionada."
                : string.Empty
        };
        return (vertex, n);
    }

    /// <summary>Todos os cruzamentos entre duas linhas de referências, sem repetir posição.</summary>
    public static List<VirtualVertex> IntersectAll(
        Document d,
        IReadOnlyList<VirtualRef> line,
        bool lineClosed,
        IReadOnlyList<VirtualRef> other,
        bool otherClosed)
    {
        List<VirtualVertex> n = new();
        // Crossings closer than 1 mm are treated as the same position, so a crossing found from
        // two adjacent segments is kept once.
        double tolerance = 0.001 / PaperUnits.MetersPerUnit(d);
        // An open line contributes one segment fewer than its vertex count; a closed one also
        // contributes the closing segment.
        for (int o = 0; o < line.Count - (!lineClosed ? 1 : 0); o++) {
            for (int p = 0; p < other.Count - (!otherClosed ? 1 : 0); p++) {
                VirtualRef r = line[o];
                VirtualRef s = line[(o + 1) % line.Count];
                VirtualRef t = other[p];
                VirtualRef u = other[(p + 1) % other.Count];
                // SegmentIntersection only screens for an actual crossing; the vertex itself comes
                // from Intersection on the same four references.
                if (SegmentIntersection(r.Position, s.Position, t.Position, u.Position).HasValue) {
                    VirtualVertex vertex = Intersection(d, r, s, t, u).Vertex;
                    if (!n.Any((x) => Vector3d.Distance(x.Position, vertex.Position) <= tolerance)) {
                        n.Add(vertex);
                    }
                }
            }
        }
        return n;
    }

    /// <summary>
    /// Azimute (graus) a partir de um rumo por quadrante ("N 45 30 E", "SO 12°")
    /// ou de um azimute em graus, minutos e segundos.
    /// </summary>
    public static double ParseBearing(string text)
    {
        // Input is normalised to upper case with commas as decimal points. E/L and W/O are both
        // accepted for east and west.
        string m = text.Trim().ToUpperInvariant().Replace(',', '.');
        // Two quadrant forms are recognised: hemisphere, angle, side ("N 45 30 E"), or hemisphere
        // and side first ("NE 45 30").
        Match n = Regex.Match(m, @"^([NS])\s*([0-9.°'""\s]+?)\s*([EWLO])$");
        Match o = Regex.Match(m, @"^([NS][EWLO])\s*([0-9.°'""\s]+)$");
        if (n.Success || o.Success) {
            string p = n.Success ? n.Groups[1].Value : o.Groups[1].Value.Substring(0, 1);
            string q = n.Success ? n.Groups[3].Value : o.Groups[1].Value.Substring(1);
            double r = ParseAngle(n.Success ? n.Groups[2].Value : o.Groups[2].Value);
            bool east = q == "E" || q == "L";
            // Quadrant to azimuth: N…E is r, N…W is 360 − r, S…E is 180 − r and S…W is 180 + r. "S
            // 30 W" gives 210 and "SO 12°" gives 192.
            if (p == "N") {
                return east ? r : 360.0 - r;
            }
            if (p == "S") {
                return east ? 180.0 - r : 180.0 + r;
            }
            return 360.0 - r;
        }
        // Anything else is read as a plain azimuth in degrees, minutes and seconds.
        return ParseAngle(m);
    }

    private static double ParseAngle(string m)
    {
        // Every run of characters other than digits and dots separates numbers, so "12°30'36\""
        // gives 12, 30 and 36, which is 12.51°. Numbers after the third are ignored, and a piece
        // like "1.2.3" makes double.Parse throw.
        List<double> n = Regex.Split(m.Trim(), @"[^0-9.]+")
            .Where((x) => x.Length > 0)
            .Select((x) => double.Parse(x, Invariant))
            .ToList();
        if (n.Count == 0) {
            throw new System.FormatException("Ângulo inválido: “" + m + "”.");
        }
        return n[0] + n.ElementAtOrDefault(1) / 60.0 + n.ElementAtOrDefault(2) / 3600.0;
    }

    /// <summary>
    /// Poligonal por rumos e distâncias a partir de <paramref name="start"/>; com
    /// <paramref name="closes"/>, devolve também o erro de fechamento linear e angular.
    /// </summary>
    public static ProjectionResult Projection(
        Document d,
        VirtualRef start,
        IReadOnlyList<(double AzimuthDeg, double DistanceM)> legs,
        string justification,
        bool closes)
    {
        // A projection needs a written justification, which is stored on every vertex it produces.
        if (string.IsNullOrWhiteSpace(justification)) {
            throw new System.InvalidOperationException("Informe a justificativa da projeção.");
        }
        double n = PaperUnits.MetersPerUnit(d);
        Vector3d o = start.Position;
        List<Vector3d> p = new();
        double q = 0.0;
        // Azimuths run clockwise from north, so east is sin and north is cos. Each leg is
        // converted from meters to drawing units and added to the running position; q keeps the
        // total length in meters.
        foreach ((double v, double w) in legs) {
            double x = v * Math.PI / 180.0;
            o += new Vector3d(Math.Sin(x), Math.Cos(x), 0.0) * (w / n);
            q += w;
            p.Add(o);
        }
        double? r = null;
        double? s = null;
        // For a closed traverse the last point should coincide with the start. Its distance from
        // the start, in meters, is the linear misclosure, and the point is dropped.
        if (closes && p.Count >= 2) {
            r = Vector3d.Distance(p[p.Count - 1], start.Position) * n;
            p.RemoveAt(p.Count - 1);
            double y = 0.0;
            // Turns between consecutive legs, wrapping to the first, are normalised into [−180,
            // 180). Their sum is ±360 for a closed figure, so the remainder in arc seconds is the
            // angular misclosure. Legs 0, 90, 180 and 270 give turns 90, 90, 90 and 90, a sum of
            // 360 and an error of 0.
            for (int z = 0; z < legs.Count; z++) {
                double turn = legs[(z + 1) % legs.Count].AzimuthDeg - legs[z].AzimuthDeg;
                turn = (turn % 360.0 + 540.0) % 360.0 - 180.0;
                y += turn;
            }
            s = Math.Round((Math.Abs(y) - 360.0) * 3600.0, 1);
        }
        List<VirtualVertex> t = p.Select((point) =>
        {
            List<string> names = new();
            names.AddRange(new string[1] { start.Name }.Where((x) => x.Length > 0));
            // Projected vertices take the start's height and zero sigmas; the start's own
            // uncertainty is not propagated into them.
            return new VirtualVertex(point, SigefVertexType.Virtual, "Projeção", start.Height, 0.0, 0.0, start.Height.HasValue ? 0.0 : (double?)null, new System.Collections.ObjectModel.ReadOnlyCollection<string>(names))
            {
                Justification = justification.Trim()
            };
        }).ToList();
        return new ProjectionResult(t, r, s, q);
    }

    /// <summary>
    /// Vértice a <paramref name="distanceM"/> de <paramref name="from"/> na direção de
    /// <paramref name="toward"/>; <paramref name="sigmaDistanceM"/> soma a incerteza da medida.
    /// </summary>
    public static VirtualVertex Alignment(
        Document d,
        VirtualRef from,
        VirtualRef toward,
        double distanceM,
        SigefVertexType type,
        double sigmaDistanceM = 0.0)
    {
        // Only monument and point types are allowed.
        if (type is not (SigefVertexType.Monument or SigefVertexType.Point)) {
            throw new System.InvalidOperationException("O alinhamento só gera vértices do tipo M ou P.");
        }
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        VirtualRef[] n = new VirtualRef[2] { from, toward };
        // The distance is laid off along the unit direction from→toward in drawing units, so the
        // toward point fixes the direction only.
        Func<Vector3d[], Vector3d> alignedPoint = (pts) => pts[0] + (pts[1] - pts[0]).Normalize() * (distanceM / metersPerUnit);
        Vector3d o = alignedPoint(new Vector3d[2] { from.Position, toward.Position });
        (double p, double q) = Propagate(alignedPoint, n, metersPerUnit);
        // The distance sigma acts along the line, so it is split by the direction's components.
        // Heading due east with σd 0.02 and σE 0.01 gives √(0.0001 + 0.0004) = 0.022 for E, and N
        // is unchanged.
        if (sigmaDistanceM > 0.0) {
            Vector3d s = (toward.Position - from.Position).Normalize();
            p = Math.Round(Math.Sqrt(p * p + s.X * s.X * sigmaDistanceM * sigmaDistanceM), 3);
            q = Math.Round(Math.Sqrt(q * q + s.Y * s.Y * sigmaDistanceM * sigmaDistanceM), 3);
        }
        List<string> names = new();
        names.AddRange(n.Select((x) => x.Name).Where((x) => x.Length > 0));
        return new VirtualVertex(o, type, "Alinhamento", MeanHeight(n), p, q, MeanSigmaH(n), new System.Collections.ObjectModel.ReadOnlyCollection<string>(names));
    }

    /// <summary>
    /// Grava cada vértice como ponto levantado, com nome no catálogo SIGEF; um vértice
    /// que cai sobre ponto existente (ou já criado) reaproveita o ponto.
    /// </summary>
    public static List<JalteTia.Assistant.Engineering.VirtualCreated> Create(
        JalteTia.Editor.EditorSession s,
        JalteTia.Core.Model.Editing.Transaction tr,
        IEnumerable<JalteTia.Assistant.Engineering.VirtualVertex> vertices)
    {
        Document document = s.Document;
        double value = PaperUnits.MetersPerUnit(document);
        // Vertices within 1 mm of an existing or newly created point reuse it instead of adding a
        // duplicate.
        double r = 0.001 / value;
        (string credential, string separator, int digits) = Naming(document);
        HashSet<string> names = PointSurvey.Names(document);
        List<(Insert Insert, SurveyPoint Point, Vector3d Position)> source = PointSurvey.Points(document)
            .Select((x) => (Insert: x.Item1, Point: x.Item2, Position: new Vector3d(x.Item1.InsertPoint.X, x.Item1.InsertPoint.Y, 0.0)))
            .ToList();
        Dictionary<JalteTia.Geo.Points.SigefVertexType, int> nextByType = new();
        GeoToLatLong? geoToLatLong = GeoSgl.Converter(document);
        List<JalteTia.Assistant.Engineering.VirtualCreated> list = new();

        // On the first request for a type, serials of existing names with that type and the same
        // credential (case-insensitive) are scanned. The next one is the maximum plus one, or the
        // catalog's preset start if none exist. Later requests count on from the cached value.
        int NextSerial(SigefVertexType type)
        {
            if (!nextByType.TryGetValue(type, out int serial)) {
                List<int> serials = names
                    .Select(SigefCatalog.ParseId)
                    .Where((x) => x.HasValue && x.Value.Item2 == type && string.Equals(x.Value.Item1, credential, StringComparison.OrdinalIgnoreCase))
                    .Select((x) => x!.Value.Item3)
                    .ToList();
                serial = serials.Count > 0 ? serials.Max() + 1 : SigefCatalog.PresetStarts[type];
            }
            nextByType[type] = serial + 1;
            return serial;
        }

        foreach (JalteTia.Assistant.Engineering.VirtualVertex vertice in vertices) {
            (Insert Insert, SurveyPoint Point, Vector3d Position) item = source.FirstOrDefault((x) => JalteTia.Core.Geometry.Vector3d.Distance(x.Position, vertice.Position) <= r);
            // A vertex on an existing point returns that point's name and insert, and nothing is
            // written.
            if (item.Insert is not null)
            {
                list.Add(new JalteTia.Assistant.Engineering.VirtualCreated(item.Point.Name, vertice, item.Insert));
                continue;
            }
            // A vertex matching one created earlier in this call shares its point, with the new
            // vertex attached through a `with` copy.
            JalteTia.Assistant.Engineering.VirtualCreated? matching = list.FirstOrDefault((x) => JalteTia.Core.Geometry.Vector3d.Distance(new Vector3d(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, 0.0), vertice.Position) <= r);
            if (matching is not null)
            {
                list.Add(matching with { Vertex = vertice });
                continue;
            }
            string name;
            // Serials are drawn until the composed name is free, and the new name is added to the
            // set so later vertices skip it.
            do
            {
                name = JalteTia.Geo.Points.SigefCatalog.ComposeId(credential, vertice.Type, NextSerial(vertice.Type), digits, separator);
            }
            while (names.Contains(name));
            names.Add(name);
            System.Nullable<double> latitude = default(System.Nullable<double>);
            System.Nullable<double> longitude = default(System.Nullable<double>);
            // Latitude and longitude are filled only when the document has a geographic converter.
            if (geoToLatLong is not null)
            {
                System.ValueTuple<double, double> ll = geoToLatLong(vertice.Position);
                latitude = ll.Item1;
                longitude = ll.Item2;
            }
            Dictionary<string, string> data = new();
            if (vertice.References.Count > 0)
            {
                data["references"] = string.Join(", ", vertice.References);
            }
            if (vertice.Justification.Length > 0)
            {
                data["justification"] = vertice.Justification;
            }
            if (vertice.Note.Length > 0)
            {
                data["note"] = vertice.Note;
            }

            // East and North are stored in meters, converted from drawing units. The single vertex
            // height fills both elevation and ellipsoidal height.
            SurveyPoint point = new SurveyPoint
            {
                Name = name,
                VertexType = vertice.Type,
                Method = vertice.Method,
                East = vertice.Position.X * value,
                North = vertice.Position.Y * value,
                Latitude = latitude,
                Longitude = longitude,
                Elevation = vertice.Height,
                EllipsoidalHeight = vertice.Height,
                SigmaX = vertice.SigmaE,
                SigmaY = vertice.SigmaN,
                SigmaZ = vertice.SigmaH,
                Confrontante = vertice.Confrontante,
                Limit = vertice.Limit,
                Description = JalteTia.Geo.Points.SigefCatalog.Method(vertice.Method).Description,
                Equipment = "Calculado a partir dos vértices de referência",
                ImportedAt = System.DateTimeOffset.UtcNow,
                Metadata = data,
            };
            Insert insert = PointSurvey.AddPoint(s, tr, point, vertice.Position);
            list.Add(new JalteTia.Assistant.Engineering.VirtualCreated(name, vertice, insert));
        }
        return list;
    }

    /// <summary>
    /// Insere os pontos criados nos perímetros das glebas: sobre um lado quando
    /// caem nele, ou na aresta que as suas referências indicam, desde que o
    /// perímetro continue sem autointerseção.
    /// </summary>
    public static List<VirtualPlaced> Place(
        EditorSession s,
        Transaction tr,
        IReadOnlyList<VirtualCreated> created)
    {
        // Works at the same 1 cm tolerance as At. Only created entries with an insert are placed,
        // each name once, case-insensitively.
        Document document = s.Document;
        double tolerance = PlaceToleranceM / PaperUnits.MetersPerUnit(document);
        List<VirtualCreated> pending = created
            .Where((x) => x.Insert is not null)
            .DistinctBy((x) => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<VirtualPlaced> placed = new();
        List<GeoGleba> glebas = GeoGlebas.All(document);
        if (pending.Count == 0 || glebas.Count == 0) {
            return placed;
        }
        // Name to flattened position for every survey point; the first point with a name wins.
        Dictionary<string, Vector3d> positions = new(StringComparer.OrdinalIgnoreCase);
        foreach ((Insert insert, SurveyPoint surveyPoint) in PointSurvey.Points(document)) {
            positions.TryAdd(surveyPoint.Name, Flatten(insert.InsertPoint));
        }
        GeoState? state = null;
        List<Vector3d> ring = new();

        // Index of the perimeter vertex bound to the named point in the gleba being processed.
        // Empty names never match, and state must already be set.
        int? VertexIndex(string name)
        {
            if (name.Length != 0) {
                return state!.Vertices.FirstOrDefault((v) => string.Equals(v.Point?.Name, name, StringComparison.OrdinalIgnoreCase))?.Index;
            }
            return null;
        }

        // Tries the insertion on a copy of the ring and accepts it only when the perimeter stays
        // free of self-intersections.
        bool FitsAfter(int edge, IReadOnlyList<Vector3d> points)
        {
            List<Vector3d> candidate = ring.ToList();
            candidate.InsertRange(edge + 1, points);
            return PerimeterMath.SelfIntersections(candidate).Count == 0;
        }

        foreach (GeoGleba gleba in glebas) {
            state = GeoPerimeter.Read(document, gleba.Polyline);
            if (state == null) {
                continue;
            }
            ring = state.Vertices.Select((v) => v.Position).ToList();
            int count = ring.Count;
            List<(int Edge, double Order, VirtualCreated Created, bool OnSide)> inserts = new();
            List<(VirtualCreated Created, Vector3d Position)> loose = new();
            foreach (VirtualCreated c in pending) {
                Vector3d point = Flatten(c.Insert.InsertPoint);
                // Points already on a perimeter vertex need no insertion.
                if (ring.Any((v) => Vector3d.Distance(v, point) <= tolerance)) {
                    continue;
                }
                (int, double)? hit = GhostNotch(ring, point, tolerance);
                if (hit.HasValue) {
                    inserts.Add((hit.Value.Item1, hit.Value.Item2, c, true));
                } else {
                    loose.Add((c, point));
                }
            }
            HashSet<int> used = inserts.Select((x) => x.Edge).ToHashSet();
            foreach ((VirtualCreated c, Vector3d point) in loose.Where((x) => x.Created.Vertex.Method == "Interseção da paralela" || x.Created.Vertex.Method == "Alinhamento")) {
                IReadOnlyList<string> refs = c.Vertex.References;
                int? edge = null;
                // An alignment past its toward vertex (positive dot along from→toward) extends the
                // side from→toward. If from→toward runs forward on the ring, the point goes after
                // toward. If it runs backward, it goes after the vertex before toward, between
                // that vertex and toward.
                if (c.Vertex.Method == "Alinhamento" && refs.Count == 2
                    && VertexIndex(refs[0]) is int fromIndex
                    && VertexIndex(refs[1]) is int towardIndex
                    && Vector3d.Dot(point - ring[towardIndex], ring[towardIndex] - ring[fromIndex]) > 0.0) {
                    edge = (fromIndex + 1) % count == towardIndex ? towardIndex
                        : (towardIndex + 1) % count == fromIndex ? (towardIndex - 1 + count) % count
                        : (int?)null;
                } else if (c.Vertex.Method == "Interseção da paralela" && refs.Count == 4 && refs.All(positions.ContainsKey)
                    && LineRingHit(positions[refs[0]], positions[refs[1]], point) is int firstEnd
                    && LineRingHit(positions[refs[2]], positions[refs[3]], point) is int secondEnd
                    && VertexIndex(refs[firstEnd]) is int firstIndex
                    && VertexIndex(refs[2 + secondEnd]) is int secondIndex) {
                    edge = (firstIndex + 1) % count == secondIndex ? firstIndex
                        : (secondIndex + 1) % count == firstIndex ? secondIndex
                        : (int?)null;
                }
                // Each edge takes at most one such point, and only if the perimeter stays simple.
                if (edge is int e && !used.Contains(e) && FitsAfter(e, new SingleItemList<Vector3d>(point))) {
                    inserts.Add((e, 0.0, c, false));
                    used.Add(e);
                }
            }
            // Projected points are grouped by their single reference vertex and inserted as a
            // chain, either after the anchor or, reversed, before it.
            foreach (IGrouping<string, (VirtualCreated Created, Vector3d Position)> group in loose
                .Where((x) => x.Created.Vertex.Method == "Projeção" && x.Created.Vertex.References.Count == 1)
                .GroupBy((x) => x.Created.Vertex.References[0], StringComparer.OrdinalIgnoreCase)) {
                if (VertexIndex(group.Key) is not int anchor) {
                    continue;
                }
                List<Vector3d> chain = group.Select((x) => x.Position).ToList();
                int before = (anchor - 1 + count) % count;
                bool forward = !used.Contains(anchor) && FitsAfter(anchor, chain);
                bool backward = !used.Contains(before) && FitsAfter(before, new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(chain.AsEnumerable().Reverse().ToList()));
                // When both directions fit, the chain goes toward the ring neighbour nearer to its
                // last point.
                if (forward && backward) {
                    forward = Vector3d.Distance(chain[chain.Count - 1], ring[(anchor + 1) % count]) <= Vector3d.Distance(chain[chain.Count - 1], ring[before]);
                    backward = !forward;
                }
                List<(VirtualCreated Created, Vector3d Position)> members = group.ToList();
                for (int i = 0; i < members.Count && (forward || backward); i++) {
                    // Forward members get orders 0, 1, 2…; backward ones get 0, −1, −2…, so
                    // sorting ascending reverses them to match the reversed chain.
                    inserts.Add((forward ? anchor : before, forward ? i : -i, members[i].Created, false));
                }
                if (forward || backward) {
                    used.Add(forward ? anchor : before);
                }
            }
            if (inserts.Count == 0) {
                continue;
            }
            // Sorted by edge and then by order along it before every insertion is applied in one
            // call.
            List<(int Edge, double Order, VirtualCreated Created, bool OnSide)> ordered = inserts
                .OrderBy((x) => x.Edge)
                .ThenBy((x) => x.Order)
                .ToList();
            double areaBefore = state.Area;
            List<(int, Vector3d)> points = new();
            points.AddRange(ordered.Select((x) => (x.Edge, Flatten(x.Created.Insert.InsertPoint))));
            GeoState after = GeoPerimeter.InsertVertices(s, tr, state, new System.Collections.ObjectModel.ReadOnlyCollection<(int, Vector3d)>(points));
            // The gleba name appears in reports only when there is more than one gleba.
            string glebaName = glebas.Count > 1 ? gleba.Name : string.Empty;
            int total = after.Vertices.Count;
            foreach ((int Edge, double Order, VirtualCreated Created, bool OnSide) entry in ordered) {
                Vector3d point = Flatten(entry.Created.Insert.InsertPoint);
                // Each placed point is found again in the new perimeter to report its neighbours.
                // A point not found within tolerance gets no report line.
                int index = after.Vertices.FirstOrDefault((v) => Vector3d.Distance(v.Position, point) <= tolerance)?.Index ?? -1;
                if (index >= 0) {
                    placed.Add(new VirtualPlaced(
                        entry.Created.Name,
                        glebaName,
                        after.Vertices[(index - 1 + total) % total].Name,
                        after.Vertices[(index + 1) % total].Name,
                        entry.OnSide,
                        areaBefore,
                        after.Area));
                }
            }
        }
        return placed;
    }

    /// <summary>Linhas de relatório da inserção nos perímetros.</summary>
    public static List<string> PlacedLines(
        Document d,
        IReadOnlyList<VirtualPlaced> placed,
        IReadOnlyList<VirtualCreated> created,
        bool outside)
    {
        List<string> n = new();
        foreach (VirtualPlaced p in placed) {
            n.Add(p.Name + " inserido" + (p.Gleba.Length > 0 ? " na gleba " + p.Gleba : string.Empty) + " entre " + p.Previous + " e " + p.Next + (p.OnSide ? " (sobre o lado)." : "."));
        }
        // On-side insertions lie on an existing side, so only the other placements produce an area
        // line. Areas are divided by 10 000 to print hectares.
        foreach (IGrouping<string, VirtualPlaced> s in placed.Where((x) => !x.OnSide).GroupBy((x) => x.Gleba)) {
            double t = s.First().AreaBefore;
            double u = s.First().AreaAfter;
            n.Add("Área" + (s.Key.Length > 0 ? " na gleba " + s.Key : string.Empty) + ": " + (t / 10000.0).ToString("0.0000", Invariant) + " ha → " + (u / 10000.0).ToString("0.0000", Invariant) + " ha.");
        }
        // With outside set, names that were neither placed nor already a vertex of some gleba
        // perimeter are listed as left outside.
        if (outside && GeoGlebas.Polylines(d).Count > 0) {
            List<string> x = created
                .Select((c) => c.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where((name) => !placed.Any((p) => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) && !IsOnGleba(d, name))
                .ToList();
            if (x.Count > 0) {
                n.Add(string.Join(", ", x) + " " + (x.Count == 1 ? "ficou" : "ficaram") + " fora dos perímetros das glebas.");
            }
        }
        return n;
    }

    /// <summary>
    /// Reads every gleba perimeter on each call.
    /// </summary>
    private static bool IsOnGleba(Document d, string name)
    {
        return GeoGlebas.Polylines(d)
            .Select((pl) => GeoPerimeter.Read(d, pl))
            .OfType<GeoState>()
            .Any((state) => state.Vertices.Any((v) => string.Equals(v.Point?.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Lado mais próximo do ring cuja projeção de <paramref name="p"/> cai no seu interior.</summary>
    private static System.Nullable<System.ValueTuple<int, double>> GhostNotch(
        IReadOnlyList<JalteTia.Core.Geometry.Vector3d> ring,
        JalteTia.Core.Geometry.Vector3d p,
        double window)
    {
        // Keeps the nearest side so far as (index, t, distance).
        System.Nullable<System.ValueTuple<int, double, double>> n;
        n = default(System.Nullable<System.ValueTuple<int, double, double>>);
        System.ValueTuple<int, double, double> o;
        for (int i = 0; i < ring.Count; i++) {
            JalteTia.Core.Geometry.Vector3d a = ring[i];
            JalteTia.Core.Geometry.Vector3d b = ring[(i + 1) % ring.Count];
            JalteTia.Core.Geometry.Vector3d ab = b - a;
            // Sides no longer than the window are skipped, which also avoids dividing by a zero
            // length.
            if (!(ab.LengthSquared <= window * window)) {
                double t = JalteTia.Core.Geometry.Vector3d.Dot(p - a, ab) / ab.LengthSquared;
                double d = JalteTia.Core.Geometry.Vector3d.Distance(p, a + ab * t);
                // The foot of the perpendicular must fall strictly inside the side. For side
                // (0,0)–(10,0), p = (4, 0.005) and window 0.01, t is 0.4, distance 0.005 and the
                // result is (i, 0.4).
                if (t > 0.0 && t < 1.0 && d <= window && (!n.HasValue || d < n.Value.Item3)) {
                    n = new System.Nullable<System.ValueTuple<int, double, double>>(new System.ValueTuple<int, double, double>(i, t, d));
                }
            }
        }
        if (n.HasValue) {
            o = n.GetValueOrDefault();
        } else {
            return default(System.Nullable<System.ValueTuple<int, double>>);
        }
        return new System.Nullable<System.ValueTuple<int, double>>(new System.ValueTuple<int, double>(o.Item1, o.Item2));
    }

    /// <summary>
    /// Extremidade do segmento (<paramref name="line"/>→<paramref name="v"/>) além da qual
    /// <paramref name="p"/> se projeta: 0 antes do início, 1 depois do fim, nulo entre elas.
    /// </summary>
    private static System.Nullable<int> LineRingHit(
        JalteTia.Core.Geometry.Vector3d line,
        JalteTia.Core.Geometry.Vector3d v,
        JalteTia.Core.Geometry.Vector3d p)
    {
        // A zero-length line gives null. Otherwise the parameter of p along line→v decides: above
        // 1 gives 1, below 0 gives 0, and in between gives null. Line (0,0)→(10,0) with p = (12,1)
        // gives 1.2, so 1.
        JalteTia.Core.Geometry.Vector3d v2 = v - line;
        if (v2.LengthSquared <= 0.0) {
            return default(System.Nullable<int>);
        }
        double num = JalteTia.Core.Geometry.Vector3d.Dot(p - line, v2) / v2.LengthSquared;
        if (!(num > 1.0)) {
            if (!(num < 0.0)) {
                return default(System.Nullable<int>);
            }
            return 0;
        }
        return 1;
    }

    /// <summary>Credencial, separador e dígitos usados para nomear os pontos gerados.</summary>
    public static (string Credential, string Separator, int Digits) Naming(Document d)
    {
        VertexRenumberOptions m;
        // With a readable perimeter, its renumbering options decide. Otherwise the credential
        // comes from the project setting, then the default, then the credential that dominates
        // existing point names.
        GeoState? n = GeoPerimeter.Read(d, null);
        if (n != null) {
            m = VertexRenumber.For(d, n, null, null, null);
        } else {
            string? x = new string[2] { d.Settings.Project["credential"], VertexRenumber.Defaults.Credential }
                .FirstOrDefault((c) => !string.IsNullOrWhiteSpace(c));
            if (x == null) {
                x = VertexRenumber.DominantCredential(PointSurvey.Points(d).Select((p) => p.Item2.Name)) ?? string.Empty;
            }
            m = VertexRenumber.Defaults with { Credential = x };
        }
        // The credential is upper-cased and kept only if the catalog accepts it; otherwise
        // generated names carry an empty credential.
        string o = m.Credential.Trim().ToUpperInvariant();
        return (SigefCatalog.IsCredential(o) ? o : string.Empty, m.Separator, m.Digits);
    }

    /// <summary>Grava os pontos e as polilinhas de um plano de paralelas.</summary>
    public static JalteTia.Assistant.Engineering.ParallelResult Apply(
        JalteTia.Editor.EditorSession s,
        JalteTia.Core.Model.Editing.Transaction tr,
        JalteTia.Assistant.Engineering.ParallelResult plan,
        string axisHandle)
    {
        Document document = s.Document;
        Layer layer = PointSurvey.EnsureLayer(document, tr, "UMB-PARALELA", 4);
        List<JalteTia.Assistant.Engineering.VirtualCreated> list = new();
        List<Polyline> list2 = new();
        foreach (JalteTia.Assistant.Engineering.ParallelBorder border in plan.Borders) {
            foreach (IReadOnlyList<JalteTia.Assistant.Engineering.VirtualVertex> piece in border.Pieces) {
                // Each piece is written through Create, so vertices falling on existing points
                // reuse them and the polyline passes through those points.
                List<JalteTia.Assistant.Engineering.VirtualCreated> list3 = Create(s, tr, piece);
                list.AddRange(list3);
                Polyline polyline = new Polyline(layer);
                polyline.Vertices.AddRange(list3.Select((x) => new PolylineVertex(new JalteTia.Core.Geometry.Vector3d(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, 0.0), 0.0, 0.0, 0.0)));
                Polyline polyline2 = polyline;
                // The JSON tag records side, cardinal, distance in meters, axis handle and vertex
                // names; Borders and SetLimit read it back.
                const string key = "_PAR_PAR";
                JsonObject jsonObject = new();
                jsonObject["side"] = (JsonNode?)border.Side;
                jsonObject["cardinal"] = (JsonNode?)border.Cardinal;
                jsonObject["distance"] = (JsonNode?)border.DistanceM;
                jsonObject["axis"] = (JsonNode?)axisHandle;
                jsonObject["vertices"] = new JsonArray(list3.Select((x) => (JsonNode?)x.Name).ToArray());
                polyline2.SetAppData(key, jsonObject.ToJsonString());
                tr.Add(polyline, document.ModelSpace);
                list2.Add(polyline);
            }
        }
        // The returned plan carries the created points and polylines alongside the original
        // borders and warnings.
        return plan with { Created = list, Polylines = list2 };
    }

    /// <summary>
    /// Polilinhas de paralela do desenho, com lado, direção cardeal e nomes dos vértices.
    /// </summary>
    public static List<System.ValueTuple<Polyline, string, string, List<string>>> Borders(Document d)
    {
        return d.ModelSpace.Entities.OfType<Polyline>()
            .Select((pl) =>
            {
                // Polylines without the tag, or whose tag is not a JSON object, map to the default
                // tuple, and the filter below drops them.
                string appData = pl.GetAppData("_PAR_PAR");
                JsonObject? root = (appData == null) ? null : JsonNode.Parse(appData) as JsonObject;
                if (root is null) {
                    return default(System.ValueTuple<Polyline, string, string, List<string>>);
                }

                Polyline polyline = pl;
                string text = (string?)root["side"] ?? string.Empty;
                string text2 = (string?)root["cardinal"] ?? string.Empty;
                JsonArray jsonArray = root["vertices"] as JsonArray ?? new JsonArray();
                return new System.ValueTuple<Polyline, string, string, List<string>>(
                    polyline,
                    text,
                    text2,
                    jsonArray.Select((JsonNode? m) => (string?)m ?? string.Empty).ToList());
            })
            .Where((x) => x.Item1 is not null)
            .ToList();
    }

    /// <summary>
    /// Grava (ou limpa, com vazios) o confrontante e o limite em cada ponto da
    /// paralela e no registro da própria polilinha; devolve quantos pontos mudaram.
    /// </summary>
    public static int SetLimit(
        JalteTia.Editor.EditorSession s,
        JalteTia.Core.Model.Editing.Transaction tr,
        Polyline border,
        string confrontante,
        string limit)
    {
        List<System.ValueTuple<Polyline, string, string, List<string>>> list = Borders(s.Document);
        // Vertex names come from the border's own tag and are matched case-insensitively; an
        // untagged border gives an empty set.
        HashSet<string> names = list.FirstOrDefault((x) => x.Item1 == border).Item4?.ToHashSet(System.StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        int num = 0;
        foreach ((Insert, SurveyPoint) item in PointSurvey.Points(s.Document).Where((x) => names.Contains(x.Item2.Name)).ToList())
        {
            Insert item2 = item.Item1;
            SurveyPoint item3 = item.Item2;
            // Each named point is rewritten with the new values, and every matched point is
            // counted whether or not its values differ.
            PointSurvey.Rewrite(tr, item2, item3 with
            {
                Confrontante = confrontante,
                Limit = limit
            });
            num++;
        }
        // The polyline is registered with the transaction before its tag is rewritten. The Parse
        // call requires the border to carry the "_PAR_PAR" tag.
        tr.Modify(border);
        JsonObject root = JsonNode.Parse(border.GetAppData("_PAR_PAR"))!.AsObject();
        root["confrontante"] = confrontante;
        root["limit"] = limit;
        border.SetAppData("_PAR_PAR", root.ToJsonString());
        return num;
    }
}
