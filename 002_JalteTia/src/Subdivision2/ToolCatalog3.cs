/*
 * Registers the assistant's drawing tools. Each ToolDefinition pairs a JSON argument schema, a
 * write handler and a lambda that builds a short label from the raw arguments. Most handlers read
 * and validate ToolArgs, build entities on the current layer while an entity-defaults scope is
 * open, and pass them to AddEntities. AddEntities enforces the per-call limit, applies the
 * optional layer, color and linetype inside one transaction, commits, and returns the new handles.
 * Text tools first resolve style and height and may shrink the height to a maximum width. The
 * block and dimension tools open their own transactions, and the dimension tool finds its results
 * by comparing entity counts before and after a script.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// Static catalog of tools plus shared helpers. ResolveLayer, AddNamedItem, PlaceBeforeHatch,
/// ApplyEntityProperties, BuildEntityResult and the text resolvers are internal so other tool sets
/// can reuse them.
/// </summary>
internal static class ToolCatalog3
{
    /// <summary>
    /// Lazy iterator. Each enumeration builds fresh schema objects, so callers holding one set of
    /// definitions share no JsonObject instances with another enumeration.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetTools()
    {
        // Line-segment tool. The label counts segments as points minus one, floored at 1: four
        // points give 3, and zero or one point still give 1. The label reads the raw array and
        // does not count the extra segment that the closing flag can add.
        yield return new ToolDefinition(
            StringTable.GetString416(),
            StringTable.ResourceText13308(),
            StringTable.ResourceText13309(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.ResourceText13310()), true),
                (StringTable.GetString262(), SchemaHelpers.BooleanProperty(StringTable.ResourceText13311()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawLineSegments,
            args => $"{StringTable.ResourceText13296()}{Math.Max(1, CurrentCount(args) - 1)}{StringTable.ResourceText13297()}");

        // Polyline tool. Its vertex schema is an array of arrays whose inner items are bounded by
        // the numbers 2 and 3. This matches the handler, which accepts vertices of two or three
        // numbers.
        yield return new ToolDefinition(
            StringTable.GetString419(),
            StringTable.ResourceText13298(),
            StringTable.ResourceText13312(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString1242(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.ResourceText13313(),
                    [StringTable.GetString1003()] = new JsonObject
                    {
                        [StringTable.GetString991()] = StringTable.GetString1001(),
                        [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString995() },
                        [StringTable.GetString1004()] = 2,
                        [StringTable.GetString1005()] = 3,
                    },
                }, true),
                (StringTable.GetString262(), SchemaHelpers.BooleanProperty(StringTable.ResourceText13314()), false),
                (StringTable.GetString232(), SchemaHelpers.StringProperty(StringTable.ResourceText13315()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawPolylineVertices, _ => StringTable.ResourceText13298());

        // Rectangle tool. Both corner points are required, and the handler rejects corners that
        // share an X or a Y.
        yield return new ToolDefinition(
            StringTable.GetString422(),
            StringTable.ResourceText13299(),
            StringTable.ResourceText13316(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString212(), SchemaHelpers.PointSchema(StringTable.GetString213()), true),
                (StringTable.GetString214(), SchemaHelpers.PointSchema(StringTable.GetString215()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawRectangle, _ => StringTable.ResourceText13299());

        // Circle tool. The label appends the radius formatted by ScriptTools.FormatNumber, read
        // through args.Double.
        yield return new ToolDefinition(
            StringTable.GetString425(),
            StringTable.ResourceText13317(),
            StringTable.ResourceText13318(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString216(), SchemaHelpers.PointSchema(StringTable.GetString217()), true),
                (StringTable.GetString218(), SchemaHelpers.StringProperty(StringTable.ResourceText13319()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawCircle,
            args => StringTable.ResourceText13300() + ScriptTools.FormatNumber(args.Double(StringTable.GetString218())));

        // Arc tool. The schema marks center, radius and both angles as required, although the
        // handler passes defaults of 0 for the angles.
        yield return new ToolDefinition(
            StringTable.GetString428(),
            StringTable.ResourceText13301(),
            StringTable.ResourceText13320(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString216(), SchemaHelpers.PointSchema(StringTable.GetString217()), true),
                (StringTable.GetString218(), SchemaHelpers.StringProperty(StringTable.ResourceText13319()), true),
                (StringTable.GetString220(), SchemaHelpers.StringProperty(StringTable.ResourceText13321()), true),
                (StringTable.GetString222(), SchemaHelpers.StringProperty(StringTable.ResourceText13322()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawArc, _ => StringTable.ResourceText13301());

        // Point tool. Unlike the segment tool, the label uses the full count of positions from the
        // raw array.
        yield return new ToolDefinition(
            StringTable.GetString431(),
            StringTable.ResourceText13323(),
            StringTable.ResourceText13324(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.ResourceText13325()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawPoints,
            args => $"{StringTable.ResourceText13296()}{CurrentCount(args)}{StringTable.ResourceText4534()}");

        // Single-line text tool. Its alignment enum is AlignmentNames, which lists the same keys,
        // in the same order, as AlignmentValues used by DrawText. The label shows the content
        // shortened to 30 characters by CollapseAndTruncate.
        yield return new ToolDefinition(
            StringTable.GetString434(),
            StringTable.ResourceText13326(),
            StringTable.ResourceText13327(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.ResourceText13328()), true),
                (StringTable.GetString228(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13329()), true),
                (StringTable.GetString230(), SchemaHelpers.StringProperty(StringTable.ResourceText13330()), false),
                (StringTable.GetString234(), SchemaHelpers.StringProperty(StringTable.ResourceText13192()), false),
                (StringTable.GetString266(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13331()), false),
                (StringTable.GetString268(), SchemaHelpers.EnumProperty(StringTable.ResourceText13332(), AlignmentNames), false),
                (StringTable.GetString1452(), SchemaHelpers.StringProperty(StringTable.ResourceText13333()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawText,
            args => StringTable.ResourceText13302() + AssistantEngine.CollapseAndTruncate(args.String(StringTable.GetString228()), 30) + StringTable.GetString103());

        // Multiline text tool. The nine attachment names listed here must stay identical to the
        // attachmentNames array in DrawMText, because that array's index decides the
        // MTextAttachment value.
        yield return new ToolDefinition(
            StringTable.GetString437(),
            StringTable.ResourceText13303(),
            StringTable.ResourceText13334(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.ResourceText13328()), true),
                (StringTable.GetString228(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13335()), true),
                (StringTable.GetString230(), SchemaHelpers.StringProperty(StringTable.ResourceText13330()), false),
                (StringTable.GetString232(), SchemaHelpers.StringProperty(StringTable.ResourceText13336()), false),
                (StringTable.GetString234(), SchemaHelpers.StringProperty(StringTable.ResourceText13192()), false),
                (StringTable.GetString266(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13331()), false),
                (StringTable.GetString1460(), SchemaHelpers.EnumProperty(StringTable.ResourceText13337(),
                [
                    StringTable.GetString1461(), StringTable.GetString1462(), StringTable.GetString1463(),
                    StringTable.GetString1464(), StringTable.GetString1465(), StringTable.GetString1466(),
                    StringTable.GetString1467(), StringTable.GetString1468(), StringTable.GetString1469(),
                ]), false),
                (StringTable.GetString1452(), SchemaHelpers.StringProperty(StringTable.ResourceText13338()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawMText, _ => StringTable.ResourceText13303());

        // Block insert tool. Attribute values arrive as one JSON object keyed by tag, which the
        // handler matches against the block's variable attributes.
        yield return new ToolDefinition(
            StringTable.GetString444(),
            StringTable.ResourceText13339(),
            StringTable.ResourceText13340(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13180()), true),
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.ResourceText13341()), true),
                (StringTable.GetString236(), SchemaHelpers.StringProperty(StringTable.ResourceText13342()), false),
                (StringTable.GetString234(), SchemaHelpers.StringProperty(StringTable.ResourceText13192()), false),
                (StringTable.GetString264(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = StringTable.ResourceText13343(),
                    [StringTable.GetString993()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString998() },
                }, false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, InsertBlock,
            args => StringTable.ResourceText13304() + args.String(StringTable.GetString246()));

        // Block creation tool. Unlike the others, this schema does not spread
        // SchemaHelpers.Common. Each attribute item requires a tag and a position.
        yield return new ToolDefinition(
            StringTable.GetString450(),
            StringTable.ResourceText13344(),
            StringTable.ResourceText13345(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13346()), true),
                (StringTable.GetString1480(), SchemaHelpers.PointSchema(StringTable.GetString251()), true),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.ResourceText13347()), true),
                (StringTable.GetString264(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.ResourceText13348(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject([
                        (StringTable.GetString1482(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13349()), true),
                        (StringTable.GetString1486(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13350()), false),
                        (StringTable.GetString1485(), SchemaHelpers.ObjectProperty(StringTable.ResourceText13351()), false),
                        (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.GetString227()), true),
                        (StringTable.GetString230(), SchemaHelpers.StringProperty(StringTable.ResourceText13352()), false),
                    ]),
                }, false),
                (StringTable.GetString1487(), SchemaHelpers.BooleanProperty(StringTable.ResourceText13353()), false),
            ]),
            ToolKind.Write, CreateBlock,
            args => StringTable.ResourceText13305() + args.String(StringTable.GetString246()));

        // Dimension tool. The label compares the type string against the same resource string that
        // DrawDimension uses to pick the second dimension kind.
        yield return new ToolDefinition(
            StringTable.GetString456(),
            StringTable.ResourceText13354(),
            StringTable.ResourceText13355(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString2107(), SchemaHelpers.EnumProperty(StringTable.ResourceText13356(),
                    [StringTable.ResourceText3924(), StringTable.ResourceText13040()]), true),
                (StringTable.GetString1889(), SchemaHelpers.PointSchema(StringTable.ResourceText13357()), true),
                (StringTable.GetString1890(), SchemaHelpers.PointSchema(StringTable.ResourceText13358()), true),
                (StringTable.ResourceText13036(), SchemaHelpers.PointSchema(StringTable.ResourceText13359()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawDimension,
            args => args.String(StringTable.GetString2107()) == StringTable.ResourceText13040()
                ? StringTable.ResourceText13307()
                : StringTable.ResourceText13306());
    }

    /// <summary>
    /// Reads the raw JSON rather than validated points, so labels can be built before the handler
    /// runs. A missing or non-array value counts as 0.
    /// </summary>
    private static int CurrentCount(ToolArgs args) =>
        (args.Raw[StringTable.GetString224()] as JsonArray)?.Count ?? 0;

    /// <summary>
    /// Applies up to three optional overrides: layer, color and linetype. Each is changed only when
    /// its argument is present, so absent ones keep whatever the entity-defaults scope assigned.
    /// Layer and linetype may create document items inside the given transaction.
    /// </summary>
    internal static void ApplyEntityProperties(ToolContext context, Transaction transaction, Entity entity)
    {
        var args = context.Args;

        if (args.OptionalString(StringTable.GetString238()) is { } layerName)
            entity.Layer = ResolveLayer(context, transaction, layerName);

        if (args.OptionalString(StringTable.GetString240()) is { } color)
            entity.Color = ToolArgs.ParseColor(color);

        if (args.OptionalString(StringTable.GetString242()) is { } lineType)
            entity.LineTypeName = DrawingToolSet.EnsureLineType(context, transaction, lineType);
    }

    /// <summary>
    /// Finds or creates a layer. The lookup runs on the trimmed name before any validation, so an
    /// existing layer is always returned as is. Only names that would create a new layer are
    /// checked.
    /// </summary>
    internal static Layer ResolveLayer(ToolContext context, Transaction transaction, string name)
    {
        name = name.Trim();
        if (context.Document.Layers[name] is { } existing) return existing;
        // New layer names must be 1 to 255 characters and contain none of
        // Document.InvalidNameChars. A name that is blank after trimming fails here.
        if (name.Length == 0 || name.Length > 255 || name.IndexOfAny(Document.InvalidNameChars) >= 0)
            throw new ToolArgumentException($"{StringTable.GetString1425()}{name}{StringTable.GetString1426()}");
        var layer = new Layer(name) { Color = CadColor.White };
        AddNamedItem(transaction, context.Document.Layers, layer);
        return layer;
    }

    /// <summary>
    /// Adds to the collection immediately, then records an undo that removes the same instance and
    /// a redo that adds it back. The add must happen before recording so that undo has something to
    /// remove.
    /// </summary>
    internal static void AddNamedItem<T>(Transaction transaction, NamedCollection<T> collection, T value) where T : class
    {
        collection.Add(value);
        transaction.Record(
            () => collection.Remove(value),
            () => collection.Add(value));
    }

    /// <summary>
    /// Reorders draw order so the hatch sits directly before the earliest boundary entity. For
    /// example, order [A,B,H,C] with boundary {C,B}: removing H gives [A,B,C], the first boundary
    /// is at index 1, and the result is [A,H,B,C]. Nothing changes when the boundary is empty or
    /// none of its entities are in the current space.
    /// </summary>
    internal static void PlaceBeforeHatch(
        Transaction transaction,
        Document document,
        Hatch hatch,
        IReadOnlyCollection<Entity> boundary)
    {
        if (boundary.Count == 0) return;
        // Uses reference equality, so matching is by instance identity even if Entity overrides
        // Equals.
        var skip = new HashSet<Entity>(boundary, ReferenceEqualityComparer.Instance);

        var order = document.CurrentSpace.DrawOrder()
            .Where(entity => entity != hatch)
            .ToList();
        var firstBoundary = order.FindIndex(skip.Contains);
        if (firstBoundary < 0) return;
        order.Insert(firstBoundary, hatch);
        transaction.SetDrawOrder(order);
    }

    /// <summary>
    /// Block names must be 1 to 255 characters, contain no invalid name characters, and must not
    /// start with '*'.
    /// </summary>
    private static bool ValidBlockName(string value)
    {
        int length = value.Length;
        return length > 0 && length <= 255 &&
            value.IndexOfAny(Document.InvalidNameChars) < 0 &&
            !value.StartsWith('*');
    }

    /// <summary>
    /// Shared commit path for the simple draw tools. The limit check runs before a transaction
    /// opens, so an oversized request writes nothing.
    /// </summary>
    private static ToolOutcome AddEntities(ToolContext context, IReadOnlyList<Entity> entities, string summary)
    {
        if (entities.Count > context.Limits.MaxEntitiesPerCall)
            throw new ToolArgumentException(
                $"{StringTable.GetString988()}{entities.Count}{StringTable.GetString989()}{context.Limits.MaxEntitiesPerCall}{StringTable.GetString165()}");

        using var transaction = context.Document.StartTransaction(context.UndoName);
        foreach (var entity in entities)
        {
            // Overrides are applied before each Add, so the entity enters the document with its
            // final layer, color and linetype.
            ApplyEntityProperties(context, transaction, entity);
            transaction.Add(entity);
        }
        transaction.Commit();
        return BuildEntityResult(entities, summary);
    }

    /// <summary>
    /// Builds the JSON result: the summary plus an array of new entity handles, formatted as
    /// invariant strings.
    /// </summary>
    internal static ToolOutcome BuildEntityResult(IEnumerable<Entity> entities, string summary) =>
        ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = summary,
            [StringTable.GetString244()] = JsonExtensions.SelectToJsonArray(entities, (Entity entity) => (JsonNode)JsonExtensions.ToInvariantString(entity.Handle)),
        });

    /// <summary>
    /// Creates an editor session with a ScriptEditorUi. Handlers construct their entities while the
    /// scope returned by UseEntityDefaults is open, and dispose it at the end of the handler.
    /// </summary>
    private static EditorSession EntityDefaultsSession(ToolContext context) =>
        context.Session(new ScriptEditorUi());

    private static Task<ToolOutcome> DrawLineSegments(ToolContext context)
    {
        // The 2 passed here, against 1 in DrawPoints, matches the fewest points each tool can use.
        var points = context.Args.Points(StringTable.GetString224(), 2);
        // Closing repeats the first point at the end, but only for more than two points. Two
        // points would otherwise produce a second segment lying over the first. Three points A,B,C
        // become A,B,C,A, giving 3 lines.
        if (context.Args.Bool(StringTable.GetString262(), false) && points.Count > 2) points.Add(points[0]);
        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        var layer = context.Document.CurrentLayer;

        var lines = new List<Entity>();
        // Each adjacent pair becomes one Line. A pair shorter than 1e-12 is rejected, and the
        // error names both indices. When the closing point was added, the last index refers to
        // that copy.
        for (int i = 0; i + 1 < points.Count; i++)
        {
            if ((points[i + 1] - points[i]).Length < 1e-12)
                throw new ToolArgumentException($"{StringTable.GetString1427()}{i}{StringTable.GetString323()}{i + 1}{StringTable.GetString1428()}");
            lines.Add(new Line(layer, points[i], points[i + 1]));
        }
        // The summary uses a singular message for exactly one line and a count otherwise.
        return Task.FromResult(AddEntities(
            context, lines,
            lines.Count == 1 ? StringTable.GetString1430() : $"{lines.Count}{StringTable.GetString1429()}"));
    }

    private static Task<ToolOutcome> DrawPolylineVertices(ToolContext context)
    {
        // The vertex list must be a JSON array of at least two entries.
        if (context.Args.Required(StringTable.GetString1242()) is not JsonArray nodes || nodes.Count < 2)
            throw new ToolArgumentException(StringTable.GetString1431());

        var vertices = new List<PolylineVertex>();
        for (int i = 0; i < nodes.Count; i++)
        {
            // Each vertex is an array of x, y and an optional bulge. Any other shape reports the
            // vertex index.
            if (nodes[i] is not JsonArray vertex || vertex.Count is not (2 or 3))
                throw new ToolArgumentException($"{StringTable.GetString1432()}{i}{StringTable.GetString1433()}");

            // Wraps x and y in a temporary object so the usual ToolArgs.Point parsing applies.
            // DeepClone is required because a JsonNode that already has a parent cannot be
            // attached to another.
            var position = new ToolArgs(new JsonObject
            {
                [StringTable.GetString1434()] = new JsonArray(vertex[0]!.DeepClone(), vertex[1]!.DeepClone()),
            }).Point(StringTable.GetString1434());
            // The third element is parsed the same way as a bulge. Two-element vertices get 0, a
            // straight segment.
            double bulge = vertex.Count == 3
                ? new ToolArgs(new JsonObject { [StringTable.GetString1435()] = vertex[2]!.DeepClone() }).Double(StringTable.GetString1435())
                : 0;
            // Both segment widths are passed as 0.
            vertices.Add(new PolylineVertex(position, bulge, 0, 0));
        }

        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        // Builds a lightweight polyline. A negative constant width is clamped to 0, so -2 becomes
        // 0.
        var polyline = new Polyline(context.Document.CurrentLayer, PolylineKind.Lightweight)
        {
            IsClosed = context.Args.Bool(StringTable.GetString262(), false),
            ConstantWidth = Math.Max(0, context.Args.Double(StringTable.GetString232(), 0)),
        };
        polyline.Vertices.AddRange(vertices);

        return Task.FromResult(AddEntities(
            context,
            [polyline],
            $"{StringTable.GetString1436()}{vertices.Count}{StringTable.GetString1437()}"));
    }

    private static Task<ToolOutcome> DrawRectangle(ToolContext context)
    {
        var corner1 = context.Args.Point(StringTable.GetString212());
        var corner2 = context.Args.Point(StringTable.GetString214());
        // Rejects corners whose X or Y differ by less than 1e-12, which would collapse the
        // rectangle to a line or a point.
        if (Math.Abs(corner1.X - corner2.X) < 1e-12 || Math.Abs(corner1.Y - corner2.Y) < 1e-12)
            throw new ToolArgumentException(StringTable.GetString1438());

        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        var rectangle = new Polyline(context.Document.CurrentLayer, PolylineKind.Lightweight)
        {
            IsClosed = true,
        };
        // Vertices go around the rectangle starting from corner1. For corners (0,0) and (4,3) they
        // are (0,0), (4,0), (4,3), (0,3). The two derived corners get Z 0, while corner1 and
        // corner2 keep their own Z.
        rectangle.Vertices.AddRange([
            new(corner1),
            new(new(corner2.X, corner1.Y, 0)),
            new(corner2),
            new(new(corner1.X, corner2.Y, 0)),
        ]);

        // The summary reports absolute width and height, so (4,3) to (0,0) still reads 4 by 3.
        return Task.FromResult(AddEntities(
            context,
            [rectangle],
            $"{StringTable.GetString1439()}{ScriptTools.FormatNumber(Math.Abs(corner2.X - corner1.X))}{StringTable.GetString1191()}{ScriptTools.FormatNumber(Math.Abs(corner2.Y - corner1.Y))}{StringTable.GetString1440()}"));
    }

    private static double PositiveRadius(ToolContext context)
    {
        double radius = context.Args.Double(StringTable.GetString218());
        // The negated comparison rejects zero, negative values and NaN.
        if (!(radius > 0))
            throw new ToolArgumentException(StringTable.GetString1441());
        return radius;
    }

    /// <summary>
    /// The radius is read while building the Circle. If it is rejected, the exception is raised
    /// before AddEntities, so nothing is written.
    /// </summary>
    private static Task<ToolOutcome> DrawCircle(ToolContext context)
    {
        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        return Task.FromResult(AddEntities(context,
            [new Circle(context.Document.CurrentLayer, context.Args.Point(StringTable.GetString216()), PositiveRadius(context))],
            StringTable.GetString1442()));
    }

    /// <summary>
    /// Start and end angles default to 0 when absent.
    /// </summary>
    private static Task<ToolOutcome> DrawArc(ToolContext context)
    {
        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        var arc = new Arc(
            context.Document.CurrentLayer,
            context.Args.Point(StringTable.GetString216()),
            PositiveRadius(context),
            context.Args.AngleRadians(StringTable.GetString220(), 0),
            context.Args.AngleRadians(StringTable.GetString222(), 0));
        return Task.FromResult(AddEntities(context, [arc], StringTable.GetString1443()));
    }

    /// <summary>
    /// Creates one Point entity per position. The per-call limit is checked later in AddEntities.
    /// </summary>
    private static Task<ToolOutcome> DrawPoints(ToolContext context)
    {
        using var _ = EntityDefaultsSession(context).UseEntityDefaults();
        var entities = context.Args.Points(StringTable.GetString224(), 1)
            .Select((Vector3d position) => (Entity)new Point(context.Document.CurrentLayer, position))
            .ToList();
        return Task.FromResult(AddEntities(context, entities, $"{entities.Count}{StringTable.GetString1444()}"));
    }

    /// <summary>
    /// The requested style, or the document's current style when none is given. If the name is not
    /// found and was not explicitly requested, the first style is used. An explicitly requested
    /// name that is missing is an error.
    /// </summary>
    internal static TextStyle? ResolveTextStyle(ToolContext context)
    {
        string requestedName = context.Args.OptionalString(StringTable.GetString266()) ?? context.Document.Settings.CurrentTextStyleName;
        if (context.Document.TextStyles[requestedName] is { } style) return style;
        if (!context.Args.Has(StringTable.GetString266())) return context.Document.TextStyles.First();
        throw new ToolArgumentException(
            $"{StringTable.GetString1445()}{requestedName}{StringTable.GetString1446()}");
    }

    /// <summary>
    /// Height precedence is the explicit argument, then the style's fixed height when above 0, then
    /// the document's TextSize. For example, with no argument and a fixed height of 2.5 the result
    /// is 2.5; with a fixed height of 0 it falls back to the settings.
    /// </summary>
    internal static double ResolveTextHeight(ToolContext context, TextStyle? style)
    {
        double height = context.Args.OptionalDouble(StringTable.GetString230()) ??
            ((style?.FixedHeight ?? 0) > 0 ? style!.FixedHeight : context.Document.Settings.TextSize);
        // Rejects zero, negative and NaN heights, whichever source supplied them.
        if (!(height > 0))
            throw new ToolArgumentException(StringTable.GetString1447());
        return height;
    }

    private static Task<ToolOutcome> DrawText(ToolContext context)
    {
        string value = context.Args.String(StringTable.GetString228());
        // Single-line text cannot contain '\n'. Multiline content belongs to DrawMText.
        if (value.Contains('\n', StringComparison.Ordinal))
            throw new ToolArgumentException(StringTable.GetString1448());
        var style = ResolveTextStyle(context);
        var position = context.Args.Point(StringTable.GetString226());
        // Lot validation runs on the raw text and position before any entity is built.
        LotValidator.RejectLabelInsideLot(context.Document, value, position);

        var session = EntityDefaultsSession(context);
        using var _ = session.UseEntityDefaults();
        // The style's width factor is used when positive, otherwise 1. The same value is used for
        // measuring and stored on the Text.
        double widthFactor = style?.WidthFactor is > 0 ? style.WidthFactor : 1;
        double height = ResolveTextHeight(context, style);
        // The returned value is a height, either the requested one or a reduced one despite the
        // variable name, and it is what the Text is constructed with.
        double fitWidth = ReduceForFixedWidth(
            context, session.TextMeasurer, [value], style, height, widthFactor, out bool fitted);
        var text = new Text(context.Document.CurrentLayer, value, position, fitWidth)
        {
            Rotation = context.Args.AngleRadians(StringTable.GetString234(), 0),
            Style = style,
            WidthFactor = widthFactor,
        };

        // The alignment defaults to the key mapped to Left and Baseline. The lookup is
        // case-insensitive.
        string alignment = context.Args.OptionalString(StringTable.GetString268()) ?? StringTable.GetString1449();
        if (!AlignmentValues.TryGetValue(alignment, out var justification))
            throw new ToolArgumentException(
                $"{StringTable.GetString1450()}{string.Join(StringTable.GetString205(), AlignmentNames)}{StringTable.GetString165()}");
        // Only a pair with either enum part nonzero sets alignment fields. Otherwise the insert
        // point stays at the requested position.
        if (justification.Horizontal != 0 || justification.Vertical != 0)
        {
            // Move the start point so the alignment point is exactly where requested.
            text.HorizontalAlignment = justification.Horizontal;
            text.VerticalAlignment = justification.Vertical;
            text.AlignmentPoint = position;
            // Must run after both alignments and the alignment point are set, because it derives
            // the insert point from them using the session's measurer.
            text.UpdateInsertPointFromAlignment(session.TextMeasurer);
        }

        // AddEntities commits the text first, then AddTextResult adds details to the JSON result.
        return Task.FromResult(AddTextResult(
            context, session, AddEntities(context, [text], StringTable.GetString1451()), text, fitted));
    }

    /// <summary>
    /// Shrinks a requested height for the AutoCAD-style fixed width (maximum text width).
    /// Returns the height to use; reports whether the text exceeds the width.
    /// </summary>
    private static double ReduceForFixedWidth(
        ToolContext context,
        JalteTia.Core.Text.ITextMeasurer measurer,
        IEnumerable<string> lines,
        TextStyle? style,
        double height,
        double widthFactor,
        out bool fitted)
    {
        // Local wrapper so the width measurement in the Max call below stays short.
        static double Measure(JalteTia.Core.Text.ITextMeasurer m, string line, TextStyle? st, double h, double wf) =>
            m.MeasureWidth(line, st, h, wf);

        fitted = false;
        // With no maximum width the height passes through unchanged and fitted stays false.
        if (context.Args.OptionalDouble(StringTable.GetString1452()) is not { } maxWidth) return height;
        if (maxWidth <= 0)
            throw new ToolArgumentException(StringTable.GetString1453());
        // A style with a fixed height cannot be shrunk, so combining it with a maximum width is
        // rejected.
        if (style?.FixedHeight > 0)
            throw new ToolArgumentException(
                $"{StringTable.GetString1454()}{style.Name}{StringTable.GetString1455()}");

        // Only the widest line is measured at the requested height, and only it decides the
        // reduction.
        double widest = lines.Max(line => Measure(measurer, line, style, height, widthFactor));
        if (widest <= maxWidth) return height;

        fitted = true;
        // The height is scaled by the ratio of allowed to measured width. For example, height 2.5,
        // widest 50 and maximum 40 give 2.0.
        return height * maxWidth / widest;
    }

    /// <summary>Adds the applied height, the measured extent and a fit note to a text tool's result.</summary>
    private static ToolOutcome AddTextResult(
        ToolContext context, EditorSession session,
        ToolOutcome outcome, Entity entity, bool fitted)
    {
        // Parses the outcome's JSON text back so fields can be added. Anything that is not an
        // object is returned unchanged.
        if (JsonNode.Parse(outcome.Text) is not JsonObject json) return outcome;
        // Records the applied height from either a Text or an MText, rounded for JSON.
        json[StringTable.GetString1456()] = JsonExtensions.RoundForJson(entity is Text textEntity ? textEntity.Height : ((MText)entity).Height);
        // The extent is added only when AreaLabelTools can measure bounds for the entity.
        if (AreaLabelTools.MeasureEntityBounds(context.Document, session.TextMeasurer, entity) is { } extent)
            json[StringTable.GetString1457()] = JsonExtensions.SelectToJsonArray(extent,
                (Vector3d point) => (JsonNode)JsonExtensions.ToJsonArray(point));
        // The note is added only when ReduceForFixedWidth shrank the height.
        if (fitted) json[StringTable.GetString200()] = StringTable.GetString1458();
        return ToolOutcome.Json(json);
    }

    /// <summary>
    /// Maps the 13 alignment keys, case-insensitively, to horizontal and vertical alignment pairs.
    /// Its keys match AlignmentNames, so a new alignment must be added to both.
    /// </summary>
    private static readonly Dictionary<string, (TextHorizontalAlignment Horizontal, TextVerticalAlignment Vertical)> AlignmentValues = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString1449()] = (TextHorizontalAlignment.Left, TextVerticalAlignment.Baseline),
        [StringTable.GetString216()] = (TextHorizontalAlignment.Center, TextVerticalAlignment.Baseline),
        [StringTable.GetString1490()] = (TextHorizontalAlignment.Right, TextVerticalAlignment.Baseline),
        [StringTable.GetString1491()] = (TextHorizontalAlignment.Middle, TextVerticalAlignment.Baseline),
        [StringTable.GetString1461()] = (TextHorizontalAlignment.Left, TextVerticalAlignment.Top),
        [StringTable.GetString1462()] = (TextHorizontalAlignment.Center, TextVerticalAlignment.Top),
        [StringTable.GetString1463()] = (TextHorizontalAlignment.Right, TextVerticalAlignment.Top),
        [StringTable.GetString1464()] = (TextHorizontalAlignment.Left, TextVerticalAlignment.Middle),
        [StringTable.GetString1465()] = (TextHorizontalAlignment.Center, TextVerticalAlignment.Middle),
        [StringTable.GetString1466()] = (TextHorizontalAlignment.Right, TextVerticalAlignment.Middle),
        [StringTable.GetString1467()] = (TextHorizontalAlignment.Left, TextVerticalAlignment.Bottom),
        [StringTable.GetString1468()] = (TextHorizontalAlignment.Center, TextVerticalAlignment.Bottom),
        [StringTable.GetString1469()] = (TextHorizontalAlignment.Right, TextVerticalAlignment.Bottom),
    };

    /// <summary>
    /// Used both as the schema enum for the text tool and in the error listing accepted alignments.
    /// </summary>
    internal static readonly string[] AlignmentNames =
    [
        StringTable.GetString1449(),
        StringTable.GetString216(),
        StringTable.GetString1490(),
        StringTable.GetString1491(),
        StringTable.GetString1461(), StringTable.GetString1462(), StringTable.GetString1463(),
        StringTable.GetString1464(), StringTable.GetString1465(), StringTable.GetString1466(),
        StringTable.GetString1467(), StringTable.GetString1468(), StringTable.GetString1469(),
    ];

    private static Task<ToolOutcome> DrawMText(ToolContext context)
    {
        // The style is resolved before the session opens; the text is validated after.
        var style = ResolveTextStyle(context);
        var session = EntityDefaultsSession(context);
        using var _ = session.UseEntityDefaults();

        // Applies an ordinal replacement to the content before measuring. Measurement then splits
        // the result on '\n'.
        string mtext = context.Args.String(StringTable.GetString228()).Replace(StringTable.GetString1459(), StringTable.GetString194(), StringComparison.Ordinal);
        LotValidator.RejectLabelInsideLot(context.Document, mtext, context.Args.Point(StringTable.GetString226()));
        double widthFactor = style?.WidthFactor is > 0 ? style.WidthFactor : 1;
        double height = ResolveTextHeight(context, style);
        // As in DrawText, the returned value is a height, possibly reduced to fit the widest line.
        double width = ReduceForFixedWidth(
            context, session.TextMeasurer, mtext.Split('\n'), style, height, widthFactor, out bool fitted);

        // Defaults to the first of the nine attachment names.
        string attachmentName = context.Args.OptionalString(StringTable.GetString1460()) ?? StringTable.GetString1461();
        string[] attachmentNames =
        [
            StringTable.GetString1461(), StringTable.GetString1462(), StringTable.GetString1463(),
            StringTable.GetString1464(), StringTable.GetString1465(), StringTable.GetString1466(),
            StringTable.GetString1467(), StringTable.GetString1468(), StringTable.GetString1469(),
        ];
        // Unlike the text alignment lookup, this IndexOf is exact and case-sensitive.
        int attachmentIndex = Array.IndexOf(attachmentNames, attachmentName);
        if (attachmentIndex < 0)
            throw new ToolArgumentException(
                $"{StringTable.GetString1470()}{string.Join(StringTable.GetString205(), attachmentNames)}{StringTable.GetString165()}");

        // A second ordinal replacement converts the token in the stored content. The attachment
        // value is the index plus one: the first name gives 1, the fifth gives 5.
        var text = new MText(context.Document.CurrentLayer, mtext.Replace(StringTable.GetString194(), StringTable.GetString1471(), StringComparison.Ordinal), context.Args.Point(StringTable.GetString226()), width)
        {
            // A negative rectangle width is clamped to 0.
            RectangleWidth = Math.Max(0, context.Args.Double(StringTable.GetString232(), 0)),
            Rotation = context.Args.AngleRadians(StringTable.GetString234(), 0),
            Style = style,
            Attachment = (MTextAttachment)(attachmentIndex + 1),
        };
        return Task.FromResult(AddTextResult(
            context, session, AddEntities(context, [text], StringTable.GetString1472()), text, fitted));
    }

    private static Task<ToolOutcome> InsertBlock(ToolContext context)
    {
        string name = context.Args.String(StringTable.GetString246());
        var definition = context.Document.Blocks[name];
        // Missing blocks, layout blocks and anonymous blocks cannot be inserted.
        if (definition is null || definition.IsLayout || definition.IsAnonymous)
            throw new ToolArgumentException($"{StringTable.GetString1172()}{name}{StringTable.GetString1473()}");
        // The scale defaults to 1 and is applied uniformly on all three axes. Only zero is
        // rejected; negative values pass.
        double scale = context.Args.Double(StringTable.GetString236(), 1);
        if (scale == 0)
            throw new ToolArgumentException(StringTable.GetString1187());

        // Attribute values are optional. A missing or non-object value leaves values null, and
        // every attribute then takes its default.
        var values = context.Args.Raw[StringTable.GetString264()] as JsonObject;
        var session = EntityDefaultsSession(context);
        using var _ = session.UseEntityDefaults();
        // Opens its own transaction instead of using AddEntities, so attributes can be built on
        // the insert before it is added.
        using var transaction = context.Document.StartTransaction(context.UndoName);
        var insert = new Insert(context.Document.CurrentLayer, definition, context.Args.Point(StringTable.GetString226()))
        {
            Scale = new(scale, scale, scale),
            Rotation = context.Args.AngleRadians(StringTable.GetString234(), 0),
        };
        // Overrides run before attributes are built, so each attribute takes insert.Layer after
        // any layer override.
        ApplyEntityProperties(context, transaction, insert);
        // Attributes are placed with the first block transform. It is taken after Scale and
        // Rotation are set, so it includes them.
        var blockTransform = insert.GetBlockTransforms().First();
        foreach (var template in definition.VariableAttributes)
        {
            // Tries an exact tag key first, then a case-insensitive match. A value that cannot be
            // read as a string falls back to the template's default.
            string value = (values?[template.Tag] ?? values?.FirstOrDefault(item =>
                    string.Equals(item.Key, template.Tag, StringComparison.OrdinalIgnoreCase)).Value) is JsonValue jsonValue
                && jsonValue.TryGetValue<string>(out string? text)
                ? text : template.DefaultValue;
            var attribute = AttributeReference.FromDefinition(template, value, blockTransform, insert.Layer, session.TextOptions);
            // Each attribute reference gets its own freshly allocated handle.
            attribute.Handle = context.Document.AllocateHandle();
            insert.Attributes.Add(attribute);
        }
        // Value keys matching no variable attribute, compared case-insensitively, are collected.
        // They produce a warning but do not block the insert.
        var unknown = values?.Select(item => item.Key).Where(key =>
            !definition.VariableAttributes.Any(template => string.Equals(template.Tag, key, StringComparison.OrdinalIgnoreCase))).ToList()
            ?? new List<string>();
        transaction.Add(insert);
        transaction.Commit();
        var result = BuildEntityResult([insert], $"{StringTable.GetString1474()}{definition.Name}{StringTable.GetString1475()}");
        // The warning is added by re-parsing the committed result. The insert is already in the
        // document either way.
        if (unknown.Count > 0 && JsonNode.Parse(result.Text) is JsonObject json)
        {
            json[StringTable.GetString200()] = $"{StringTable.GetString1476()}{string.Join(StringTable.GetString205(), unknown)}{StringTable.GetString165()}";
            return Task.FromResult(ToolOutcome.Json(json));
        }
        return Task.FromResult(result);
    }

    private static Task<ToolOutcome> CreateBlock(ToolContext context)
    {
        // The name is trimmed before validation and before the duplicate check.
        var name = context.Args.String(StringTable.GetString246()).Trim();
        if (!ValidBlockName(name))
            throw new ToolArgumentException($"{StringTable.GetString1477()}{name}{StringTable.GetString1426()}");
        if (context.Document.Blocks[name] is not null)
            throw new ToolArgumentException($"{StringTable.GetString1478()}{name}{StringTable.GetString1479()}");

        // Resolves the entities to put in the block, capped at the per-call limit.
        var selected = context.Args.Entities(
            context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        var basePoint = context.Args.Point(StringTable.GetString1480());

        var session = EntityDefaultsSession(context);
        using var _ = session.UseEntityDefaults();
        using var transaction = context.Document.StartTransaction(context.UndoName);
        var definition = new BlockDefinition(name) { BasePoint = basePoint };
        foreach (var source in selected)
        {
            // The definition holds clones with new handles and SourceHandle cleared. The originals
            // are only touched by the erase step below.
            var clone = source.Clone();
            clone.Handle = context.Document.AllocateHandle();
            clone.SourceHandle = 0;
            definition.Entities.Add(clone);
        }
        // Attributes are optional. Each one must be a JSON object or the call fails.
        if (context.Args.Raw[StringTable.GetString264()] is JsonArray attributes)
            foreach (JsonNode? node in attributes)
            {
                var attribute = new ToolArgs(node as JsonObject ?? throw new ToolArgumentException(
                        StringTable.GetString1481()));
                // Tags are trimmed and upper-cased. For example, "lotno" becomes "LOTNO", while
                // "lot no" becomes "LOT NO" and is rejected for its space.
                string tag = attribute.String(StringTable.GetString1482()).Trim().ToUpperInvariant();
                if (tag.Length == 0 || tag.Contains(' ', StringComparison.Ordinal))
                    throw new ToolArgumentException($"{StringTable.GetString1483()}{tag}{StringTable.GetString1484()}");
                // Attribute height defaults to the document's TextSize.
                var definedAttribute = new AttributeDefinition(
                    context.Document.CurrentLayer,
                    tag,
                    attribute.Point(StringTable.GetString226()),
                    attribute.Double(StringTable.GetString230(), context.Document.Settings.TextSize))
                {
                    // Value and DefaultValue both come from the same optional key, so they start
                    // equal. The prompt falls back to the tag.
                    Value = attribute.OptionalString(StringTable.GetString1485()) ?? string.Empty,
                    Prompt = attribute.OptionalString(StringTable.GetString1486()) ?? tag,
                    DefaultValue = attribute.OptionalString(StringTable.GetString1485()) ?? string.Empty,
                    Handle = context.Document.AllocateHandle(),
                };
                definition.Entities.Add(definedAttribute);
            }
        // The block is registered with undo support, so undoing the transaction removes it again.
        AddNamedItem(transaction, context.Document.Blocks, definition);

        var created = new List<Entity>();
        // Unless the boolean flag is set, the selected originals are erased and replaced by one
        // insert of the new block at the base point.
        if (!context.Args.Bool(StringTable.GetString1487(), false))
        {
            transaction.Erase(selected);
            var insert = new Insert(context.Document.CurrentLayer, definition, basePoint);
            var blockTransform = insert.GetBlockTransforms().First();
            foreach (var template in definition.VariableAttributes)
            {
                // Attribute references on this replacement insert use each template's default
                // value.
                var value = AttributeReference.FromDefinition(template, template.DefaultValue, blockTransform, insert.Layer, session.TextOptions);
                value.Handle = context.Document.AllocateHandle();
                insert.Attributes.Add(value);
            }
            // When the flag keeps the originals, created stays empty and the result lists no
            // handles.
            created.Add(transaction.Add(insert));
        }
        transaction.Commit();
        // The summary reports how many entities were copied into the block.
        return Task.FromResult(BuildEntityResult(
            created,
            $"{StringTable.GetString1474()}{name}{StringTable.GetString1488()}{selected.Count}{StringTable.GetString1489()}"));
    }

    private static async Task<ToolOutcome> DrawDimension(ToolContext context)
    {
        string type = context.Args.String(StringTable.GetString2107());
        // Maps the two accepted types to the names that start the dimension script command. Any
        // other type is rejected.
        string typeName = type == StringTable.ResourceText3924() ? StringTable.ResourceText13041()
            : type == StringTable.ResourceText13040() ? StringTable.ResourceText13043()
            : throw new ToolArgumentException(StringTable.ResourceText13360());
        var first = context.Args.Point(StringTable.GetString1889());
        var second = context.Args.Point(StringTable.GetString1890());
        // Lot validation runs on the measured segment before the script is run.
        LotValidator.RejectLotOnSegment(context.Document, first, second);
        // Coincident measurement points are rejected.
        if ((second - first).Length < 1e-12)
            throw new ToolArgumentException(StringTable.ResourceText13361());

        // New dimensions are found later by skipping this many entities. This relies on the script
        // appending its entities to the end of the current space.
        int previous = context.Document.CurrentSpace.Entities.Count;
        // Builds one command line from the type name and the three formatted points, joined by a
        // separator. ConfigureAwait(true) resumes on the captured context.
        var result = await ScriptTools.RunScriptAsync(context,
            $"{typeName}{StringTable.ResourceText13362()}{ScriptTools.FormatVector(first)}{StringTable.ResourceText13362()}{ScriptTools.FormatVector(second)}{StringTable.ResourceText13362()}{ScriptTools.FormatVector(context.Args.Point(StringTable.ResourceText13036()))}",
            null, null).ConfigureAwait(true);

        // Only Dimension instances among the newly appended entities count as results.
        var created = context.Document.CurrentSpace.Entities.Skip(previous).OfType<Dimension>().ToList();
        // When nothing was created, the error includes the last 6 transcript lines.
        if (created.Count == 0)
            return ToolOutcome.Error(StringTable.ResourceText13363() + ScriptTools.LastLines(result.Transcript, 6));

        // A second transaction opens only when a layer, color or linetype argument is present.
        // Each dimension is marked modified before its properties change.
        if (context.Args.Has(StringTable.GetString238()) || context.Args.Has(StringTable.GetString240()) || context.Args.Has(StringTable.GetString242()))
        {
            using var transaction = context.Document.StartTransaction(context.UndoName);
            foreach (var dimension in created)
            {
                transaction.Modify(dimension);
                ApplyEntityProperties(context, transaction, dimension);
            }
            transaction.Commit();
        }

        // The summary names the direction and the first dimension's measurement, rounded to 6
        // decimals.
        string direction = type == StringTable.ResourceText13040() ? StringTable.ResourceText13365() : StringTable.ResourceText3924();
        return BuildEntityResult(created,
            $"{StringTable.ResourceText13364()}{direction}{StringTable.GetString2037()}{ScriptTools.FormatNumber(Math.Round(created[0].Measurement, 6))}{StringTable.GetString1922()}");
    }
}
