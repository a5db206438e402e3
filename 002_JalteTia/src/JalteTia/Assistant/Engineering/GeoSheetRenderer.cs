using System.Globalization;
using AreaTracing;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Draws the sheet's blocks in paper millimetres: the coordinate grid over the viewport, the north
/// arrow with the zone's figures, the conventions (legend) and the situation sketch; and the
/// background and title strip the sheet's boxes share.
/// </summary>
internal static class GeoSheetRenderer
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Text height of the blocks' lines, and of their titles (mm, before the text scale).</summary>
    private const double TextMm = 2.0, TitleMm = 2.5;

    /// <summary>The sample view the block previews are drawn through.</summary>
    public static ViewportSettings SampleView { get; } = new(new Rect2d(0, 0, 180, 120), new Vector3d(500, 500, 0), 0.2, null);

    /// <summary>The natural size (mm) of a block of the kind.</summary>
    public static (double Width, double Height) BlockSize(TextAnnotation text, GeoBlockKind kind, SheetDrawing drawing) => kind switch
    {
        GeoBlockKind.Norte => (40, 50),
        GeoBlockKind.Convencoes => (60, 8 + Visible(drawing).Count * (TextMm * text.TextScale * 2.2)),
        _ => (95, 80),
    };

    /// <summary>
    /// The grid: the round grid coordinates crossing the viewport, as crosses inside it (left out
    /// where an obstacle lies) and labels along its left and bottom edges.
    /// </summary>
    public static SheetSnapshot BuildGridBlock(TextAnnotation text, SheetDrawing drawing, ViewportSettings view, IReadOnlyList<Rect2d> obstacles)
    {
        var entities = new List<Entity>();
        Rect2d v = view.Viewport;
        // A drawing with no grid system has no coordinates to mark.
        if (drawing.Frame is null) return Snapshot(entities, v.Width, v.Height, "malha");
        Vector3d Paper(Vector3d model) => new((v.MinX + v.MaxX) / 2 + (model.X - view.ModelCenter.X) * view.PaperPerUnit,
            (v.MinY + v.MaxY) / 2 + (model.Y - view.ModelCenter.Y) * view.PaperPerUnit, 0);
        Vector3d Model(double x, double y) => new(view.ModelCenter.X + (x - (v.MinX + v.MaxX) / 2) / view.PaperPerUnit,
            view.ModelCenter.Y + (y - (v.MinY + v.MaxY) / 2) / view.PaperPerUnit, 0);
        var (e0, n0) = drawing.Frame.ToGrid(Model(v.MinX, v.MinY));
        var (e1, n1) = drawing.Frame.ToGrid(Model(v.MaxX, v.MaxY));
        // The interval asked, else about a fifth of the viewport's width on the ground, rounded to 1, 2 or 5 × 10ⁿ.
        double interval = drawing.Options.GridInterval > 0 ? drawing.Options.GridInterval : Round(Math.Abs(e1 - e0) / 5);
        double h = TextMm * text.TextScale, arm = 2;
        for (double e = Math.Ceiling(Math.Min(e0, e1) / interval) * interval; e <= Math.Max(e0, e1); e += interval)
            for (double n = Math.Ceiling(Math.Min(n0, n1) / interval) * interval; n <= Math.Max(n0, n1); n += interval)
            {
                Vector3d p = Paper(drawing.Frame.FromGrid(e, n));
                if (!Inside(v, p) || obstacles.Any(o => Inside(o, p))) continue;
                entities.Add(new Line(text.Layer, new Vector3d(p.X - arm, p.Y, 0), new Vector3d(p.X + arm, p.Y, 0)));
                entities.Add(new Line(text.Layer, new Vector3d(p.X, p.Y - arm, 0), new Vector3d(p.X, p.Y + arm, 0)));
                if (Math.Abs(p.X - v.MinX) < interval * view.PaperPerUnit)
                    entities.Add(Label(text, "N " + n.ToString("N0", Pt), new Vector3d(v.MinX + 1, p.Y + 0.5, 0), h));
                if (Math.Abs(p.Y - v.MinY) < interval * view.PaperPerUnit)
                    entities.Add(Label(text, "E " + e.ToString("N0", Pt), new Vector3d(p.X + 0.5, v.MinY + 1, 0), h));
            }
        return Snapshot(entities, v.Width, v.Height, "malha" + interval.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The north arrow over the reference vertex's figures: position, convergence, scale factor and zone.</summary>
    public static SheetSnapshot BuildNorthBlock(TextAnnotation text, SheetDrawing drawing, (double Width, double Height)? fixedSize)
    {
        var (w, hgt) = fixedSize ?? (40, 50);
        var entities = new List<Entity>();
        double cx = w / 2, top = hgt - 2, h = TextMm * text.TextScale;
        var arrow = new Polyline(text.Layer) { IsClosed = true };
        arrow.Vertices.AddRange([new PolylineVertex(new Vector3d(cx, top - 3, 0)), new PolylineVertex(new Vector3d(cx + 4, top - 18, 0)),
            new PolylineVertex(new Vector3d(cx, top - 14, 0)), new PolylineVertex(new Vector3d(cx - 4, top - 18, 0))]);
        entities.Add(arrow);
        entities.Add(Label(text, "N", new Vector3d(cx - h / 3, top - 2, 0), h * 1.5));
        GeoNorthData? n = drawing.North;
        // With no grid system there are no figures, only the arrow.
        string[] lines = n is null ? [] :
        [
            n.Vertex,
            "Lat " + n.Lat.ToString("0.000000", Pt) + "°  Lon " + n.Lon.ToString("0.000000", Pt) + "°",
            "Convergência " + n.Convergence.ToString("0.0000", Pt) + "°",
            "Fator de escala " + n.K.ToString("0.00000000", Pt),
            "MC " + n.CentralMeridian.ToString("0", Pt) + "° " + (n.South ? "S" : "N") + " · " + n.Datum,
        ];
        double y = top - 24;
        foreach (string line in lines.Where(static l => l.Length > 0))
        {
            entities.Add(Label(text, line, new Vector3d(2, y, 0), h * 0.8));
            y -= h * 1.6;
        }
        return Snapshot(entities, w, hgt, "norte" + string.Join("|", lines));
    }

    /// <summary>The conventions: a title, then each shown entry's symbol (line, hatch box or vertex mark) beside its label.</summary>
    public static SheetSnapshot BuildLegendSheet(TextAnnotation text, SheetDrawing drawing, (double Width, double Height)? fixedSize)
    {
        var entries = Visible(drawing);
        double h = TextMm * text.TextScale, row = h * 2.2;
        var (w, hgt) = fixedSize ?? (60, 8 + entries.Count * row);
        var entities = new List<Entity> { Label(text, "CONVENÇÕES", new Vector3d(2, hgt - 2 - TitleMm, 0), TitleMm * text.TextScale) };
        double y = hgt - 8;
        foreach (GeoLegendEntry entry in entries)
        {
            double mid = y - row / 2;
            switch (entry.Symbol)
            {
                case GeoLegendSymbol.Hatch:
                    var box = new Polyline(text.Layer) { IsClosed = true, Color = entry.Paint };
                    box.Vertices.AddRange([new PolylineVertex(new Vector3d(2, mid - h / 2, 0)), new PolylineVertex(new Vector3d(10, mid - h / 2, 0)),
                        new PolylineVertex(new Vector3d(10, mid + h / 2, 0)), new PolylineVertex(new Vector3d(2, mid + h / 2, 0))]);
                    entities.Add(box);
                    break;
                case GeoLegendSymbol.Line:
                    entities.Add(new Line(text.Layer, new Vector3d(2, mid, 0), new Vector3d(10, mid, 0))
                        { Color = entry.Paint, LineWeight = new LineWeight(entry.Weight), LineTypeScale = drawing.LegendDashScale });
                    break;
                default:
                    entities.Add(new Circle(text.Layer, new Vector3d(6, mid, 0), h / 2) { Color = entry.Paint });
                    break;
            }
            entities.Add(Label(text, entry.Label, new Vector3d(13, mid - h / 2, 0), h));
            y -= row;
        }
        return Snapshot(entities, w, hgt, "convencoes" + string.Join("|", entries.Select(static e => e.Key + e.Label)));
    }

    /// <summary>The situation: the outlines fitted into the box under the town's name; a section (complementary) situation is titled as such.</summary>
    public static SheetSnapshot BuildSituationSheet(TextAnnotation text, SheetDrawing drawing, (double Width, double Height) size, bool section)
    {
        var (w, hgt) = size;
        double h = TextMm * text.TextScale;
        string title = (section ? "SITUAÇÃO (complementar)" : "SITUAÇÃO") + (drawing.Town.Length > 0 ? " — " + drawing.Town + (drawing.Uf.Length > 0 ? "/" + drawing.Uf : "") : "");
        var entities = new List<Entity> { Label(text, title, new Vector3d(2, hgt - 2 - TitleMm, 0), TitleMm * text.TextScale) };
        List<Vector3d> all = [.. drawing.Outlines.SelectMany(static o => o)];
        if (all.Count > 0)
        {
            var area = new Rect2d(4, 4, w - 4, hgt - 8 - h);
            double minX = all.Min(static p => p.X), minY = all.Min(static p => p.Y), maxX = all.Max(static p => p.X), maxY = all.Max(static p => p.Y);
            double k = Math.Min(area.Width / Math.Max(maxX - minX, 1e-9), area.Height / Math.Max(maxY - minY, 1e-9));
            double ox = area.MinX + (area.Width - (maxX - minX) * k) / 2, oy = area.MinY + (area.Height - (maxY - minY) * k) / 2;
            foreach (IReadOnlyList<Vector3d> outline in drawing.Outlines.Where(static o => o.Count >= 2))
            {
                var line = new Polyline(text.Layer) { IsClosed = true, Color = CadColor.FromIndex(1) };
                line.Vertices.AddRange(outline.Select(p => new PolylineVertex(new Vector3d(ox + (p.X - minX) * k, oy + (p.Y - minY) * k, 0))));
                entities.Add(line);
            }
        }
        return Snapshot(entities, w, hgt, "situacao" + title + all.Count.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A drawing of samples for the block previews: one square lot in UTM zone 22 S.</summary>
    public static SheetDrawing CreateSampleSheet(GeoBlockOptions options)
    {
        var system = (TransverseMercatorSystem)CoordinateSystems.Find(31982)!;
        var frame = new GeoGridFrame(system, static p => (p.X + 700000, p.Y + 7000000), static (x, y) => new Vector3d(x - 700000, y - 7000000, 0));
        IReadOnlyList<Vector3d> lot = [new(400, 400, 0), new(600, 400, 0), new(600, 600, 0), new(400, 600, 0)];
        return new SheetDrawing(options, 2000, 0.5, 1, frame, new GeoNorthData("V-001", -27.0, -49.0, 0.8, 0.9997, -51, true, "SIRGAS 2000"),
            [new GeoLegendEntry("perimetro", "Perímetro", "Perímetro", false, GeoLegendSymbol.Line) { Paint = CadColor.FromIndex(1), Weight = 50 }],
            [lot], static () => [], "Município", "SC", string.Empty);
    }

    /// <summary>The sheet box's background: a filled rectangle in the options' colour and transparency.</summary>
    public static void A(Layer layer, List<Entity> entities, Rect2d rect, GeoBlockOptions frame, double radius)
    {
        var fill = new Hatch(layer)
        {
            IsSolid = true,
            Color = CadColor.FromIndex((short)frame.BackgroundColor),
            Transparency = CadTransparency.FromPercent(frame.BackgroundTransparency),
        };
        fill.Loops.Add(CurvePath.FromPoints(GeoStamp.CornerOutline(rect, radius, 0, GeoStampCorners.All), true));
        entities.Add(fill);
    }

    /// <summary>A box's title, centred in its strip.</summary>
    public static void AddStampTitle(TextAnnotation label, List<Entity> frame, Rect2d box, string title, double height)
    {
        var text = new Text(label.Layer, title, new Vector3d((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, 0), height)
        {
            Style = label.Style,
            HorizontalAlignment = TextHorizontalAlignment.Center,
            VerticalAlignment = TextVerticalAlignment.Middle,
        };
        text.AlignmentPoint = text.InsertPoint;
        text.UpdateInsertPointFromAlignment(label.Measurer);
        frame.Add(text);
    }

    private static List<GeoLegendEntry> Visible(SheetDrawing drawing) => [.. drawing.Legend.Where(static e => !e.Hidden)];

    private static Text Label(TextAnnotation text, string value, Vector3d at, double height) =>
        new(text.Layer, value, at, height) { Style = text.Style, Color = text.TextColor ?? CadColor.ByBlock };

    private static bool Inside(Rect2d r, Vector3d p) => p.X >= r.MinX && p.X <= r.MaxX && p.Y >= r.MinY && p.Y <= r.MaxY;

    /// <summary>1, 2 or 5 × 10ⁿ nearest above the value.</summary>
    private static double Round(double value)
    {
        if (value <= 0) return 100;
        double p = Math.Pow(10, Math.Floor(Math.Log10(value)));
        return value <= p ? p : value <= 2 * p ? 2 * p : value <= 5 * p ? 5 * p : 10 * p;
    }

    private static SheetSnapshot Snapshot(List<Entity> entities, double width, double height, string signature) =>
        new(entities, width, height, null!, null!, GeoSheetBlocks.Fnv1aHash(signature));
}
