/*
 * Computes earthwork cut and fill volumes and presents them in a drawing block or a PDF. The
 * ground surface can be compared with a second surface, a flat elevation, a platform built from an
 * alignment, or a series of cross sections. Compute resolves surfaces by name, dispatches on the
 * method string and wraps the raw and factor-adjusted results in a VolumeReport. Summary turns a
 * report into label/value rows that both Draw and WritePdf lay out as tables. Draw can also add a
 * hatched cut/fill map through DrawMap.
 */
using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Volumes de terraplenagem: TIN×TIN, TIN×plano de obra, grelha, secções seriadas.</summary>
public static class TerrainVolumes
{
    /// <summary>
    /// Text goes on Layer, while grid lines and map hatches go on MapLayer.
    /// </summary>
    public const string Layer = "UMB-VOLUMES";
    public const string MapLayer = "UMB-VOLUMES-MAPA";

    /// <summary>
    /// Method keys are compared with def.Method; Compute sends any other value to the
    /// surface-to-surface branch.
    /// </summary>
    public const string BySurfaces = "superficies";
    public const string ByElevation = "cota";
    public const string ByPlatform = "plataforma";
    public const string BySections = "secoes";

    /// <summary>
    /// Every number here is formatted with pt-BR, so decimals use a comma and groups use a dot:
    /// FormatVolume(1234.5) gives "1.234,500".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    public static string FormatVolume(double v) => v.ToString("N3", Inv);

    public static VolumeReport? Compute(JalteTia.Core.Model.Document d, TerrainViewDefinition def)
    {
        // Every method needs the first surface; null is returned when the name is absent, unknown
        // or has no model.
        var original = Require(0); if (original == null) return null;
        VolumeResult r;
        IReadOnlyList<SectionVolume> stations = Array.Empty<SectionVolume>();
        string label;
        switch (def.Method)
        {
            case ByElevation:
                r = VolumeCalculator.ToElevation(original, def.Elevation);
                label = def.Surfaces[0] + " ao plano " + def.Elevation.ToString("0.##", Inv);
                break;
            case ByPlatform:
                // The alignment's world vertices are reduced to XY and passed with def.Elevation
                // to build a platform model, which Prismoidal compares with the ground.
                var ax = TerrainProfiles.AlignmentEntity(d, def); if (ax == null) return null;
                var pts = ax.GetVerticesWcs().Select(v => (v.X, v.Y)).ToList();
                r = VolumeCalculator.Prismoidal(original, VolumeCalculator.Platform(pts, def.Elevation));
                label = def.Surfaces[0] + " até plataforma " + def.Elevation.ToString("0.##", Inv); break;
            case BySections:
                // A second surface must resolve, although below only the sections' Ground pairs
                // are read.
                var alx = TerrainProfiles.AlignmentEntity(d, def); if (alx == null || Require(1) == null) return null;
                var al = TerrainProfiles.AlignmentOf(alx);
                var secs = TerrainProfiles.Sections(d, al, def);
                stations = VolumeCalculator.AverageEndArea(secs.Select(s =>
                {
                    // Ground[0] and Ground[1] of each section yield its cut and fill areas;
                    // AverageEndArea turns the station-ordered list into per-interval volumes and
                    // running totals.
                    var (cut, fill) = VolumeCalculator.SectionAreas(s.Ground[0], s.Ground[1]);
                    return (s.Station, cut, fill);
                }).ToList());
                // The report total is the last station's cumulative figures, or zeros with no
                // sections; the area fields stay 0, so Summary omits the area rows.
                var last = stations.Count > 0 ? stations[^1] : null;
                r = new VolumeResult(last?.CutTotal ?? 0, last?.FillTotal ?? 0, 0, 0, 0);
                label = def.Surfaces[0] + " até " + def.Surfaces[1] + " (seção média, " + def.Interval.ToString("0.##", Inv) + ")"; break;
            default: // superficies
                var revised = Require(1); if (revised == null) return null;
                // A positive Cell selects the grid method with that cell size; otherwise the two
                // TINs are compared prismoidally.
                r = def.Cell > 0 ? VolumeCalculator.Grid(original, revised, def.Cell) : VolumeCalculator.Prismoidal(original, revised);
                label = def.Surfaces[0] + " até " + def.Surfaces[1] + Localization.StringTable.GetString170() +
                        (def.Cell > 0 ? " (grelha " + def.Cell.ToString("0.##", Inv) + "m)" : " (prismoidal inclinada)"); break;
        }
        // Stations stay empty for every method except sections.
        return new VolumeReport(def, r, r.WithFactors(def.CutFactor, def.FillFactor), stations, label);

        // Captures d and def; ElementAtOrDefault yields null past the end of the list, so a short
        // Surfaces list returns null instead of throwing.
        ISurfaceModel? Require(int index)
        {
            var name = def.Surfaces.ElementAtOrDefault(index);
            var surface = name == null ? null : TerrainSurfaces.Find(d, name);
            return surface == null ? null : TerrainSurfaces.Model(d, surface.Insert).Model;
        }
    }

    public static List<(string Label, string Value)> Summary(VolumeReport r)
    {
        // Row 0 must stay the comparison title: Draw prints its Value in the label column, and
        // WritePdf detects it by the "Comparacao" label.
        var p = new List<(string, string)>
        {
            ("Comparacao", r.Title), ("Corte bruto (m3)", FormatVolume(r.Raw.Cut)), ("Aterro bruto (m3)", FormatVolume(r.Raw.Fill))
        };
        // Factor rows appear only when either factor differs from 1; FC 1.25 with FE 1 still adds
        // both rows.
        if (r.Definition.CutFactor != 1 || r.Definition.FillFactor != 1)
        {
            p.Add(("Corte ajustado FC " + r.Definition.CutFactor.ToString("0.####", Inv) + " (m3)", FormatVolume(r.Adjusted.Cut)));
            p.Add(("Aterro ajustado FE " + r.Definition.FillFactor.ToString("0.####", Inv) + " (m3)", FormatVolume(r.Adjusted.Fill)));
        }
        p.Add(("Balanco liquido (m3)", FormatVolume(r.Adjusted.Net)));
        // Area is positive only when the calculator filled it, so section reports never show these
        // rows.
        if (r.Raw.Area > 0) { p.Add(("Area em corte (m2)", FormatVolume(r.Raw.CutArea))); p.Add(("Area em aterro (m2)", FormatVolume(r.Raw.FillArea))); p.Add(("Area da grelha (m2)", FormatVolume(r.Raw.Area))); }

        return p;
    }

    /// <summary>Quadro no desenho com comparacao, parametros, secoes transversais e mapa.</summary>
    public static void Draw(EditorSession s, Transaction tr, BlockDefinition block, TerrainViewDefinition def, VolumeReport? computed = null)
    {
        var d = s.Document;

        // Both layers are fetched or created inside tr before any entity is added to the block.
        var layer = TerrainContours.GetOrCreateLayer(d, tr, Layer, 7, 18);
        var mapLayer = TerrainContours.GetOrCreateLayer(d, tr, MapLayer, 8, 13);

        var style = d.TextStyles[TerrainSurfaces.TextStyleName];
        var height = TerrainLabeler.TextHeight(s, new TerrainDefinition { Name = "" });
        // A report the caller already computed is reused; otherwise it is computed now.
        var report = computed ?? Compute(d, def);

        double x = def.OriginX, y = def.OriginY;
        // If the surfaces cannot be resolved, only a prompt is drawn at the origin.
        if (report == null)
        {
            block.Entities.Add(new MText(layer, "VOLUMES: defina as superficies", new Vector3d(x, y, 0), height) { Style = style });
            return;
        }

        var rows = Summary(report);
        // Sizes scale with the text height; a height of 2 gives a 52-unit label column, a 28-unit
        // value column and 3.6-unit rows.
        double w = height * 26, c2 = height * 14, rowH = height * 1.8;
        block.Entities.Add(new MText(layer, "QUADRO DE VOLUMES", new Vector3d(x, y + height * 0.6, 0), height * 1.3)
        { Attachment = MTextAttachment.BottomLeft, Style = style });

        // grade do resumo
        for (int i = 0; i <= rows.Count; i++) block.Entities.Add(Line(mapLayer, x, y - i * rowH, x + w + c2, y - i * rowH));
        // Vertical borders: the left edge, the label/value divider and the right edge.
        foreach (var cx in new[] { x, x + w, x + w + c2 }) block.Entities.Add(Line(mapLayer, cx, y, cx, y - rows.Count * rowH));
        // Text is centred vertically in each row band; row 0 prints the title in the label column
        // at 0.8 height and leaves the value cell empty.
        for (int i = 0; i < rows.Count; i++)
        {
            var yy = y - (i + 0.5) * rowH;
            block.Entities.Add(new MText(layer, i == 0 ? rows[i].Value : rows[i].Label, new Vector3d(x + height * 0.5, yy, 0), height * (i == 0 ? 0.8 : 1.0))
            { Attachment = MTextAttachment.MiddleLeft, Style = style, RectangleWidth = i == 0 ? 0 : 0 });
            block.Entities.Add(new MText(layer, i == 0 ? "" : rows[i].Value, new Vector3d(x + w + c2 - height * 0.5, yy, 0), height)
            { Attachment = MTextAttachment.MiddleRight, Style = style });
        }

        if (report.Stations.Count > 0)
        {
            var headers = new[] { "Estaca", "Área Corte", "Área Aterro", "Volume Corte", "Volume Aterro", "Total Corte", "Total Aterro" };
            var cw = height * 11;
            // The station table starts two row heights below the top of the last summary row,
            // leaving one empty row between the tables.
            var ty = y - (rows.Count + 2) * rowH;
            for (int i = 0; i < headers.Length; i++)
                block.Entities.Add(new MText(layer, headers[i], new Vector3d(x + i * cw + cw / 2, ty - rowH / 2, 0), height * 0.8)
                { Attachment = MTextAttachment.MiddleCenter, Style = style });
            for (int i = 0; i < report.Stations.Count; i++)
            {
                var st = report.Stations[i];
                // Row 0 of the table holds the headers, so station i is centred in row i + 1.
                var yy = ty - (i + 1.5) * rowH;
                var cells = new[]
                {
                    Stationing.Format(st.Station, def.Format),
                    FormatVolume(st.CutArea), FormatVolume(st.FillArea), FormatVolume(st.CutVolume), FormatVolume(st.FillVolume),
                    FormatVolume(st.CutTotal), FormatVolume(st.FillTotal)
                };
                // Each cell is right-aligned 0.4 text heights inside its column's right edge.
                for (int j = 0; j < cells.Length; j++)
                    block.Entities.Add(new MText(layer, cells[j], new Vector3d(x + (j + 1) * cw - height * 0.4, yy, 0), height * 0.8)
                    { Attachment = MTextAttachment.MiddleRight, Style = style });
            }
            // Stations + 2 horizontal lines enclose the header row and every station row.
            for (int i = 0; i <= report.Stations.Count + 1; i++) block.Entities.Add(Line(mapLayer, x, ty - i * rowH, x + headers.Length * cw, ty - i * rowH));
            for (int i = 0; i <= headers.Length; i++) block.Entities.Add(Line(mapLayer, x + i * cw, ty, x + i * cw, ty - (report.Stations.Count + 1) * rowH));
        }

        // Only area comparisons get a map; the section method, and any method key Compute sent to
        // its default branch, draw none.
        if (def.CutFillMap && def.Method is BySurfaces or ByElevation or ByPlatform) DrawMap(d, tr, block, def);
    }

    /// <summary>
    /// A straight two-vertex polyline at z = 0, used for every grid line.
    /// </summary>
    private static Polyline Line(Layer layer, double x1, double y1, double x2, double y2)
    {
        var pl = new Polyline(layer); pl.Vertices.Add(new PolylineVertex(new Vector3d(x1, y1, 0), 0, 0, 0)); pl.Vertices.Add(new PolylineVertex(new Vector3d(x2, y2, 0), 0, 0, 0)); return pl;
    }

    /// <summary>Faixas de volume: hachuras por classe de cota plana (corte/aterro/aproximado).</summary>
    public static readonly (double Min, double Max, string Label, string Hex)[] MapBands =
    {
        (double.NegativeInfinity, -2, "Corte (< -2m)", "#F4CCCC"),
        (-2, -0.5, "Corte (-2 a -0,5m)", "#F9CB9C"),
        (-0.5, 0, "Aproximado (-0,5 a 0m)", "#FFE599"),
        (0, 0.5, "Aterro (0 a 0,5m)", "#C9DAF8"),
        (0.5, 2, "Aterro (0,5 a 2m)", "#A4C2F4"),
        (2, double.PositiveInfinity, "Aterro (> 2m)", "#6D9EEB")
    };

    /// <summary>
    /// Builds a TIN of the elevation difference (design minus ground), classifies it into MapBands
    /// and hatches each resulting region.
    /// </summary>
    private static void DrawMap(JalteTia.Core.Model.Document d, Transaction tr, BlockDefinition block, TerrainViewDefinition def)
    {
        var surface = TerrainSurfaces.Find(d, def.Surfaces.ElementAtOrDefault(0));
        var original = surface == null ? null : TerrainSurfaces.Model(d, surface.Insert).Model; if (original == null) return;
        ISurfaceModel? adjusted = null;
        // For the elevation method adjusted stays null, and AdjElevation falls back to
        // def.Elevation.
        if (def.Method == ByPlatform) { var al = TerrainProfiles.AlignmentEntity(d, def); adjusted = al == null ? null : VolumeCalculator.Platform([.. al.GetVerticesWcs().Select(v => (v.X, v.Y))], def.Elevation); }
        else if (def.Method != ByElevation) { surface = TerrainSurfaces.Find(d, def.Surfaces.ElementAtOrDefault(1)); adjusted = surface != null ? TerrainSurfaces.Model(d, surface.Insert).Model : null; }
        // A missing second model ends the map, except for the elevation method, which needs none.
        if (adjusted == null && def.Method != ByElevation) return;

        var points = new List<SurfacePoint>();
        // A TIN with up to 1,000,000 points is sampled at its own vertices; any other model is
        // sampled on a regular grid.
        if (original is TinModel ot && ot.PointCount <= 1000000)
        {
            // Points whose difference is not finite are dropped.
            for (int i = 0; i < ot.PointCount; i++) { var p = ot.Point(i); var z = AdjElevation(p.X, p.Y); if (double.IsFinite(z)) points.Add(p with { Z = z }); }
        }
        else
        {
            var box = original.Statistics;
            // The step aims at about a million grid nodes with a 0.5 minimum: a 2000×1000 box
            // gives a step of about 1.414 (≈1415×708 nodes), while a 100×100 box is clamped to
            // 0.5.
            double step = Math.Max(Math.Sqrt((box.MaxX - box.MinX) * (box.MaxY - box.MinY) / 1000000), 0.5);
            for (double y = box.MinY; y <= box.MaxY; y += step) for (double x = box.MinX; x <= box.MaxX; x += step) { var z = AdjElevation(x, y); if (double.IsFinite(z)) points.Add(new SurfacePoint(x, y, z)); }
        }
        // Fewer than three points cannot form a TIN, so no map is drawn.
        if (points.Count < 3) return;
        double AdjElevation(double x, double y) => (adjusted?.ElevationAt(x, y) ?? def.Elevation) - original.ElevationAt(x, y);

        // The null-forgiving operator relies on Build succeeding once at least three points exist.
        var tin = TinModel.Build(points)!;
        // Infinite band edges become finite bounds one unit past the data range and never inside
        // ±2: a MinZ of −5.3 gives −6.3, and a MinZ of −0.4 gives −3.
        var classes = MapBands.Select(b => new RegionClass(b.Min == double.NegativeInfinity ? Math.Min(tin.Statistics.MinZ, -2) - 1 : b.Min, b.Max == double.PositiveInfinity ? Math.Max(tin.Statistics.MaxZ, 2) + 1 : b.Max, b.Label)).ToList();
        var ml = TerrainContours.GetOrCreateLayer(d, tr, MapLayer, 8, 0);
        foreach (var region in SurfaceRegions.ElevationBands(tin, classes))
        {
            // region.Class indexes MapBands directly, because classes was built in the same order.
            var hatch = new Hatch(ml) { IsSolid = true, PatternName = "SOLID", PatternType = JalteTia.Core.Hatching.HatchPatternType.Predefined, Color = TerrainAnalysisDisplay.Color(MapBands[region.Class].Hex) };
            // Each region loop becomes a closed path at z = 0.
            hatch.SetLoops(region.Loops.Select(l => CurvePath.FromPoints([.. l.Select(p => new Vector3d(p.Item1, p.Item2, 0))], true)));
            block.Entities.Add(hatch);
        }
    }

    /// <summary>
    /// Measures the text with a temporary paint of the same typeface and size, then shifts x so it
    /// can draw left-anchored: 40-pt-wide text right-aligned at 547 starts at 507.
    /// </summary>
    private static void Cv(SkiaSharp.SKCanvas c, string text, float x, float y, SkiaSharp.SKTextAlign align, SkiaSharp.SKFont f, SkiaSharp.SKPaint p)
    {
        using var tp = new SkiaSharp.SKPaint { Typeface = f.Typeface, TextSize = f.Size }; var w = tp.MeasureText(text);
        var nx = align == SkiaSharp.SKTextAlign.Right ? x - w : align == SkiaSharp.SKTextAlign.Center ? x - w / 2 : x;
        c.DrawText(text, nx, y, f, p);
    }

    /// <summary>
    /// Creates or overwrites the file at path; yPos counts points down from the top of the page.
    /// </summary>
    public static void WritePdf(string path, VolumeReport r, string drawingName)
    {
        using var s = System.IO.File.Create(path);
        using var doc = SkiaSharp.SKDocument.CreatePdf(s, new SkiaSharp.SKDocumentPdfMetadata { Title = "Quadro de volumes", Creator = "jalteTia", Producer = "jalteTia", Creation = DateTime.Now });
        // Falls back to the default typeface when Arial is unavailable, and bold falls back to the
        // regular face.
        using var typeface = SkiaSharp.SKTypeface.FromFamilyName("Arial") ?? SkiaSharp.SKTypeface.Default;
        using var bold = SkiaSharp.SKTypeface.FromFamilyName("Arial", SkiaSharp.SKFontStyle.Bold) ?? typeface;
        using var regular = new SkiaSharp.SKFont(typeface, 10);
        using var boldFont = new SkiaSharp.SKFont(bold, 14);
        using var small = new SkiaSharp.SKFont(typeface, 8);
        using var text = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
        using var line = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(153, 153, 153), StrokeWidth = .5f, IsStroke = true };
        // The A4 page is 595×842 points; the 48-pt left margin plus the 499-pt width puts the
        // right edge at 547.
        var pg = doc.BeginPage(595, 842);
        float yPos = 62; Cv(pg, "Quadro de volumes", 48, yPos, SkiaSharp.SKTextAlign.Left, boldFont, text); yPos += 18;
        Cv(pg, drawingName + "   gerado em " + DateTime.Now.ToString("g"), 48, yPos, SkiaSharp.SKTextAlign.Left, small, text); yPos += 22;
        double column = 499;
        foreach (var row in Summary(r))
        {
            var label = row.Label;
            var value = row.Value;
            Cv(pg, label, 48, yPos, SkiaSharp.SKTextAlign.Left, regular, text);
            // On the title row the value is skipped here and printed on its own line below,
            // indented and in the small font.
            Cv(pg, label == "Comparacao" ? "" : value, 48 + (float)column, yPos, SkiaSharp.SKTextAlign.Right, regular, text);
            if (label == "Comparacao") { yPos += 14; Cv(pg, value, 60, yPos, SkiaSharp.SKTextAlign.Left, small, text); }
            // A separator sits 6 pt below each baseline and the next row follows 12 pt later, so a
            // row takes 18 pt, or 32 for the title.
            yPos += 6; pg.DrawLine(48, yPos, 48 + (float)column, yPos, line);
            yPos += 12;
        }
        if (r.Stations.Count > 0)
        {
            // Seven columns share the 499-pt width, about 71.3 pt each.
            yPos += 10; var headers = new[] { "Estaca", "A.Corte", "A.Aterro", "V.Corte", "V.Aterro", "T.Corte", "T.Aterro" }; var cw = column / headers.Length;
            // Writes the right-aligned headers and an underline, advancing yPos by 15; it is
            // reused on every new page.
            void Heads()
            {
                for (int i = 0; i < headers.Length; i++) Cv(pg, headers[i], 48 + (i + 1) * (float)cw - 4, yPos, SkiaSharp.SKTextAlign.Right, small, text);
                yPos += 4; pg.DrawLine(48, yPos, 48 + (float)column, yPos, line); yPos += 11;
            }
            Heads();
            foreach (var st in r.Stations)
            {
                // Past y = 794 (48 pt from the bottom) a new page starts at 58 and repeats the
                // headers.
                if (yPos > 794) { doc.EndPage(); pg = doc.BeginPage(595, 842); yPos = 58; Heads(); }
                var vals = new[] { Stationing.Format(st.Station, r.Definition.Format), FormatVolume(st.CutArea), FormatVolume(st.FillArea), FormatVolume(st.CutVolume), FormatVolume(st.FillVolume), FormatVolume(st.CutTotal), FormatVolume(st.FillTotal) };
                for (int i = 0; i < vals.Length; i++) Cv(pg, vals[i], 48 + (i + 1) * (float)cw - 4, yPos, SkiaSharp.SKTextAlign.Right, small, text);
                yPos += 11;
            }
        }
        // Ending the last page and closing the document finishes the PDF before the file stream is
        // disposed.
        doc.EndPage(); doc.Close();
    }
}
