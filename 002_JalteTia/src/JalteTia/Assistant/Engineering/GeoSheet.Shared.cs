/*
 * Holds shared helpers for the GEO perimeter sheet, which clear stamps, refresh them inside a
 * transaction, and work out the stamp model and context for a sheet page from that page's JSON
 * record. Other helpers build the pieces used when laying out a page: page setups, layers, frame
 * outlines, a sheet rectangle placed above the tables, and aligned label text. Static fields hold
 * state shared by all callers: the offered scales, the default format name, a grid-reference flag
 * and an async-local ambient value that AmbientValueScope restores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering;

/// <summary>Editor-side GEO topographic perimeter sheet.</summary>
public static partial class GeoSheet
{
    /// <summary>
    /// Looked up by name once, when the type is initialized; an unknown name makes GetCultureInfo
    /// throw, which fails the static initializer.
    /// </summary>
    static readonly CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.kc());
    /// <summary>
    /// Appended to the scale-frozen layers in CollectLayers; any name the document lacks yields
    /// null there and is dropped by OfType.
    /// </summary>
    static readonly string[] annotationLayerNames =
    [
        StringTable.Bjc(),
        StringTable.aoD(),
        StringTable.aAJ(),
        StringTable.BpC(),
        StringTable.Bpc()
    ];

    // Every sheet scale this build offers, 1:250 … 1:50 000.
    static readonly IReadOnlyList<int> defaultScales =
    [
        250,
        500,
        750,
        1000,
        1500,
        2000,
        2500,
        3000,
        3500,
        4000,
        5000,
        7500,
        10000,
        15000,
        20000,
        25000,
        50000
    ];

    /// <summary>
    /// Starts as the full default list and is static, so every caller sees the same selection.
    /// </summary>
    static IReadOnlyList<int> activeScales = defaultScales;

    // The value one sweep resolves — set and restored around it.
    static readonly AsyncLocal<string?> ambientValue =
        new();

    /// <summary>
    /// Starts as the same entry that AutoFormatNames lists second.
    /// </summary>
    static string defaultFormatName = StringTable.BOu();
    public static readonly IReadOnlyList<string> AutoFormatNames =
    [
        StringTable.BOU(),
        StringTable.BOu(),
        StringTable.ahY(),
        StringTable.BpD()
    ];

    static bool gridReferenceEnabled = true;

    /// <summary>
    /// Groups the extra stamps by their owning block definition, so that each Erase call works on a
    /// single container. Each group loses its stamp entities and any raster image tagged with one
    /// of their handles. The method then returns the distinct third items of the stamps.
    /// </summary>
    public static List<string> RemoveExtraStamps(Document d, Transaction tr)
    {
        var extras = ExtraStamps(d);

        foreach (var group in extras.GroupBy(e => e.Item2))
        {
            // Handles become strings because images link to a stamp through app data keyed by that
            // stamp's handle text.
            HashSet<string> handles = group.Select(e => e.Item1.Handle.ToString()).ToHashSet();
            List<Entity>    erased  = group.Select(e => (Entity)e.Item1).ToList();

            erased.AddRange(group.Key.Entities.OfType<RasterImage>().Where(image => handles.Any(handle => image.GetAppData(handle) is not null)));

            tr.Erase(erased, group.Key);
        }

        // Runs after every per-block erasure, within the same transaction.
        GeoStamp.RemoveStampBlocks(d, tr);

        // Two stamps that share a third item add one entry, not two.
        return extras.Select(e => e.Item3).Distinct().ToList();
    }

    /// <summary>
    /// The QB prefix is tested first, so it wins when a key matches both prefixes. If no kind's
    /// prefixed name equals the key exactly, FirstOrDefault yields the default GeoBlockKind, and
    /// that kind is labelled. Keys with neither prefix get a fixed fallback label.
    /// </summary>
    static string ResolveStampLabel(string key)
    {
        if (key.StartsWith(StringTable.QB(), StringComparison.Ordinal))
        {
            GeoBlockKind kind = GeoSheetBlocks.Kinds.FirstOrDefault(k => key == StringTable.QB() + k);

            return string.Concat(StringTable.BpA(), GeoSheetBlocks.Label(kind));
        }

        if (!key.StartsWith(StringTable.BPN(), StringComparison.Ordinal))
            return StringTable.Bpa();

        return string.Concat(StringTable.BpB(), key.Substring(StringTable.BPN().Length));
    }

    public static int RefreshStamps(EditorSession s)
    {
        // With no pages, returns 0 without opening a transaction.
        if (Pages(s.Document).Count == 0)
            return 0;

        using Transaction transaction = s.StartTransaction(StringTable.Gn());

        int refreshed = RefreshStamps(s, transaction);
        // Commits only if the overload returns; an exception leaves the transaction disposed
        // without a commit.
        transaction.Commit();

        return refreshed;
    }

    public static List<GeoStampMissing> StampMissing(Document document)
    {
        // Always resolves against sheet number 1.
        var (model, context) = ResolveSheetContext(document, 1);

        return model is not null ? GeoStamp.Missing(model, context!) : [];
    }

    /// <summary>The stamp model and its filled fields for one sheet page of the drawing.</summary>
    public static (GeoStampModel? Model, List<(GeoStampField Field, GeoStampContent Content)> Filled) StampFields(Document document, int sheet = 1)
    {
        // Context is non-null whenever model is, because ResolveSheetContext returns either both
        // or neither.
        var (model, context) = ResolveSheetContext(document, sheet);

        return model is not null ? (model, GeoStamp.Filled(model, context!)) : (null, []);
    }

    static (GeoStampModel? Model, GeoStampContext? Context) ResolveSheetContext(Document document, int sheet)
    {
        List<GeoSheetPage> pages = Pages(document);

        // && binds tighter than ||, so this reads as no pages, or no glebas while the drawing is
        // not area-only.
        if (pages.Count == 0 || GeoGlebas.All(document).Count == 0 && !AreaOnly(document))
            return (null, null);

        GeoStampModel? settingsModel = GeoPerimeter.Read(document, null)?.Settings.StampModel;
        // A stamp model stored in the document wins; otherwise the model is resolved from the
        // perimeter settings, which may be null.
        GeoStampModel  model         = StampModelOf(document) ?? GeoStampModels.Resolve(settingsModel, null);
        // A missing sheet number falls back to the first listed page, even when that page's number
        // is not 1.
        GeoSheetPage   page          = pages.FirstOrDefault(p => p.Number == sheet) ?? pages[0];
        JsonObject     record        = page.Record;

        // Empty when the stamp entry is absent, is not an object, or lacks the field.
        string label = record[StringTable.BoU()] is JsonObject stamp
                           ? (string?)stamp[StringTable.aBN()] ?? string.Empty
                           : string.Empty;

        // Defaults to 0 when the entry or its field is missing.
        int index = record[StringTable.BoU()] is JsonObject entry
                        ? ((int?)entry[StringTable.LZ()]).GetValueOrDefault()
                        : 0;

        // The total counts terrain view pages as well; for example, 3 GEO pages plus 2 terrain
        // views gives 5.
        GeoStampContext context = GeoStamp.Context(document,
                                                   index,
                                                   page.Number,
                                                   pages.Count + TerrainSheet.ViewPages(document).Count,
                                                   SelectGlebas(GeoGlebas.All(document), Current(document)?.Glebas, AreaOnly(document)));

        return (GeoStampModels.ForSheet(model, label, settingsModel), context);
    }

    /// <summary>
    /// Distinct keeps a single copy of a layer that is both frozen for the scale and an annotation
    /// layer.
    /// </summary>
    internal static List<Layer> CollectLayers(Document document, int scale) =>
        ScaleAnnotation.FrozenFor(document, scale)
                       .Concat(annotationLayerNames.Select(name => document.Layers[name]).OfType<Layer>())
                       .Distinct()
                       .ToList();

    static PageSetup CreatePageSetup(AbntSheet sheet, bool landscape, bool monochrome)
    {
        var setup = new PageSetup { Device = StringTable.zV(), Area = PlotArea.Layout };

        sheet.Apply(setup, landscape);
        // Set after sheet.Apply, so the setup ends at 1:1 whatever Apply assigned.
        setup.SetScale(1.0, 1.0);
        setup.StyleSheet      = monochrome ? StringTable.zr() : StringTable.Bpb();
        setup.PlotWithStyles  = true;
        setup.PlotLineWeights = true;

        return setup;
    }

    /// <summary>
    /// An existing layer is returned unchanged; color and plottable take effect only when the layer
    /// is created.
    /// </summary>
    static Layer EnsureLayer(Document document, Transaction transaction, string name, int color, bool plottable)
    {
        Layer? existing = document.Layers[name];
        if (existing is not null)
            return existing;

        var layer = new Layer(name) { Color = CadColor.FromIndex(color), IsPlottable = plottable };
        ToolCatalog3.AddNamedItem<Layer>(transaction, document.Layers, layer);

        return layer;
    }

    /// <summary>
    /// Vertices run counter-clockwise from the lower-left corner; IsClosed adds the fourth edge,
    /// from top-left back to the start.
    /// </summary>
    static Polyline BuildFrameOutline(Layer layer, Rect2d rect, short lineWeight)
    {
        var outline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true, LineWeight = new LineWeight(lineWeight) };

        outline.Vertices.AddRange(
        [
            new PolylineVertex(new Vector3d(rect.MinX, rect.MinY, 0.0), 0.0, 0.0, 0.0),
            new PolylineVertex(new Vector3d(rect.MaxX, rect.MinY, 0.0), 0.0, 0.0, 0.0),
            new PolylineVertex(new Vector3d(rect.MaxX, rect.MaxY, 0.0), 0.0, 0.0, 0.0),
            new PolylineVertex(new Vector3d(rect.MinX, rect.MaxY, 0.0), 0.0, 0.0, 0.0)
        ]);

        return outline;
    }

    /// <summary>
    /// The box is centred in the strip from the top of sheet 1's highest table (or area.MinY) up to
    /// area.MaxY. Example: area (0,0)-(400,300), table top 100, box 200×150 gives
    /// (100,125)-(300,275). With height 250, MaxY reaches 325 &gt; 300, so the box is pinned
    /// top-left at (0,50)-(200,300).
    /// </summary>
    static Rect2d ComputeSheetRect(PlanResult plan, Rect2d area, double width, double height)
    {
        double below = plan.Tables.Where(t => t.Sheet == 1).Select(t => t.Box.MaxY).DefaultIfEmpty(area.MinY).Max();
        var    rect  = new Rect2d(area.MinX, below, area.MaxX, area.MaxY);
        double cx    = (rect.MinX + rect.MaxX) / 2.0;
        double cy    = (rect.MinY + rect.MaxY) / 2.0;

        var placed = new Rect2d(cx - width  / 2.0,
                                cy - height / 2.0,
                                cx + width  / 2.0,
                                cy + height / 2.0);

        return placed.MaxY > area.MaxY || placed.MinX < area.MinX
                   ? new Rect2d(area.MinX,
                                area.MaxY - height,
                                area.MinX + width,
                                area.MaxY)
                   : placed;
    }

    /// <summary>
    /// Only X and Y shift; offset.Z is ignored.
    /// </summary>
    static Rect2d OffsetRect(Rect2d rect, Vector3d offset) =>
        new(rect.MinX + offset.X, rect.MinY + offset.Y, rect.MaxX + offset.X, rect.MaxY + offset.Y);

    static void TagEntity(Entity entity, Transaction transaction, BlockDefinition block)
    {
        // Tags the entity before adding it to the block, so the entity carries the tag when it is
        // added.
        entity.SetAppData(StringTable.BoP(), StringTable.Bpd());
        transaction.Add(entity, block);
    }

    /// <summary>
    /// Text height is fixed at 3.5 and the width factor comes from the style.
    /// </summary>
    static Text CreateLabelText(string value, Vector3d position, TextHorizontalAlignment horizontal, TextVerticalAlignment vertical, EditorSession session, Layer layer, TextStyle style, double rotation = 0.0)
    {
        var text = new Text(layer, value, position, 3.5)
        {
            Style               = style,
            WidthFactor         = GeoTextStyles.WidthOf(style),
            HorizontalAlignment = horizontal,
            VerticalAlignment   = vertical,
            AlignmentPoint      = position,
            Rotation            = rotation
        };

        // Recomputes the insert point from the alignment point with the session's text measurer,
        // so the text sits at position under the chosen alignment.
        text.UpdateInsertPointFromAlignment(session.TextMeasurer);

        return text;
    }

    /// <summary>
    /// The three ordinal replacements run in order, so each later one also sees the output of the
    /// earlier ones.
    /// </summary>
    internal static string ReplaceLegacyMarkers(string text) =>
        text.Replace(StringTable.arp(), StringTable.aHE(), StringComparison.Ordinal)
            .Replace(StringTable.arQ(), StringTable.arq(), StringComparison.Ordinal)
            .Replace(StringTable.arR(), StringTable.arr(), StringComparison.Ordinal);

    /// <summary>
    /// The constructor only records the value; the caller sets ambientValue itself, and Dispose
    /// writes the recorded value back.
    /// </summary>
    private sealed class AmbientValueScope : IDisposable
    {
        private string? restoreValue;

        public AmbientValueScope(string? value)
        {
            restoreValue = value;
        }

        public void Dispose()
        {
            ambientValue.Value = restoreValue;
        }
    }

    private sealed record TableSpec(string Id, string Name, GeoAnalyticTable.Dimensions Size, int MaxRows);

    /// <summary>
    /// Tables carry a sheet number and box; ComputeSheetRect reads those of sheet 1.
    /// </summary>
    private sealed record PlanResult(int Sheets, IReadOnlyList<GeoSheetTable> Tables, IReadOnlyList<string> Warnings);

    private sealed partial record PartPlacement(TableSpec Need, GeoAnalyticTable.Part Part, int Parts, int Rows, double Width, double Height, double Title);
}
