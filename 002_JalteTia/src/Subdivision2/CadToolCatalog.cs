/*
 * Exposes the drawing tools an agent can call, each as a ToolDefinition that pairs a JSON schema
 * with a handler: drawing shapes, editing layers, changing drawing-wide settings, listing entities
 * and summarising a layout. The write handlers check their arguments, open one transaction named
 * by context.UndoName, change the Document, record undo/redo closures for each change and commit.
 * The read handlers filter the current space's entities lazily and return JSON. Bad or missing
 * arguments raise ToolArgumentException, so Commit is not reached for that call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace Subdivision2;

/// <summary>
/// Drawing tools: simple shapes, layer maintenance (rename / delete / merge /
/// isolate / show all / line weight / plot), drawing-wide settings, plus an
/// entity query and summary that let an agent ask "what is actually in this
/// drawing?" with property filters.
/// </summary>
internal static class CadToolCatalog
{
    /// <summary>
    /// An iterator, so the schemas are rebuilt on each enumeration. Write tools pass a label lambda
    /// built from the call's arguments, and read tools pass null.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Each tuple is (name, schema, required). Only "type" is required here, so the per-shape
        // requirements are enforced in create_shape. Numeric sizes such as radius and ratio are
        // declared as string properties and read there with Double.
        var shapeParameters = new List<(string, JsonObject, bool)>
        {
            ("type", SchemaHelpers.EnumProperty("", ShapeKinds), true),
            ("center", SchemaHelpers.PointSchema(""), false),
            ("radius", SchemaHelpers.StringProperty(""), false),
            ("sides", SchemaHelpers.NumberProperty(""), false),
            ("inscribed", SchemaHelpers.BooleanProperty(""), false),
            ("major_axis_end", SchemaHelpers.PointSchema("For ellipse: end point of the major axis"), false),
            ("ratio", SchemaHelpers.StringProperty("For ellipse: minor/major axis ratio, default 0.5"), false),
            ("points", SchemaHelpers.PointArraySchema(""), false),
            ("closed", SchemaHelpers.BooleanProperty(""), false),
            ("arc_length", SchemaHelpers.StringProperty("For revcloud: approximate arc length, default perimeter/24"), false),
            ("inner_diameter", SchemaHelpers.StringProperty("For donut: inner diameter"), false),
            ("outer_diameter", SchemaHelpers.StringProperty("For donut: outer diameter"), false),
        };
        shapeParameters.AddRange(SchemaHelpers.Common);
        // The label lambda yields text such as "Draw polygon" from the type argument.
        yield return new ToolDefinition("create_shape", "Create shape",
            "Draws a regular polygon, an ellipse, a spline through fit points, a revision cloud, a donut, or a solid fill on the current layer.",
            SchemaHelpers.BuildObject(shapeParameters.ToArray()), ToolKind.Write, create_shape, args => "Draw " + args.String("type"));

        yield return new ToolDefinition("modify_layer", "Modify layers",
            "Changes layer properties. action: rename (name→new_name), delete (fails if a layer is current or still in use), " +
            "isolate (turns every layer off except the listed ones), show_all, set_line_weight, set_plot (whether the layer prints — false = " +
            "visible on screen but excluded from prints, handy for reference/context layers). Works on multiple layers per call; hidden and " +
            "frozen layers are still listed on purpose so an isolated layer can always be restored.",
            SchemaHelpers.BuildObject([
                ("action", SchemaHelpers.EnumProperty("", Actions), true),
                ("name", SchemaHelpers.ObjectProperty(""), false),
                ("new_name", SchemaHelpers.ObjectProperty(""), false),
                ("layers", new JsonObject { ["type"] = "array", ["items"] = SchemaHelpers.ObjectProperty("") }, false),
                ("target", SchemaHelpers.ObjectProperty("For merge: the layer that receives the entities"), false),
                ("line_weight_mm", SchemaHelpers.StringProperty("For set_line_weight: 0..2.11"), false),
                ("value", SchemaHelpers.BooleanProperty("For set_plot: false = visible on screen but NOT printed; true = prints normally."), false)]),
            ToolKind.Write, modify_layer, args => "Modify layer: " + args.String("action"));

        // The label reads value with a fallback of 0, so a call that omits value is labelled "= 0"
        // before the handler rejects it.
        yield return new ToolDefinition("set_drawing_settings", "Set drawing setting",
            "Sets one drawing-wide, un-undoable setting (" + string.Join(", ", SettingNames) + "). Changing it marks the drawing modified but is not added to edit history and cannot be undone with `undo`.",
            SchemaHelpers.BuildObject([
                ("name", SchemaHelpers.EnumProperty("", SettingNames), true),
                ("value", SchemaHelpers.StringProperty("Required"), true)]),
            ToolKind.Write, set_drawing_settings, args => $"{args.String("name")} = {args.Double("value", 0)}");

        // The 2,000 cap in this description must match the Take limits in query_entities.
        yield return new ToolDefinition("query_entities", "Query entities",
            "Lists the entities on the current layout (model space, or the active layout in layout mode) as {handle,type,layer,color} so you can decide what to move/modify/delete, with optional filters: entity type, layer, line type, colour, working-unit window, or text contains. Returns at most 2,000 entities.",
            SchemaHelpers.BuildObject([
                ("type", SchemaHelpers.ObjectProperty(""), false),
                ("layer", SchemaHelpers.ObjectProperty(""), false),
                ("color", SchemaHelpers.ObjectProperty(""), false),
                ("line_type", SchemaHelpers.ObjectProperty(""), false),
                ("contains", SchemaHelpers.ObjectProperty(""), false),
                ("like", SchemaHelpers.ObjectProperty("Handle of an entity: only entities with its type and layer"), false)]),
            ToolKind.Read, query_entities, null);

        // Without a window the summary counts every entity of the current space.
        yield return new ToolDefinition("drawing_summary", "Drawing summary",
            "Summarises the current layout — entity counts by type and layer — optionally only entities inside a working-unit window.",
            SchemaHelpers.BuildObject([("window", SchemaHelpers.WindowSchema("*Whole layout"), false)]),
            ToolKind.Read, drawing_summary, null);
    }

    /// <summary>
    /// Builds the entities for the requested type and validates them before any transaction is
    /// opened. It then applies the shared entity properties to each one and adds them all in a
    /// single transaction.
    /// </summary>
    private static Task<ToolOutcome> create_shape(ToolContext context)
    {
        Document document = context.Document;
        Layer layer = document.CurrentLayer;
        var entities = new List<Entity>();
        switch (context.Args.String("type"))
        {
            case "polygon":
            {
                int sides = context.Args.Int("sides", 0);
                if (sides < 3 || sides > 1024) throw new ToolArgumentException("sides must be 3..1024");
                Vector3d center = context.Args.Point("center");
                double radius = context.Args.Double("radius", 0);
                // With inscribed (the default) the radius reaches the vertices. Otherwise it is
                // the distance to the edge midpoints, and the vertex radius is r / cos(π/n). For a
                // square with r = 1 that gives 1 / cos 45° ≈ 1.414.
                double vertexRadius = context.Args.Bool("inscribed", true) ? radius : radius / Math.Cos(Math.PI / sides);
                var polygon = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
                // Starting at 90° puts the first vertex straight above the center, so a triangle
                // points up.
                const double startAngle = Math.PI / 2;
                // Vertex i lies at angle 90° + 360°·i/sides. The bulge and width arguments are
                // zero, which gives straight, unwidened edges.
                polygon.Vertices.AddRange(Enumerable.Range(0, sides).Select(i => new PolylineVertex(
                    center + new Vector3d(vertexRadius * Math.Cos(startAngle + 2 * Math.PI * i / sides), vertexRadius * Math.Sin(startAngle + 2 * Math.PI * i / sides), 0), 0, 0, 0)));
                entities.Add(polygon);
                break;
            }
            case "ellipse":
            {
                Vector3d center = context.Args.Point("center");
                // The major axis is the vector from the center to the given end. Its Z is dropped
                // at construction, so the ellipse lies in the XY plane.
                Vector3d majorAxis = context.Args.Point("major_axis_end") - center;
                double ratio = context.Args.Double("ratio", 0.5);
                // Rejects a zero-length axis and any ratio outside (0, 1]. A ratio of 1 gives a
                // circle.
                if (majorAxis.Length < 1e-12 || ratio <= 0 || ratio > 1)
                    throw new ToolArgumentException("major_axis_end must differ from center and ratio must be in (0, 1]");
                entities.Add(new Ellipse(layer, center, new Vector3d(majorAxis.X, majorAxis.Y, 0), ratio));
                break;
            }
            case "spline":
            {
                var spline = new Spline(layer) { IsClosed = context.Args.Bool("closed", false) };
                spline.FitPoints.AddRange(context.Args.Points("points", 2));
                entities.Add(spline);
                break;
            }
            case "revcloud":
            {
                List<Vector3d> points = context.Args.Points("points", 3);
                double arcLength = context.Args.Double("arc_length", 0);
                // The modulo wrap includes the closing edge from the last point back to the first.
                // For a 10×10 square the perimeter is 40, so the default arc length is 40/24 ≈
                // 1.67.
                double perimeter = points.Select((p, i) => (points[(i + 1) % points.Count] - p).Length).Sum();
                arcLength = arcLength > 0 ? arcLength : perimeter / 24;
                var cloud = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3d from = points[i], to = points[(i + 1) % points.Count];
                    // Each edge gets round(edge / arcLength) arcs, never fewer than one. A 10-unit
                    // edge with arc length 1.67 gets 6, and a 0.5-unit edge rounds to 0 and is
                    // raised to 1.
                    int arcs = Math.Max(1, (int)Math.Round((to - from).Length / arcLength));
                    for (int j = 0; j < arcs; j++)
                        cloud.Vertices.Add(new PolylineVertex(from + (to - from) * (j / (double)arcs), -0.5, 0, 0));
                }
                // The vertex total is checked against MaxEntitiesPerCall only after the cloud has
                // been built. This is what makes a very small arc_length fail.
                if (cloud.Vertices.Count > context.Limits.MaxEntitiesPerCall)
                    throw new ToolArgumentException("the revision cloud needs too many arcs; use a larger arc_length");
                entities.Add(cloud);
                break;
            }
            case "donut":
            {
                Vector3d center = context.Args.Point("center");
                double outer = context.Args.Double("outer_diameter", 0);
                double inner = context.Args.Double("inner_diameter", 0);
                // Inner diameter 0 is allowed and gives a filled disc. An equal or larger inner
                // diameter, a non-positive outer diameter or a negative inner diameter is
                // rejected.
                if (outer <= inner || outer <= 0 || inner < 0)
                    throw new ToolArgumentException("outer_diameter must be greater than inner_diameter, and inner_diameter must not be negative");
                // The width is the ring thickness and the radius runs through the middle of the
                // ring. With outer 10 and inner 6: width 2, radius 4, so the edges sit at 4 ± 1,
                // which is radii 5 and 3.
                double width = (outer - inner) / 2;
                double radius = (outer + inner) / 4;
                var donut = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
                // Two vertices at opposite ends of a diameter, each with bulge 1 (a half circle),
                // close into a full ring drawn with the ring width.
                donut.Vertices.Add(new PolylineVertex(center + new Vector3d(-radius, 0, 0), 1, width, width));
                donut.Vertices.Add(new PolylineVertex(center + new Vector3d(radius, 0, 0), 1, width, width));
                entities.Add(donut);
                break;
            }
            case "solid":
            {
                List<Vector3d> corners = context.Args.Points("points", 3);
                // With three points the fourth corner repeats the third, which gives a triangle.
                // Points beyond the fourth are ignored.
                entities.Add(new Solid(layer, corners[0], corners[1], corners[2], corners.Count > 3 ? corners[3] : corners[2]));
                break;
            }
            default:
                // Reached both when type is missing and when it is not one of ShapeKinds.
                throw new ToolArgumentException("type is required (" + string.Join(", ", ShapeKinds) + ")");
        }
        using Transaction t = document.StartTransaction(context.UndoName);
        foreach (Entity entity in entities)
        {
            // Properties are applied to each entity before Add, so the entity is added to the
            // transaction with them already set.
            ToolCatalog3.ApplyEntityProperties(context, t, entity);
            t.Add(entity, null);
        }
        t.Commit();
        return Task.FromResult(ToolCatalog3.BuildEntityResult(entities, context.Args.String("type") + " created"));
    }

    /// <summary>
    /// These arrays feed both the schema enums and the error texts. SettingNames must stay in step
    /// with the switches in set_drawing_settings and Read.
    /// </summary>
    private static readonly string[] ShapeKinds = ["polygon", "ellipse", "spline", "revcloud", "donut", "solid"];
    private static readonly string[] Actions = ["rename", "delete", "merge", "isolate", "show_all", "set_line_weight", "set_plot"];
    public static readonly string[] SettingNames = ["LTSCALE", "PSLTSCALE", "CELTSCALE", "MIRRTEXT", "TEXTSIZE", "LUPREC", "INSUNITS"];

    /// <summary>
    /// The layer indexer yields null for an unknown name, and this turns that null into an argument
    /// error.
    /// </summary>
    private static Layer Layer(Document d, string name) => d.Layers[name] ?? throw new ToolArgumentException($"unknown layer {name}");

    /// <summary>
    /// Which layers a layer action operates on: the <c>layers</c> list, or
    /// the single <c>name</c> when no list was given.
    /// </summary>
    private static List<Layer> Layers(ToolContext context)
    {
        // A "layers" list takes precedence, so "name" is ignored when both are given.
        if (!context.Args.Has("layers"))
        {
            string? single = context.Args.OptionalString("name");
            if (single == null) throw new ToolArgumentException("Only isolate may target a whole set; other actions need a single named layer");
            return [context.Document.Layers[single] ?? throw new ToolArgumentException($"unknown layer {single}")];
        }
        // One unknown name aborts the whole call before any layer changes. Duplicate names stay in
        // the list.
        return context.Args.Strings("layers").Select(n => context.Document.Layers[n] ?? throw new ToolArgumentException($"unknown layer {n}")).ToList();
    }

    /// <summary>
    /// Every action makes its change directly and then records an undo/redo pair. If an action
    /// throws, Commit is skipped.
    /// </summary>
    private static Task<ToolOutcome> modify_layer(ToolContext context)
    {
        using Transaction t = context.Document.StartTransaction(context.UndoName);
        string message;
        switch (context.Args.String("action"))
        {
            // Both directions capture the old and the new name.
            case "rename":
                Layer former = Layer(context.Document, context.Args.String("name"));
                // The old name is captured before RenameLayer changes former.Name. The new name is
                // trimmed of surrounding spaces.
                string oldName = former.Name, newName = context.Args.String("new_name").Trim();
                // RenameLayer returns a message when the name clashes. It is thrown before
                // anything is recorded.
                string? clash = context.Document.RenameLayer(former, newName);
                if (clash is not null) throw new ToolArgumentException(clash);
                // Both closures act on the same Layer object, so undo and redo just swap its name.
                t.Record(() => context.Document.RenameLayer(former, oldName), () => context.Document.RenameLayer(former, newName), regenerate: true);
                message = $"Renamed layer {oldName} to {newName}";
                break;
            // Delete captures the layer itself; undo re-adds it.
            case "delete":
                Layer doomed = Layer(context.Document, context.Args.String("name"));
                // CannotDeleteLayer returns a reason string or null. Deletion goes ahead only on
                // null.
                string? blocker = context.Document.CannotDeleteLayer(doomed, null);
                if (blocker is not null) throw new ToolArgumentException(blocker + "; clear or reassign those entities first");
                context.Document.DeleteLayer(doomed);
                // Undo re-adds the very Layer instance held in doomed rather than a new layer.
                t.Record(() => context.Document.Layers.Add(doomed), () => context.Document.DeleteLayer(doomed), regenerate: true);
                message = $"Deleted layer {doomed.Name}";
                break;
            case "merge":
            {
                Layer target = Layer(context.Document, context.Args.String("target"));
                // The target is removed from the sources by reference, so listing it among the
                // layers to merge neither moves its own entities nor deletes it.
                List<Layer> merged = Layers(context).Where(L => !ReferenceEquals(L, target)).ToList();
                var mergedSet = new HashSet<Layer>(merged);
                int moved = 0;
                // Walks every block definition in the document, so entities inside block
                // definitions are moved as well.
                foreach (BlockDefinition block in context.Document.Blocks)
                {
                    // ToList takes a snapshot before layers change. t.Modify runs before the
                    // assignment so the entity's prior state is captured.
                    foreach (Entity e in block.Entities.Where(x => mergedSet.Contains(x.Layer)).ToList())
                    {
                        t.Modify(e, block);
                        e.Layer = target;
                        moved++;
                    }
                }
                var deleted = new List<string>();
                foreach (Layer L in merged)
                {
                    // A source layer is deleted only if both checks return null. A layer that
                    // cannot be deleted keeps its name but loses its entities, and it is left out
                    // of the deleted list without an error.
                    if (context.Document.CannotDeleteLayer(L, null) == null && context.Document.DeleteLayer(L) == null)
                    {
                        t.Record(() => context.Document.Layers.Add(L), () => context.Document.DeleteLayer(L), regenerate: true);
                        deleted.Add(L.Name);
                    }
                }
                message = $"{moved} entities moved to {target.Name} (deleted layers: {(deleted.Count == 0 ? "none" : string.Join(", ", deleted))})";
                break;
            }
            case "isolate":
            case "show_all":
            {
                // For show_all, keep is null and every layer is turned on. For isolate, keep holds
                // the listed layers.
                HashSet<Layer>? keep = context.Args.String("action") == "isolate" ? new HashSet<Layer>(Layers(context)) : null;
                int changed = 0;
                foreach (Layer L in context.Document.Layers)
                {
                    bool on = keep == null || keep.Contains(L);
                    // Layers already in the wanted state are skipped, so changed and the undo
                    // records count only real switches.
                    if (L.IsOn == on) continue;
                    bool was = L.IsOn;
                    L.IsOn = on;
                    // The closures capture this iteration's L, was and on, so each layer restores
                    // its own state.
                    t.Record(() => L.IsOn = was, () => L.IsOn = on, regenerate: true);
                    changed++;
                }
                // When the current layer is being turned off, one of the kept layers is made
                // current instead.
                if (keep != null && !keep.Contains(context.Document.CurrentLayer))
                    context.Document.SetCurrentLayer(keep.First());
                message = keep != null
                    ? $"Isolated {string.Join(", ", keep.Select(x => x.Name))} — turned off {changed} other layer(s)"
                    : $"Turned {changed} layer(s) back on";
                break;
            }
            case "set_line_weight":
            {
                // A missing value falls back to -1, which fails the range check below.
                double weight = context.Args.Double("line_weight_mm", -1);
                // 0.25 mm becomes 25.
                var lw = new LineWeight((short)Math.Round(weight * 100)); // the 1/100 mm wire scale, not millimetres
                // 0..2.11 mm corresponds to 0..211 on that scale.
                if (weight < 0 || weight > 2.11) throw new ToolArgumentException("line_weight_mm must be 0..2.11");
                foreach (Layer L in Layers(context))
                {
                    var was = L.LineWeight; L.LineWeight = lw;
                    t.Record(() => L.LineWeight = was, () => L.LineWeight = lw, regenerate: true);
                }
                message = $"Set line weight {weight.ToString("0.##", CultureInfo.InvariantCulture)}mm";
                break;
            }
            case "set_plot":
            {
                // Omitting value makes the layers print.
                bool on = context.Args.Bool("value", fallback: true);
                foreach (Layer L in Layers(context))
                {
                    bool was = L.IsPlottable;
                    L.IsPlottable = on;
                    t.Record(() => L.IsPlottable = was, () => L.IsPlottable = on, regenerate: true);
                }
                message = on ? "The layer prints again" : "The layer no longer prints — visible on screen, excluded from prints";
                break;
            }
            default:
                throw new ToolArgumentException("action is required (" + string.Join(", ", Actions) + ")");
        }
        t.Commit();
        return Task.FromResult(ToolOutcome.Json(new JsonObject { ["message"] = message }));
    }

    /// <summary>
    /// The setting name is upper-cased, so "ltscale" is accepted. NaN serves as the marker for a
    /// missing value.
    /// </summary>
    private static Task<ToolOutcome> set_drawing_settings(ToolContext context)
    {
        string setting = context.Args.String("name").ToUpperInvariant();
        double value = context.Args.Double("value", double.NaN);
        if (double.IsNaN(value)) throw new ToolArgumentException("value is required");
        DrawingSettings drawingSettings = context.Document.Settings;
        // An unknown name throws here, before the transaction opens. The boolean settings treat
        // any non-zero value as true. LUPREC and INSUNITS are rounded and clamped, so LUPREC 3.6
        // becomes 4 and 12 becomes 8.
        Action<double> write = setting switch
        {
            "LTSCALE" => v => drawingSettings.LineTypeScale = Positive(v),
            "CELTSCALE" => v => drawingSettings.CurrentLineTypeScale = Positive(v),
            "PSLTSCALE" => v => drawingSettings.PaperSpaceLineTypeScale = v != 0,
            "MIRRTEXT" => v => drawingSettings.MirrorText = v != 0,
            "TEXTSIZE" => v => drawingSettings.TextSize = Positive(v),
            "LUPREC" => v => drawingSettings.LinearUnitPrecision = (int)Math.Clamp(Math.Round(v), 0, 8),
            "INSUNITS" => v => drawingSettings.InsertionUnits = (int)Math.Clamp(Math.Round(v), 0, 24),
            _ => throw new ToolArgumentException($"{setting} is not a known setting (expected {string.Join(", ", SettingNames)})")
        };
        // The old value is read before the write. The new value is read back afterwards, so redo
        // and the message use the stored value (LUPREC 12 → 8, MIRRTEXT 5 → 1) rather than the raw
        // input.
        double old = Read(drawingSettings, setting);
        using Transaction t = context.Document.StartTransaction(context.UndoName);
        // Positive may throw inside write, after the transaction opened, and then nothing is
        // recorded or committed.
        write(value);
        double newValue = Read(drawingSettings, setting);
        t.Record(() => write(old), () => write(newValue), regenerate: true);
        t.Commit();
        return Task.FromResult(ToolOutcome.Json(new JsonObject { ["message"] = $"{setting}={old.ToString(CultureInfo.InvariantCulture)}->{newValue.ToString(CultureInfo.InvariantCulture)}" }));
    }

    /// <summary>
    /// Booleans map to 1 or 0, which write turns back into the same flag because it treats non-zero
    /// as true.
    /// </summary>
    private static double Read(DrawingSettings settings, string setting) => setting switch
    {
        "LTSCALE" => settings.LineTypeScale,
        "CELTSCALE" => settings.CurrentLineTypeScale,
        "PSLTSCALE" => settings.PaperSpaceLineTypeScale ? 1 : 0,
        "MIRRTEXT" => settings.MirrorText ? 1 : 0,
        "TEXTSIZE" => settings.TextSize,
        "LUPREC" => settings.LinearUnitPrecision,
        "INSUNITS" => settings.InsertionUnits,
        _ => throw new ToolArgumentException($"{setting} is not a known setting (expected {string.Join(", ", SettingNames)})"),
    };

    /// <summary>
    /// Rejects zero and negative values.
    /// </summary>
    private static double Positive(double value) => value > 0 ? value : throw new ToolArgumentException("must be greater than zero");

    /// <summary>
    /// All filters are combined as an AND on a lazy sequence, which is evaluated only at the Take
    /// below.
    /// </summary>
    private static Task<ToolOutcome> query_entities(ToolContext context)
    {
        IEnumerable<Entity> q = context.Document.CurrentSpace.Entities;
        string? like = context.Args.OptionalString("like");
        if (like != null)
        {
            // The "like" handle is wrapped in a temporary ToolArgs so the shared handle lookup
            // resolves it (max 1). Matches must share its DxfName and the very same Layer object.
            Entity reference = new ToolArgs(new JsonObject { ["handles"] = new JsonArray(like) }).Entities(context.Document, "handles", max: 1)[0];
            q = q.Where(e => e.DxfName == reference.DxfName && (object?)e.Layer == reference.Layer);
        }
        string? type = context.Args.OptionalString("type");
        // The type filter is case-insensitive on DxfName. "POLYLINE" also matches every Polyline
        // instance, whatever its DxfName.
        if (type != null) q = q.Where(e => string.Equals(e.DxfName, type, StringComparison.OrdinalIgnoreCase) ||
                                           type.Equals("POLYLINE", StringComparison.OrdinalIgnoreCase) && e is Polyline);
        string? layer = context.Args.OptionalString("layer");
        if (layer != null) q = q.Where(e => string.Equals(e.Layer.Name, layer, StringComparison.OrdinalIgnoreCase));
        string? color = context.Args.OptionalString("color");
        // The colour is parsed once, outside the lambda, and compared for exact equality.
        if (color != null) { CadColor wanted = ToolArgs.ParseColor(color); q = q.Where(e => e.Color == wanted); }
        string? line = context.Args.OptionalString("line_type");
        if (line != null) q = q.Where(e => string.Equals(e.LineTypeName, line, StringComparison.OrdinalIgnoreCase));
        string? text = context.Args.OptionalString("contains");
        // Only Text values, MText plain text and Insert attribute values are searched. Any other
        // entity never matches the contains filter.
        if (text != null) q = q.Where(e => e is Text t && t.Value.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                                      e is MText m && m.PlainText.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                                      e is Insert i && i.Attributes.Any(a => a.Value.Contains(text, StringComparison.OrdinalIgnoreCase)));

        // Taking 2001 shows whether more than 2000 matched without enumerating everything. The
        // reported count is therefore capped at 2000, not the full number of matches.
        var all = q.Take(2001).ToList();
        var result = new JsonObject
        {
            ["count"] = Math.Min(all.Count, 2000),
            ["entities"] = new JsonArray(all.Take(2000).Select(e => (JsonNode)new JsonObject
            {
                ["handle"] = JsonExtensions.ToInvariantString(e.Handle),
                ["type"] = e.DxfName,
                ["layer"] = e.Layer.Name,
                ["color"] = e.Color.ToString(),
            }).ToArray()),
        };
        // The note appears only when a 2001st match exists.
        if (all.Count > 2000) result["note"] = "more than 2000 matched; narrow the filter";
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>Entities of the current layout counted by layer and DXF
    /// type, optionally only those inside a window.</summary>
    private static Task<ToolOutcome> drawing_summary(ToolContext context)
    {
        // Counts the current space only.
        IEnumerable<Entity> entities = context.Document.CurrentSpace.Entities;
        BoundingBox3d? window = context.Args.OptionalWindow("window");
        // An XY overlap test on each entity's own extents, where touching edges count. A box
        // spanning x 5..8 meets a window spanning x 0..5. Entities with empty extents are left out
        // whenever a window is given.
        if (window is { } w)
            entities = entities.Where(e => { BoundingBox3d b = context.Document.ComputeExtents([e]); return !b.IsEmpty && b.Min.X <= w.Max.X && b.Max.X >= w.Min.X && b.Min.Y <= w.Max.Y && b.Max.Y >= w.Min.Y; });
        var byLayer = new JsonObject();
        int total = 0;
        // Layer names are grouped and sorted case-insensitively, so "Walls" and "WALLS" share one
        // entry. Type names inside a layer are grouped case-sensitively.
        foreach (IGrouping<string, Entity> layerGroup in entities.GroupBy(e => e.Layer.Name, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var types = new JsonObject();
            foreach (IGrouping<string, Entity> typeGroup in layerGroup.GroupBy(e => e.DxfName).OrderBy(g => g.Key, StringComparer.Ordinal))
                types[typeGroup.Key] = typeGroup.Count();
            byLayer[layerGroup.Key] = types;
            // The total equals the number of entities that passed the window filter.
            total += layerGroup.Count();
        }
        return Task.FromResult(ToolOutcome.Json(new JsonObject { ["total"] = total, ["byLayer"] = byLayer }));
    }
}
