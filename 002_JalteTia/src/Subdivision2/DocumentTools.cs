/*
 * Builds the read-only tools that report on the open drawing: its status, layers, blocks, text and
 * dimension styles, an entity query, the current selection, measurements and a PNG image.
 * GetToolDefinitions yields one ToolDefinition per tool, each with a name, a description, an input
 * schema, the Read kind and a handler lambda. Each handler reads the ToolContext's Document, Host,
 * Args and Limits and returns an already completed Task wrapping a ToolOutcome. The screenshot
 * handler either asks the host to render the viewport or hands off to ScreenshotLayout, which
 * plots a cloned page setup through a PlotBatch. DimVar turns dimension style values into JSON for
 * the dimension style listing.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;

namespace Subdivision2;

/// <summary>
/// The read-only document tools: they let a client ground its answers in the drawing without
/// modifying it. Everything returns <see cref="ToolOutcome"/>: a JSON result, or a single PNG
/// image for <c>take_screenshot</c>.
/// </summary>
internal static class DocumentTools
{
    /// <summary>
    /// Caps the default width of a viewport screenshot, which is the host's own width when that is
    /// smaller; the same number is shown to clients in the width schema text.
    /// </summary>
    private const int DefaultViewportWidth = 800;

    /// <summary>
    /// An iterator, so each definition is built only as the caller enumerates, and the order of the
    /// yields is the order in which the tools are listed.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // ---------------- Read-only ---------------------------------------------------------

        yield return new ToolDefinition(
            "drawing_status",
            StringTable.GetString14460(),
            "The open drawing's name, dirty flag, drawing units, linear unit format and precision, limits, settings-derived defaults (current layer / text / dimension style), and counts (entities, layers, blocks, layouts) — with its extents and geo-location when they're set.",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                var document = c.Document;
                // The extents of the current space with no geometry context; they are used further
                // down only when the box is not empty.
                var extents = document.ComputeExtents((GeometryContext?)null, document.CurrentSpace);
                // The current-space entry takes one of three forms: a plain string when no layout
                // is active, or the layout name between prefix and suffix strings, with a viewport
                // note instead of the suffix when a viewport is active. The entity count covers
                // the current space only, and the block count skips layout and anonymous blocks,
                // which is the same filter list_blocks applies.
                var o = new JsonObject
                {
                    ["drawing"] = c.Host.DocumentName,
                    [StringTable.GetString3125()] = DrawingUnits.Name(document.Settings.InsertionUnits),
                    [StringTable.GetString3126()] = document.Settings.LinearUnitPrecision,
                    ["currentSpace"] = document.ActiveLayout == null
                        ? StringTable.GetString1036()
                        : document.ActiveViewport == null
                            ? StringTable.GetString2691() + document.ActiveLayout.Name + StringTable.GetString3129()
                            : StringTable.GetString2691() + document.ActiveLayout.Name + " (viewport active)",
                    ["editingBlock"] = document.EditingBlock?.Name,
                    ["entityCount"] = document.CurrentSpace.Entities.Count,
                    ["currentLayer"] = document.CurrentLayer.Name,
                    ["currentTextStyle"] = document.Settings.CurrentTextStyleName,
                    ["currentDimensionStyle"] = document.CurrentDimensionStyle.Name,
                    ["textSize"] = document.Settings.TextSize,
                    [StringTable.GetString406()] = document.Layers.Count,
                    [StringTable.GetString446()] = document.Blocks.Count(b => !b.IsLayout && !b.IsAnonymous),
                    ["layouts"] = JsonExtensions.SelectToJsonArray(document.OrderedLayouts, l => (JsonNode)l.Name),
                    ["modifiedSinceSave"] = document.IsModified,
                };
                // An empty box, as in a space with no geometry, leaves out the extents key
                // completely, so no meaningless min/max values are reported.
                if (!extents.IsEmpty)
                    o["extents"] = new JsonObject
                    {
                        ["min"] = JsonExtensions.ToJsonArray(extents.Min),
                        ["max"] = JsonExtensions.ToJsonArray(extents.Max),
                    };
                // The pattern both tests for a non-null Geo and captures it, so the geo key
                // appears only for geo-located drawings.
                if (document.Settings.Geo is { } geo)
                    o["geo"] = new JsonObject
                    {
                        ["coordinateSystem"] = geo.CoordinateSystem,
                        ["latitude"] = geo.Latitude,
                        ["longitude"] = geo.Longitude,
                    };
                return Task.FromResult(ToolOutcome.Json(o));
            },
            null);

        yield return new ToolDefinition(
            "list_layers",
            StringTable.GetString14463(),
            "Every layer with its colour, line type, line weight, and on/frozen/locked state (and how many entities sit on it), the current layer marked.",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                // Entity counts per layer, taken over the current space only: a layer whose
                // entities all sit in another space reports 0 through GetValueOrDefault below.
                var counts = c.Document.CurrentSpace.Entities
                    .GroupBy(e => e.Layer).ToDictionary(g => g.Key, g => g.Count());
                // The current layer is compared by reference, so the marker is true only for the
                // very Layer instance that the document returns as current.
                var current = c.Document.CurrentLayer;
                var layers = JsonExtensions.SelectToJsonArray(c.Document.Layers, layer => (JsonNode)new JsonObject
                {
                    ["name"] = layer.Name,
                    ["color"] = layer.Color.ToString(),
                    ["lineType"] = layer.LineTypeName,
                    ["lineWeight"] = layer.LineWeight.ToString(),
                    ["isOn"] = layer.IsOn,
                    ["isFrozen"] = layer.IsFrozen,
                    ["isLocked"] = layer.IsLocked,
                    [StringTable.GetString2614()] = ReferenceEquals(layer, current),
                    [StringTable.GetString2188()] = counts.GetValueOrDefault(layer),
                });
                return Task.FromResult(ToolOutcome.Json(new JsonObject { [StringTable.GetString406()] = layers }));
            },
            null)
        {
            CompactResponse = false,
        };

        yield return new ToolDefinition(
            "list_blocks",
            StringTable.GetString14466(),
            "The named block definitions in the drawing — base point, how many instances each has, its description / measurement / units where set, and its attributes (tag, prompt, default, whether it's a constant).",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                // Insert counts per block definition, taken from the current space's top-level
                // entities only, so inserts in other spaces or nested inside blocks are not
                // counted.
                var counts = c.Document.CurrentSpace.Entities.OfType<Insert>()
                    .GroupBy(i => i.Block).ToDictionary(g => g.Key, g => g.Count());
                // Same filter as the block count in drawing_status: layout blocks and anonymous
                // blocks are left out.
                var blocks = JsonExtensions.SelectToJsonArray(c.Document.Blocks.Where(b => !b.IsLayout && !b.IsAnonymous), block =>
                {
                    // The entity-count entry counts everything inside the definition, attribute
                    // definitions included, while insertCount comes from the per-block counts
                    // above and is 0 for unused blocks.
                    var o = new JsonObject
                    {
                        ["name"] = block.Name,
                        ["basePoint"] = JsonExtensions.ToJsonArray(block.BasePoint),
                        [StringTable.GetString2188()] = block.Entities.Count,
                        ["insertCount"] = counts.GetValueOrDefault(block),
                        ["units"] = BlockTools.GetEntityKindName(block.Units),
                        ["attributes"] = JsonExtensions.SelectToJsonArray(block.Entities.OfType<AttributeDefinition>(), a =>
                            (JsonNode)new JsonObject
                            {
                                // Each attribute definition is reported with its tag, prompt and
                                // default, and its constant flag is true when the Constant bit is
                                // set in its modes.
                                ["tag"] = a.Tag,
                                ["prompt"] = a.Prompt,
                                ["default"] = a.DefaultValue,
                                ["constant"] = a.Modes.HasFlag(AttributeModes.Constant),
                            }),
                    };
                    // The description key is added only when the text is non-empty, so most blocks
                    // carry none.
                    if (block.Description.Length > 0) o["description"] = block.Description;
                    return (JsonNode)o;
                });
                // The block list goes out together with the catalog that BlockTools builds from
                // the same document.
                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    [StringTable.GetString446()] = blocks,
                    [StringTable.GetString3138()] = BlockTools.BuildBlockCatalog(c.Document),
                }));
            },
            null);

        yield return new ToolDefinition(
            "list_text_styles",
            StringTable.GetString14469(),
            "The drawing's text styles — font file / font name, fixed text height (0 = variable), and width factor — with the current one marked.",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                // The reported font is the TrueType family when one is set; otherwise it falls
                // back to the font file.
                var styles = JsonExtensions.SelectToJsonArray(c.Document.TextStyles, s => (JsonNode)new JsonObject
                {
                    ["name"] = s.Name,
                    ["font"] = s.TrueTypeFamily.Length > 0 ? s.TrueTypeFamily : s.FontFile,
                    ["fixedHeight"] = s.FixedHeight,
                    ["widthFactor"] = s.WidthFactor,
                });
                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    ["styles"] = styles,
                    [StringTable.GetString2614()] = c.Document.Settings.CurrentTextStyleName,
                }));
            },
            null);

        yield return new ToolDefinition(
            "list_dimension_styles",
            StringTable.GetString14472(),
            "The drawing's dimension styles — text height, arrow size, precision, text gap — with the current one marked (matches DIMSTYLE's list).",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                // Each value is fetched by variable name through DimVar, so a value of an
                // unexpected type becomes JSON null and does not fail the call.
                var styles = JsonExtensions.SelectToJsonArray(c.Document.DimensionStyles, s => (JsonNode)new JsonObject
                {
                    ["name"] = s.Name,
                    ["textHeight"] = DimVar(s, StringTable.GetString3736()),
                    ["arrowSize"] = DimVar(s, StringTable.GetString3737()),
                    [StringTable.GetString3126()] = DimVar(s, StringTable.GetString3760()),
                    ["textGap"] = DimVar(s, StringTable.GetString3738()),
                });
                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    ["styles"] = styles,
                    [StringTable.GetString2614()] = c.Document.CurrentDimensionStyle.Name,
                }));
            },
            null);

        yield return new ToolDefinition(
            "query_entities",
            StringTable.GetString14474(),
            "List entities when you need records to reason about — an explicit set of handles (returns them with their layer and geometry), or an optional layer / type / bounding-window filter over the current space (e.g. all texts on a layer, what's inside a window) — with each matching entity's handle, type, and layer. A type filter is the entity's DXF name (LINE, LWPOLYLINE, TEXT, MTEXT, INSERT, DIMENSION, POINT, CIRCLE, ARC, HATCH, SPLINE, ELLIPSE, SOLID, TRACE, 3DFACE, LEADER, MLINE, BODY, IMAGE); 'POLY' matches 2D and 3D polylines alike, and 'POLYLINE3D' matches only 3D ones. Use get_entity for one entity's full detail, get_selection for what's picked, take_screenshot to see the drawing.",
            SchemaHelpers.BuildObject([
                (StringTable.GetString991(), SchemaHelpers.ObjectProperty("Only entities with this DXF name (e.g. POLY, TEXT, INSERT)."), false),
                ("layer", SchemaHelpers.ObjectProperty("Only entities on this layer."), false),
                ("window", SchemaHelpers.WindowSchema("Only entities whose boxes fall within this window."), false),
                ("inside", SchemaHelpers.BooleanProperty("With `window`: require everything inside it. Default false (any overlap)."), false),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema("An explicit set of entity handles to read — returned in this order, instead of a filter/scan over the space."), false),
                ("limit", SchemaHelpers.NumberProperty("Max results in one call (default 100)."), false),
                ("offset", SchemaHelpers.NumberProperty("Skip that many matches — for paging through large drawings."), false),
            ]),
            ToolKind.Read,
            c =>
            {
                var args = c.Args;
                // The limit defaults to 100 and is clamped to between 1 and MaxQueryResults; for
                // example, a limit of 0 becomes 1, and 5000 with a maximum of 1000 becomes 1000.
                var limit = Math.Clamp(args.Int("limit", 100), 1, c.Limits.MaxQueryResults);
                // A negative offset is treated as 0.
                var offset = Math.Max(0, args.Int("offset", 0));
                // An explicit handle list replaces the current-space scan but is still passed
                // through the layer, type and window filters below; the handle list itself is
                // capped at MaxQueryResults.
                var source = args.Has(StringTable.GetString244())
                    ? args.Entities(c.Document, StringTable.GetString244(), c.Limits.MaxQueryResults)
                    : c.Document.CurrentSpace.Entities;

                // The filters are chained lazily onto this sequence, and nothing runs until the
                // ToList call after them.
                IEnumerable<Entity> entities = source;
                var layer = args.OptionalString("layer");
                // Layers are matched by name with an ordinal, case-insensitive comparison.
                if (layer != null)
                    entities = entities.Where(e => string.Equals(e.Layer.Name, layer,
                        System.StringComparison.OrdinalIgnoreCase));
                var type = args.OptionalString(StringTable.GetString991());
                if (type != null)
                {
                    // The requested type is trimmed and upper-cased before the comparison, so "
                    // text " matches entities whose DXF name is TEXT.
                    var want = type.Trim().ToUpperInvariant();
                    // Besides exact DXF names, two special names compare against the Polyline
                    // class: one matches every polyline, and the other matches only those that are
                    // 3D.
                    entities = entities.Where(e => e.DxfName == want
                        || (want == StringTable.GetString13649() && e is Polyline)
                        || (want == StringTable.GetString14459() && e is Polyline { Is3D: true }));
                }
                var window = args.OptionalWindow("window");
                if (window is { } w)
                {
                    // Without inside, any overlap with the window is enough.
                    var inside = args.Bool("inside", false);
                    entities = entities.Where(e =>
                    {
                        // A box is computed for each candidate entity on its own; an entity whose
                        // box is empty is dropped whether or not inside is set.
                        var box = c.Document.ComputeExtents(new SingleItemList<Entity>(e), (GeometryContext?)null);
                        if (box.IsEmpty) return false;
                        return inside ? box.IsInsideXY(w) : box.IntersectsXY(w);
                    });
                }

                // The full match list is materialized so that the total reflects every match and
                // not just the page. With 250 matches, offset 200 and limit 100, the page holds 50
                // entities and the total is 250.
                var all = entities.ToList();
                var page = all.Skip(offset).Take(limit).ToList();
                // EntityToJson receives true as its third argument only when the page holds ten
                // entities or fewer.
                var result = JsonExtensions.SelectToJsonArray(page,
                    e => EntityJsonWriter.EntityToJson(e, c.Document, page.Count <= 10));
                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    [StringTable.GetString1996()] = all.Count,
                    ["offset"] = offset,
                    ["returned"] = result.Count,
                    [StringTable.GetString2188()] = result,
                }));
            },
            null);

        yield return new ToolDefinition(
            "get_selection",
            StringTable.GetString14484(),
            "The entities currently picked in the viewport: count plus each one's handle, type, layer, and geometry (`get_entity` by handle for the full detail).",
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            c =>
            {
                var selection = c.Host.Selection;
                // Output is capped at MaxQueryResults, but the count and the third argument to
                // EntityToJson use the full selection count, so a large selection reports more
                // entities than it lists.
                var entities = JsonExtensions.SelectToJsonArray(selection.Take(c.Limits.MaxQueryResults),
                    e => EntityJsonWriter.EntityToJson(e, c.Document, selection.Count <= 10));
                var o = new JsonObject
                {
                    [StringTable.GetString1996()] = selection.Count,
                    [StringTable.GetString2188()] = entities,
                };
                // The hint either prefixes the count to a string-table text or, for an empty
                // selection, tells the client to pick something and call again.
                o["hint"] = selection.Count != 0
                    ? $"{selection.Count}{StringTable.GetString3141()}"
                    : "Nothing picked yet. Select entities (click them), then call this again.";
                return Task.FromResult(ToolOutcome.Json(o));
            },
            null);

        yield return new ToolDefinition(
            "measure",
            StringTable.GetString14487(),
            "Compute distances without changing anything — between two points, or the total path length of an entity — returning the answer plus the deltas and the angle a dimension would report. Prefer it over compute_area when you want a length/distance rather than an area.",
            SchemaHelpers.BuildObject([
                ("from", SchemaHelpers.PointSchema("Measure from this point."), false),
                ("to", SchemaHelpers.PointSchema("Measure to this point."), false),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema("…or the total length of this entity's path type."), false),
            ]),
            ToolKind.Read,
            c =>
            {
                var args = c.Args;
                // Both points are needed for the point-to-point case; with only one of them the
                // call falls through to the entity case and fails there if no entity argument was
                // given.
                if (args.OptionalPoint("from") is { } a && args.OptionalPoint("to") is { } b)
                {
                    // The vector from a to b gives the distance and the deltas: from (0,0) to
                    // (3,4) the result is distance 5, deltaX 3 and deltaY 4, and EntityMeasure
                    // supplies the angle in degrees.
                    var d = b - a;
                    return Task.FromResult(ToolOutcome.Json(new JsonObject
                    {
                        ["distance"] = JsonExtensions.RoundForJson(d.Length),
                        ["angle"] = JsonExtensions.RoundForJson(EntityMeasure.AngleDegrees(a, b)),
                        ["deltaX"] = JsonExtensions.RoundForJson(d.X),
                        ["deltaY"] = JsonExtensions.RoundForJson(d.Y),
                    }));
                }
                if (!args.Has(StringTable.GetString244()))
                    throw new ToolArgumentException("Give two points (`from`/`to`) or an `entity`.");
                var target = args.Entities(c.Document, StringTable.GetString244(), c.Limits.MaxQueryResults);
                var results = new JsonArray();
                // A NaN length or area means that measure does not apply to the entity: its key is
                // left out and nothing is added to the total. Totals add up unrounded values, are
                // rounded only on output, and stay 0 when no entity applies.
                double totalLength = 0, totalArea = 0;
                foreach (var entity in target)
                {
                    var length = EntityMeasure.EntityLength(entity);
                    var area = EntityMeasure.EntityArea(entity);
                    var o = new JsonObject
                    {
                        ["handle"] = JsonExtensions.ToInvariantString(entity.Handle),
                        [StringTable.GetString1223()] = entity.DxfName,
                    };
                    if (!double.IsNaN(length)) { o["length"] = JsonExtensions.RoundForJson(length); totalLength += length; }
                    if (!double.IsNaN(area)) { o["area"] = JsonExtensions.RoundForJson(area); totalArea += area; }
                    results.Add(o);
                }
                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    [StringTable.GetString2188()] = results,
                    ["totalLength"] = JsonExtensions.RoundForJson(totalLength),
                    ["totalArea"] = JsonExtensions.RoundForJson(totalArea),
                }));
            },
            null);

        // ---------------- Viewport ----------------------------------------------------------

        yield return new ToolDefinition(
            "take_screenshot",
            StringTable.GetString14491(),
            "Return a PNG of the viewport so you can *see* the drawing and what the user is pointing at. By default plots the viewport as it is now (matching the user's view); use it generously. Pass `window` to look out of bounds (any window sends you off-screen). Pass `paper: true` to image the model space mapped to the paper for a given page setup exactly as it'd plot (honouring plot style, greyscale, plot-half-size, page rotation) instead of the viewing frame; `width` then sets the PNG pixel width. Pass `layout` to image the paper of a named layout (its drawing-sheet hook and title block included), overriding the canvas's open layout; `window: true` with a layout images its own page area.",
            SchemaHelpers.BuildObject([
                ("paper", SchemaHelpers.BooleanProperty("Image the paper mapping a page setup plots to — the current canvas's layout (or the model page in model space), or an explicit `page` JSON — rather than the viewport. Off-screen part of the window comes out white (no entities)."), false),
                ("window", SchemaHelpers.WindowSchema("Image this model-space window instead of the current view."), false),
                ("width", SchemaHelpers.NumberProperty($"Pixel width ({DefaultViewportWidth} viewport / 1400 paper default, clamped)."), false),
                ("layout", SchemaHelpers.ObjectProperty("With paper: the name of a layout (tab) whose page to image — its drawing-sheet hook and title block included (case-insensitive; `model` / `Model` for model space), overriding the canvas's open layout. Without paper the viewport shows that layout instead of the model, like a tab click. Unknown names are errors."), false),
                ("mode", SchemaHelpers.EnumProperty(StringTable.GetString14498(), [StringTable.GetString14499(), StringTable.GetString968()]), false),
            ]),
            ToolKind.Read,
            c =>
            {
                var args = c.Args;
                // A layout argument, or a mode equal to that string-table value, takes the
                // plotted-page route; paper: true on its own stays on the viewport route below.
                if (args.Has("layout") || args.OptionalString("mode") == StringTable.GetString968())
                    return Task.FromResult(ScreenshotLayout(c));
                // The host's view size is floored at 64 in each direction, which keeps the
                // aspect-ratio division away from zero.
                var (defaultWidth, defaultHeight) = c.Host.ViewSize;
                defaultWidth = Math.Max(defaultWidth, 64);
                defaultHeight = Math.Max(defaultHeight, 64);
                // The default width is the host width capped at DefaultViewportWidth; any value is
                // clamped to between 64 and MaxImageSize.
                var width = Math.Clamp(args.Int("width", Math.Min(defaultWidth, DefaultViewportWidth)), 64, c.Limits.MaxImageSize);
                // The height keeps the host's aspect ratio: a 1600x900 view at width 800 gives a
                // height of 450, which is then clamped the same way as the width.
                var height = Math.Clamp((int)Math.Round(width * (double)defaultHeight / defaultWidth), 64, c.Limits.MaxImageSize);
                var window = args.OptionalWindow("window");
                // With paper and no window, the frame is the current space's extents; if those are
                // empty the window stays null and the current view is rendered instead.
                if (window == null && args.Bool("paper", false))
                {
                    var extents = c.Document.ComputeExtents((GeometryContext?)null, c.Document.CurrentSpace);
                    window = extents.IsEmpty ? (BoundingBox3d?)null : extents;
                }
                // A null PNG from the host becomes an error outcome instead of an image.
                var png = c.Host.RenderPng(width, height, window);
                return Task.FromResult(png != null
                    ? new ToolOutcome(
                        $"A {width}x{height} screenshot of {(window == null ? "the current view" : "the requested window")}.",
                        false, png)
                    : ToolOutcome.Error("The host couldn't render the viewport."));
            },
            null);
    }

    /// <summary>
    /// Returns a dimension style's value, looked up by variable name, as a JSON node when it is a
    /// double, int, short, string or bool; any other type, null included, maps to null, so the key
    /// is written as JSON null.
    /// </summary>
    private static JsonNode? DimVar(DimensionStyle style, string name) => style[name] switch
    {
        double d => d,
        int i => i,
        short s => s,
        string text => text,
        bool b => b,
        _ => null,
    };

    /// <summary>The <c>take_screenshot</c> route that images a page setup's paper mapping — exactly
    /// what it'd plot — instead of the live viewport: the named or current layout's page (or the
    /// model page in model space), honouring the page's plot styles.</summary>
    private static ToolOutcome ScreenshotLayout(ToolContext c)
    {
        // Without a plotter on the host this route cannot work, so the call is rejected as an
        // argument error.
        var plotter = c.Host.Plotter
            ?? throw new ToolArgumentException("This host has no way to render a layout's paper image.");
        var document = c.Document;
        Layout? layout;
        var layoutName = c.Args.OptionalString("layout");
        if (layoutName != null)
        {
            // The name is resolved through FileToolDefinitions; a null result is handled as model
            // space in the steps below.
            layout = FileToolDefinitions.ResolveLayout(document, layoutName);
        }
        else
        {
            // With no layout name, the layout open on the canvas is used, and when none is active
            // the model page is imaged.
            layout = document.ActiveLayout;
        }
        // Layout pages go through PlotBatch.Effective first. Either page is cloned, so the fit,
        // area and window changes below do not alter the page stored in the document.
        var page = (layout == null ? document.ModelPage : PlotBatch.Effective(layout.Page)).Clone();
        // Model space is always fitted to the paper, and a layout is fitted only when a window or
        // paper is requested. Model space with no window plots its extents, while a layout with
        // paper and no window keeps its own plot area.
        if (layout == null || c.Args.Has("window") || c.Args.Bool("paper", false))
        {
            // A window or paper image is framed by the requested page, not the layout's own area/scale.
            page.FitToPaper = true;
            if (c.Args.OptionalWindow("window") is { } w)
            {
                page.Area = PlotArea.Window;
                page.WindowMinX = w.Min.X; page.WindowMinY = w.Min.Y;
                page.WindowMaxX = w.Max.X; page.WindowMaxY = w.Max.Y;
            }
            else if (layout == null)
                page.Area = PlotArea.Extents;
        }

        // A style sheet is loaded only when the page plots with styles and names a sheet;
        // otherwise the plot goes ahead with no style.
        var style = page.PlotWithStyles && page.StyleSheet.Length > 0
            ? plotter.Styles.Load(page.StyleSheet)
            : null;
        // The paper width defaults to 1400 and is clamped to between 200 and 2400, independent of
        // the host's MaxImageSize limit.
        var width = Math.Clamp(c.Args.Int("width", 1400), 200, 2400);
        // The batch is disposed when the method returns, after the sheet has been rendered to PNG.
        using var batch = new PlotBatch(plotter.CreateBuilder());
        var sheet = batch.Add(document, layout, page,
            PlotBatch.Options(page, style, false));
        var png = PlotExporter.RenderPlotToPng(sheet, width);
        // The caption names either the model page or the layout, then the paper name and the pixel
        // width, joined by string-table pieces.
        var what = layout == null ? StringTable.GetString1036() : StringTable.GetString2691() + layout.Name;
        return new ToolOutcome(
            $"{what}{StringTable.GetString3152()}{page.PaperDisplayName}{StringTable.GetString3153()}{width}{StringTable.GetString3154()}",
            false, png);
    }
}
