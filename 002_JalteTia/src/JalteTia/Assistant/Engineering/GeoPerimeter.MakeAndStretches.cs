using System.Text.Json;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Geometry;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    #region Construção

    /// <summary>
    /// Monta ou atualiza o perímetro dentro da transação corrente.
    /// </summary>
    public static GeoMakeResult Make(EditorSession s, Transaction tr, IReadOnlyList<Vector3d> positions,
                                     GeoSettings? settings = null)
    {
        var doc = s.Document;
        var metersPerUnit = PaperUnits.MetersPerUnit(doc);
        var same = GeoGlebas.Same(doc, positions);
        var existing = same is null ? null : Read(doc, same);
        var defaults = Read(doc, null);
        var isUpdate = existing is not null;

        // atualiza mantém as opções atuais; uma construção nova parte das padrão
        settings ??= existing?.Settings ?? defaults?.Settings ?? new GeoSettings();
        settings = settings with
        {
            Id = isUpdate ? existing!.Settings.Id : GeoGlebas.NewId(),
            // preserva a excludente mesmo se o chamador não a tiver informado
            Excluded = existing?.Settings.Excluded ?? false,
            // uma gleba nova parte da propriedade padrão, com a próxima parcela livre
            Property = isUpdate
                ? existing!.Settings.Property
                : defaults is null
                    ? null
                    : ((defaults.Settings.Property ?? SigefProperty.Empty) with
                    {
                        Gleba   = string.Empty,
                        Parcela = GeoGlebas.NextParcela(doc),
                        Lado    = SigefProperty.Empty.Lado
                    })
        };
        GeoTextStyles.EnsureAll(doc, tr);
        var messages = new List<string>();

        // Pairing reach is two metres in drawing units; the warning below quotes the same 2.0.
        var pairTol = 2.0 / metersPerUnit;
        var points  = PointSurvey.Points(doc).ToList();
        var glued   = new HashSet<Insert>();
        var grid    = new InsertGrid(points, pairTol);

        // vértice na posição do marco mais próximo ainda livre; sem ele, na posição dada (plana)
        var vertices = new List<(Vector3d Plotted, Insert? Node, SurveyPoint? Survey)>();
        foreach (var position in positions)
        {
            // Markers already in the glued set are skipped, so one marker never holds two
            // vertices.
            var (node, survey) = grid.FindNearestPoint(position, glued);
            var plotted = node is null ? new Vector3d(position.X, position.Y, 0) : new Vector3d(node.InsertPoint.X, node.InsertPoint.Y, 0);
            // A position landing on the same spot as the previous vertex is dropped to avoid
            // zero-length sides.
            if (vertices.Count > 0 && PerimeterMath.Distance(vertices[^1].Plotted, plotted) < 1e-6) continue;
            if (node is not null) glued.Add(node);
            vertices.Add((plotted, node, survey));
        }
        // A closing point repeated at the end is dropped because the polyline is closed.
        if (vertices.Count > 1 && PerimeterMath.Distance(vertices[0].Plotted, vertices[^1].Plotted) < 1e-6)
            vertices.RemoveAt(vertices.Count - 1);
        if (vertices.Count < 3)
            throw new InvalidOperationException(StringTable.GetString6585());

        var unnumbered = vertices.Count(x => x.Survey is null);
        if (unnumbered > 0)
            messages.Add($"{unnumbered}{StringTable.GetString6586()}{2.0.ToString(StringTable.GetString3397(), culture)}{StringTable.GetString2175()}");

        // ordem: vértices percorridos a partir do inicial, no sentido escolhido
        var order   = PerimeterMath.Order(vertices.Select(v => v.Plotted).ToList(), settings.Start, settings.Clockwise);
        var ordered = order.Select(i => vertices[i]).ToList();

        // pares de confrontantes e limites vêm da geometria reaproveitada; um lado
        // sem par usa o confrontante do marco ou fica vazio
        var sideByPair = new Dictionary<string, GeoSide>(StringComparer.Ordinal);
        // Keys are built from positions, so a kept side stays with its two corners after the
        // vertices are reordered.
        if (existing is not null)
            for (var i = 0; i < existing.Vertices.Count; i++)
                if (!existing.Sides[i].IsEmpty)
                    sideByPair[PairKey(existing.Vertices[i].Position, existing.Vertices[(i + 1) % existing.Vertices.Count].Position)] = existing.Sides[i];
        var sides = new List<GeoSide>();
        for (var i = 0; i < order.Count; i++)
        {
            // Sides are keyed on the perimeter order, side i running from ordered vertex i to the
            // next one.
            var key = PairKey(vertices[order[i]].Plotted, vertices[order[(i + 1) % order.Count]].Plotted);
            sides.Add(sideByPair.TryGetValue(key, out var side) ? side
                : vertices[order[i]].Survey?.Confrontante is { Length: > 0 } c ? new GeoSide { Name = c, Limit = vertices[order[i]].Survey!.Limit }
                : new GeoSide());
        }

        // monta a geometria comum e escreve os pontos na ordem do perímetro
        if (existing is not null)
            tr.Erase(doc.ModelSpace.Entities.Where(e => e == existing.Polyline
                || GeoGlebas.Owns(existing, e.GetAppData(ConfrontanteRecordName)) || GeoGlebas.Owns(existing, e.GetAppData(LimitMarkRecordName))).ToList());
        // Tagged vertices of polylines whose state holds Kind 0 are collected so renumbering can
        // reuse their names and flag their inserts.
        var retired = GeoGlebas.Polylines(doc).Where(e => e.GetAppData(RecordName) is { } a && a.Contains("\"Kind\":0", StringComparison.Ordinal))
                               .Select(p => Read(doc, p)).OfType<GeoState>()
                               .SelectMany(g => g.Vertices).Where(g => g.Point is not null).ToList();
        var layer = PointSurvey.EnsureLayer(doc, tr, StringTable.GetString6468(), 7);
        var polyline = new JalteTia.Core.Entities.Polyline(layer)
        {
            IsClosed = true,
            LineWeight = new LineWeight(35) // o perímetro aparece agradavelmente mais grosso que a base
        };
        polyline.Vertices.AddRange(order.Select(i => new PolylineVertex(vertices[i].Plotted)));

        // credencial e número de dígitos mais comuns entre os pontos do desenho, quando não informados
        var renumbered = points.Select(x => SigefCatalog.ParseId(x.Item2.Name))
                               .OfType<(string Credential, SigefVertexType Type, int Number, int Sequencia)>().ToList();
        // The most frequent credential and padding among the drawing's points fill in only what
        // the settings leave null.
        settings = settings with
        {
            Credential = settings.Credential ?? renumbered.GroupBy(x => x.Credential, StringComparer.OrdinalIgnoreCase)
                                                         .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault(),
            Padding    = settings.Padding ?? renumbered.GroupBy(x => x.Sequencia)
                                                       .OrderByDescending(g => g.Count()).Select(g => (int?)g.Key).FirstOrDefault()
        };

        // The settings are written before the polyline is added so its state can be read back
        // further down.
        polyline.SetAppData(StringTable.GetString6538(), SerializeSettings(settings, sides));
        tr.Add(polyline, doc.ModelSpace);

        var renumber = 0;
        if (settings.Renumber)
        {
            var insertSet = retired.Select(v => v.Insert).ToHashSet();
            var rows      = ordered.Select((v, i) => new PointVertexRow(i, v.Plotted, v.Node, v.Survey)).ToList();
            // Padding falls back to four digits when neither settings nor points supply one.
            var edits     = PointSurvey.Renumber(rows, settings.Credential, settings.Padding ?? 4,
                                                 [.. retired.Select(v => v.Name)],
                                                 settings.Separator ?? StringTable.GetString1593());
            renumber = PointSurvey.Update(s, tr, edits, true).Updated;
        }

        // The state is read from the new polyline so the edits apply to the order just written.
        var state = Read(doc, polyline)!;
        ApplyEdits(s, tr, state, sides);
        GeoGlebas.SetActive(doc, polyline);
        return new GeoMakeResult(Read(doc, polyline)!, renumber, messages);
    }

    /// <summary>Atribui o confrontante ao trecho de lados e grava o estado; devolve quantos lados mudaram.</summary>
    public static int SetSides(EditorSession s, Transaction tr, GeoState state, int from, int to, GeoSide side)
    {
        var n     = state.Vertices.Count;
        var sides = state.Sides.ToList();
        var changed = 0;
        var i = from;
        do
        {
            // The counter also caps the loop at n sides, so from == to marks the whole perimeter
            // instead of looping forever.
            sides[i] = side; changed++;
            i = (i + 1) % n;
        } while (i != to && changed < n);
        ApplyEdits(s, tr, state, sides);
        return changed;
    }

    /// <summary>O trecho mais curto entre os vértices a e b, no sentido do percurso</summary>
    public static (int, int) Span(int count, int a, int b)
    {
        // Equal ends stand for the single side that starts at a.
        if (a == b) return (a, (a + 1) % count);
        // Normalises the difference into 0..count-1 even when b < a, e.g. count 5, a 4, b 1 gives
        // forward 2; a tie goes to (a, b).
        var forward = ((b - a) % count + count) % count;
        return count - forward >= forward ? (a, b) : (b, a);
    }

    /// <summary>Atribui o confrontante aos lados livres; os marcados ficam</summary>
    /// <param name="side">O confrontante ao longo dos lados</param>
    public static int SetRest(EditorSession s, Transaction tr, GeoState state, GeoSide side)
    {
        // Only empty sides take the new owner; the count below matches exactly those replaced.
        var sides   = state.Sides.Select(x => x.IsEmpty ? side : x).ToList();
        var changed = state.Sides.Count(x => x.IsEmpty);
        ApplyEdits(s, tr, state, sides);
        return changed;
    }

    /// <summary>Os índices dos vértices do caminho de um vértice a outro</summary>
    public static List<int> Path(int count, int a, int b, bool forward)
    {
        var path = new List<int>();
        if (count == 0) return path;
        // Equal ends yield one side: side a going forward, or the side ending at a going backward.
        if (a == b) { path.Add(forward ? a : (a - 1 + count) % count); return path; }
        for (var i = a; i != b; i = forward ? (i + 1) % count : (i - 1 + count) % count)
            path.Add(forward ? i : (i - 1 + count) % count);
        return path;
    }

    /// <summary>Se o percurso na ordem dos vértices é horário</summary>
    public static bool ForwardIsClockwise(GeoState s) =>
        GeometryOps.SignedArea(s.Vertices.Select(v => v.Position).ToList()) <= 0;

    /// <summary>Se <c>to</c> é o vizinho de <c>from</c>; <c>null</c> se não forem</summary>
    public static bool? NeighborForward(int count, int from, int to)
    {
        // Below three vertices the previous and next neighbour can coincide, so no direction is
        // given.
        if (count < 3 || from < 0 || to < 0 || from == to)
            return null;
        if (to == (from + 1) % count)
            return true;
        if (to == (from - 1 + count) % count)
            return false;
        return null;
    }

    /// <summary>Se o caminho direto de <c>a</c> a <c>b</c> é o mais curto (alinhamento)</summary>
    public static bool ShortestForward(int count, int a, int b)
    {
        var forward = ((b - a) % count + count) % count;
        return forward <= count - forward;
    }

    /// <summary>O vértice-marco mais próximo de um vértice, em um sentido do percurso</summary>
    public static int? NextMarco(GeoState s, int from, bool forward)
    {
        var n = s.Vertices.Count;
        // Steps stop before n, so the starting vertex itself is never returned.
        for (var step = 1; step < n; step++)
        {
            // The double modulo keeps the index non-negative when from - step is below zero.
            var i = forward ? (from + step) % n : ((from - step) % n + n) % n;
            if (s.Vertices[i].Point?.VertexType == SigefVertexType.Monument) return i;
        }
        return null;
    }

    /// <summary>Os lados do perímetro que seguem ao longo de <paramref name="reference"/></summary>
    public static List<int> SidesAlong(GeoState s, Entity reference, double toleranceMeters = 0.5)
    {
        var ruler = PlanarCurve.From(reference) ?? throw new InvalidOperationException(StringTable.GetString6587());
        // The tolerance is in metres and converted to drawing units, e.g. 0.5 m at 0.001 m per
        // unit gives 500 units.
        var tol = toleranceMeters / s.MetersPerUnit;
        var n = s.Vertices.Count;
        // The test is planar, so vertex heights never affect the match.
        var inside = s.Vertices.Select(v => ruler.DistanceTo(Flatten(v.Position)) <= tol).ToArray();
        var sides = new List<int>();
        for (var i = 0; i < n; i++)
        {
            var a = s.Vertices[i].Position;
            var b = s.Vertices[(i + 1) % n].Position;
            // Both ends on the curve are not enough, since a chord can cut across a bend; the
            // midpoint must lie within tolerance too.
            if (inside[i] && inside[(i + 1) % n]
                && ruler.DistanceTo(Flatten(new Vector3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0))) <= tol)
                sides.Add(i);
        }
        return sides;
    }

    static Vector3d Flatten(Vector3d v) => new(v.X, v.Y, 0);

    /// <summary>Os lados marcados, agrupados em trechos contíguos</summary>
    /// <param name="count">Número de lados do perímetro</param>
    /// <param name="sides">Índices dos lados marcados</param>
    public static List<GeoStretch> Stretches(int count, IEnumerable<int> sides)
    {
        var marked = new bool[count];
        foreach (var i in sides) if (i >= 0 && i < count) marked[i] = true;
        return BuildStretches(count, i => marked[i]);
    }

    /// <summary>Trechos contíguos de uma marcação cíclica</summary>
    static List<GeoStretch> BuildStretches(int count, Func<int, bool> sideMarked)
    {
        var runs = new List<GeoStretch>();
        if (count == 0) return runs;
        // A fully marked ring has no run start, so it is reported as one stretch of all sides from
        // 0 back to 0.
        if (Enumerable.Range(0, count).All(sideMarked)) return [new GeoStretch(0, 0, count)];
        for (var i = 0; i < count; i++)
            if (sideMarked(i) && !sideMarked((i - 1 + count) % count))
            {
                var length = 0; while (length < count && sideMarked((i + length) % count)) length++;
                // The end is the side just after the run, taken modulo count, e.g. count 6, start
                // 4, length 3 gives end 1.
                runs.Add(new GeoStretch(i, (i + length) % count, length));
            }
        return runs;
    }

    /// <summary>Os confrontantes conflitantes entre os lados marcados</summary>
    /// <param name="s">O estado do perímetro</param>
    /// <param name="sides">Índices dos lados marcados</param>
    public static List<GeoConflict> Conflicts(GeoState s, IEnumerable<int> sides, string name)
    {
        var n   = s.Vertices.Count;
        // Empty sides and sides already held by the given name, compared without case, are not
        // conflicts.
        var set = sides.Where(i => i >= 0 && i < n && !s.Sides[i].IsEmpty
                                   && !string.Equals(s.Sides[i].Name, name, StringComparison.OrdinalIgnoreCase)).ToHashSet();

        // Each owner name is grouped on its own so its stretches break only at its own gaps.
        return set.GroupBy(i => s.Sides[i].Name ?? "", StringComparer.OrdinalIgnoreCase)
                  .SelectMany(g => Stretches(n, g).Select(stretch => new GeoConflict(g.Key, stretch)))
                  .OrderBy(c => c.Stretch.From).ToList();
    }

    /// <summary>Os conflitos em texto, um por trecho</summary>
    public static string ConflictText(GeoState s, IReadOnlyList<GeoConflict> conflicts) =>
        JoinLimited(conflicts.Select(c => $"{c.Owner}: {s.Vertices[c.Stretch.From].Name} – {s.Vertices[c.Stretch.To].Name}"));

    #endregion
}
