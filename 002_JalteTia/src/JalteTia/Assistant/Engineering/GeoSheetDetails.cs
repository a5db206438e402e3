using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using Subdivision2;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Entities;
using JalteTia.Core.Colors;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Detail callouts — enlarged views of regions of a plan sheet, each one an
/// independent paper viewport at its own scale, framed, titled and lettered A, B, C….
/// </summary>
public static class GeoSheetDetails
{
    public const string LayerName = "ROTULOS-DETALHE";
    public const string RecordName = "UMB_GEO_DETALHE";

    /// <summary>Height of the title strip inside a detail frame, in mm.</summary>
    public const double TitleMm = 6d;

    /// <summary>Inset of the viewport from its frame, in mm.</summary>
    public const double FrameMm = 1.5;

    public const double MarginMm = 9d;
    public const double LinkMm = 12d;

    /// <summary>Smallest side of a detail frame, in mm.</summary>
    public const double MinSideMm = 40d;

    public const int MinVertices = 2;

    /// <summary>The detail scales added to the plan's own.</summary>
    public static readonly IReadOnlyList<int> FinerScales = [20, 25, 50, 75, 100, 125, 200];

    /// <summary>The plan's scales and the finer ones, distinct and ascending.</summary>
    public static IReadOnlyList<int> DetailScales()
        => [.. GeoSheet.Scales.Concat(FinerScales).Distinct().Order()];

    /// <summary>The letter of the i-th detail — A…Z, then AA, AB….</summary>
    public static string Letter(int i)
        => i < 26 ? ((char)('A' + i)).ToString() : Letter(i / 26 - 1) + Letter(i % 26);

    /// <summary>The coarsest detail scale, at most half of <paramref name="general"/>, at which
    /// the shortest gleba side inside the region still measures at least
    /// <paramref name="minGapMm"/> on paper; the finest such scale when none does, and
    /// <paramref name="general"/> when no detail scale is fine enough.</summary>
    public static int DetailScale(IReadOnlyList<GeoGleba> glebas, Rect2d region, int general, double metersPerUnit, double minGapMm)
    {
        // Stays infinite when no side lies wholly inside the region, which the scale test reads as
        // any scale will do.
        double smallest = double.PositiveInfinity;
        foreach (var g in glebas)
        {
            var v = g.State.Vertices;
            // The wrap to index 0 counts the closing side too; a gleba with fewer than two
            // vertices adds no side.
            for (int i = 0; i < v.Count && v.Count > 1; i++)
            {
                var p = v[i].Position;
                var q = v[(i + 1) % v.Count].Position;
                // Only sides with both ends inside the region count, so a side crossing the border
                // never sets the scale.
                if (Inside(region, p) && Inside(region, q)) smallest = Math.Min(smallest, Dist(p, q));
            }
        }
        // Only scales at most half the plan's are candidates, tried coarsest first; with a plan at
        // 500 the list runs 250, 200, 125, 100, 75, 50, 25, 20, given 250 among the plan's scales.
        var fit = DetailScales().Where(s => s * 2 <= general).OrderByDescending(s => s).ToList();
        return fit.Count == 0 ? general
            : fit.FirstOrDefault(s => double.IsInfinity(smallest) || smallest * 1000 * metersPerUnit / s >= minGapMm - 1e-9, fit[^1]);
    }

    /// <summary>The on-sheet frame around a viewport whose clipping box is the given rectangle.</summary>
    public static Rect2d Frame(Rect2d box, int scale, double metersPerUnit, double nameMm = 0)
    {
        // Model units per paper mm at this scale; at 1:100 with metres as units one paper mm is
        // 0.1 units, so the margins below are in model units.
        double mmPorModelo = scale / 1000.0 / metersPerUnit;
        double cx = (box.MinX + box.MaxX) / 2, cy = (box.MinY + box.MaxY) / 2;
        // The name column widens the frame sideways; neither side falls below the minimum side.
        double half = Math.Max(box.Width / 2 + (MarginMm + nameMm) * mmPorModelo, MinSideMm * mmPorModelo / 2);
        // Half the frame height: the box plus the margin, but never less than half the minimum
        // side, so a thin box still gets a 40 mm frame.
        double meio = Math.Max(box.Height / 2 + MarginMm * mmPorModelo, MinSideMm * mmPorModelo / 2);
        return new Rect2d(cx - half, cy - meio, cx + half, cy + meio);
    }

    /// <summary>The scale one detail spec draws at.</summary>
    public static int ScaleOf(GeoDetailSpec spec, IReadOnlyList<GeoGleba> glebas, int general, double metersPerUnit)
        => spec.Scale > 0 ? spec.Scale : DetailScale(glebas, spec.Region, general, metersPerUnit, GeoSheetDensities.MinGapMm);

    /// <summary>Lays every spec on a free place of the sheet — its frame clear of the
    /// stamp, the drawing, the tables, the site blocks and the details already placed.
    /// A detail that finds no room is left out and reported by letter instead.
    /// <paramref name="manual"/> pins the named details to set spots; the rest keep
    /// their automatic place.</summary>
    public static (List<GeoSheetDetail> Details, List<string> Excluded) Place(
        GeoSheetPlan plan, IReadOnlyList<GeoDetailSpec> specs, IReadOnlyList<GeoGleba> glebas, double metersPerUnit,
        IReadOnlyDictionary<string, Vector3d>? manual = null)
    {
        // Obstacles are widened by this gap so details keep clear of them.
        const double Folga = 5;
        var details = new List<GeoSheetDetail>();
        var excluded = new List<string>();
        foreach (var spec in specs)
        {
            var scale = ScaleOf(spec, glebas, plan.Scale, metersPerUnit);
            // Paper mm per model unit, the inverse of the viewport's own factor; a 30 m wide
            // region at 1:200 in metres is 150 mm wide.
            var mmPorUnid = 1000 * metersPerUnit / scale;
            // The frame adds the inset on every side and the title strip on top, so the viewport
            // alone keeps the region's exact size.
            double largura = spec.Region.Width * mmPorUnid + 2 * FrameMm, altura = spec.Region.Height * mmPorUnid + 2 * FrameMm + TitleMm;
            // A hand pin takes its spot as it is, without the obstacle test.
            var pinned = manual != null && manual.TryGetValue(spec.Letter, out var joc)
                ? new Rect2d(joc.X, joc.Y, joc.X + largura, joc.Y + altura) : (Rect2d?)null;
            // Free sheet room is the frame minus the grown obstacles; only first-sheet tables and
            // non-plan blocks count, and each detail placed already blocks the next, so the order
            // of specs sets who gets the room.
            var aim = pinned ?? GeoSheet.FindFreeArea(GeoSheet.SubtractRects([plan.Frame], [Grow(plan.Scheme?.Column ?? plan.Stamp), Grow(plan.Drawing), ..plan.Tables.Where(t => t.Sheet == 1).Select(t => Grow(t.Box)), ..plan.Blocks.Where(b => b.Sheet == 1 && b.Kind != GeoBlockKind.Plan).Select(b => Grow(b.Box)), ..details.Select(d => Grow(d.Box))]), largura, altura);
            // A spec without room is reported by letter and takes no space from those after it.
            if (aim is not {} box) { excluded.Add(spec.Letter); continue; }
            // The viewport sits inside the frame, below the title strip at the top.
            var caixa = new Rect2d(box.MinX + FrameMm, box.MinY + FrameMm, box.MaxX - FrameMm, box.MaxY - FrameMm - TitleMm);
            // Both the requested scale (0 when automatic) and the drawn one are kept, so a replan
            // still picks the scale afresh for automatic specs.
            details.Add(new GeoSheetDetail(spec.Letter, spec.Region, spec.Scale, scale, caixa, box));
        }
        return (details, excluded);

        // Local so it can use the Folga gap; every obstacle is widened by 5 mm on each side.
        static Rect2d Grow(Rect2d r) => new(r.MinX - Folga, r.MinY - Folga, r.MaxX + Folga, r.MaxY + Folga);
    }

    /// <summary>The detail's title: its letter and its scale.</summary>
    public static string Title(GeoSheetDetail d) => StringTable.GetString7334() + d.Letter + StringTable.GetString7335() + ProjectScale.Format(d.Scale);

    /// <summary>Draws the plan's details on a sheet: one enlarged view per detail, at its
    /// own scale, framed and titled, with its region outlined on the main view and
    /// lettered beside the outline.</summary>
    public static void Draw(EditorSession s, Transaction tr, GeoSheetPlan plan, Layout layout, PaperViewport main, Layer frameLayer, Layer viewportLayer)
    {
        // A plan without details adds nothing, not even the detail layer.
        if (plan.Details.Count == 0) return;
        var doc = s.Document;
        var block = layout.Block;
        double metersPerUnit = PaperUnits.MetersPerUnit(doc);
        var details = EnsureDetailLayer(doc, tr);
        if (!main.FrozenLayers.Contains(details)) main.FrozenLayers.Add(details);    // the main view hides the detail layer
        var label = GeoSheetBlocks.CreateTextSetup(s, doc, tr).Clone();
        label.Layer = frameLayer;
        string metadeLeadro = GeoPerimeter.ResolveLineTypeName(s, tr, StringTable.GetString3781());
        foreach (var det in plan.Details)
        {
            var q = det.Viewport;
            // Centred in the viewport box with the box's size; the id comes from the layout so
            // each viewport stays distinct.
            var v = new PaperViewport(viewportLayer, new Vector3d((q.MinX + q.MaxX) / 2, (q.MinY + q.MaxY) / 2, 0), q.Width, q.Height) { Id = layout.NextViewportId() };
            // Paper mm per model unit, so the region fills the viewport box laid out in Place.
            v.Scale = 1000 * metersPerUnit / det.Scale;
            v.ModelCenter = new Vector3d((det.Region.MinX + det.Region.MaxX) / 2, (det.Region.MinY + det.Region.MaxY) / 2, 0);
            v.DisplayLocked = true;
            // Each detail hides the layers chosen for its own scale, not those of the main view.
            v.FrozenLayers.AddRange(GeoSheet.CollectLayers(doc, det.Scale));
            Mark(v, det.Letter, StringTable.GetString7336());
            tr.Add(v, block);
            var frame = new List<Entity> { GeoStamp.CornerPolyline(frameLayer, det.Box, 2, 0, 35, null, GeoStampCorners.All) };
            // The title sits in the top strip, inset 1 mm at the sides and top and 0.5 mm above
            // the viewport.
            var titleBox = new Rect2d(det.Box.MinX + 1, det.Box.MaxY - TitleMm + 0.5, det.Box.MaxX - 1, det.Box.MaxY - 1);
            GeoSheetRenderer.AddStampTitle(label, frame, titleBox, Title(det), 2.5);
            foreach (var part in frame)
            {
                Mark(part, det.Letter, StringTable.GetString7186());
                tr.Add(part, block);
            }
            // The outline is drawn on the main view's paper, so it follows that view's scale and
            // centre, not the detail's.
            var paper = Paper(main, det.Region);
            var fronteira = new Polyline(frameLayer, PolylineKind.Lightweight)
            {
                IsClosed = true,
                LineWeight = new LineWeight(35),
                LineTypeName = metadeLeadro,
                LineTypeScale = 0.25,
            };
            fronteira.Vertices.AddRange(
            [
                new(new Vector3d(paper.MinX, paper.MinY, 0), 0, 0, 0),
                new(new Vector3d(paper.MaxX, paper.MinY, 0), 0, 0, 0),
                new(new Vector3d(paper.MaxX, paper.MaxY, 0), 0, 0, 0),
                new(new Vector3d(paper.MinX, paper.MaxY, 0), 0, 0, 0),
            ]);
            // Tagged with its letter so that Follow can map an edit of this outline back to its
            // detail.
            Mark(fronteira, det.Letter, StringTable.GetString5222());
            tr.Add(fronteira, block);
            double largura = s.TextMeasurer.MeasureWidth(det.Letter, label.Style, 3.5, 1);
            // Gleba vertices outside the region, on the main view's paper: the letter keeps away from them.
            var anchors = GeoGlebas.All(doc).SelectMany(g => g.State.Vertices).Where(p => !Inside(det.Region, p.Position))
                .Select(p => main.Center + new Vector3d((p.Position.X - main.ModelCenter.X) * main.Scale, (p.Position.Y - main.ModelCenter.Y) * main.Scale, 0)).ToList();
            // Candidate spots around the outline, nearest first; the first one clear enough wins.
            Vector3d[] candidates =
            [
                new(paper.MinX, paper.MaxY + 1, 0),
                new(paper.MaxX - largura, paper.MaxY + 1, 0),
                new(paper.MinX, paper.MinY - 1 - 3.5, 0),
                new(paper.MaxX - largura, paper.MinY - 1 - 3.5, 0),
                new(paper.MinX - 1 - largura, paper.MaxY - 3.5, 0),
                new(paper.MaxX + 1, paper.MaxY - 3.5, 0),
                new(paper.MinX - 1 - largura, paper.MinY, 0),
                new(paper.MaxX + 1, paper.MinY, 0),
                new(paper.MinX - 6 - largura, paper.MaxY + 6, 0),
                new(paper.MaxX + 6, paper.MaxY + 6, 0),
                new(paper.MinX - 6 - largura, paper.MinY - 6 - 3.5, 0),
                new(paper.MaxX + 6, paper.MinY - 6 - 3.5, 0),
            ];
            var spot = candidates.Select((c, i) => (c, i, Clearance(c)))
                .OrderByDescending(t => Math.Min(t.Item3, 6)).ThenBy(t => t.i).First().c;
            var letter = new Text(frameLayer, det.Letter, spot, 3.5) { Style = label.Style };
            Mark(letter, det.Letter, StringTable.GetString7337());
            tr.Add(letter, block);

            double Clearance(Vector3d c)
            {
                // Half the text height of 3.5 mm, the letter's middle.
                var anchor = new Vector3d(c.X + largura / 2, c.Y + 1.75, 0);
                // Horizontal distance counts a quarter, so a vertex beside the letter weighs less
                // than one above or below; the anchor is the centre of a 3.5 mm letter.
                return anchors.Count != 0 ? anchors.Min(a => Math.Max(Math.Abs(a.X - anchor.X) / 4, Math.Abs(a.Y - anchor.Y))) : 0;
            }
        }
    }

    /// <summary>The detail's own model rectangle, lifted onto the main view's paper.</summary>
    public static Rect2d Paper(PaperViewport main, Rect2d region)
    {
        var worldSW = Near(region.MinX, region.MinY);
        var worldNE = Near(region.MaxX, region.MaxY);
        // Min and max are taken again so the rectangle stays ordered even if the view's scale is
        // negative.
        return new Rect2d(Math.Min(worldSW.X, worldNE.X), Math.Min(worldSW.Y, worldNE.Y), Math.Max(worldSW.X, worldNE.X), Math.Max(worldSW.Y, worldNE.Y));

        Vector3d Near(double x, double y) => main.Center + new Vector3d((x - main.ModelCenter.X) * main.Scale, (y - main.ModelCenter.Y) * main.Scale, 0);
    }

    /// <summary>A rectangle on the main view's paper, taken back into model coordinates.</summary>
    public static Rect2d Model(PaperViewport main, Rect2d paper)
    {
        var sw = Far(paper.MinX, paper.MinY);
        var ne = Far(paper.MaxX, paper.MaxY);
        return new Rect2d(Math.Min(sw.X, ne.X), Math.Min(sw.Y, ne.Y), Math.Max(sw.X, ne.X), Math.Max(sw.Y, ne.Y));

        // The exact inverse of Paper's mapping; a zero main scale would divide by zero.
        Vector3d Far(double x, double y) => main.ModelCenter + new Vector3d((x - main.Center.X) / main.Scale, (y - main.Center.Y) / main.Scale, 0);
    }

    private static double Dist(Vector3d a, Vector3d b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>
    /// The 1e-9 tolerance lets a vertex lying on the border count as inside.
    /// </summary>
    private static bool Inside(Rect2d r, Vector3d p) => p.X >= r.MinX - 1e-9 && p.X <= r.MaxX + 1e-9 && p.Y >= r.MinY - 1e-9 && p.Y <= r.MaxY + 1e-9;

    /// <summary>Tags an entity as part of a detail, with the detail's letter and the part's kind.</summary>
    private static void Mark(Entity entity, string letter, string kind)
    {
        // This marker also tags the main viewport; Follow finds that view as the one carrying it
        // without detail tags.
        entity.SetAppData(StringTable.GetString6946(), StringTable.GetString6978());
        var tags = new JsonObject { [StringTable.GetString7337()] = letter, [StringTable.GetString1047()] = kind };
        entity.SetAppData(StringTable.GetString7338(), tags.ToJsonString());
    }

    /// <summary>The letter and kind a detail part was tagged with; null when the entity carries no detail tags.</summary>
    public static (string Letter, string Kind)? Read(Entity entity)
    {
        if (entity.GetAppData(StringTable.GetString7338()) is not string json) return null;
        // A letter is required; a missing kind reads as empty, and bad JSON reads as untagged
        // rather than throwing.
        try { if (JsonNode.Parse(json) is JsonObject o && (string?)o[StringTable.GetString7337()] is { } letter) return (letter, (string?)o[StringTable.GetString1047()] ?? string.Empty); }
        catch (JsonException) { }
        return null;
    }

    /// <summary>The document's detail layer, created plottable in colour 7 when missing.</summary>
    internal static Layer EnsureDetailLayer(Document doc, Transaction tr)
    {
        var layer = doc.Layers[StringTable.GetString6979()];
        // An existing layer is returned as it is, keeping its colour and plot setting.
        if (layer != null) return layer;
        var created = new Layer(StringTable.GetString6979()) { Color = CadColor.FromIndex(7), IsPlottable = true };
        ToolCatalog3.AddNamedItem(tr, doc.Layers, created);
        return created;
    }

    /// <summary>The placed details as a JSON array: letter, model rectangle, requested and drawn scale.</summary>
    public static JsonArray ToJson(IEnumerable<GeoSheetDetail> details) => new([.. details.Select(d => (JsonNode)new JsonObject
    {
        [StringTable.GetString7337()] = d.Letter,
        [StringTable.GetString15675()] = new JsonArray(d.Region.MinX, d.Region.MinY, d.Region.MaxX, d.Region.MaxY),
        [StringTable.GetString1194()] = d.Requested,
        [StringTable.GetString15676()] = d.Scale,
    })]);

    /// <summary>The detail specs stored in a sheet record; null when it holds none.</summary>
    public static List<GeoDetailSpec>? Specs(JsonObject record)
    {
        if (record[StringTable.GetString1344()] is not JsonArray lista) return null;
        return [.. lista.OfType<JsonObject>()
            .Select(o => (o, e: o[StringTable.GetString15675()] as JsonArray))
            .Where(t => t.e != null && t.e.Count == 4)
            .Select(t => new GeoDetailSpec((string?)t.o[StringTable.GetString7337()] ?? StringTable.GetString3856(), new Rect2d((double)t.e![0]!, (double)t.e[1]!, (double)t.e[2]!, (double)t.e[3]!), (int?)t.o[StringTable.GetString1194()] ?? 0))];
    }

    /// <summary>The detail regions stored on the drawing's first sheet page — letter, model
    /// rectangle and scale — for those with a positive scale.</summary>
    public static List<(string Letter, Rect2d Region, int Scale)> Regions(Document d)
    {
        if (GeoSheet.Pages(d).FirstOrDefault()?.Record[StringTable.GetString1344()] is not JsonArray lista) return [];
        return [.. lista.OfType<JsonObject>()
            .Select(e => (o: e, r: e[StringTable.GetString15675()] as JsonArray))
            .Where(t => t.r != null && t.r.Count == 4 && ((int?)t.o[StringTable.GetString15676()] ?? 0) > 0)
            .Select(t => ((string?)t.o[StringTable.GetString7337()] ?? StringTable.GetString3856(),
                new Rect2d((double)t.r![0]!, (double)t.r[1]!, (double)t.r[2]!, (double)t.r[3]!),
                (int)t.o[StringTable.GetString15676()]!))];
    }

    /// <summary>The scale of the first detail region holding the point; null when none does.</summary>
    public static int? ScaleAt(IReadOnlyList<(string Letter, Rect2d Region, int Scale)> regions, Vector3d p)
        => regions.Where(r => Inside(r.Region, p)).Select(r => (int?)r.Scale).FirstOrDefault();

    /// <summary>Follows edits of the detail outlines on the main view: each edited outline
    /// becomes its detail's new region, and the sheet is replanned and rebuilt.</summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var doc = s.Document;
        var touched = tr.TouchedEntities.OfType<Polyline>().Where(p =>
        {
            if (Read(p) is not { Kind: var kind }) return false;
            if (kind != StringTable.GetString5222()) return false;
            if (tr.Before(p) is not Polyline antes) return false;
            // Only outlines whose vertices really moved count; a change of style alone never
            // replans.
            return !(antes.Vertices.Select(v => v.Location).SequenceEqual(p.Vertices.Select(v => v.Location)));
        }).ToList();
        if (touched.Count == 0) return;
        if (GeoSheet.Pages(doc).FirstOrDefault() is not { } page || GeoSheet.Current(doc) is not { } options) return;
        // The main view is the first tagged viewport that is not itself a detail; without it edits
        // cannot be mapped back to the model.
        var main = page.Layout.Block.Entities.OfType<PaperViewport>().FirstOrDefault(v => v.GetAppData(StringTable.GetString6946()) != null && !Read(v).HasValue);
        if (main == null) return;
        var specs = Specs(page.Record) ?? [];
        foreach (var line in touched)
        {
            var letter = Read(line)!.Value.Letter;
            var vertices = line.Vertices.Select(v => v.Location).ToList();
            // The outline's bounding box on paper, taken back into model units, becomes the new
            // region even if the outline was reshaped off square.
            var box = Model(main, new Rect2d(vertices.Min(v => v.X), vertices.Min(v => v.Y), vertices.Max(v => v.X), vertices.Max(v => v.Y)));
            int i = specs.FindIndex(x => x.Letter == letter);
            // A requested scale survives the edit; a letter not yet stored is added as automatic.
            var spec = new GeoDetailSpec(letter, box, i >= 0 ? specs[i].Scale : 0);
            if (i >= 0) specs[i] = spec; else specs.Add(spec);
        }
        // Replanning can move, rescale or drop any detail, not only the edited one.
        var plan = GeoSheet.Replan(s, options with { Details = specs });
        GeoSheet.Build(s, tr, plan);
    }

    /// <summary>A one-line description of the details: title, letter and model rectangle of each.</summary>
    public static string Describe(IReadOnlyList<GeoSheetDetail> details)
        => string.Join(StringTable.GetString208(), details.Select(d => Title(d)
            + StringTable.GetString167() + d.Letter + StringTable.GetString15677() + string.Join(StringTable.GetString3424(), new[] { d.Region.MinX, d.Region.MinY, d.Region.MaxX, d.Region.MaxY }.Select(n => n.ToString(StringTable.GetString1094(), CultureInfo.InvariantCulture)))));
}
