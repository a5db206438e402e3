/*
 * Draws plan sheets for a land-regularization project onto a SkiaSharp canvas: a general page, a
 * detail view of one lot with its dimensions, vertex names and neighbours, a locator view of the
 * lot's block, and a table of boundary courses. The boundary points of the nucleus, or of all lots
 * when no nucleus outline exists, drive both the general page's scale and whether anything is
 * drawn at all. Each view builds a PlanTransform from world bounds, registers that window with
 * PlanTrace, and clips to its rectangle between Save and Restore. Text placement is first-come:
 * each view keeps a list of occupied rectangles, and later labels that would overlap one are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>
    /// Drawing area of the general page: 25 mm in from the left, 10 mm in from top and bottom,
    /// ending 626 mm from the left edge; DrawGeneral puts the perimeter sheet in the strip to its
    /// right.
    /// </summary>
    private static SKRect PageRect() => new(Mm(25), Mm(10), Mm(626), GeneralPage.Height - Mm(10));

    public static void DrawGeneral(SKCanvas c, ReurbContext ctx, ReurbMemorialData perimeter, ReurbSheetInfo info)
    {
        // The style scope lasts until the method returns, so every helper call below draws with
        // info.Style.
        using var _ = PlanStyle.Use(info.Style);
        var page = GeneralPage;
        var area = PageRect();
        var paper = new SKRect(area.Right, area.Top, page.Width - Mm(10), area.Bottom);
        // The frame is drawn once before the content and again afterwards with the flag cleared,
        // so an empty project still gets a frame before the early return.
        HouseFrame(c, new SKRect(area.Left, area.Top, paper.Right, paper.Bottom), area.Right, true);
        var pts = GetBoundaryPoints(ctx);
        if (pts.Count == 0) return;
        int chosen = GeneralScale(ctx);
        DrawLotsSheet(c, ctx, perimeter, area, chosen);
        HouseFrame(c, new SKRect(area.Left, area.Top, paper.Right, paper.Bottom), area.Right, false);
        DrawPerimeterSheet(c, ctx, perimeter, info, paper, chosen);
    }

    /// <summary>
    /// Picks the scale denominator for the general page. With no boundary points it falls back to
    /// the first entry of scaleSteps. Otherwise the extents are enlarged by 12% and fitted into the
    /// page area minus 30 mm each way; for example, a 250 × 180 unit boundary is passed as 280 ×
    /// 201.6.
    /// </summary>
    public static int GeneralScale(ReurbContext ctx)
    {
        var pts = GetBoundaryPoints(ctx);
        if (pts.Count == 0) return scaleSteps[0];
        var (minX, minY, maxX, maxY) = GetBounds(pts);
        var view = PageRect();
        float availW = view.Width - Mm(30), availH = view.Height - Mm(30);
        return PickScaleDenominator((maxX - minX) * 1.12, (maxY - minY) * 1.12, availW, availH, ctx.MetersPerUnit);
    }

    private static void DrawLotSheet(SKCanvas c, ReurbContext ctx, ReurbLot lot, ReurbMemorialData perimeter,
        LotOutline lotOutline, SKRect area, int scale)
    {
        // Bounds come from the densified outline rather than the vertices, so arcs bulging past
        // their end points still count toward the centre.
        var (minX, minY, maxX, maxY) = GetBounds(lotOutline.Densify(0.01));
        var vp = new PlanTransform(area, (minX + maxX) / 2, (minY + maxY) / 2, scale, ctx.MetersPerUnit);
        PlanTrace.AddWindow(area, vp.CenterX, vp.CenterY, vp.Zoom, KindMap);
        c.Save();
        c.ClipRect(area);
        // Areas are filled first so lots, grid and labels draw over them; "privativa" areas get
        // white and every other kind gets a light grey.
        foreach (var area_ in ctx.Areas)
        {
            var o = ctx.Outline(area_);
            if (o == null) continue;
            using var path = BuildLotPath(o, vp);
            FillPath(c, path, area_.Data.Kind == "privativa" ? SKColors.White : SKColors.WhiteSmoke);
            StrokePath(c, path, SKColors.Gray, Thin);
        }
        // Neighbour labels are only collected here and drawn at the very end, after the lot's own
        // labels have claimed their space.
        var adjoiningBounds = new List<(string Text, SKRect Rect)>();
        foreach (var other in ctx.Lots.Where(l => l != lot))
        {
            var outline = ctx.Outline(other); if (outline == null) continue;
            using var path = BuildLotPath(outline, vp);
            StrokePath(c, path, SKColors.Gray, Thin);
            // Lots in the same block are labelled from the lot title with its first five
            // characters dropped, prefixed by a dot; lots in other blocks use their full title.
            string label = ReurbQuadras.Same(other.Quadra, lot.Quadra) ? "." + ReurbStore.LotTitle(null, other.Number)[5..] : other.Title;
            var bounds = path.Bounds;
            using var adjFont = CreateTextPaint(6.5f, false, true);
            float w = adjFont.MeasureText(label);
            var pole = vp.ToPage(outline.Pole().Point);
            var fit = SKRect.Intersect(bounds, area);
            // A neighbour label is kept only if it is 6 points narrower than the visible part of
            // that lot, the visible part is more than 12 points tall, and the lot's pole lies
            // inside the view.
            if (w + 6 <= fit.Width && fit.Height > 12 && area.Contains(pole)) adjoiningBounds.Add((label, new SKRect(pole.X - w / 2, pole.Y - 6, pole.X + w / 2, pole.Y + 3)));
        }
        DrawCoordinateGrid(c, vp, area);

        using (var prop = BuildLotPath(lotOutline, vp))
        {
            Hatch(c, prop, PropertyFill, PropertyHatch, Mm(1.6), 45f, Thin);
            StrokePath(c, prop, SKColors.Black, Bold);
        }

        foreach (var outline in ctx.Buildings.Where(b => lotOutline.Contains(b.Centroid)))
            using (var path = BuildLotPath(outline, vp))
                StrokePath(c, path, SKColors.DimGray, 0.5f, true);
        var center = vp.ToPage(lotOutline.Centroid);
        var lotBounds = new List<SKRect>();
        // Runs over min(course count, outline vertex count), so a mismatch between memorial data
        // and outline silently drops the extra edges.
        for (int i = 0; i < perimeter.Courses.Count && i < lotOutline.Count; i++)
        {
            var course = perimeter.Courses[i];
            var edge = lotOutline.Edge(i);
            var a = vp.ToPage(edge.Start); var b = vp.ToPage(edge.End);
            var mid = vp.ToPage(edge.Mid);
            // The segment length is clamped to 0.001 to avoid dividing by zero on a degenerate
            // edge; (nx, ny) is the unit normal to the edge.
            float vx = b.X - a.X, vy = b.Y - a.Y, segLen = MathF.Max(0.001f, MathF.Sqrt(vx * vx + vy * vy));
            float nx = vy / segLen, ny = -vx / segLen;
            // The label block sits on the outside of the edge, the side away from the lot's centroid.
            if ((mid.X + nx - center.X) * nx + (mid.Y + ny - center.Y) * ny < 0) { nx = -nx; ny = -ny; }
            float angle = NormalizeAngle(MathF.Atan2(vy, vx) * 180f / MathF.PI);
            string dim = course.IsArc ? "r=" + ReurbMemorial.Meters(course.Radius) + "  d=" + ReurbMemorial.Meters(course.Development)
                : ReurbMemorial.Meters(course.Distance) + " m";
            // After the flip the normal points outward, so the distance text is placed inward at
            // 2.6 mm and then 4.2 mm, while the neighbour name goes outward at 3.2, 5.2 or 7.5 mm.
            // The first offset TryDrawLabel accepts wins; if none is accepted, the label is not
            // drawn.
            foreach (float off in new float[] { 2.6f, 4.2f })
                if (TryDrawLabel(c, dim, mid.X - nx * Mm(off), mid.Y - ny * Mm(off), angle, LabelFontSize, segLen - 4, lotBounds,
                        false, null, false, false, 5.67f)) break;
            foreach (float off in new float[] { 3.2f, 5.2f, 7.5f })
                if (TryDrawLabel(c, course.Neighbor, mid.X + nx * Mm(off), mid.Y + ny * Mm(off), angle, 7,
                        Math.Max(segLen * 1.6f, Mm(40)), lotBounds, true, SKColors.DimGray, true, false, 5.67f)) break;
        }
        using var dot = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill };
        using var vn = CreateTextPaint(7, true);
        // Vertex names are pushed radially away from the lot centroid, trying 3.5, 5.5 and 8 mm. A
        // name whose every candidate box overlaps an earlier label is not drawn, though its dot
        // always is.
        for (int i = 0; i < perimeter.Vertices.Count && i < lotOutline.Count; i++)
        {
            var v = vp.ToPage(lotOutline.Vertices[i]);
            c.DrawCircle(v, 1.4f, dot);
            float dx = v.X - center.X, dy = v.Y - center.Y, dlen = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
            string name = perimeter.Vertices[i].Name;
            float nw = vn.MeasureText(name);
            foreach (float off in new float[] { 3.5f, 5.5f, 8.0f })
            {
                float x = v.X + dx/dlen*Mm(off), y = v.Y + dy/dlen*Mm(off) + 2.5f;
                var rect = new SKRect(x - nw / 2 - 1, y - 7, x + nw / 2 + 1, y + 2);
                if (lotBounds.Any(rect.IntersectsWith)) continue;
                lotBounds.Add(rect); c.DrawText(name, x - nw / 2, y, vn); break;
            }
        }

        var lc = vp.ToPage(lotOutline.Pole().Point);
        SKRect proertyBounds;
        using (var boundsPath = BuildLotPath(lotOutline, vp)) proertyBounds = boundsPath.Bounds;
        float titleSize = 10f; bool titleBold = true;
        using (var titlePaint = CreateTextPaint(titleSize, titleBold))
        {
            string title = LotDisplayName(lot);
            string subtitle = ReurbMemorial.Meters(perimeter.Area) + " m²";
            // The title is turned 90° only when it does not fit across the lot (title width + 10 >
            // lot width − 12 mm) and the lot is taller than wide. The fitting limit is the lot's
            // long side minus 14 mm.
            bool vertical = titlePaint.MeasureText(title) + 10 > proertyBounds.Width - Mm(12) && proertyBounds.Height > proertyBounds.Width;
            float limit = (vertical ? proertyBounds.Height : proertyBounds.Width) - Mm(14);
            if (vertical)
            {
                DrawFittedRotatedText(c, title, lc.X - 5, lc.Y, -90, 10, limit, true, false, null);
                DrawFittedRotatedText(c, subtitle, lc.X + 6, lc.Y, -90, 8.5f, limit, false, false, null);
                // The reserved box spans 12 points either side of the pole, so neighbour labels
                // cannot overlap the title or area text.
                lotBounds.Add(new SKRect(lc.X - 12, lc.Y - limit / 2, lc.X + 12, lc.Y + limit / 2));
            }
            else
            {
                DrawFittedRotatedText(c, title, lc.X, lc.Y - 5, 0, 10, limit, true, false, null);
                DrawFittedRotatedText(c, subtitle, lc.X, lc.Y + 7, 0, 8.5f, limit, false, false, null);
                lotBounds.Add(new SKRect(lc.X - limit / 2, lc.Y - 12, lc.X + limit / 2, lc.Y + 12));
            }
        }
        using (var label = CreateTextPaint(6.5f, false, true, SKColors.Gray))
        {
            foreach (var item in adjoiningBounds)
            {
                // Neighbour labels lose every conflict: any overlap with a dimension, vertex name,
                // title or earlier neighbour label drops them.
                if (lotBounds.Any(item.Rect.IntersectsWith)) continue;
                lotBounds.Add(item.Rect);
                c.DrawText(item.Text, item.Rect.Left, item.Rect.Bottom - 3, label);
            }
        }
        c.Restore();
    }

    private static void DrawQuadraSheet(SKCanvas c, ReurbContext ctx, ReurbLot lot, SKRect area)
    {
        // Only lots in the same block, with at least three vertices, determine the view extent;
        // other lots are drawn but may fall outside the clip.
        var points = ctx.Lots.Where(l => ReurbQuadras.Same(l.Quadra, lot.Quadra))
            .Select(ctx.Outline).Where(o => o != null && o.Count >= 3)
            .SelectMany(o => o!.Densify(0.01)).ToList();
        if (points.Count == 0) return;
        var (minLeft, minBottom, maxRight, maxTop) = GetBounds(points);
        // The margin on each side is 25% of the extent, but at least 5 m converted to drawing
        // units. For example, with MetersPerUnit = 1 and a block 40 wide, the margin is 10, so 60
        // units must fit the area width.
        double localMargin = Math.Max((maxRight - minLeft) * 0.25, 5d / ctx.MetersPerUnit);
        double localVerticalMargin = Math.Max((maxTop - minBottom) * 0.25, 5d / ctx.MetersPerUnit);
        // The smaller of the two ratios is used so both axes fit; with 60 units across a
        // 120-point-wide area the width ratio is 2.
        double k = Math.Min(area.Width / (maxRight - minLeft + 2 * localMargin), area.Height / (maxTop - minBottom + 2 * localVerticalMargin));
        var local = new PlanTransform(area, (minLeft + maxRight) / 2, (minBottom + maxTop) / 2, k);
        PlanTrace.AddWindow(area, local.CenterX, local.CenterY, local.Zoom, KindLocator);
        c.Save(); c.ClipRect(area);
        foreach (var outline in ctx.Areas.Select(ctx.Outline).Where(o => o != null))
            using (var path = BuildLotPath(outline!, local)) StrokePath(c, path, SKColors.Gray, 0.4f, false);
        var occupied = new List<SKRect>();
        using (var labelFont = CreateTextPaint(5.67f, true))
        {
            foreach (var area_ in ctx.Lots)
            {
                var outline = ctx.Outline(area_); if (outline == null) continue;
                using var path = BuildLotPath(outline, local);
                // The current lot is identified by polyline handle and hatched; block membership
                // below uses plain string equality rather than ReurbQuadras.Same.
                if (area_.Polyline.Handle == lot.Polyline.Handle)
                    Hatch(c, path, new SKColor(0, 0, 0, 46), PropertyHatch, Mm(0.9), 45f, Thin);
                StrokePath(c, path, area_.Quadra == lot.Quadra ? SKColors.Black : SKColors.Gray, area_.Quadra == lot.Quadra ? 0.6f : 0.4f);
                var pole = local.ToPage(GetVisualCenter(outline));
                // Only lots of the same block whose visual centre lands inside the view get a
                // label; the current lot's label is bold.
                if (area_.Quadra != lot.Quadra || !area.Contains(pole)) continue;
                string label = GetLotLabel(ctx, area_);
                DrawCenteredText(c, label, pole.X, pole.Y + 2, 5.67f, area_.Polyline.Handle == lot.Polyline.Handle, false, null);
                float width = labelFont.MeasureText(label);
                occupied.Add(new SKRect(pole.X - width / 2 - 1.5f, pole.Y - 4.5f, pole.X + width / 2 + 1.5f, pole.Y + 3.5f));
            }
        }
        using (var label2Font = CreateTextPaint(5.67f, false, true))
        {
            foreach (var area_ in ctx.Areas)
            {
                // Crossing areas get no label. Streets are labelled at the spot from
                // StreetLabelSpot, other areas at their outline pole, and a label is skipped if it
                // lies outside the view or overlaps a lot label.
                var outline = ctx.Outline(area_); if (outline == null || area_.IsCrossing) continue;
                string text = ReurbContext.Facing(area_);
                var pointWorld = area_.IsStreet ? ctx.StreetLabelSpot(area_).Item1 : outline.Pole().Point;
                var p = local.ToPage(pointWorld);
                float width = label2Font.MeasureText(text);
                var candidate = new SKRect(p.X - width / 2 - 3, p.Y - 4, p.X + width / 2 + 3, p.Y + 3);
                if (!area.Contains(p) || occupied.Any(candidate.IntersectsWith)) continue;
                occupied.Add(candidate); DrawCenteredText(c, text, p.X, p.Y + 2, 5.67f, false, true, SKColors.DimGray);
            }
        }
        c.Restore();
        // The border and block caption are drawn after Restore, so the clip does not cut off the
        // border stroke.
        using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Gray, StrokeWidth = 0.4f };
        c.DrawRect(area, border);
        if (lot.Quadra.Length > 0)
        {
            using var q = CreateTextPaint(7, true);
            c.DrawText("QUADRA " + lot.Quadra, area.Left + Mm(1.5), area.Bottom - Mm(1.5), q);
        }
    }

    /// <summary>
    /// Without a block the full title is uppercased; with one, the first five characters of the
    /// title are replaced by "LOTE " and the block is appended.
    /// </summary>
    private static string LotDisplayName(ReurbLot area)
    {
        if (area.Quadra.Length == 0) return ReurbStore.LotTitle(null, area.Number).ToUpperInvariant();
        return "LOTE " + ReurbStore.LotTitle(null, area.Number)[5..] + " QUADRA " + area.Quadra;
    }

    private static void DrawCourseTable(SKCanvas c, ReurbMemorialData d, SKRect area)
    {
        string[] headers = ["LOTE", "CONFRONTANTES", "MEDIDAS E DEFLEXÕES", "PONTO | NORTE | ESTE", "CONDOMÍNIO"];
        // Column widths are fractions of the table width and sum to 1.
        float[] widths = [0.12f, 0.22f, 0.22f, 0.19f, 0.25f];
        // One row per course, indexed into d.Vertices by the same position, so there must be at
        // least as many vertices as courses. Arc rows show radius, development and chord; straight
        // rows after the first add the deflection from the previous course.
        var rows = d.Courses.Select((course, i) => new[]
        {
            d.Title, course.Neighbor,
            course.IsArc
                ? "r=" + ReurbMemorial.Meters(course.Radius) + "  d=" + ReurbMemorial.Meters(course.Development) + "  s=" + ReurbMemorial.Meters(course.Distance)
                : ReurbMemorial.Meters(course.Distance) + " m" + (i > 0 ? "  " + Deflection(d.Courses, i) : ""),
            d.Vertices[i].Easting.ToString("F2").Replace('.', ',') + " E " + d.Vertices[i].Northing.ToString("F2").Replace('.', ',') + " N",
            ""
        }).ToList();
        DrawTable(c, area, headers, widths, rows, 7, false);
    }

    private static List<Vector3d> GetBoundaryPoints(ReurbContext ctx)
    {
        // The nucleus outline, if present, is the boundary; otherwise all lot outlines with at
        // least three vertices are densified and merged.
        var points = ctx.NucleusOutline?.Densify(0.01) ??
            ctx.Lots.Select(ctx.Outline).Where(o => o != null && o.Count >= 3)
                .SelectMany(o => o!.Densify(0.01)).ToList();
        return points;
    }
}
