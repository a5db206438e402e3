using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Eixos de rua: leitura, registro e desenho; e guias de meio-fio.</summary>
public static class ReurbAxes {
    /// <summary>Cor fixa da layer de eixos.</summary>
    public const short AxisColor = 8;

    /// <summary>Toda linha ou polilinha aberta serve, menos o contorno de quadra.</summary>
    public static bool CanBeAxis(Entity e)
        => e is Line || e is Polyline pl && pl.Vertices.Count >= 2 && !pl.IsClosed
                     && LotOutline.FromPolyline(pl) == null; // a quadra é do leiaute, nunca eixo

    /// <summary>Vértices exatos de cada forma aceita, em XY.</summary>
    public static List<Vector3d> RawPoints(Entity e) => e switch
    {
        Line l => [A(l.Start), A(l.End)],
        Polyline pl => [.. pl.Vertices.Select(v => A(v.Location))],
        _ => [],
    };

    /// <summary>Vértices e arcos representados em segmentos pela curvatura da forma.</summary>
    public static List<Vector3d> Densify(Entity e)
    {
        if (e is not Polyline pl)
            return RawPoints(e);
        List<Vector3d> pts = [];
        // A closed outline has as many segments as vertices, the last one running back to vertex
        // 0; an open line has one fewer.
        int n = pl.IsClosed ? pl.Vertices.Count : pl.Vertices.Count - 1;
        for (int i = 0; i < n; i++)
        {
            Vector3d from = A(pl.Vertices[i].Location);
            Vector3d to = A(pl.Vertices[(i + 1) % pl.Vertices.Count].Location);
            LotEdge edge = LotEdge.From(from, to, pl.Vertices[i].Bulge); // bulge 0 = reta
            pts.Add(from);
            if (edge.IsArc) // dois vértices e uma curvatura: a geometria inteira, em pontos
                for (int s = edge.Steps(0.01), k = 1; k < s; k++)
                    pts.Add(edge.PointAt((double)k / s));
        }
        // Each segment adds only its start point, so the final end point is added here; for a
        // closed outline that repeats vertex 0 to close the ring.
        if (pl.Vertices.Count > 0)
            pts.Add(A(pl.Vertices[pl.IsClosed ? 0 : ^1].Location));
        return pts;
    }

    /// <summary>Eixos já registrados (com ReurbData).</summary>
    public static List<ReurbAxis> Registered(Document d)
    {
        List<ReurbAxis> list = [];
        foreach (Entity e in d.ModelSpace.Entities)
            if ((e is Line or Polyline) && e.GetAppData(StringTable.GetString10175()) is { } s
                && ReurbJson.Parse<ReurbAxisData>(s) is { } data && CanBeAxis(e))
                list.Add(new ReurbAxis(e, data, RawPoints(e), Densify(e), true));
        return list;
    }

    /// <summary>Todos os eixos: os registrados mais as linhas ainda sem registro em layer
    /// de eixo (pelo nome da layer), com o nome da rua de quadra que segue a mesma linha.</summary>
    public static List<ReurbAxis> All(Document d)
    {
        List<ReurbAxis> list = Registered(d);
        // Compared by reference, so an entity already read with its data is never listed twice,
        // even if it also sits on an axis layer.
        HashSet<Entity> registered = list.Select(a => a.Entity).ToHashSet<Entity>(ReferenceEqualityComparer.Instance);
        List<LotStreet> digitized = LotStreets.Collect(d);
        foreach (Entity e in d.ModelSpace.Entities)
            if (!registered.Contains(e) && CanBeAxis(e) && e.Layer.IsOn && !e.Layer.IsFrozen
                && e.Layer.Name.Contains(StringTable.GetString2898(), StringComparison.OrdinalIgnoreCase))
            {
                List<Vector3d> raw = RawPoints(e);
                // A throwaway axis over the exact vertices, used only to ask whether a digitized
                // street follows the same line.
                ReurbAxis probe = new(e, new ReurbAxisData(), raw, raw, false);
                string owned = digitized.FirstOrDefault(lot => probe.SameLine(lot.Axis))?.Name ?? string.Empty;
                list.Add(new ReurbAxis(e,
                    new ReurbAxisData { Name = owned == StringTable.GetString10176() ? string.Empty : owned },
                    raw, Densify(e), false));
            }

        return list;
    }

    /// <summary>Próximo nome para um eixo novo, entre os que já existem.</summary>
    public static string NextName(Document d)
    {
        // Names are compared after folding, so spellings that differ only in what Fold removes
        // count as taken; street areas that are crossings do not reserve a name.
        HashSet<string> taken = All(d).Select(a => a.Name)
            .Concat(ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing).Select(a => a.Data.Name))
            .Select(ReurbLists.Fold).ToHashSet(StringComparer.Ordinal);
        // Ends at the first free number; with names 1 and 3 taken it returns 2.
        for (int i = 1; ; i++)
        {
            string name = StringTable.GetString4349() + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!taken.Contains(ReurbLists.Fold(name)))
                return name;
        }
    }

    /// <summary>Registra o eixo (estilo + JSON).</summary>
    public static void Write(Document d, Transaction tr, Entity axis, ReurbAxisData data)
    {
        Layer layer = ReurbStore.EnsureLayer(d, tr, StringTable.GetString10177(), AxisColor);
        // The entity is recorded for change before its layer, color and data are touched.
        tr.Modify(axis, null);
        axis.Layer = layer;
        axis.Color = CadColor.ByLayer;
        axis.SetAppData(StringTable.GetString10175(), ReurbJson.Write(data));
    }

    /// <summary>Desenha um eixo novo, por vértices exatos.</summary>
    public static Polyline Add(Document d, Transaction tr, IReadOnlyList<Vector3d> points, ReurbAxisData data)
    {
        Layer layer = ReurbStore.EnsureLayer(d, tr, StringTable.GetString10177(), AxisColor);
        Polyline pl = new(layer, PolylineKind.Lightweight) { Color = CadColor.ByLayer };
        foreach (Vector3d p in points)
            pl.Vertices.Add(new PolylineVertex(A(p)));
        pl.SetAppData(StringTable.GetString10175(), ReurbJson.Write(data));
        tr.Add(pl);
        return pl;
    }

    /// <summary>Layer de guia de meio-fio, pelo nome.</summary>
    public static bool IsCurbLayer(string name)
    {
        // The name is folded and these pieces removed before searching, so separators or variants
        // inside a layer name do not hide a match.
        string folded = ReurbLists.Fold(name)
            .Replace(StringTable.GetString1593(), string.Empty, StringComparison.Ordinal)
            .Replace(StringTable.GetString5123(), string.Empty, StringComparison.Ordinal)
            .Replace(StringTable.GetString170(), string.Empty, StringComparison.Ordinal);
        return folded.Contains(StringTable.GetString10178(), StringComparison.Ordinal)
            || folded.Contains(StringTable.GetString10179(), StringComparison.Ordinal)
            || folded.Contains(StringTable.GetString10180(), StringComparison.Ordinal)
            || folded.Contains(StringTable.GetString4079(), StringComparison.Ordinal);
    }

    /// <summary>Segmentos potenciais de meio-fio desenhados pelo projetista, em XY.</summary>
    public static List<List<Vector3d>> Curbs(Document d)
    {
        List<List<Vector3d>> curbs = [];
        foreach (Entity e in d.ModelSpace.Entities)
        {
            if (e.Layer.IsOn && !e.Layer.IsFrozen && IsCurbLayer(e.Layer.Name))
            {
                List<Vector3d> curb = e switch
                {
                    Line or Polyline => Densify(e),
                    Arc a => ArcPoints(a),
                    _ => [],
                };
                // Skips shapes that gave fewer than two points, such as other entity kinds on a
                // curb layer.
                if (curb.Count >= 2)
                    curbs.Add(curb);
            }
        }
        return curbs;
    }

    private static List<Vector3d> ArcPoints(Arc a)
    {
        // A delta of zero or less wraps by a full turn, so an arc whose end angle is below its
        // start still runs counter-clockwise, and equal angles give a whole circle.
        double delta = a.EndAngle - a.StartAngle;
        while (delta <= 0) delta += Math.PI * 2;
        // One segment per 7.5 degrees, at least 4: a quarter circle gives 12 segments and 13
        // points.
        int n = Math.Max(4, (int)Math.Ceiling(delta / (Math.PI / 24)));
        List<Vector3d> pts = new(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double angle = a.StartAngle + delta * i / n;
            pts.Add(new(a.Center.X + a.Radius * Math.Cos(angle), a.Center.Y + a.Radius * Math.Sin(angle), 0.0));
        }
        return pts;
    }

    /// <summary>Move linhas, polilinhas e arcos para a layer de meio-fio; devolve quantos mudaram.</summary>
    public static int MarkCurbs(Document d, Transaction tr, IEnumerable<Entity> entities)
    {
        Layer layer = ReurbStore.EnsureLayer(d, tr, StringTable.GetString3272(), 9);
        int marked = 0;
        foreach (Entity e in entities.Where(e => e is Line or Polyline or Arc))
        {
            // Entities already on the curb layer are left alone and not counted, so the return
            // value counts only real changes.
            if (e.Layer == layer)
                continue;
            tr.Modify(e);
            e.Layer = layer;
            e.Color = CadColor.ByLayer;
            marked++;
        }
        return marked;
    }

    /// <summary>
    /// Drops Z so every point compares and draws in the XY plane.
    /// </summary>
    private static Vector3d A(Vector3d p) => new(p.X, p.Y, 0d);
}
