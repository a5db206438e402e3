using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The axis of a terrain profile: an existing polyline the user picked, or points clicked
/// in place that become a new polyline.
/// </summary>
public static class TerrainAxis
{
    /// <summary>The axis decision: an existing polyline, or raw coords to become one.</summary>
    public sealed record Choice(Polyline? Existing, IReadOnlyList<Vector3d> Points)
    {
        /// <summary>2-D length of the trace.</summary>
        public double Length
        {
            get
            {
                // A picked polyline is measured through its alignment points, with Z dropped;
                // clicked points are measured as given.
                IReadOnlyList<Vector3d> chain = Existing == null
                    ? Points
                    : TerrainProfiles.AlignmentOf(Existing).Points.Select(p => new Vector3d(p.Item1, p.Item2, 0)).ToList();
                double total = 0;
                // With fewer than two points there are no segments, so the length is 0.
                for (int i = 0; i + 1 < chain.Count; i++)
                {
                    total += Math.Sqrt(Math.Pow(chain[i + 1].X - chain[i].X, 2) + Math.Pow(chain[i + 1].Y - chain[i].Y, 2));
                }
                return total;
            }
        }
    }

    /// <summary>Suggests an axis from the surface: the direction from its lowest to its highest
    /// sampled point (an 81×81 grid over the bbox; the longer bbox side when flat), extended both
    /// ways as far as the surface covers it. Degenerate surfaces have no axis → null (the user
    /// must specify).</summary>
    public static IReadOnlyList<Vector3d>? Suggest(ISurfaceModel model)
    {
        var st = model.Statistics;
        double w = st.MaxX - st.MinX, h = st.MaxY - st.MinY;
        // The negated tests also reject NaN extents, so a surface with no width or no height has
        // no suggestion.
        if (!(w > 0) || !(h > 0)) return null;
        // N divisions give N+1 samples per side, an 81×81 grid that includes both edges.
        const int N = 80;
        (double x, double y, double z)? lo = null, hi = null;
        for (int i = 0; i <= N; i++)
            for (int j = 0; j <= N; j++)
            {
                double x = st.MinX + w * j / N, y = st.MinY + h * i / N;
                double z = model.ElevationAt(x, y);
                // Samples where the surface has no elevation are skipped; if every sample is
                // skipped, lo and hi stay null.
                if (!double.IsFinite(z)) continue;
                if (lo == null || z < lo.Value.z) lo = (x, y, z);
                if (hi == null || z > hi.Value.z) hi = (x, y, z);
            }
        if (lo == null || hi == null) return null;
        double diag = Math.Sqrt(w * w + h * h);
        double ux = hi.Value.x - lo.Value.x, uy = hi.Value.y - lo.Value.y;
        double len = Math.Sqrt(ux * ux + uy * uy);
        // Counts as flat when the low and high points lie within 2% of the bbox diagonal or differ
        // by less than 0.01 in Z. For example, a 100×50 bbox has a diagonal of about 111.8, so the
        // threshold is about 2.24.
        if (len < diag * 0.02 || hi.Value.z - lo.Value.z < 0.01)
        { // flat: fall back to the longer bbox side
            // The fallback runs through the middle of the longer side, starting at that side's
            // minimum edge.
            lo = (w >= h ? st.MinX : (st.MinX + st.MaxX) / 2d, w >= h ? (st.MinY + st.MaxY) / 2d : st.MinY, 0);
            ux = w >= h ? w : 0; uy = w >= h ? 0 : h; len = Math.Max(w, h);
        }
        ux /= len; uy /= len;
        double half = len / 2;
        double mx0 = lo.Value.x + ux * half, my0 = lo.Value.y + uy * half;
        // Each extension step is 1/400 of the diagonal, and 800 steps per direction reach up to
        // twice the diagonal from the start.
        double step = diag / 400;
        // The surface must actually COVER the whole segment, or the profile comes back null
        // from the first outside sample: if the midpoint lies outside, start from the low point.
        double cx = mx0, cy = my0;
        // A diagonal or concave surface can leave the midpoint uncovered, while the low point was
        // sampled as covered.
        if (!double.IsFinite(model.ElevationAt(cx, cy)))
        {
            var (fx, fy, _) = lo.Value;
            cx = fx; cy = fy;
        }
        (double X, double Y) Extend(double a, double b, double dir)
        {
            (double X, double Y) last = (a, b);
            // The walk stops at the first uncovered sample, so the segment stays on one contiguous
            // covered stretch.
            for (int i = 1; i <= 800; i++)
            {
                double x = a + ux * step * i * dir, y = b + uy * step * i * dir;
                if (!double.IsFinite(model.ElevationAt(x, y))) break;
                last = (x, y);
            }
            return last;
        }
        var p0 = Extend(cx, cy, -1);
        var p1 = Extend(cx, cy, +1);
        // This uses Manhattan distance, so coverage shorter than two steps is rejected rather than
        // drawn as a near-zero axis.
        if (Math.Abs(p1.X - p0.X) + Math.Abs(p1.Y - p0.Y) < step * 2) return null; // covers <2 steps → degenerate
        return new[] { new Vector3d(p0.X, p0.Y, 0), new Vector3d(p1.X, p1.Y, 0) };
    }

    /// <summary>The interactive decision tree — pick-first selection / entity pick / in-place
    /// point clicks / the surface suggestion. A cancel returns null.
    /// <paramref name="model"/> unlocks the suggestion for open axes.</summary>
    public static async Task<Choice?> AskAsync(EditorSession s, ISurfaceModel? model, bool closed = false)
    {
        // Only polylines whose closedness matches are accepted.
        var allow = closed
            ? PickFilters.Of<Polyline>("請指定地表軌跡線（封閉）", p => p.IsClosed == true)
            : PickFilters.Of<Polyline>("請指定地表軌跡線", p => p.IsClosed != true);
        var picked = s.Ui.TakePickFirstSelection().OfType<Polyline>()
            .Where(p => closed ? p.IsClosed == true : p.IsClosed != true).ToList();
        // Pick-first is used only when exactly one matching polyline is selected; zero or several
        // fall through to prompting.
        if (picked is [var one])
        {
            return new Choice(one, Array.Empty<Vector3d>());
        }
        var clicked = new List<Vector3d>();
        int need = closed ? 3 : 2;
        while (true)
        {
            while (clicked.Count == 0)
            {
                var r = await s.GetPointAsync(new PointPrompt
                {
                    Message = closed ? "請點選外緣頂點（至少三點，分析座標）" : "請點選斷面軌跡起點 [合意地表線(D)]（分析座標）",
                    AllowNone = true,
                    Keywords = closed ? KeywordList.None : KeywordList.Parse("合意地表線 D",
                        "請輸入關鍵字，或點選起點"),
                });
                if (r.IsCancel)
                {
                    return null;
                }

                // A bare Enter, or the D keyword, asks for the suggestion on open axes; closed
                // axes, or axes with no model, prompt again.
                if (!r.IsOk)
                {
                    if (!closed && model != null && TerrainAxis.Suggest(model) is { } auto)
                    {
                        s.WriteLine("正在使用地表涵蓋範圍的長軸（微偏約 1%）");
                        return new Choice(null, auto);
                    }

                    s.WriteLine(closed ? "面積範圍需要至少三頂點" : "地表資料不足以自動建議軸線，請自行指定起點");
                    continue;
                }

                // A click that lands on a matching polyline takes it as the axis instead of
                // starting a point chain.
                var hit = s.PickAt(allow, r.Point);
                if (hit?.Entity is Polyline pl)
                {
                    return new Choice(pl, Array.Empty<Vector3d>());
                }

                // An open axis also accepts a picked line.
                if (!closed
                    && s.PickAt(PickFilters.Of<Line>("請指定地表軌跡線"), r.Point) is { Entity: Line ln })
                {
                    // A picked line becomes raw points, so Ensure draws a new polyline along it.
                    return new Choice(null, [ln.Start, ln.End]);
                }

                // Only a click on empty space starts the chain, which ends this inner loop.
                clicked.Add(r.Point);
            }

            var nx = await s.GetPointAsync(new PointPrompt
            {
                Message = clicked.Count < need
                    ? (closed ? "點下一頂點（分析座標）" : "點下一頂點 [上一點(U)]（分析座標）")
                    : (closed ? "點下一頂點、Enter 完成封面 [上一點(U)]（分析座標）" : "點下一頂點，Enter 完成 [上一點(U)]（分析座標）"),
                AllowNone = true,
                BasePoint = clicked[^1],
                Keywords = KeywordList.Parse("上一點 U", "上一點"),
                Preview = pt =>
                {
                    // The preview closes once there are two clicked points plus the cursor, giving
                    // three vertices.
                    var preview = new Polyline(s.Document.CurrentLayer)
                    {
                        IsClosed = closed && clicked.Count >= 2,
                    };
                    foreach (var c in clicked)
                    {
                        preview.Vertices.Add(new PolylineVertex(new Vector3d(c.X, c.Y, 0), 0, 0, 0));
                    }

                    preview.Vertices.Add(new PolylineVertex(new Vector3d(pt.X, pt.Y, 0), 0, 0, 0));
                    return [preview];
                },
            });
            if (nx.IsCancel)
            {
                return null;
            }

            if (nx.IsKeyword("上一點"))
            {
                // Undoing the last point can empty the list, which sends control back to the
                // first-point prompt that handles picks and the suggestion.
                clicked.RemoveAt(clicked.Count - 1);
                continue;
            }

            if (nx.IsOk)
            {
                clicked.Add(nx.Point);
                continue;
            }

            // Enter finishes only once the minimum count is met; otherwise a message is shown and
            // prompting continues.
            if (clicked.Count >= need)
            {
                return new Choice(null, clicked);
            }
            s.WriteLine(closed ? "面積範圍至少需要三個頂點" : "斷面至少需要兩個頂點");
        }
    }

    /// <summary>The file-or-create decision: an existing polyline is returned as is; otherwise a
    /// new 0.30mm polyline through the points on the terrain profile layer joins the transaction.</summary>
    public static Polyline Ensure(EditorSession s, Transaction tr, Choice choice)
    {
        if (choice.Existing != null)
        {
            return choice.Existing;
        }

        var doc = s.Document;
        // Points are written with Z set to 0 on the terrain profile layer, and the new polyline is
        // added to model space inside the caller's transaction.
        var layer = PointSurvey.EnsureLayer(doc, tr, TerrainProfiles.AxisLayer, 1);
        var pl = new Polyline(layer, PolylineKind.Polyline2D) { LineWeight = new LineWeight(30) };
        foreach (var p in choice.Points)
        {
            pl.Vertices.Add(new PolylineVertex(new Vector3d(p.X, p.Y, 0), 0, 0, 0));
        }

        tr.Add(pl, doc.ModelSpace);
        return pl;
    }
}
