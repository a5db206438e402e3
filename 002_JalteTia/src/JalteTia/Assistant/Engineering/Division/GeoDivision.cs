/*
 * Builds and rebuilds the subdivision of a matrix perimeter into parcels, and lists the base sides
 * a division direction can follow. Parameter objects are deep-copied, and then cut-line
 * adjustments are either stored in them or stripped from them. ComputePlan replays those lines
 * through CutAdjuster and turns the settled parts into a single recommended solution. Adjust
 * reopens a stored record in several steps: it rebuilds the matrix as a virtual gleba, recreates
 * the setup from a point snapshot and the owned vertex names, and restores the adjuster from the
 * saved lines or, failing that, from the drawn parcels. Both Setup overloads place the known
 * points in a thread-static field only while the build runs.
 */
using System.Text.Json.Nodes;
using NetTopologySuite.Geometries;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>Modelo do desmembramento geométrico PA2.</summary>
public static partial class GeoDivision
{
    public const string RecordName = "UMB_DESMEMBRAMENTO";
    public const string LabelRecordName = "UMB_DESMEMBRAMENTO_ROTULO";
    public const string TableRecordName = "UMB_DESMEMBRAMENTO_QUADRO";
    public const string MatrixLayer = "UMB-DESMEMBRAMENTO-MATRIZ";
    public const string LabelLayer = "UMB-DESMEMBRAMENTO-ROTULO";
    public const string TableLayer = "UMB-DESMEMBRAMENTO-QUADRO";
    public const string VertexMethod = "PA2";
    public const string DivisionLimit = "LA6";
    public const double TextMm = 2.5;
    /// <summary>Pontos conhecidos (nome → posição) para resolver bases nomeadas. Injetado em
    /// <see cref="Setup(Document, JsonObject, Polyline, IReadOnlyDictionary{string, Vector3d})"/>.</summary>
    [ThreadStatic] static IReadOnlyDictionary<string, Vector3d> knownPoints;
    public const string PlainRecordName = "UMB_DESMEMBRAMENTO_SIMPLES";
    public const string PlainPartRecordName = "UMB_DESMEMBRAMENTO_PARTE";

    /// <summary>Aviso apresentado quando a origem de um vértice não é identificável no modelo.</summary>
    public const string FreePointWarning = "Ponto de projeto: o manual não prevê V para ponto livre; "
        + "recomenda-se implantar marco (M) e levantar, ou definir o ponto por interseção de retas (PA2).";

    /// <summary>
    /// Works on a deep copy so the caller's object is unchanged. The copy gets the adjuster's
    /// serialized lines, and automatic vertex placement is switched off in it.
    /// </summary>
    public static JsonObject WithLines(JsonObject parameters, CutAdjuster adjuster)
    {
        var pr = (JsonObject)parameters.DeepClone();
        pr[Keys.Adjustment] = adjuster.ToJson();
        pr[Keys.AutoVertex] = false;
        return pr;
    }

    /// <summary>
    /// Deep copy without the adjustment key. The input object keeps its lines.
    /// </summary>
    public static JsonObject WithoutLines(JsonObject parameters)
    {
        var pr = (JsonObject)parameters.DeepClone();
        pr.Remove(Keys.Adjustment);
        return pr;
    }

    /// <summary>
    /// Each failure returns a plan that carries the areas and Error instead of throwing.
    /// matrixPlane is the absolute signed area in squared drawing units, scaled by MetersPerUnit
    /// squared: 400 units² at 0.5 m per unit gives 100 m².
    /// </summary>
    static DivisionPlan ComputePlan(DivisionSetup s, JsonArray adj)
    {
        var rq = s.Request;
        var matrixPlane = Math.Abs(CutAdjuster.SignedArea(rq.Boundary))
            * rq.MetersPerUnit * rq.MetersPerUnit;
        CutAdjuster cuts;
        try { cuts = CutAdjuster.FromJson(rq.Boundary, adj, rq.Measure, rq.MetersPerUnit,
                     ProtectedRings(rq), rq.ToleranceM2); }
        catch (InvalidOperationException e) { return new DivisionPlan { MatrixPlaneAreaM2 = matrixPlane, Error = e.Message }; }
        // N parcels need exactly N−1 dividing lines, so 3 parcels with only 1 line stop here with
        // a count message.
        if (cuts.Lines.Count != rq.Parcels.Count - 1)
            return new DivisionPlan { MatrixAreaM2 = cuts.TotalM2, MatrixPlaneAreaM2 = matrixPlane,
                Error = $"O ajuste tem {cuts.Lines.Count} linha(s) para {rq.Parcels.Count} parcela(s)." };
        // Targets are passed for every parcel except the last, which has no entry in the list
        // given to Settle.
        if (!cuts.Settle(ExceptLastAreas(rq, cuts.TotalM2)))
            return new DivisionPlan { MatrixAreaM2 = cuts.TotalM2, MatrixPlaneAreaM2 = matrixPlane,
                Error = "Ajuste inválido: " + cuts.Fail };
        // Each settled part is cast to a read-only point list. A null result is reported as
        // invalid area marks.
        var solution = AreaDivider.FromPieces(
            rq, [.. cuts.Parts.Select(p => (IReadOnlyList<Vector3d>)p)], "Ajuste manual por linhas paralelas");
        if (solution == null)
            return new DivisionPlan { MatrixAreaM2 = cuts.TotalM2, MatrixPlaneAreaM2 = matrixPlane, Error = "Marcas de área inválidas." };
        solution = solution with { Description = "Linhas de divisão geradas manualmente" };
        return new DivisionPlan { MatrixAreaM2 = cuts.TotalM2, MatrixPlaneAreaM2 = matrixPlane, Solutions = [solution], Recommended = 0 };
    }

    /// <summary>
    /// Takes the first Count−1 parcel areas and keeps nulls as unset targets: 4 parcels give 3
    /// entries. Math.Max keeps zero parcels from producing a negative Take.
    /// </summary>
    static List<double?> ExceptLastAreas(DivisionRequest rq, double matrixAreaM2) =>
        rq.Parcels.Take(Math.Max(0, rq.Parcels.Count - 1)).Select(p => p.AreaM2).ToList();

    /// <summary>Anéis das zonas protegidas do desenho, ampliados pelo afastamento de cada zona.</summary>
    static List<IReadOnlyList<Vector3d>> ProtectedRings(DivisionRequest rq)
    {
        var rings = new List<IReadOnlyList<Vector3d>>();
        // A non-positive scale falls back to 1. The clearance is converted from metres to drawing
        // units, so 2 m at 0.5 m per unit buffers by 4 units.
        var unit = rq.MetersPerUnit > 0 ? rq.MetersPerUnit : 1.0;
        foreach (var zone in rq.Zones)
        {
            // A negative clearance is clamped to zero, so the zone is kept at its own size.
            var buffered = GeometryOps.Valid(GeometryOps.Polygon(zone.Ring).Buffer(Math.Max(0, zone.ClearanceM) / unit));
            // Only a single Polygon result yields a ring. A buffer that returns any other geometry
            // type adds nothing for that zone.
            if (buffered is Polygon protect)
            {
                var coords = protect.ExteriorRing.Coordinates;
                // NetTopologySuite rings repeat the first coordinate at the end, so the closing
                // point is dropped.
                rings.Add(coords.Take(coords.Length - 1).Select(GeometryOps.V).ToList());
            }
        }
        return rings;
    }

    /// <summary>Ajustador ligado ao desenho escolhido.</summary>
    public static CutAdjuster Adjuster(DivisionSetup setup, DivisionSolution solution, out string fail)
    {
        var request = setup.Request;
        // Each parcel must map to exactly one piece. With zero or several pieces, the parcel has
        // no single ring to adjust.
        if (solution.Parcels.Any(p => p.Pieces.Count != 1))
        {
            fail = "Parcela sem área: não é possível ajustar por coordenadas.";
            return null;
        }
        var matrix = request.Boundary;
        var pieces = solution.Parcels.Select(p => p.Pieces[0]).ToList();
        // Targets come from the chosen solution's areas, not from the request.
        var targets = solution.Parcels.Select(p => (double?)p.AreaM2).ToList();
        return CutAdjuster.FromParcels(matrix, pieces, targets, request.Measure,
            request.MetersPerUnit, out fail,
            request.Parcels.SelectMany(p => p.FixedPoints).ToList(), ProtectedRings(request), request.ToleranceM2);
    }

    /// <summary>Reabre o desenho da matriz e recompõe setup e ajustador de um desmembramento.</summary>
    public static DivisionAdjustment Adjust(Document d, DivisionRecord record, out string fail)
    {
        fail = null;
        // Null when GeoPerimeter.Read cannot read the cloned matrix.
        var matrix = VirtualMatrix(d, record);
        if (matrix == null)
        {
            fail = "Matriz do desmembramento não encontrada no desenho.";
            return null;
        }
        // The saved lines are removed so the setup is built from the matrix alone. They are still
        // read back from record.Params below, because WithoutLines works on a copy.
        var parms = WithoutLines(record.Params);
        parms[Keys.AutoVertex] = false;
        DivisionSetup setup;
        // Points come from a snapshot of the current model. The names owned by this record and its
        // child records are passed as the ignore set.
        try { setup = Setup(d, parms, matrix, Snapshot(d), Owned(d, record)); }
        catch (InvalidOperationException e) { fail = e.Message; return null; }
        var request = setup.Request;
        CutAdjuster cuts = null;
        if (record.Params[Keys.Adjustment] is JsonArray adj && adj.Count > 0)
        {
            try
            {
                cuts = CutAdjuster.FromJson(request.Boundary, adj, request.Measure,
                    request.MetersPerUnit, ProtectedRings(request), request.ToleranceM2);
                // Saved lines are discarded if they fail to settle or if they yield a different
                // number of parts than the recorded parcels. The fallback below then rebuilds the
                // adjuster from the drawing.
                if (!cuts.Settle(null) || cuts.Parts.Count != record.Parcels.Count) cuts = null;
            }
            catch (InvalidOperationException) { cuts = null; }
        }
        if (cuts == null)
        {
            // Each recorded parcel name is resolved to drawn vertices. An unresolved name returns
            // an empty list, which fails the three-point check.
            var pieces = record.Parcels.Select(name => FindParcelVertices(d, name)).ToList();
            if (pieces.Any(r => r.Count < 3))
            {
                fail = "Desmembramento sem margens/linhas para ajustar.";
                return null;
            }
            // The empty target list means no parcel areas are imposed on the rebuilt adjuster.
            cuts = CutAdjuster.FromParcels(request.Boundary, pieces, [],
                request.Measure, request.MetersPerUnit, out fail,
                request.Parcels.SelectMany(p => p.FixedPoints).ToList(), ProtectedRings(request), request.ToleranceM2);
            if (cuts == null) return null;
        }
        return new DivisionAdjustment(d, setup, cuts, record);
    }

    /// <summary>Lados do poligonal aptos a segue: cada lado e cada trecho de vedação já demarcado (juntas).</summary>
    public static List<BaseSide> BaseSides(GeoState state)
    {
        // Every polygon side is offered first. Joints are then added as runs between marked
        // vertices.
        var n = state.Vertices.Count;
        var sides = new List<BaseSide>();
        for (var i = 0; i < n; i++) sides.Add(BuildBaseSide(state, i, (i + 1) % n, false));
        var marked = new bool[n];
        for (var i = 0; i < n; i++)
        {
            var prev = WrapVertexPosition(i) - WrapVertexPosition(i - 1);
            var next = WrapVertexPosition(i + 1) - WrapVertexPosition(i);
            // atan2(cross, dot) gives the turn between the incoming and outgoing edges. A vertex
            // is marked when that turn lies between 12° and 168° and its outgoing edge is at least
            // 15 m long.
            var turn = Math.Abs(Math.Atan2(prev.X * next.Y - prev.Y * next.X, Vector3d.Dot(prev, next)) * 180 / Math.PI);
            marked[i] = turn is > 12 and < 168 && next.Length * state.MetersPerUnit >= 15;
        }
        if (marked.Any(m => m))
        {
            var first = Array.FindIndex(marked, m => m);
            var i = first;
            // The walk starts at the first marked vertex and goes around once. A square has every
            // corner marked, so each gap spans a single side and adds no joint. With only one
            // marked vertex, j returns to i, the span is 0, and nothing is added.
            do
            {
                var j = (i + 1) % n;
                while (!marked[j] && j != i) j = (j + 1) % n;
                if (((j - i + n) % n) >= 2) sides.Add(BuildBaseSide(state, i, j, true));
                i = j;
            } while (i != first);
        }
        return sides;

        // Wraps indices in both directions: -1 maps to n−1, and n maps to 0.
        Vector3d WrapVertexPosition(int i) => state.Vertices[(i % n + n) % n].Position;
    }

    /// <summary>
    /// Length adds the edges walked forward from i to j, wrapping past the end, and converts the
    /// sum to metres. The azimuth is atan2(dx, dy), measured clockwise from +Y and shifted into [0,
    /// 360): a step of (1, 1) gives 45°.
    /// </summary>
    static BaseSide BuildBaseSide(GeoState state, int i, int j, bool joint)
    {
        var n = state.Vertices.Count;
        var a = state.Vertices[i].Position; var b = state.Vertices[j].Position;
        double length = 0;
        for (var k = i; k != j; k = (k + 1) % n)
            length += Vector3d.Distance(state.Vertices[k].Position, state.Vertices[(k + 1) % n].Position);
        var azimuth = Math.Atan2(b.X - a.X, b.Y - a.Y) * 180 / Math.PI;
        if (azimuth < 0) azimuth += 360;
        var name = joint
            ? $"{state.Vertices[i].Name} → {state.Vertices[j].Name} ({(j - i + n) % n} lados, por vértices intermediários)"
            : state.SideName(i);
        return new BaseSide(i, j, name, azimuth, length * state.MetersPerUnit, joint, a, b);
    }

    /// <summary>
    /// Out-of-range indices are dropped and duplicates collapse. The rest must form one contiguous
    /// run that is not the whole ring. With n = 6, {4, 5, 0} has a single start at 4 and gives a
    /// joint from vertex 4 to vertex 1. {1, 3} has two starts and returns null.
    /// </summary>
    public static BaseSide Picked(GeoState state, IReadOnlyCollection<int> edges)
    {
        var n = state.Vertices.Count;
        var set = edges.Where(e => e >= 0 && e < n).ToHashSet();
        if (set.Count == 0 || set.Count >= n) return null;
        var starts = set.Where(e => !set.Contains((e - 1 + n) % n)).ToList();
        if (starts.Count != 1) return null;
        var start = starts[0];
        return set.Count == 1 ? BuildBaseSide(state, start, (start + 1) % n, false)
            : BuildBaseSide(state, start, (start + set.Count) % n, true);
    }

    /// <summary>Registra a base escolhida (<see cref="Keys.BaseSegment"/> ou <see cref="Keys.FenceBase"/>).</summary>
    public static void SetBase(JsonObject direction, BaseSide side)
    {
        // All three keys are cleared so that only one kind of base remains stored.
        direction.Remove(Keys.BaseSegment);
        direction.Remove(Keys.FenceBase);
        direction.Remove(Keys.FenceBasePoints);
        direction[side.Joint ? Keys.FenceBase : Keys.BaseSegment] = new JsonArray(
            new JsonArray(side.A.X, side.A.Y), new JsonArray(side.B.X, side.B.Y));
    }

    static List<Vector3d> FindParcelVertices(Document d, string name)
    {
        // Matches a gleba by name or parcel code, ignoring case. Otherwise it falls back to a
        // subdivision record whose matrix name matches, and returns an empty list when neither
        // exists.
        var gleba = GeoGlebas.All(d).FirstOrDefault(g =>
            g.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || g.Parcela.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (gleba == null)
        {
            var reference = All(d).FirstOrDefault(r =>
                r.MatrixName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return reference == null ? [] : reference.Matrix.Vertices.Select(v => v.Location).ToList();
        }
        return gleba.State.Vertices.Select(v => v.Position).ToList();
    }

    public static DivisionSetup Setup(Document d, JsonObject p, Polyline matrix = null,
        IReadOnlyDictionary<string, Vector3d> known = null)
    {
        // The previous value is restored in finally, so nested or throwing calls leave the field
        // as they found it on this thread.
        var prior = knownPoints;
        knownPoints = known;
        try { return BuildSetup(d, p, matrix); }
        finally { knownPoints = prior; }
    }

    /// <summary>Foto dos pontos atuais do modelo (nome → posição), para leitura sem escrita.</summary>
    public static Dictionary<string, Vector3d> Snapshot(Document d)
    {
        var points = new Dictionary<string, Vector3d>(StringComparer.OrdinalIgnoreCase);
        foreach (var (insert, sp) in PointSurvey.Points(d))
            points.TryAdd(sp.Name, new Vector3d(insert.InsertPoint.X, insert.InsertPoint.Y, 0));
        return points;
    }

    static DivisionSetup BuildSetup(Document d, JsonObject p, Polyline matrix)
    {
        var all = GeoGlebas.All(d);
        // Selection order is: the gleba with the given matrix handle, then the named gleba, then
        // the first one with Sgl set, then the first one that is not internal.
        var gleba = matrix != null ? all.FirstOrDefault(g => g.Polyline.Handle == matrix.Handle)
            : ((string)p[Keys.Gleba] is { Length: > 0 } name ? GeoGlebas.Pick(d, name)
            : all.FirstOrDefault(g => g.State.Sgl != null) ?? all.FirstOrDefault(g => !g.Internal));
        if (gleba == null) throw new InvalidOperationException(all.Count == 0 ? "Nenhum perímetro ativo no desenho." : "Gleba '" + (string)p[Keys.Gleba] + "' não encontrada.");
        return BuildSetup(d, gleba, p, null);
    }

    /// <summary>Variante que aceita a gleba já conhecida.</summary>
    public static DivisionSetup Setup(Document d, JsonObject p, GeoGleba gleba,
        IReadOnlyDictionary<string, Vector3d> known, ISet<string> ignore)
    {
        var prior = knownPoints;
        knownPoints = known;
        try { return BuildSetup(d, gleba, p, ignore); }
        finally { knownPoints = prior; }
    }

    /// <summary>Matriz persistida de um desmembramento, como perímetro comum para receber segue e importação.</summary>
    public static GeoGleba VirtualMatrix(Document d, DivisionRecord r)
    {
        // The clone keeps the app-data changes off the record's own polyline. The perimeter key is
        // cleared and the stored FenceFrom value is copied onto it.
        var poly = (Polyline)r.Matrix.Clone();
        poly.SetAppData(GeoPerimeter.Key, null);
        poly.SetAppData(GeoPerimeter.From, (string)r.Json[Keys.FenceFrom]);
        var state = GeoPerimeter.Read(d, poly);
        if (state == null) return null;
        // If the settings have no property, the parcel code comes from SigefProperty.Empty.
        return new GeoGleba(state, 1, state.Settings.Property?.Parcela ?? SigefProperty.Empty.Parcela,
            false, null, r.MatrixName) { Official = state.Sgl };
    }

    /// <summary>Vértices que pertencem ao recorte: o próprio reencaixe e os de desmembramentos filhos.</summary>
    public static HashSet<string> Owned(Document d, DivisionRecord r)
    {
        // Names are gathered recursively. A record's names are Insert entries with a non-empty
        // PointKey plus the second field of each FenceRight pair. A child is any record whose
        // MatrixLabel equals the parent matrix handle followed by "|" and its sorted names joined
        // with "|": handle 1A2 with {P2, P1} gives "1A2|P1|P2".
        var records = All(d);
        var owned = new HashSet<string>(StringComparer.Ordinal);
        CollectParcels(r, 0);
        return owned;

        void CollectParcels(DivisionRecord node, int depth)
        {
            // Depth is capped at 24, so records that refer to each other cannot recurse without
            // end.
            if (depth >= 24) return;
            var mine = new HashSet<string>(StringComparer.Ordinal);
            if (node.Json[Keys.Insert] is JsonObject t)
                foreach (var (name, _) in t)
                    if (t[name] is JsonObject v && v[Keys.PointKey] is JsonValue kv
                        && kv.TryGetValue(out string k) && k.Length > 0) mine.Add(name);
            // FenceRight holds ';'-separated "a,b" pairs. Entries without exactly two fields are
            // skipped.
            if ((string)node.Json[Keys.FenceRight] is string tx)
                foreach (var s in tx.Split(';'))
                {
                    var f = s.Split(',');
                    if (f.Length == 2) mine.Add(f[1]);
                }
            owned.UnionWith(mine);
            foreach (var child in records.Where(c => (string)c.Json[Keys.MatrixLabel] is string label
                && string.Equals(label, node.Matrix?.Handle.ToString() + "|" + string.Join("|", mine.Order()),
                    StringComparison.OrdinalIgnoreCase)))
                CollectParcels(child, depth + 1);
        }
    }
}
