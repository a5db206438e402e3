using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheet
{
    // Writes the registration and current-owner texts in the stamp's corner. When there is no
    // registration text, or the texts do not fit the module, only a title frame is drawn.
    static void WriteStampTexts(EditorSession session, Transaction transaction, BlockDefinition layout,
        Layer layer, TextStyle style, Rect2d module, GeoBlockOptions options)
    {
        var document = session.Document;
        var matricula = options.MatriculaText
            ? GeoPropertyData.OneLine(document.Settings.Project[StringTable.BmQ()]) : string.Empty;
        // Registration text turned off, or empty in the project settings, leaves only a framed
        // title carrying this text instead of the stamp corner.
        if (matricula.Length == 0) { DrawSheetFrame(document, transaction, layout, style, module, StringTable.BPU()); return; }
        var current = options.CurrentText
            ? GeoPropertyData.OneLine(document.Settings.Project[StringTable.Bmt()]) : string.Empty;
        var width = GeoTextStyles.WidthOf(style);
        Func<string, double, double> measure = (text, height) => session.TextMeasurer.MeasureWidth(text, style, height, width);
        // The body height comes from the fit, not a constant, so long registration texts shrink
        // until they fit the module or fail the fit.
        var fit = GeoSituationText.Fit(matricula, current, module, measure);
        // Text that cannot fit at any allowed height also falls back to the framed title, so
        // nothing overflows the stamp.
        if (!fit.Fits) { DrawSheetFrame(document, transaction, layout, style, module, StringTable.BPu()); return; }
        const double margin = 3, gap = 5;
        var textWidth = module.Width - 2 * margin;
        var left = module.MinX + margin;
        var y = module.MaxY - margin;
        transaction.Add(new MText(layer, StringTable.BPV(),
            new(left, y, 0), 3) { Style = style, Attachment = MTextAttachment.TopLeft, RectangleWidth = textWidth }, layout);
        y -= gap;
        transaction.Add(new MText(layer, StringTable.BPv(),
            new(left, y, 0), 2) { Style = style, Attachment = MTextAttachment.TopLeft, RectangleWidth = textWidth }, layout);
        // Steps past the wrapped heading: each wrapped line of height 2 at 1.6666666666666667 line
        // spacing, plus 2 of padding. Three wrapped lines move y down by 3 * 2 *
        // 1.6666666666666667 + 2 = 12.
        y -= GeoSituationText.Wrap(StringTable.BPW(), textWidth, 2, measure).Count * 2 * 1.6666666666666667 + 2;
        var label = StringTable.BPw() + ReplaceLegacyMarkers(matricula)
            + (current.Length > 0 ? StringTable.BPX() + ReplaceLegacyMarkers(current) : string.Empty);
        transaction.Add(new MText(layer, label,
            new(left, y, 0), fit.Height) { Style = style, Attachment = MTextAttachment.TopLeft, RectangleWidth = textWidth }, layout);
    }

    static void DrawSheetFrame(Document document, Transaction transaction, BlockDefinition layout,
        TextStyle style, Rect2d module, string text)
    {
        // Inset by one unit on every side; too small a module gets no frame.
        var inset = new Rect2d(module.MinX + 1, module.MinY + 1, module.MaxX - 1, module.MaxY - 1);
        // After the one-unit inset a 12 by 12 module gives 10 by 10, which is rejected; the title
        // rectangle is the inset width less 10 and would be zero or negative.
        if (inset.Width <= 10 || inset.Height <= 10) return;
        var layer = GeoStamp.EnsureWarningLayer(document, transaction);
        var strip = BuildFrameOutline(layer, inset, 0);
        strip.Color = CadColor.FromIndex(1);
        // The tag marks this frame as sheet furniture, so ExtraStamps and later cleanups can tell
        // it apart from stray content.
        strip.SetAppData(StringTable.BoP(), StringTable.Blr());
        transaction.Add(strip, layout);
        var title = new MText(layer, text,
            new((inset.MinX + inset.MaxX) / 2, (inset.MinY + inset.MaxY) / 2, 0), 3)
        { Style = style, Attachment = MTextAttachment.MiddleCenter,
            RectangleWidth = inset.Width - 10, Color = CadColor.FromIndex(1) };
        title.SetAppData(StringTable.BoP(), StringTable.Blr());
        transaction.Add(title, layout);
    }

    /// <summary>The stamp insert on a sheet's layout.</summary>
    public static Insert? StampOf(Layout layout) => layout.Block.Entities.OfType<Insert>()
        .FirstOrDefault(insert => GeoStamp.IsStamp(insert) || ProjectStamp.IsStamp(insert));

    /// <summary>The sheet page that holds the given stamp.</summary>
    public static GeoSheetPage? PageOf(Document d, Insert stamp) =>
        Pages(d).FirstOrDefault(p => p.Layout.Block.Entities.Contains(stamp));

    /// <summary>The stamp model recorded on the drawing's first sheet (null on a drawing without
    /// sheets).</summary>
    public static GeoStampModel? StampModelOf(Document d) =>
        Pages(d).FirstOrDefault()?.Record is { } record
            ? GeoStampModel.FromJson(record[StringTable.BLe()]) : null;

    /// <summary>The stamp model name recorded on the drawing's first sheet (null on a drawing
    /// without sheets).</summary>
    public static string? SheetStampOf(Document d) =>
        (string?)Pages(d).FirstOrDefault()?.Record?[StringTable.BPo()];

    /// <summary>Redraws every sheet's stamp. Returns the number of sheets refreshed.</summary>
    public static int RefreshStamps(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        var pages = Pages(d);
        // A drawing without glebas still gets stamps when it is area-only; otherwise there is
        // nothing to report and no sheet is touched.
        if (pages.Count == 0 || (GeoGlebas.All(d).Count == 0 && !AreaOnly(d))) return 0;
        var stampModel = GeoPerimeter.Read(d)?.Settings.StampModel;
        // A model stored on the first sheet wins over the perimeter setting, so a per-drawing pick
        // survives a refresh.
        var model = StampModelOf(d) ?? GeoStampModels.Resolve(stampModel);
        var style = GeoTextStyles.Style(d, tr, GeoTextKind.Quadro);
        var legendLayer = EnsureLayer(d, tr, StringTable.aAJ(), 7, true);
        var glebas = SelectGlebas(GeoGlebas.All(d), Current(d)?.Glebas, AreaOnly(d));
        // Views are synced before any sheet content is erased and redrawn, so the stamps are
        // placed against current viewports.
        TerrainSheet.SyncViews(s, tr);
        var refreshed = 0;
        foreach (var page in pages)
        {
            var record = page.Record;
            var block = page.Layout.Block;
            // A sheet whose frame polyline is gone is skipped and not counted in the return value.
            if (block.Entities.OfType<Polyline>().FirstOrDefault(GeoSheetMasks.IsSheetFrame) is not { } frame)
                continue;
            // Everything except solid-fill hatches (those with no pattern) is erased and then
            // redrawn; solid hatches stay on the sheet.
            var others = block.Entities.Where(entity => entity is not Hatch { IsSolid: true }).ToList();
            if (others.Count > 0) tr.Erase(others, block);
            var corners = frame.Vertices.Select(vertex => vertex.Location).ToList();
            var module = new Rect2d(corners.Min(p => p.X), corners.Min(p => p.Y),
                corners.Max(p => p.X), corners.Max(p => p.Y));
            // A missing or non-object stamp entry gives the default variant (empty) and index 0.
            var stampVariant = record[StringTable.BoU()] is JsonObject stamp
                ? (string?)stamp[StringTable.aBN()] ?? string.Empty : string.Empty;
            var stampIndex = record[StringTable.BoU()] is JsonObject stampIndexes
                ? ((int?)stampIndexes[StringTable.LZ()]).GetValueOrDefault() : 0;
            PlaceSheetStamp(s, tr, block, legendLayer, style, GeoStampModels.ForSheet(model, stampVariant, stampModel),
                module, stampIndex, page.Number, pages.Count, glebas,
                GeoSheetBlocks.Options(d), null);
            refreshed++;
        }
        // Runs once after all sheets, so stamp blocks left unreferenced by the redraw are removed
        // in one pass.
        GeoStamp.RemoveStampBlocks(d, tr);
        return refreshed;
    }

    /// <summary>One sheet option change, end to end: apply the change to the current options,
    /// keep the chosen scale, replan and rebuild the sheets in one transaction.</summary>
    public static GeoSheetResult ChangeOptions(EditorSession s, Func<GeoSheetOptions, GeoSheetOptions> change, string undoName)
    {
        var d = s.Document;
        var before = Current(d) ?? throw new InvalidOperationException(StringTable.BPx());
        // The with-copy keeps the options returned by change from aliasing the stored options
        // before Scale is overwritten.
        var edited = change(before) with { };
        // A chosen scale on the drawing overrides the scale the change produced, so option edits
        // never reset the user's scale.
        edited = edited with { Scale = Chosen(d) is var (_, _, chosen) ? chosen : before.Scale };
        // Replan runs before the transaction starts; if it throws, no undo step is opened.
        var spec = Replan(s, edited);
        var tr = s.StartTransaction(undoName);
        try
        {
            var result = Build(s, tr, spec);
            tr.Commit();
            return result;
        }
        finally
        {
            // Disposing without a commit, when Build throws, leaves the transaction uncommitted,
            // so a failed rebuild leaves no partial change.
            tr.Dispose();
        }
    }

    /// <summary>One stamp model pick, end to end: replan with <paramref name="model"/> and
    /// rebuild, storing it as the drawing's default when asked.</summary>
    public static GeoSheetResult ChangeStamp(EditorSession s, string model, bool drawingDefault)
    {
        var d = s.Document;
        var before = Current(d) ?? throw new InvalidOperationException(StringTable.Boy());
        var options = GeoPerimeter.Read(d);
        var stampModel = GeoStampModels.Match(model, options?.Settings.StampModel);
        // An unknown model name throws with the available model ids listed, before any transaction
        // is started.
        if (stampModel == null)
            throw new ArgumentException(
                StringTable.Boe() + model + StringTable.BoF() +
                string.Join(StringTable.GetString205(), GeoStampModels.Available(options?.Settings.StampModel).Select(m => m.Id)) + StringTable.kR());
        var spec = Replan(s, before with { StampModel = stampModel.Id });
        var tr = s.StartTransaction(StringTable.Gn());
        try
        {
            // The default is written only when asked and only when perimeter options exist; it
            // shares the rebuild's transaction and undo step.
            if (drawingDefault && options != null) GeoPerimeter.SetStampModel(tr, options, stampModel);
            var result = Build(s, tr, spec);
            tr.Commit();
            return result;
        }
        finally
        {
            tr.Dispose();
        }
    }

    /// <summary>
    /// The model-space window a viewport shows of the given module, inset by one unit. Null on a
    /// viewport without scale or a degenerate module.
    /// </summary>
    internal static Rect2d? ModelWindowOf(PaperViewport viewport, Rect2d module)
    {
        var scale = viewport.Scale;
        // Modules of width or height 2 or less would collapse to nothing after the one-unit inset.
        if (scale <= 0 || module.Width <= 2 || module.Height <= 2) return null;
        var band = new Rect2d(module.MinX + 1, module.MinY + 1, module.MaxX - 1, module.MaxY - 1);
        return GeoSheetDetails.Model(viewport, band);
    }

    /// <summary>
    /// Tidies the drawing's labels: removes repeated label legends, arranges the point labels
    /// inside the first sheet's viewport window and syncs the gleba layers.
    /// </summary>
    public static string Tidy(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        if (Pages(d).Count == 0)
            throw new InvalidOperationException(StringTable.BPY());
        var cards = LabelLeaders.CleanRepeated(tr, d);
        // Only the first sheet's first viewport bounds the label arrangement.
        var table = (PaperViewport?)Pages(d)[0].Layout.Block.Entities.FirstOrDefault(static entity => entity is PaperViewport);
        var arranged = PointLabels.Arrange(s, tr, new()
        {
            Cards = GeoPerimeter.Read(d) is not null,
            // Without a viewport there is no window to test against.
            Window = table is null ? null : ModelWindowOf(table,
                new Rect2d(table.Center.X - table.Width / 2, table.Center.Y - table.Height / 2,
                    table.Center.X + table.Width / 2, table.Center.Y + table.Height / 2)),
        });
        GeoGlebaLayers.Sync(d, tr);
        return StringTable.BPy() + arranged.Summary
            + (cards > 0 ? StringTable.GetString170() + LabelLeaders.CleanedText(cards) : string.Empty);
    }

    public static string Rearrange(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        var live = Pages(d).Select(page => page.Layout.Block).ToHashSet();
        // Table counts are taken before the rebuild, from live sheets only, so the report can show
        // old -> new per gleba.
        var tableHosts = GeoAnalyticTable.Tables(d).Where(p => live.Contains(p.Owner))
            .GroupBy(p => p.Data.Gleba).ToDictionary(g => g.Key, g => g.Count());
        var result = BuildSheets(s, tr, true).Result;
        var tables = result.Plan.Tables.GroupBy(t => t.Gleba)
            .Select(g => $"{g.Key} ({tableHosts.GetValueOrDefault(g.Key)} -> {g.Count()})").ToList();
        if (tables.Count != 0)
            return StringTable.BPZ() + string.Join(StringTable.GetString208(), tables) + StringTable.GetString165();
        return StringTable.BPz();
    }

    /// <summary>Rebuilds every sheet. Returns the result, the notes and the number of stray
    /// masks that were erased.</summary>
    public static (GeoSheetResult Result, List<string> Notes, int OrphanMasks) Rebuild(EditorSession s, Transaction tr)
    {
        return BuildSheets(s, tr, false);
    }

    private static (GeoSheetResult Result, List<string> Notes, int OrphanMasks) BuildSheets(EditorSession s, Transaction tr, bool rearrange)
    {
        var d = s.Document;
        var settings = Current(d) ?? throw new InvalidOperationException(StringTable.BPx());
        var orphans = GeoSheetMasks.Strays(d);
        // Stray masks are erased from the first sheet's block; a drawing without sheets fails here
        // when strays exist.
        if (orphans.Count > 0) tr.Erase(orphans, Pages(d)[0].Layout.Block);
        // The chosen format and scale pin the rebuild.
        if (Chosen(d) is var (format, landscape, chosen))
            settings = settings with { Format = format, Landscape = landscape, Scale = chosen };
        var positions = CollectManualPositions(d, Pages(d));
        var spec = Plan(s, settings);
        // Manual positions on sheet numbers past the new last sheet are lost; their names come
        // back as notes. With 3 sheets, sheets 4 and up are listed.
        var notes = positions.Where(pair => pair.Key.Item1 > spec.Sheets)
            .Select(pair => pair.Key.Item2).ToList();
        return (Build(s, tr, spec, rearrange), notes, orphans.Count);
    }

    public static List<string> Delete(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        var pages = Pages(d);
        if (pages.Count == 0)
            throw new InvalidOperationException(StringTable.BPx());
        foreach (var page in pages)
            LayoutEdits.Delete(tr, d, page.Layout);
        // Terrain view layouts are deleted with the sheets so no view page outlives them.
        foreach (var (layout, _, _, _) in TerrainSheet.ViewPages(d))
            LayoutEdits.Delete(tr, d, layout);
        // Orphan block cleanup runs after every layout is deleted, so blocks used only by the
        // removed sheets count as orphans.
        GeoAnalyticTable.RemoveOrphanBlocks(d, tr);
        GeoStamp.RemoveStampBlocks(d, tr);
        GeoSheetBlocks.RemoveOrphanBlocks(d, tr);
        GeoPropertyInfo.RemoveOrphanBlocks(d, tr);
        GeoPropertyFill.Sync(s, tr);
        // Names come from the list read before deletion.
        return pages.Select(static p => p.Layout.Name).ToList();
    }

    /// <summary>The stamps in model space or any layout that carry no sheet tag, with the block
    /// that holds them and a label for where they are.</summary>
    public static List<(Insert, BlockDefinition, string)> ExtraStamps(Document d)
    {
        var found = new List<(Insert, BlockDefinition, string)>();
        foreach (var (block, label) in new[] { (d.ModelSpace, StringTable.GetString1036()) }
            .Concat(d.Layouts.Select(l => (l.Block, $"layout '{l.Name}'"))))
            foreach (var entity in block.Entities.OfType<Insert>())
                if ((GeoStamp.IsStamp(entity) || ProjectStamp.IsStamp(entity))
                    && entity.GetAppData(StringTable.BoP()) != StringTable.Blr())
                    found.Add((entity, block, label));
        return found;
    }
}
