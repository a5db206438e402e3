/*
 * Lets the user choose a lot's front edge by picking a point, with a live preview of the candidate
 * edge and its street name. PickAsync orients the outline clockwise and takes a suggested front
 * from the streets and the other lots. Every cursor position goes through Side. Side prefers the
 * edge crossed by the segment from an interior point to the cursor, and otherwise takes the
 * nearest edge. Entities draws the preview for that edge. Boundaries gathers the other lots,
 * leaving out the one being edited when area and centroid match.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// A escolha do frente de um lote por um PONTO NA CALÇADA.
/// </summary>
public static class ReurbFrontPick
{
    static readonly CadColor highlight = CadColor.FromIndex(30);

    public static CadColor HighlightColor { get => highlight; }

    /// <summary>
    /// Pede um ponto ao usuario e devolve o meio da aresta escolhida como frente; null se cancelado.
    /// </summary>
    public static async Task<(Vector3d? via, bool done)?> PickAsync(EditorSession s, LotOutline outline, Vector3d inside)
    {
        // Every edge index below refers to this clockwise outline, so edges and cw must come from
        // the same orientation.
        var cw = outline.Clockwise();
        var edges = cw.Edges();
        // An outline with no edges returns null, the same result as a cancel.
        if (edges.Count == 0) return null;

        var doc = s.Document;
        var streets = ReurbStore.Streets(doc);
        var boundaries = Boundaries(doc, outline);
        int front = LotSides.FrontIndex(cw, streets, boundaries);
        var layer = doc.Layers[Localization.StringTable.GetString17()] ?? doc.DefaultLayer;
        // Width and text height scale with the lot size and never drop below the pick tolerance.
        // Example: area 400 gives sqrt 20, so the width candidate is 0.4; with a tolerance of 0.5,
        // width is 0.5 and height is max(0.6, 0.8) = 0.8.
        double width = Math.Max(s.Ui.PickTolerance, Math.Sqrt(Math.Max(outline.Area, 1d)) * 0.02);
        double height = Math.Max(width * 1.2, Math.Sqrt(Math.Max(outline.Area, 1d)) * 0.04);
        Vector3d p = inside;
        // Side needs a point truly inside the lot so that the segment to the cursor crosses the
        // border. A given point outside is replaced by the first item of LotGeometry.Pole on a
        // densified copy, with tolerance sqrt(area)/200, floored at 0.001.
        if (!cw.Contains(p))
        {
            p = LotGeometry.Pole(cw.Densify(0.01), Math.Max(0.001, Math.Sqrt(Math.Max(cw.Area, 1e-6)) / 200d)).Item1;
        }

        int Side(Vector3d q)
        {
            return ReurbFrontPick.Side(cw, edges, p, q, front);
        }

        string Name(int cand)
        {
            // The name is resolved in order: a street within 20 units, then a public area sharing
            // more than 30% of the edge, then fallback text.
            string via = LotSides.StreetFacing(edges[cand], streets, boundaries, 20d);
            if (via is not null && via.Length > 0) return via;
            var ctx = ReurbContext.Of(doc);
            foreach (var a in ctx.Areas.Where(d => d.Data.Kind == Localization.StringTable.AreaKindPublic()))
            {
                var o = ctx.Outline(a);
                if (o is null) continue;
                // Example: for an edge 10 long, a shared length of 4 exceeds 3, so that area's
                // facing name is used.
                if (LotSides.SharedLength(edges[cand], [o]) > edges[cand].Length * 0.3)
                    return ReurbContext.Facing(a);
            }
            return Localization.StringTable.ResolveText10741();
        }

        IReadOnlyList<Entity> Preview(Vector3d q)
        {
            int cand = Side(q);
            return Entities(layer, edges[cand], Name(cand), width, height);
        }

        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = Localization.StringTable.PickFrontMessage(),
            AllowNone = true,
            BasePoint = p,
            Preview = Preview,
            Status = () =>
            {
                // Until the cursor is known, the status line describes the suggested front edge.
                var here = s.Ui.CursorPoint ?? edges[front].Mid;
                int now = Side(here);
                return Localization.StringTable.ResolveText10956() + Name(now) + Localization.StringTable.StatusSuffix();
            }
        });
        if (r.IsCancel) return null;
        // A "none" answer returns (null, true), which lets the caller tell it apart from a cancel
        // (null).
        if (r.Status == PromptStatus.None) return (null, true);
        int sel = Side(r.Point);
        // The result is the midpoint of the chosen edge, not the picked point.
        return (edges[sel].Mid, true);
    }

    /// <summary>
    /// Os elementos do preview: a calcada que sai, e o nome da rua.
    /// </summary>
    public static IReadOnlyList<Entity> Entities(Layer layer, LotEdge edge, string via, double width, double textHeight)
    {
        var hot = new Polyline(layer, PolylineKind.Lightweight) { Color = HighlightColor, ConstantWidth = width };
        hot.Vertices.Add(new PolylineVertex(edge.Start, edge.Bulge));
        // Only one segment is drawn, so the start vertex carries the edge's bulge and the end
        // vertex has none.
        hot.Vertices.Add(new PolylineVertex(edge.End, 0));
        // The label goes outward, opposite the inward normal. The normal is made unit length only
        // when nonzero, to avoid dividing by zero.
        var n = -LotSides.Inward(edge);
        double m = Math.Sqrt(n.X * n.X + n.Y * n.Y);
        if (m > 1e-12) n = new Vector3d(n.X / m, n.Y / m, 0);
        var at = edge.Mid + n * Math.Max(width * 2, textHeight * 0.8);
        // Comparing with the same fallback string that Name returns makes an unresolved name show
        // the unknown-front label.
        string text = via.Length > 0 && via != Localization.StringTable.ResolveText10741() ? Localization.StringTable.ResolveText10956() + via : Localization.StringTable.UnknownFrontLabel();
        var label = new MText(layer, text, at, textHeight) { Color = HighlightColor, Attachment = MTextAttachment.MiddleCenter };
        return [hot, label];
    }

    /// <summary>
    /// Qual aresta o cursor esta decidindo: perto dela, ou de onde cruza a borda do lote.
    /// </summary>
    public static int Side(LotOutline cw, IReadOnlyList<LotEdge> edges, Vector3d inside, Vector3d p, int suggested)
    {
        if (edges.Count == 0) return suggested;
        // A cursor inside the lot goes straight to Nearest. Outside, the crossed edge wins, and
        // Nearest is the fallback when nothing is crossed.
        if (!cw.Contains(p))
        {
            int cross = Crossed(inside, p, edges);
            if (cross >= 0) return cross;
        }
        return Nearest(edges, p);
    }

    /// <summary>
    /// A aresta mais perto de <paramref name="p"/>, pelos segmentos de cada uma.
    /// </summary>
    public static int Nearest(IReadOnlyList<LotEdge> edges, Vector3d p)
    {
        int best = 0;
        double min = double.MaxValue;
        for (int i = 0; i < edges.Count; i++)
        {
            // Mede o SEGMENTO da aresta, nao so o ponto medio.
            var e = edges[i];
            // Arcs are sampled into chords, so distance is measured to the sampled path. Strict <
            // keeps the lower index on ties.
            int steps = e.Steps(0.01);
            var prev = e.PointAt(0);
            for (int k = 1; k <= steps; k++)
            {
                var cur = e.PointAt(k / (double)steps);
                double d = LotGeometry.DistanceToSegment(p, prev, cur);
                if (d < min)
                {
                    min = d;
                    best = i;
                }
                prev = cur;
            }
        }
        return best;
    }

    /// <summary>
    /// A aresta que o segmento de dentro do lote ate o cursor CRUZA, olhando a
    /// mais perto dessa cruzada. -1 se nenhuma cruza.
    /// </summary>
    public static int Crossed(Vector3d inside, Vector3d p, IReadOnlyList<LotEdge> edges)
    {
        int best = -1;
        double min = double.MaxValue;
        for (int i = 0; i < edges.Count; i++)
        {
            var e = edges[i];
            int steps = e.Steps(0.01);
            var pts = Enumerable.Range(0, steps + 1).Select(k => e.PointAt(k / (double)steps)).ToList();
            for (int s = 0; s + 1 < pts.Count; s++)
            {
                if (!LotGeometry.SegmentsCross(inside, p, pts[s], pts[s + 1])) continue;
                // When the segment crosses several edges, as on a concave lot, the crossing
                // closest to the interior point wins.
                double d = LotGeometry.DistanceToSegment(inside, pts[s], pts[s + 1]);
                if (d < min)
                {
                    min = d;
                    best = i;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Lots whose polyline gives no outline are skipped.
    /// </summary>
    static IReadOnlyList<LotOutline> Boundaries(JalteTia.Core.Model.Document doc, LotOutline skip)
    {
        var list = new List<LotOutline>();
        foreach (var z in ReurbStore.Lots(doc))
        {
            var o = LotOutline.FromPolyline(z.Polyline);
            if (o is null) continue;
            if (Same(o, skip)) continue;
            list.Add(o);
        }
        return list;
    }

    static bool Same(LotOutline a, LotOutline b)
    {
        // A different lot with the same area and centroid within these tolerances would also be
        // excluded.
        if (Math.Abs(a.Area - b.Area) >= 1e-6) return false;
        return a.Centroid.IsAlmostEqualTo(b.Centroid, 1e-3);
    }
}
