/*
 * Provides three assistant tools over a catalog of title blocks: rendering a PNG preview of a
 * block, inserting block references at one or more points with attribute values, and rewriting
 * attribute values on inserts already in the drawing. GetToolDefinitions pairs each tool's JSON
 * parameter schema with its handler. The two writing handlers check all arguments and limits
 * first, then make every edit inside one transaction that is committed only at the end.
 * InsertBlocks builds on EnsureBlockDefinition, CreateBlockInsert and ResolveAttributeValue, where
 * per-insert values win over shared defaults and tags match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// 块工具：预览目录中的块、按点批量插入块（可带属性值）、更新已插入块的属性值。
/// </summary>
static class BlockTools
{
    /// <summary>
    /// Upper bound for the preview width passed to the renderer; it is also written into the size
    /// parameter's description so callers see the limit.
    /// </summary>
    public const int MaxPreviewSize = 800;
    /// <summary>
    /// Multiplier for the clearance between moved attribute labels and the label polygon; with 1
    /// the gap equals scale × paper scale.
    /// </summary>
    private const double LabelGapFactor = 1;

    /// <summary>Attributes 条目构造工具。</summary>
    private static JsonObject StringMapSchema(string description)
        => new()
        {
            [StringTable.GetString991()] = StringTable.GetString992(),
            [StringTable.GetString1000()] = description,
            [StringTable.GetString993()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString998() },
        };

    /// <summary>
    /// Yields the preview tool (read), the insert tool (write) and the attribute update tool
    /// (write), in that order. The last constructor argument is a function that builds a short
    /// summary from the arguments, or null for the preview tool.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Preview takes a required block name and an optional size.
        yield return new ToolDefinition(
            StringTable.GetString13177(),
            StringTable.GetString13178(),
            StringTable.GetString13179(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString13180()), true),
                (StringTable.GetString1171(), SchemaHelpers.NumberProperty($"{StringTable.GetString13181()}{MaxPreviewSize}{StringTable.GetString1126()}"), false),
            ]),
            ToolKind.Read,
            PreviewBlock,
            null);

        // The block name is an enum of catalog names. Points and point are alternatives. One
        // string map gives shared attribute defaults, and an array of maps gives overrides matched
        // to the points by index.
        var insertParameters = new List<(string, JsonObject, bool)>
        {
            (StringTable.GetString246(), SchemaHelpers.EnumProperty(StringTable.GetString13184(), TitleBlockCatalog.Definitions.Select(definition => definition.Name).ToArray()), true),
            (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.GetString13185()), false),
            (StringTable.GetString1180(), SchemaHelpers.PointArraySchema(StringTable.GetString13186()), false),
            (StringTable.GetString264(), StringMapSchema(StringTable.GetString13187()), false),
            (StringTable.GetString1188(), new JsonObject
            {
                [StringTable.GetString991()] = StringTable.GetString1001(),
                [StringTable.GetString1003()] = StringMapSchema(StringTable.GetString13188()),
                [StringTable.GetString1000()] = StringTable.GetString13189(),
            }, false),
            (StringTable.GetString1075(), SchemaHelpers.StringProperty(StringTable.GetString13190()), false),
            (StringTable.GetString236(), SchemaHelpers.StringProperty(StringTable.GetString13191()), false),
            (StringTable.GetString234(), SchemaHelpers.StringProperty(StringTable.GetString13192()), false),
            (StringTable.GetString1189(), SchemaHelpers.ObjectProperty(StringTable.GetString13193()), false),
        };
        // The shared parameter set is appended after the block-specific parameters.
        insertParameters.AddRange(SchemaHelpers.Common);

        yield return new ToolDefinition(
            StringTable.GetString447(),
            StringTable.GetString13182(),
            StringTable.GetString13183(),
            SchemaHelpers.BuildObject(insertParameters.ToArray()),
            ToolKind.Write,
            InsertBlocks,
            args => StringTable.GetString13173() + args.String(StringTable.GetString246()));

        // Update takes a required array, and each item needs both a handle and a value map. The
        // summary counts the array items and shows 0 when the argument is missing or not an array.
        yield return new ToolDefinition(
            StringTable.GetString505(),
            StringTable.GetString13194(),
            StringTable.GetString13195(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1003(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.GetString13196(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(
                    [
                        (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString13197()), true),
                        (StringTable.GetString1205(), StringMapSchema(StringTable.GetString13198()), true),
                    ]),
                }, true),
            ]),
            ToolKind.Write,
            UpdateAttributes,
            args => $"{StringTable.GetString13174()}{(args.Raw[StringTable.GetString1003()] as JsonArray)?.Count ?? 0}{StringTable.GetString13175()}");
    }

    /// <summary>
    /// Maps numeric kind codes to localized names. Codes with no case, such as 3 or 9, fall back to
    /// a prefix followed by the number itself.
    /// </summary>
    internal static string GetEntityKindName(int kind) => kind switch
    {
        0 => StringTable.GetString1162(),
        1 => StringTable.GetString1163(),
        2 => StringTable.GetString1164(),
        4 => StringTable.GetString1165(),
        5 => StringTable.GetString1166(),
        6 => StringTable.GetString1167(),
        7 => StringTable.GetString1168(),
        14 => StringTable.GetString1169(),
        _ => $"{StringTable.GetString1170()}{kind}",
    };

    /// <summary>
    /// Builds one JSON object per catalog definition with its name, description and attribute tags.
    /// A flag is true when the document already holds a block of that name, because the Blocks
    /// indexer yields null when the name is absent.
    /// </summary>
    internal static JsonArray BuildBlockCatalog(Document document)
        => new JsonArray(TitleBlockCatalog.Definitions.Select(definition => (JsonNode)new JsonObject
        {
            [StringTable.GetString1234()] = definition.Name,
            [StringTable.GetString2608()] = definition.Description,
            [StringTable.GetString1938()] = new JsonArray(definition.Attributes.Select(attribute => (JsonNode?)attribute.Tag).ToArray()),
            [StringTable.GetString13176()] = document.Blocks[definition.Name] is not null,
        }).ToArray());

    private static Task<ToolOutcome> PreviewBlock(ToolContext context)
    {
        // The name is trimmed so stray spaces still match a document block or a catalog entry.
        string name = context.Args.String(StringTable.GetString246()).Trim();
        // Size defaults to 400 and is clamped into 64..800, so 1000 becomes 800 and 10 becomes 64.
        int size = Math.Clamp(context.Args.Int(StringTable.GetString1171(), 400), 64, MaxPreviewSize);
        Document doc = context.Document;
        BlockDefinition? bd = doc.Blocks[name];
        Document renderHost = doc;
        // Layout and anonymous blocks are not previewed directly. Those blocks, and names missing
        // from the document, fall back to the catalog; a name found in neither throws.
        if (bd is null or { IsLayout: true } or { IsAnonymous: true })
        {
            TitleBlockDefinition entry = TitleBlockCatalog.FindDefinition(name)
                ?? throw new ToolArgumentException(StringTable.GetString1172() + name + StringTable.GetString1173());
            // A catalog block is built in a separate new Document, so previewing never adds a
            // block to the user's drawing.
            renderHost = new Document();
            bd = TitleBlockCatalog.CreateBlock(renderHost, entry, (TextStyle?)null);
            renderHost.Blocks.Add(bd);
        }

        // Height is three quarters of the width by integer division, so 800 gives 600 and 65 gives
        // 48. A null image is reported as an error outcome rather than thrown.
        byte[]? thumb = context.Host.RenderBlockPng(renderHost, bd, size, size * 3 / 4);
        return Task.FromResult(thumb is not null
            ? new ToolOutcome($"{StringTable.GetString1174()}{size}{StringTable.GetString1175()}{size * 3 / 4}{StringTable.GetString1176()}{bd.Name}{StringTable.GetString165()}", false, thumb)
            : ToolOutcome.Error(StringTable.GetString1177() + bd.Name + StringTable.GetString1178()));
    }

    /// <summary>
    /// Picks the default insert scale in priority order: a configured numeric value, then the
    /// dimension style scale, then the median text height, then a fixed fallback.
    /// </summary>
    internal static double GetDefaultInsertScale(Document document)
    {
        double? configured = BlockSubdivisionTool.ReadNumericAttribute(document);
        if (configured.HasValue)
            return configured.GetValueOrDefault();

        // Only a dimension scale above 1 counts. It is divided by the paper scale and floored at
        // 1, so 100 at paper scale 1 gives 100, while 2 at paper scale 4 gives 0.5, raised to 1.
        if (document.CurrentDimensionStyle.Scale > 1.000000001)
            return Math.Max(1d, document.CurrentDimensionStyle.Scale / AnnotationExport.GetPaperScale(document));

        // Collects the positive heights of Text and MText entities in the current space, sorted
        // ascending.
        List<double> heights = document.CurrentSpace.Entities
            .Select(GetTextHeight)
            .Where(height => height > 0d)
            .Order()
            .ToList();
        // With no text, a paper scale below 0.01 yields 500; any other paper scale yields 1.
        if (heights.Count <= 0)
            return AnnotationExport.GetPaperScale(document) < 0.01 ? 500 : 1;

        // Index Count/2 takes the middle height, or the upper middle one when the count is even.
        // Heights [2.5, 5, 10] at paper scale 1 give 5 / 1 / 2.5 = 2; results below 1 are raised
        // to 1.
        return Math.Max(1d, heights[heights.Count / 2] / AnnotationExport.GetPaperScale(document) / 2.5);
    }

    /// <summary>
    /// Entities other than Text and MText report 0, so the positive-height filter drops them.
    /// </summary>
    private static double GetTextHeight(Entity entity) => entity switch
    {
        Text text => text.Height,
        MText mtext => mtext.Height,
        _ => 0d,
    };

    private static Task<ToolOutcome> InsertBlocks(ToolContext context)
    {
        ToolArgs args = context.Args;
        Document doc = context.Document;
        // An unknown block name throws, and the message lists every catalog name.
        TitleBlockDefinition entry = TitleBlockCatalog.FindDefinition(args.String(StringTable.GetString246()))
            ?? throw new ToolArgumentException(
                $"{StringTable.GetString103()}{args.String(StringTable.GetString246())}{StringTable.GetString1179()}" +
                $"{string.Join(StringTable.GetString205(), TitleBlockCatalog.Definitions.Select(definition => definition.Name))}{StringTable.GetString165()}");

        List<Vector3d> points;
        // When both are supplied, the points array takes precedence over the single point.
        // Supplying neither throws.
        if (args.Has(StringTable.GetString1180()))
            points = args.Points(StringTable.GetString1180(), 1);
        else if (args.Has(StringTable.GetString226()))
            points = [args.Point(StringTable.GetString226())];
        else
            throw new ToolArgumentException(StringTable.GetString1181());

        // The point count is checked against the per-call limit before any document change.
        if (points.Count > context.Limits.MaxEntitiesPerCall)
            throw new ToolArgumentException($"{StringTable.GetString1182()}{context.Limits.MaxEntitiesPerCall}{StringTable.GetString1183()}");

        // For one specific catalog block, every point is passed to LotValidator first, so a
        // rejection stops the call before the transaction starts.
        if (entry.Name == StringTable.GetString1184())
        {
            foreach (Vector3d point in points)
                LotValidator.RejectLabelInsideLot(doc, StringTable.GetString1185(), point);
        }

        // An explicit scale overrides GetDefaultInsertScale. Zero or negative scales are rejected.
        double scale = args.OptionalDouble(StringTable.GetString1075()) ?? GetDefaultInsertScale(doc);
        if (scale <= 0d)
            throw new ToolArgumentException(StringTable.GetString1186());

        // Size defaults to scale × paper scale, so scale 2 at paper scale 0.5 gives 1. Only a size
        // of exactly zero is rejected here.
        double size = args.OptionalDouble(StringTable.GetString236()) ?? scale * AnnotationExport.GetPaperScale(doc);
        if (size == 0d)
            throw new ToolArgumentException(StringTable.GetString1187());

        // A defaults value that is not a JSON object, or an overrides value that is not an array,
        // is treated as absent.
        JsonObject? defaults = args.Raw[StringTable.GetString264()] as JsonObject;
        JsonArray? perInsert = args.Raw[StringTable.GetString1188()] as JsonArray;

        // The label polygon argument is a handle string. It is wrapped in a one-element array so
        // ToolArgs.Entities can resolve it against the document. The first entity is tessellated,
        // and a null tessellation throws.
        List<Vector3d>? labelPolygon = null;
        if (args.Has(StringTable.GetString1189()))
        {
            var lookup = new JsonObject
            {
                [StringTable.GetString244()] = new JsonArray((JsonNode?)args.String(StringTable.GetString1189())),
            };
            labelPolygon = PolygonMath.TessellateEntity(new ToolArgs(lookup).Entities(doc, StringTable.GetString244(), 1)[0])
                ?? throw new ToolArgumentException(StringTable.GetString1190());
        }

        // Entity defaults stay active until the method returns. An exception before Commit leaves
        // the transaction uncommitted when it is disposed.
        EditorSession session = context.Session(new ScriptEditorUi());
        using IDisposable entityDefaults = session.UseEntityDefaults();
        using Transaction transaction = doc.StartTransaction(context.UndoName);

        // The definition is looked up by name and created inside this same transaction only when
        // missing.
        BlockDefinition bd = EnsureBlockDefinition(context, transaction, entry, out bool created);
        var unknownTags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var inserted = new List<Entity>();
        for (int index = 0; index < points.Count; index++)
        {
            // Overrides are matched to points by index. Points past the end of the array, and
            // non-object entries, use only the shared defaults.
            JsonObject? overrides = perInsert is not null && index < perInsert.Count ? perInsert[index] as JsonObject : null;
            // Every point gets the same size and rotation. Attribute values come from the
            // per-insert override, then the shared default, then the definition's own default
            // inside CreateBlockInsert.
            Insert insert = CreateBlockInsert(session, doc.CurrentLayer, bd, points[index], size,
                args.AngleRadians(StringTable.GetString234(), 0d),
                tag => ResolveAttributeValue(overrides, tag) ?? ResolveAttributeValue(defaults, tag));
            // Entity properties may change the insert's layer, so attribute layers are copied only
            // after they are applied.
            ToolCatalog3.ApplyEntityProperties(context, transaction, insert);
            foreach (AttributeReference attribute in insert.Attributes)
                attribute.Layer = insert.Layer;

            // Labels are moved only when a polygon was given, using a gap of LabelGapFactor ×
            // scale × paper scale.
            if (labelPolygon is not null)
                PlaceAttributeLabels(doc, insert, labelPolygon, session.TextMeasurer, LabelGapFactor * scale * AnnotationExport.GetPaperScale(doc));

            // Keys from both maps are checked against the block's variable attributes
            // case-insensitively. The sorted set reports a tag used at many points only once.
            IEnumerable<string> defaultTags = defaults?.Select(pair => pair.Key) ?? Enumerable.Empty<string>();
            IEnumerable<string> overrideTags = overrides?.Select(pair => pair.Key) ?? Enumerable.Empty<string>();
            foreach (string tag in defaultTags.Concat(overrideTags))
            {
                if (!bd.VariableAttributes.Any(definition => string.Equals(definition.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                    unknownTags.Add(tag);
            }

            // Each insert is added to the transaction only after its attributes and labels are
            // complete.
            inserted.Add(transaction.Add(insert, (BlockDefinition?)null));
        }

        transaction.Commit();

        // This culture formats size and scale so the number format does not depend on the machine.
        CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.GetString1097());
        ToolOutcome outcome = ToolCatalog3.BuildEntityResult(inserted,
            $"{inserted.Count}{StringTable.GetString1191()}{bd.Name}{StringTable.GetString1192()}{size.ToString(StringTable.GetString211(), culture)}"
            + (created ? StringTable.GetString1193() : StringTable.GetString165()));
        // When the result text is a JSON object, the size, the scale and any unknown-tag warning
        // are added to it. Otherwise the plain outcome is returned without them.
        if (JsonNode.Parse(outcome.Text) is JsonObject result)
        {
            result[StringTable.GetString1194()] = size;
            result[StringTable.GetString1195()] = StringTable.GetString1196() + scale.ToString(StringTable.GetString1094(), culture);
            if (unknownTags.Count > 0)
                result[StringTable.GetString200()] = $"{StringTable.GetString1197()}{bd.Name}{StringTable.GetString1198()}{string.Join(StringTable.GetString205(), unknownTags)}{StringTable.GetString165()}";
            return Task.FromResult(ToolOutcome.Json(result));
        }

        return Task.FromResult(outcome);
    }

    /// <summary>
    /// Moves each non-empty attribute of an insert outward from the polygon corner nearest the
    /// insert point, then pushes it further until its bounds clear the polygon by at least gap.
    /// </summary>
    private static void PlaceAttributeLabels(Document doc, Insert insert, List<Vector3d> polygon, ITextMeasurer measurer, double gap)
    {
        NetTopologySuite.Geometries.Polygon lotPolygon = GeometryOps.Polygon(polygon, null);
        Vector3d insertPoint = insert.InsertPoint;
        int count = polygon.Count;
        int nearest = Enumerable.Range(0, count).MinBy(index => (polygon[index] - insertPoint).Length);
        Vector3d corner = polygon[nearest];
        Vector3d toPrevious = polygon[(nearest + count - 1) % count] - corner;
        Vector3d toNext = polygon[(nearest + 1) % count] - corner;
        // The negated sum of the unit edge vectors points away from the corner. For a corner at
        // (0,0) with neighbours (1,0) and (0,1), the sum is (1,1), so the direction is (-1,-1)
        // normalized. On a straight run the edges cancel, and the perpendicular of toNext is used
        // instead.
        Vector3d direction = -(toPrevious.Normalize() + toNext.Normalize());
        if (direction.Length < 1e-06)
            direction = new Vector3d(toNext.Y, -toNext.X, 0d);
        direction = direction.Normalize();

        // The probe is 0.1% of the longer adjacent edge. A point inside the polygon means a reflex
        // corner, so the direction is flipped to point outward.
        double probe = Math.Max(toPrevious.Length, toNext.Length) * 0.001;
        if (PolygonMath.IsPointInPolygon(polygon, corner + direction * probe))
            direction = -direction;

        foreach (AttributeReference attribute in insert.Attributes.Where(attribute => !string.IsNullOrWhiteSpace(attribute.Value)))
        {
            // The label keeps its current distance from the insert point, but never less than 1.5
            // times its text height.
            double distance = Math.Max((attribute.AlignmentPoint - insertPoint).Length, attribute.Height * 1.5);
            // Alignment is chosen so text grows away from the corner; x below -0.3 right-aligns so
            // text extends leftward. Components within ±0.3 centre the text on that axis.
            attribute.HorizontalAlignment = direction.X < -0.3
                ? TextHorizontalAlignment.Right
                : direction.X > 0.3 ? TextHorizontalAlignment.Left : TextHorizontalAlignment.Center;
            attribute.VerticalAlignment = direction.Y < -0.3
                ? TextVerticalAlignment.Top
                : direction.Y > 0.3 ? TextVerticalAlignment.Bottom : TextVerticalAlignment.Middle;
            // Rotation is reset to 0 whatever the insert's rotation, which keeps the alignment
            // choice meaningful.
            attribute.Rotation = 0d;
            attribute.AlignmentPoint = insertPoint + direction * distance;
            attribute.UpdateInsertPointFromAlignment(measurer);

            // Each of at most 40 steps moves the label by gap, so the total move is at most 40 ×
            // gap. The loop stops early when bounds cannot be measured or the distance reaches
            // gap.
            for (int step = 0; step < 40; step++)
            {
                List<Vector3d>? bounds = AreaLabelTools.MeasureEntityBounds(doc, measurer, attribute);
                if (bounds is null || !(lotPolygon.Distance(GeometryOps.Polygon(bounds, null)) < gap))
                    break;
                attribute.AlignmentPoint += direction * gap;
                attribute.UpdateInsertPointFromAlignment(measurer);
            }
        }
    }

    /// <summary>
    /// A block already in the document under the catalog name is returned unchanged, with created
    /// left false. A new block gets a text style only when it has attributes, or for one named
    /// catalog entry.
    /// </summary>
    internal static BlockDefinition EnsureBlockDefinition(ToolContext context, Transaction transaction, TitleBlockDefinition entry, out bool created)
    {
        Document doc = context.Document;
        created = false;
        BlockDefinition? existing = doc.Blocks[entry.Name];
        if (existing is not null)
            return existing;

        TextStyle? style = entry.Attributes.Count > 0 || entry.Name == StringTable.GetString1199()
            ? DrawingToolSet.EnsureTextStyle(context, transaction)
            : null;
        BlockDefinition definition = TitleBlockCatalog.CreateBlock(doc, entry, style);
        ToolCatalog3.AddNamedItem(transaction, doc.Blocks, definition);
        created = true;
        return definition;
    }

    /// <summary>
    /// Builds an insert with uniform scale on all three axes, which is not yet added to the
    /// document; callers add it through their transaction. Attribute references are placed with the
    /// first block transform.
    /// </summary>
    internal static Insert CreateBlockInsert(EditorSession session, Layer layer, BlockDefinition definition, Vector3d position, double scale, double rotation, Func<string, string?> value)
    {
        Document doc = session.Document;
        var insert = new Insert(layer, definition, position)
        {
            Scale = new Vector3d(scale, scale, scale),
            Rotation = rotation,
        };
        Matrix3d transform = insert.GetBlockTransforms().First();
        foreach (AttributeDefinition attributeDefinition in definition.VariableAttributes)
        {
            AttributeReference reference = AttributeReference.FromDefinition(
                attributeDefinition,
                value(attributeDefinition.Tag) ?? attributeDefinition.DefaultValue,
                transform,
                insert.Layer,
                session.TextOptions);
            // Each reference gets its own handle from the document.
            reference.Handle = doc.AllocateHandle();
            insert.Attributes.Add(reference);
        }

        return insert;
    }

    /// <summary>
    /// Finds the first key equal to the tag, ignoring case. A JSON string is returned without
    /// quotes, and other values are returned as JSON text, so 12 becomes "12" and true becomes
    /// "true". A missing key or a JSON null gives null.
    /// </summary>
    private static string? ResolveAttributeValue(JsonObject? values, string tag)
    {
        if (values is null)
            return null;

        JsonNode? node = values.FirstOrDefault(pair => string.Equals(pair.Key, tag, StringComparison.OrdinalIgnoreCase)).Value;
        if (node is JsonValue jsonValue && jsonValue.TryGetValue(out string? text))
            return text;

        return node?.ToJsonString();
    }

    private static Task<ToolOutcome> UpdateAttributes(ToolContext context)
    {
        // Every item is checked before the transaction starts, so one bad item changes nothing.
        if (context.Args.Raw[StringTable.GetString1003()] is not JsonArray items || items.Count == 0)
            throw new ToolArgumentException(StringTable.GetString1200());

        if (items.Count > context.Limits.MaxEntitiesPerCall)
            throw new ToolArgumentException($"{StringTable.GetString1182()}{context.Limits.MaxEntitiesPerCall}{StringTable.GetString1183()}");

        Document doc = context.Document;
        // Only inserts in the current space can be found by handle.
        Dictionary<ulong, Insert> inserts = doc.CurrentSpace.Entities.OfType<Insert>().ToDictionary(insert => insert.Handle);
        var entries = new List<(Insert Insert, JsonObject Values)>();
        foreach ((JsonNode? node, int index) in items.Select((node, index) => (node, index)))
        {
            if (node is not JsonObject item)
                throw new ToolArgumentException($"{StringTable.GetString1201()}{index + 1}{StringTable.GetString1202()}");

            var itemArgs = new ToolArgs(item);
            string handle = itemArgs.String(StringTable.GetString1046());
            if (!inserts.TryGetValue(ToolArgs.ParseHandle(handle), out Insert? insert))
                throw new ToolArgumentException($"{StringTable.GetString1203()}{index + 1}{StringTable.GetString167()}{handle}{StringTable.GetString1204()}");

            // An item needs a non-empty value map.
            if (itemArgs.Raw[StringTable.GetString1205()] is not JsonObject values || values.Count == 0)
                throw new ToolArgumentException($"{StringTable.GetString1203()}{index + 1}{StringTable.GetString1206()}");

            entries.Add((insert, values));
        }

        ITextMeasurer measurer = context.Session(new ScriptEditorUi()).TextMeasurer;
        using Transaction transaction = doc.StartTransaction(context.UndoName);

        int updated = 0;
        var unknownTags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // When several items name the same insert, only the last item's map is applied and earlier
        // maps are not merged. For items A{x:1} and A{y:2}, only y is set.
        var latestByInsert = entries
            .DistinctBy(entry => entry.Insert.Handle)
            .Select(entry => (entry.Insert, entries.Where(other => ReferenceEquals(other.Insert, entry.Insert)).Last().Values));
        foreach ((Insert insert, JsonObject values) in latestByInsert)
        {
            // The insert is registered as modified before its attributes change.
            transaction.Modify(insert, (BlockDefinition?)null);
            foreach (KeyValuePair<string, JsonNode?> pair in values)
            {
                string tag = pair.Key;
                AttributeReference? attribute = insert.Attributes.FirstOrDefault(candidate => string.Equals(candidate.Tag, tag, StringComparison.OrdinalIgnoreCase));
                if (attribute is null)
                {
                    unknownTags.Add(tag);
                }
                else
                {
                    // A JSON null becomes an empty string. Text position is recomputed from the
                    // alignment point because the value length changed.
                    attribute.Value = ResolveAttributeValue(values, tag) ?? string.Empty;
                    attribute.UpdateInsertPointFromAlignment(measurer);
                    updated++;
                }
            }
        }

        // When no tag matched any attribute, this throws before Commit, and every unknown tag is
        // listed.
        if (updated == 0)
            throw new ToolArgumentException(StringTable.GetString1207() + string.Join(StringTable.GetString205(), unknownTags) + StringTable.GetString1126());

        transaction.Commit();

        // Counts distinct inserts, not items, so duplicate handles count once.
        int insertCount = entries.Select(entry => entry.Insert.Handle).Distinct().Count();
        var result = new JsonObject
        {
            [StringTable.GetString446()] = insertCount,
            [StringTable.GetString1208()] = updated,
        };
        result[StringTable.GetString181()] = $"{updated}{StringTable.GetString1209()}{insertCount}{StringTable.GetString1210()}";
        if (unknownTags.Count > 0)
            result[StringTable.GetString200()] = StringTable.GetString1211() + string.Join(StringTable.GetString205(), unknownTags) + StringTable.GetString165();

        // Notices recorded on the transaction are returned as an array only when there are any.
        IReadOnlyList<string>? notices = LinkedTexts.NoticesOf(transaction);
        if (notices is { Count: > 0 })
            result[StringTable.GetString1212()] = new JsonArray(notices.Select(notice => (JsonNode?)notice).ToArray());

        return Task.FromResult(ToolOutcome.Json(result));
    }
}
