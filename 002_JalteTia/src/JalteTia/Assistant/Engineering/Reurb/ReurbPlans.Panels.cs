/*
 * Draws the panels of an urban regularization drawing sheet with SkiaSharp. These are the enlarged
 * plan sheet for a group of lot edges, the side and info panels, the badge with north arrow and
 * scale bar, the memorial tables and legend, and the georeferenced situation image. The panels
 * stack their blocks top to bottom, and each block starts at the bottom the previous one returned.
 * DrawLegend and MeasureLegendHeight share one grid, built from BuildLegendEntries and
 * CountLegendColumns, so measured and drawn heights agree. Several blocks register their
 * rectangles with PlanTrace as they draw.
 */
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    private static void DrawPlanSheet(SKCanvas canvas, UrbanScene scene, SKRect area, PageTile tile, string title)
    {
        // The dimensioner carries the canvas, scene, outline, frame and edge group, so its
        // EdgeEnds and DrawEdges calls need no arguments.
        var dims = new EdgeDimensioner();
        dims.Canvas = canvas;
        dims.Scene = scene;
        dims.Outline = dims.Scene.Outline;
        var region = tile.Region;
        var scale = tile.Scale;
        dims.EdgeIndexes = tile.Group;
        // White page with a black border.
        using (var p = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White })
            canvas.DrawRect(area, p);
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 0.6f })
            canvas.DrawRect(area, p);
        // The title band is 5 mm tall, inset 1 mm from the page edge, and its subtitle ends with
        // the tile's scale text.
        Band(canvas, new SKRect(area.Left + Mm(1), area.Top + Mm(1), area.Right - Mm(1), area.Top + Mm(6)), title, 7f, StringTable.CGr() + ScaleText(scale));
        var plot = new SKRect(area.Left + Mm(1), area.Top + Mm(7), area.Right - Mm(1), area.Bottom - Mm(1));
        // The frame is centred on the midpoint of the tile region, so a region of (0, 0, 40, 20)
        // centres the plot at (20, 10).
        dims.Frame = new PlanTransform(plot, (region.Item1 + region.Item3) / 2, (region.Item2 + region.Item4) / 2, scale, dims.Scene.MetersPerUnit);
        PlanTrace.AddWindow(plot, dims.Frame.CenterX, dims.Frame.CenterY, dims.Frame.Zoom, StringTable.CGt());
        // Everything up to the matching Restore is clipped to the plot, so hatching, dimensions
        // and labels never spill onto the title band or the border.
        canvas.Save(); canvas.ClipRect(plot);
        using (var outline = BuildLotPath(dims.Outline, dims.Frame)) { Hatch(canvas, outline, PropertyFill, PropertyHatch, Mm(1.6f), 45f, Thin); StrokePath(canvas, outline, SKColors.Black, Bold, false); }
        // The exclusion list is fresh for each sheet and is shared by DrawEdges and every
        // DrawVertexLabel call below.
        dims.ExcludedAreas = new List<SKRect>();
        // Adjacent edges share an end vertex, so Distinct keeps each vertex to one dot and one
        // label.
        var reqIndex = dims.EdgeIndexes.SelectMany(id => dims.EdgeEnds(id)).Distinct().ToList();
        // Dimensions are drawn only for groups of three or more edges, and they are drawn before
        // the labels. Smaller groups draw their edges after the labels instead.
        dims.ShowDimensions = dims.EdgeIndexes.Count > 2;
        if (dims.ShowDimensions) dims.DrawEdges();
        using (var dot = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill })
        using (var small = CreateTextPaint(7f, true, false, null))
        {
            foreach (var id in reqIndex) canvas.DrawCircle(dims.Frame.A(dims.Outline.Vertices[id]), 1.3f, dot);
            // A vertex with no matching memorial vertex gets a fixed prefix plus its one-based
            // index, so id 7 is labelled with the prefix followed by 8.
            foreach (var id in reqIndex) DrawVertexLabel(canvas, dims.Outline, id, id < dims.Scene.Memorial.Vertices.Count ? dims.Scene.Memorial.Vertices[id].Name : StringTable.aqQ() + (id + 1), dims.Frame, dims.ExcludedAreas, small);
        }
        if (!dims.ShowDimensions) dims.DrawEdges();
        canvas.Restore();
    }

    /// <summary>
    /// Plan distance uses X and Y only, so points that differ only in Z are at distance zero.
    /// </summary>
    private static double PlanDistance(Vector3d a, Vector3d b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Lays the side panel out as a column 3 mm inside the frame: the situation plan, the legend,
    /// the tables unless they go on their own sheet, then the notes. The stamp and badge are
    /// anchored to the bottom, at a height taken from the stamp content.
    /// </summary>
    private static void DrawSidePanel(SKCanvas canvas, UrbanScene scene, UrbanLayout page, SKRect full, ReurbSheetInfo info, string house, bool retificada)
    {
        var left = full.Left + Mm(3);
        var right = full.Right - Mm(3);
        var width1 = right - left;
        var top0 = full.Top + Mm(3);
        Band(canvas, new SKRect(left, top0, right, top0 + Mm(5)), StringTable.CFz(), 7f, null);
        // The situation plan is as tall as page.SituationMm and starts 6.5 mm below its band,
        // which leaves 1.5 mm under the 5 mm band.
        var backdrop = new SKRect(left, top0 + Mm(6.5f), right, top0 + Mm(6.5f) + Mm(page.SituationMm));
        DrawPlan(canvas, scene, backdrop);
        top0 = backdrop.Bottom + Mm(3);
        Band(canvas, new SKRect(left, top0, right, top0 + Mm(5)), StringTable.Bpy(), 7f, null);
        // DrawLegend returns the bottom of its last row, and the tables begin 3 mm below that.
        top0 = DrawLegend(canvas, scene, left, top0 + Mm(6.5f), width1) + Mm(3);
        if (!page.TablesApart) foreach (var block in BuildTables(scene, width1, page.RowMm)) { block.Draw(canvas, new SKRect(left, top0, right, top0 + block.Height)); top0 += block.Height; }
        var notes = UrbanNotes(scene);
        var notesHeight = NoteHeight(notes, width1, 6.2f);
        Note(canvas, new SKRect(left, top0, right, top0 + notesHeight), notes, 6.2f);
        var spec = UrbanSpec(scene, page, house, retificada, info.Date);
        // The stamp is measured first so that DrawHouseStamp can place its badge in the 22 mm
        // directly above it.
        var stampTop = full.Bottom - StampHeight(spec, 1f);
        DrawHouseStamp(canvas, full, stampTop, page.Scale);
        HouseStamp(canvas, new SKRect(full.Left, stampTop, full.Right, full.Bottom), info, spec, 1f);
    }

    private static void DrawInfoPanel(SKCanvas canvas, UrbanScene scene, UrbanLayout layout)
    {
        var sheet = layout.Info;
        var notes = UrbanNotes(scene);
        // In portrait the panel becomes three columns from ColumnWidths (situation plan, legend
        // with badge, notes), each 3 mm apart and each running to 3 mm above the sheet bottom.
        if (layout.Portrait)
        {
            var (width, legend, notesW) = ColumnWidths(sheet.Width);
            var left = sheet.Left + Mm(3);
            var top = sheet.Top + Mm(3);
            Band(canvas, new SKRect(left, top, left + width, top + Mm(5)), StringTable.CGU(), 7f, null);
            DrawPlan(canvas, scene, new SKRect(left, top + Mm(6.5f), left + width, sheet.Bottom - Mm(3)));
            left += width + Mm(3);
            Band(canvas, new SKRect(left, top, left + legend, top + Mm(5)), StringTable.Bpy(), 7f, null);
            DrawLegend(canvas, scene, left, top + Mm(6.5f), legend);
            // The badge takes the bottom 18 mm of the legend column.
            DrawNumberedBadge(canvas, new SKRect(left, sheet.Bottom - Mm(3) - Mm(18), left + legend, sheet.Bottom - Mm(3)), layout.Scale);
            left += legend + Mm(3);
            Note(canvas, new SKRect(left, top, left + notesW, sheet.Bottom - Mm(3)), notes, 6.2f);
            return;
        }
        // Other layouts stack the blocks as in DrawSidePanel, but the notes take their measured
        // height and an 18 mm badge sits 1 mm above the sheet bottom in place of the stamp.
        var right = sheet.Right - Mm(3);
        var width1 = right - (sheet.Left + Mm(3));
        var top0 = sheet.Top + Mm(3);
        Band(canvas, new SKRect(sheet.Left + Mm(3), top0, right, top0 + Mm(5)), StringTable.CFz(), 7f, null);
        var backdrop = new SKRect(sheet.Left + Mm(3), top0 + Mm(6.5f), right, top0 + Mm(6.5f) + Mm(layout.SituationMm));
        DrawPlan(canvas, scene, backdrop);
        top0 = backdrop.Bottom + Mm(3);
        Band(canvas, new SKRect(sheet.Left + Mm(3), top0, right, top0 + Mm(5)), StringTable.Bpy(), 7f, null);
        top0 = DrawLegend(canvas, scene, sheet.Left + Mm(3), top0 + Mm(6.5f), width1) + Mm(3);
        if (!layout.TablesApart) foreach (var block in BuildTables(scene, width1, layout.RowMm)) { block.Draw(canvas, new SKRect(sheet.Left + Mm(3), top0, right, top0 + block.Height)); top0 += block.Height; }
        Note(canvas, new SKRect(sheet.Left + Mm(3), top0, right, top0 + NoteHeight(notes, width1, 6.2f)), notes, 6.2f);
        DrawNumberedBadge(canvas, new SKRect(sheet.Left + Mm(3), sheet.Bottom - Mm(19), right, sheet.Bottom - Mm(1)), layout.Scale);
    }

    /// <summary>
    /// Draws a rounded tray with a north arrow near its top left and a scale bar from 18 mm in. The
    /// bar receives the area width minus 26 mm, so an 80 mm badge passes 54 mm.
    /// </summary>
    private static void DrawNumberedBadge(SKCanvas canvas, SKRect area, int scale)
    {
        PlanTrace.AddRegion(StringTable.BpC(), area);
        using (var tray = Rounded(area, Mm(0.9f)))
        {
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = PlanTrace.BlendOverWhite(BoxFill) })
            {
                canvas.DrawPath(tray, paint);
                using (var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f })
                    canvas.DrawPath(tray, line);
            }
        }
        DrawNorthArrow(canvas, new SKPoint(area.Left + Mm(8), area.Top + Mm(4.2f)), 0.72f);
        DrawScaleBar(canvas, new SKPoint(area.Left + Mm(18), area.Top + Mm(12.5f)), scale, 0.95f, area.Right - area.Left - Mm(26));
    }

    /// <summary>
    /// Builds the memorial tables as draw blocks. The courses table is always added, even with no
    /// courses. The deed comparison table is added only for the matching service when it has rows.
    /// The split table is added only for split scenes.
    /// </summary>
    private static List<DrawBlock> BuildTables(UrbanScene scene, float width, float rowMm)
    {
        var tables = new MemorialTableBuilder();
        tables.FirstColumnWidth = width;
        tables.SecondColumnWidth = Mm(rowMm);
        tables.Memorial = scene.Memorial;
        tables.Entries = new List<DrawBlock>();
        var courses = tables.Memorial.Courses.Select<ReurbCourse, IReadOnlyList<string>>(tables.CourseRow).ToList();
        // In each table the relative column widths add up to 1.
        tables.AddTableBlock(StringTable.bgK(), new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.aRI(), StringTable.aRi(), StringTable.aRJ(), StringTable.aRk(), StringTable.CfA(), StringTable.aRl() }), new[] { 0.11f, 0.17f, 0.17f, 0.15f, 0.12f, 0.28f }, courses);
        IReadOnlyList<UrbanCompareRow> compare = scene.Property.Service == StringTable.bGg() ? UrbanDeed.Compare(scene.Property, scene.Memorial) : Array.Empty<UrbanCompareRow>();
        if (compare.Count > 0)
            tables.AddTableBlock(StringTable.CGu(), new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.CGV(), StringTable.BGY(), StringTable.CGv(), StringTable.bgM() }), new[] { 0.24f, 0.24f, 0.24f, 0.28f }, UrbanDeed.Cells(compare));
        if (scene.IsSplit)
        {
            // The whole lot's frontage is taken as the distance of the first course, or 0 when
            // there are none.
            var frontage = tables.Memorial.Courses.Count > 0 ? tables.Memorial.Courses[0].Distance : 0;
            var rows = new List<IReadOnlyList<string>> { new[] { StringTable.CGW(), ReurbMemorial.Meters(tables.Memorial.Area), ReurbMemorial.Meters(frontage) } };
            double area = 0, front = 0;
            foreach (var part in scene.Parts)
            {
                area += part.Area;
                front += part.Frontage;
                rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { part.Name, ReurbMemorial.Meters(part.Area), ReurbMemorial.Meters(part.Frontage) }));
            }
            rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.CGw(), ReurbMemorial.Meters(area), ReurbMemorial.Meters(front) }));
            // Differences under 0.005 print as zero. Parts totalling 250.004 against a memorial
            // area of 250.001 give 0.003, which is shown as 0.
            var difference = Math.Abs(area - tables.Memorial.Area) < 0.005 ? 0 : area - tables.Memorial.Area;
            rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.bgM(), ReurbMemorial.Meters(difference), string.Empty }));
            tables.AddTableBlock(StringTable.bgn(), new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.bgL(), StringTable.bGX(), StringTable.CGX() }), new[] { 0.46f, 0.27f, 0.27f }, rows);
        }
        return tables.Entries;
    }

    // Splits a text into two lines at the word break that keeps the wider line narrowest.
    private static List<string> WrapText(string text, SKPaint paint)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A text of one word or none comes back unchanged as a single line.
        if (words.Length < 2) return [text];
        var split = 1;
        var best = float.MaxValue;
        // The loop tries every break point. Because the comparison is strict, the earliest of
        // equally wide splits is kept.
        for (var i = 1; i < words.Length; i++)
        {
            var widest = MathF.Max(paint.MeasureText(string.Join(' ', words[..i])), paint.MeasureText(string.Join(' ', words[i..])));
            if (widest < best) { best = widest; split = i; }
        }
        return [string.Join(' ', words[..split]), string.Join(' ', words[split..])];
    }

    private static string TruncateAtMarker(string text)
    {
        var cut = text.IndexOf(StringTable.bgc(), StringComparison.Ordinal);
        // A marker that is missing (-1) or sits at index 0 returns the whole text, so the result
        // is never empty because of the marker.
        return cut <= 0 ? text : text.Substring(0, cut);
    }

    /// <summary>
    /// The badge fills the 22 mm above stampTop. Its tray is inset 3 mm at the sides, 1 mm from the
    /// top and 0.5 mm from the stamp. The scale bar here receives a width of 0.
    /// </summary>
    private static void DrawHouseStamp(SKCanvas canvas, SKRect area, float stampTop, int scale)
    {
        PlanTrace.AddRegion(StringTable.BpC(), new SKRect(area.Left, stampTop - Mm(22), area.Right, stampTop));
        var body = stampTop - Mm(22);
        using (var tray = Rounded(new SKRect(area.Left + Mm(3), body + Mm(1), area.Right - Mm(3), stampTop - Mm(0.5f)), Mm(0.9f)))
        {
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = PlanTrace.BlendOverWhite(BoxFill) })
            {
                canvas.DrawPath(tray, paint);
                using (var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f })
                    canvas.DrawPath(tray, line);
            }
        }
        DrawNorthArrow(canvas, new SKPoint(area.Left + Mm(12), body + Mm(5.5f)), 0.95f);
        DrawScaleBar(canvas, new SKPoint(area.Left + Mm(30), body + Mm(14)), scale, 1f, 0);
    }

    /// <summary>
    /// Mirrors the DrawLegend layout: a 5 mm band, a 1.5 mm gap, rows of 4.6 mm and 3 mm below.
    /// Eight entries in three columns give (8 + 2) / 3 = 3 rows, for 5 + 1.5 + 13.8 + 3 = 23.3 mm.
    /// </summary>
    private static float MeasureLegendHeight(UrbanScene scene, float width)
    {
        var count = BuildLegendEntries(scene).Count;
        var cols = CountLegendColumns(scene, width);
        return Mm(5) + Mm(1.5f) + (count + cols - 1) / cols * Mm(4.6f) + Mm(3);
    }

    private static int CountLegendColumns(UrbanScene scene, float width)
    {
        var measure = new LegendMeasure();
        measure.MaxWidth = width;
        measure.Paint = CreateTextPaint(6.2f, false, false, null);
        try
        {
            var titles = BuildLegendEntries(scene).Select(DelegateCache.Instance.CountEntries).ToList();
            // Three columns are tried only when the width is over 125 mm, and then before two. If
            // no count fits every title, one column is used.
            foreach (var cols in measure.MaxWidth > Mm(125) ? new[] { 3, 2 } : new[] { 2 })
            {
                var test = new ColumnFitTest { Fit = measure, ColumnCount = cols };
                if (titles.All(test.FitsColumn)) return test.ColumnCount;
            }
            return 1;
        }
        finally { measure.Paint?.Dispose(); }
    }

    private static List<(string Title, Action<SKCanvas, SKRect> Draw)> BuildLegendEntries(UrbanScene scene)
    {
        var blocks = new List<(string, Action<SKCanvas, SKRect>)>();
        // Split: one swatch per part, then the whole.
        if (scene.IsSplit)
        {
            // At most the first four parts get a swatch. Each LegendPartAction holds its own
            // index, so every delegate draws its own part.
            for (int i = 0; i < scene.Parts.Count && i < 4; i++) { var part = new LegendPartAction { PartIndex = i }; blocks.Add((scene.Parts[i].Name, part.DrawPartSwatch)); }
            blocks.Add((StringTable.CGx(), DelegateCache.Instance.DrawDashedRule));
        }
        blocks.Add((StringTable.BHx(), DelegateCache.Instance.DrawHatchedFill));
        blocks.Add((StringTable.CGY(), DelegateCache.Instance.DrawThinFrame));
        blocks.Add((StringTable.CGy(), DelegateCache.Instance.DrawDoubleRule));
        blocks.Add((StringTable.aRI(), DelegateCache.Instance.DrawMarkerCircle));
        blocks.Add((StringTable.atD(), DelegateCache.Instance.DrawTriangleMarker));
        // The dotted-rule entry needs both a deed and the same service value that enables the
        // comparison table in BuildTables.
        if (scene.Deed is not null && scene.Property.Service == StringTable.bGg())
            blocks.Add((StringTable.CGZ(), DelegateCache.Instance.DrawDottedRule));
        return blocks;
    }

    private static float DrawLegend(SKCanvas canvas, UrbanScene scene, float left, float top, float width)
    {
        var blocks = BuildLegendEntries(scene);
        var cols = CountLegendColumns(scene, width);
        // Entries fill the grid row by row. With two columns, entry 3 goes in column 1 of row 1.
        var cell = width / cols;
        // The traced region starts 6.5 mm above top so that it includes the legend's band.
        PlanTrace.AddRegion(StringTable.CGz(), new SKRect(left, top - Mm(6.5f), left + width, top + (blocks.Count + cols - 1) / cols * Mm(4.6f)));
        var size = CreateTextPaint(6.2f, false, false, null);
        try
        {
            for (var i = 0; i < blocks.Count; i++)
            {
                var x = left + i % cols * cell;
                var y = top + i / cols * Mm(4.6f);
                blocks[i].Draw(canvas, new SKRect(x + Mm(0.5f), y + Mm(0.6f), x + Mm(8.5f), y + Mm(3.6f)));
                // Each swatch is 8 mm wide and the title starts at 10 mm, truncated to the cell
                // width less 11 mm.
                canvas.DrawText(TruncateText(blocks[i].Title, size, cell - Mm(11)), x + Mm(10), y + Mm(3.1f), size);
            }
            return top + (blocks.Count + cols - 1) / cols * Mm(4.6f);
        }
        finally { size?.Dispose(); }
    }

    /// <summary>
    /// Returns false without drawing when the image cannot be decoded, is empty, or yields a pixel
    /// size that is not positive or not finite. In those cases the caller learns that nothing was
    /// drawn.
    /// </summary>
    private static bool DrawSituationImage(SKCanvas canvas, UrbanScene scene, SKRect area, UrbanSituationImage detail)
    {
        using var bitmap = SKBitmap.Decode(detail.Png);
        if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return false;
        var w = detail.World;
        // Ground size per axis is the pixel count times the length of that axis's column in the
        // image's affine coefficients.
        var metersWide = bitmap.Width * Math.Sqrt(w.MinX * w.MinX + w.MaxX * w.MaxX);
        var metersTall = bitmap.Height * Math.Sqrt(w.MinY * w.MinY + w.MaxY * w.MaxY);
        if (!(metersWide > 0 && metersTall > 0 && double.IsFinite(metersWide + metersTall))) return false;
        // cx and cy are the coordinates of the image's centre pixel under those coefficients.
        var cx = w.MinX * bitmap.Width / 2 + w.MinY * bitmap.Height / 2 + w.MinZ;
        var cy = w.MaxX * bitmap.Width / 2 + w.MaxY * bitmap.Height / 2 + w.MaxZ;
        // Max makes the image cover the area rather than fit it, with 3 % extra, and the clip
        // trims the overflow. A 200 by 100 image in a 100 by 60 area gives max(0.5, 0.6) × 1.03 =
        // 0.618.
        var k = Math.Max(area.Width / metersWide, area.Height / metersTall) * 1.03;
        var geo = new PlanTransform(area, cx, cy, k);
        PlanTrace.AddWindow(area, geo.CenterX, geo.CenterY, geo.Zoom, StringTable.Cft());
        canvas.Save();
        canvas.ClipRect(area);
        canvas.Save();
        // The matrix maps pixel coordinates to the area's centre. The Y rows are negated so that
        // larger world Y values draw higher on the page.
        var affine = new SKMatrix((float)(w.MinX * k), (float)(w.MinY * k), (float)(area.MidX + (w.MinZ - cx) * k), (float)(-w.MaxX * k), (float)(-w.MaxY * k), (float)(area.MidY - (w.MaxZ - cy) * k),
            0, 0, 1);
        canvas.SetMatrix(canvas.TotalMatrix.PreConcat(affine));
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
            canvas.DrawBitmap(bitmap, 0, 0, paint);
        // The inner Restore drops the image matrix but keeps the clip, so the lot outline goes
        // through geo and is still clipped.
        canvas.Restore();
        using (var outline = BuildLotPath(scene.Outline, geo))
        {
            // A wide white stroke under the narrower red one keeps the outline visible over dark
            // imagery.
            StrokePath(canvas, outline, SKColors.White, 2.4f, false);
            StrokePath(canvas, outline, new SKColor(224, 32, 32), FrameStrokeWidth, false);
        }
        canvas.Restore();
        return true;
    }
}
