/*
 * Builds and reads the paper-space side of a geo sheet: it collects model-space obstacles around a
 * perimeter, serializes a sheet plan to JSON, clears and resets layout state, names new layouts,
 * draws the stamp and grid reference, and reads back the first sheet's setup and situation-text
 * state. Each method that changes the document is given a Transaction. It either adds or erases
 * entities through it, or sets a layout property directly and then records an undo/redo pair for
 * it. The grid-reference helpers share one EditContext by reference, so every created entity uses
 * the same transaction, block, layer and text style.
 */
namespace JalteTia.Assistant.Engineering;

using System.Globalization;
using System.Text.Json.Nodes;

using Localization;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

public static partial class GeoSheet
{
    /// <summary>
    /// Returns the union of nearby drawing content as Surroundings, plus the confrontante stamp
    /// inserts as Others. Three envelopes grow outward from the perimeter by its larger side: by
    /// SurroundingsFactor, by 2 (far) and by 0.5 (near). For a 100 x 60 perimeter the far envelope
    /// reaches 200 beyond each edge and the near one 50. Surroundings stays null when nothing
    /// qualifies.
    /// </summary>
    private static (Rect2d? Surroundings, List<(Vector3d At, Rect2d Extents)> Others) CollectSheetObstacles(EditorSession s, Rect2d perimeter, IReadOnlySet<Entity> moving)
    {
        Document d = s.Document;
        double margin = Math.Max(perimeter.Width, perimeter.Height) * SurroundingsFactor;
        var envelope = new Rect2d(perimeter.MinX - margin, perimeter.MinY - margin, perimeter.MaxX + margin, perimeter.MaxY + margin);
        double far = Math.Max(perimeter.Width, perimeter.Height) * 2;
        var farEnvelope = new Rect2d(perimeter.MinX - far, perimeter.MinY - far, perimeter.MaxX + far, perimeter.MaxY + far);
        double near = Math.Max(perimeter.Width, perimeter.Height) * 0.5;
        var nearEnvelope = new Rect2d(perimeter.MinX - near, perimeter.MinY - near, perimeter.MaxX + near, perimeter.MaxY + near);
        var context = new GeometryContext(d, s.TextMeasurer);
        Rect2d? surroundings = null;
        var others = new List<(Vector3d At, Rect2d Extents)>();
        foreach (Entity entity in d.ModelSpace.Entities)
        {
            // Hidden or frozen layers, the entities being moved, and the sheet's own perimeter,
            // raster, point-label, leader-card and spindle-card objects are skipped, so they are
            // never counted as obstacles.
            if (!entity.Layer.IsOn || entity.Layer.IsFrozen || moving.Contains(entity) || entity.GetAppData(GeoPerimeter.Key) is not null
                || entity.GetAppData(RasterBlocks.Key) is not null || PointLabels.LeaderPoint(entity) is not null) continue;
            if (LabelLeaders.CardOf(entity) is not null || entity.GetAppData(GeoSpindleCard.Key) is not null) continue;
            BoundingBox3d extents = d.ComputeExtents(new[] { entity }, context);
            // An entity with no measurable extents contributes nothing.
            if (extents.IsEmpty) continue;
            var e = new Rect2d(extents.Min.X, extents.Min.Y, extents.Max.X, extents.Max.Y);
            // O carimbo do confrontante é um objeto de prancheta: assinala-se à parte, não é levantamento.
            if (entity is Insert fused && GeoConfrontanteCard.Read(fused) is not null)
            {
                // A stamp counts only when it lies entirely inside the far envelope. It is
                // recorded with its insertion point, not merged into the surroundings.
                if (e.MinX >= farEnvelope.MinX && e.MinY >= farEnvelope.MinY
                    && e.MaxX <= farEnvelope.MaxX && e.MaxY <= farEnvelope.MaxY)
                    others.Add((fused.InsertPoint, e));
                continue;
            }
            // Um texto junto da área é matéria da planta: assinala-se inteiro, desde que caiba no envelope distante.
            if (entity is Text || entity is MText)
            {
                // Texts must touch the near envelope and also fit wholly inside the far one. They
                // are then merged unclipped, so a label half outside the near band still counts in
                // full.
                if (e.MinX < nearEnvelope.MaxX && e.MaxX > nearEnvelope.MinX && e.MinY < nearEnvelope.MaxY && e.MaxY > nearEnvelope.MinY
                    && e.MinX >= farEnvelope.MinX && e.MinY >= farEnvelope.MinY
                    && e.MaxX <= farEnvelope.MaxX && e.MaxY <= farEnvelope.MaxY)
                    surroundings = UnionArea(surroundings, e);
                continue;
            }
            // Overlap is strict, so geometry that only touches the envelope edge is ignored.
            if (e.MinX >= envelope.MaxX || e.MaxX <= envelope.MinX || e.MinY >= envelope.MaxY || e.MaxY <= envelope.MinY) continue;
            // Other geometry is clipped to the envelope before merging. A long line crossing the
            // area therefore enlarges the surroundings only up to the envelope.
            surroundings = UnionArea(surroundings, new Rect2d(Math.Max(e.MinX, envelope.MinX), Math.Max(e.MinY, envelope.MinY), Math.Min(e.MaxX, envelope.MaxX), Math.Min(e.MaxY, envelope.MaxY)));
        }
        return (surroundings, others);
    }

    /// <summary>
    /// Several keys hold null when their option is at its usual value and an explicit value
    /// otherwise. For example "tables" is null when tables are on and false when they are off,
    /// while "monochrome" is true or null. The "_effective" object carries the format, orientation
    /// and scale the plan actually resolved, next to the requested ones in options. Format becomes
    /// "auto" when AutoFormat is set.
    /// </summary>
    private static JsonObject PlanToJson(GeoSheetPlan plan, int index, JsonObject? terrains) => new()
    {
        ["i"] = index,
        ["sheets"] = plan.Sheets,
        ["format"] = plan.Options.AutoFormat ? "auto" : plan.Format.IsCustom ? "custom" : plan.Format.Name,
        ["width"] = plan.Format.Width,
        ["height"] = plan.Format.Height,
        ["landscape"] = plan.Options.Landscape,
        ["scale"] = plan.Options.Scale,
        ["glebas"] = plan.Options.Glebas is { } gs ? new JsonArray(gs.Select(g => (JsonNode?)g).ToArray()) : null,
        ["_effective"] = new JsonObject
        {
            ["format"] = plan.Format.IsCustom ? "custom" : plan.Format.Name,
            ["landscape"] = plan.Landscape,
            ["scale"] = plan.Scale,
        },
        ["terrains"] = terrains,
        ["viewport"] = new JsonArray(plan.Viewport.MinX, plan.Viewport.MinY, plan.Viewport.MaxX, plan.Viewport.MaxY),
        ["stampModel"] = plan.Options.StampModel,
        ["_stampModel"] = plan.StampModel.ToJson(),
        ["stampModelId"] = plan.SheetStamp.Id,
        ["options"] = plan.BlockOptions.ToJson(),
        ["details"] = GeoSheetDetails.ToJson(plan.Details),
        ["withDetails"] = plan.Details.Count > 0 ? true : null,
        ["tables"] = plan.Options.Tables ? null : false,
        ["tablesApart"] = plan.Options.TablesApart ? true : null,
        ["foldMarks"] = plan.Options.FoldMarks ? true : null,
        ["gridReference"] = plan.Options.GridReference,
        ["signatureGuides"] = plan.Options.SignatureGuides ? null : false,
        ["monochrome"] = plan.Options.Monochrome ? true : null,
        ["info"] = plan.Options.Info ? null : false,
        ["infoColor"] = plan.Options.InfoColor.Length > 0 ? plan.Options.InfoColor : null,
        ["infoModel"] = plan.Options.InfoModel,
        ["area"] = plan.Options.Area is { } a ? new JsonArray(a.MinX, a.MinY, a.MaxX, a.MaxY) : null,
    };

    /// <summary>
    /// Gathers every entity in the layout block that passes HasEntityAppData, plus orphaned raster
    /// images, and erases them in one call only when there is something to erase.
    /// </summary>
    private static void RemoveSheetExtras(JalteTia.Core.Model.Editing.Transaction tx, Layout layout)
    {
        BlockDefinition block = layout.Block;
        var introduced = block.Entities.Where(HasEntityAppData).ToList();
        // The handle texts of the collected inserts act as the set of image file names that are
        // still in use.
        HashSet<string> expected = introduced.OfType<Insert>().Select(GetInsertHandleText).ToHashSet();
        // Only images whose file name matches no placed insert are erased along with the rest.
        introduced.AddRange(block.Entities.OfType<RasterImage>()
            .Where(r => !expected.Contains(Path.GetFileName(r.FilePath))));
        if (introduced.Count > 0) tx.Erase(introduced, block);
    }

    private static void ApplyLayoutLimits(JalteTia.Core.Model.Editing.Transaction tx, Layout layout, Vector3d paperSize)
    {
        Vector3d originalMin = layout.LimitsMin;
        Vector3d originalMax = layout.LimitsMax;
        // If the limits already span zero to the paper size, nothing is changed and no undo step
        // is recorded.
        if (originalMin.IsAlmostEqualTo(Vector3d.Zero) && originalMax.IsAlmostEqualTo(paperSize)) return;
        layout.LimitsMin = Vector3d.Zero;
        layout.LimitsMax = paperSize;
        // The first delegate restores the captured limits and the second reapplies the new ones.
        tx.Record(() => { layout.LimitsMin = originalMin; layout.LimitsMax = originalMax; },
            () => { layout.LimitsMin = Vector3d.Zero; layout.LimitsMax = paperSize; }, false);
    }

    private static void ResetPaperSpaceLineTypeScale(JalteTia.Core.Model.Editing.Transaction tx, Layout layout)
    {
        // Acts only when the flag is set, so an already-off layout adds no undo entry.
        if (!layout.PaperSpaceLineTypeScale) return;
        layout.PaperSpaceLineTypeScale = false;
        tx.Record(() => layout.PaperSpaceLineTypeScale = true, () => layout.PaperSpaceLineTypeScale = false, false);
    }

    /// <summary>Nome do layout da planta n: a primeira tem o nome base, as seguintes acrescentam o número; um nome já usado dá lugar a uma cópia.</summary>
    private static string NextLayoutName(Document d, int n)
    {
        // For example, n = 3 gives LayoutName_3. If that name is taken, LayoutEdits.CopyName
        // supplies the alternative.
        string name = n == 1 ? LayoutName : $"{LayoutName}_{n}";
        return d.FindLayout(name) is not null ? LayoutEdits.CopyName(d, name) : name;
    }

    /// <summary>Se nenhum tipo de bloco está ativo nas opções.</summary>
    private static bool NoBlocksEnabled(GeoBlockOptions options) => !options.Enabled.Any(k => k != default);

    /// <summary>Carimba a prancheta: o carimbo no canto inferior direito do formato e, quando o esquema tem coluna,
    /// a linha que a separa; numa planta de uma só prancheta, os textos do carimbo e, sem blocos ativos, a moldura
    /// da faixa.</summary>
    private static void PlaceSheetStamp(EditorSession s, JalteTia.Core.Model.Editing.Transaction tx, BlockDefinition block, Layer layer, TextStyle style, GeoStampModel model, Rect2d extents, int sheet, int sheets, int index, IReadOnlyList<GeoGleba> glebas, GeoBlockOptions options, string? title = null)
    {
        // True when every entry in Enabled equals its default, including when Enabled is empty.
        // This turns off the block column inside the scheme and enables the band frame below.
        bool noBlocks = NoBlocksEnabled(options);
        Document doc = s.Document;
        // The incoming style and model are replaced by values resolved for this document, so
        // callers' arguments only seed the lookup.
        style = GeoStamp.StyleFor(doc, tx, model, s.TextMeasurer);
        model = GeoStamp.Sized(doc, model);
        GeoSheetScheme scheme = GeoSheetSchemes.Of(model, extents, !noBlocks);
        // Without a title, the stamp index is shifted past the terrain view pages. With a title,
        // the index is used as given, and the title plus a visible scale are forced.
        var context = title is null
            ? GeoStamp.Context(doc, sheet, sheets, index + Terrain.TerrainSheet.ViewPages(doc).Count, glebas)
            : GeoStamp.Context(doc, sheet, sheets, index, glebas) with { Drawing = title, ScaleShown = true };
        GeoStampLayout stamp = GeoStamp.Layout(model, GeoSheetSchemes.StampWidth(model, extents), context, s.TextMeasurer, style);
        // The stamp is anchored at the bottom-right corner of the sheet extents.
        GeoStamp.Place(s, tx, block, layer, stamp, new Vector3d(extents.MaxX, extents.MinY, 0), scheme.StampFactor, style, GeoStamp.Tag, GeoStamp.StampTag);
        if (scheme.IsColumn)
        {
            Rect2d column = scheme.Column;
            // The separator runs the full sheet height at the column's left edge and is tagged
            // like the stamp.
            var gate = new JalteTia.Core.Entities.Line(layer, new Vector3d(column.MinX, extents.MinY, 0d), new Vector3d(column.MinX, extents.MaxY, 0d))
                { LineWeight = new LineWeight(50) };
            gate.SetAppData(GeoStamp.Tag, GeoStamp.StampTag);
            tx.Add(gate, block);
            // Stamp texts and the band frame are written only for a single-sheet plan. Multi-sheet
            // plans get just the stamp and separator.
            if (sheets == 1 && scheme.Text is { } text)
                WriteStampTexts(s, tx, block, layer, style, text, options);
            if (noBlocks && sheets == 1)
                DrawSheetFrame(doc, tx, block, style, scheme.Band, StringTable.GetString7000());
        }
    }

    /// <summary>Lê o formato, a orientação, o quadro, o modelo de carimbo e a área útil da primeira prancheta.</summary>
    internal static (AbntSheet Sheet, bool Landscape, Rect2d Frame, GeoStampModel StampModel, Rect2d Area) ReadSheetSetup(Document d)
    {
        // Requires at least one page and a tagged polyline in its block. Otherwise the indexer or
        // First throws.
        GeoSheetPage page = Pages(d)[0];
        // When no sheet has been chosen, it falls back to the named default sheet in landscape.
        var (sheet, landscape) = ChosenSheet(d) ?? (AbntSheet.Named(StringTable.GetString6905()), true);
        List<Vector3d> points = page.Layout.Block.Entities.OfType<Polyline>().First(IsPolylineTagged).Vertices
            .Select(GetPolylineVertexPosition).ToList();
        // The frame is the axis-aligned bounding box of the tagged polyline's vertices.
        var frame = new Rect2d(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        GeoStampModel? chosen = GeoPerimeter.Read(d, null)?.Settings.StampModel;
        // A stamp model stored on the document takes precedence. Otherwise the perimeter's setting
        // is resolved, and the result is then adapted to the sheet name.
        GeoStampModel model = GeoStampModels.ForSheet(StampModelOf(d) ?? GeoStampModels.Resolve(chosen, null), sheet.Name, chosen);
        // The area is computed with the block column turned off.
        return (sheet, landscape, frame, model, ViewArea(GeoSheetSchemes.Of(GeoStamp.Sized(d, model), frame, false)));
    }

    /// <summary>Desenha a referência de grade da prancheta: as linhas, as marcas de centro, os rótulos das bordas e
    /// o texto do formato, vertical ou horizontal.</summary>
    private static void DrawGridReference(EditorSession s, JalteTia.Core.Model.Editing.Transaction tx, BlockDefinition block, Layer layer, TextStyle style, GeoGridReference reference)
    {
        // The context is filled field by field and passed by reference, so the grid helpers all
        // add through the same transaction, block, layer and style.
        EditContext context;
        context.ActiveTransaction = tx;
        context.Block = block;
        context.TargetLayer = layer;
        context.DefaultTextStyle = style;
        context.Session = s;
        // Grid lines use weight 35 and centre marks weight 70.
        foreach (var (from, to) in reference.Lines)
            TagEntity(new JalteTia.Core.Entities.Line(context.TargetLayer, from, to) { LineWeight = new LineWeight(35) }, ref context);
        foreach (var (from, to) in reference.CenterMarks)
            TagEntity(new JalteTia.Core.Entities.Line(context.TargetLayer, from, to) { LineWeight = new LineWeight(70) }, ref context);
        foreach (var (label, at) in reference.Labels)
            TagEntity(CreateLabelText(label, at, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle, 0d, ref context), ref context);
        // A vertical format text is rotated a quarter turn and left-aligned. A horizontal one is
        // right-aligned at the same anchor.
        TagEntity(reference.FormatVertical
            ? CreateLabelText(reference.Format, reference.FormatAt, TextHorizontalAlignment.Left, TextVerticalAlignment.Middle, Math.PI / 2, ref context)
            : CreateLabelText(reference.Format, reference.FormatAt, TextHorizontalAlignment.Right, TextVerticalAlignment.Middle, 0d, ref context), ref context);
    }

    /// <summary>O estado do texto de situação da primeira prancheta, ou null quando não há nenhum.</summary>
    public static string? SituationTextState(Document d)
    {
        GeoSheetPage? page = Pages(d).FirstOrDefault(IsPageFirst);
        if (page is null) return null;
        // The checks run in a fixed priority: an exact value match wins, then a prefixed text,
        // which also reports its height, then any other tagged text.
        List<MText> texts = page.Layout.Block.Entities.OfType<MText>().Where(IsMTextTagged).ToList();
        if (texts.Any(IsMTextValueMatch)) return StringTable.GetString7003();
        MText? sized = texts.FirstOrDefault(IsMTextValuePrefixed);
        if (sized is not null)
            return StringTable.GetString7004()
                + sized.Height.ToString(StringTable.GetString1391(), CultureInfo.GetCultureInfo(StringTable.GetString1097()))
                + StringTable.GetString7005();
        if (!texts.Any(IsMTextValueOther)) return null;
        // The message depends on whether the block options enable MatriculaText.
        return GeoSheetBlocks.Options(d).MatriculaText ? StringTable.GetString7007() : StringTable.GetString7006();
    }
}
