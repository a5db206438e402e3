/*
 * Builds six assistant tools, each one a ToolDefinition that pairs a JSON argument schema, the
 * Write kind, a handler and a lambda that writes a one-line summary from the call's arguments. The
 * measuring, chain and points-text handlers turn their arguments into a command script. They hand
 * it to RunScriptForNewEntitiesAsync, which compares the current space before and after the run to
 * find what the script created. The table, text-replacement and scale-bar handlers build or edit
 * entities directly inside one document transaction named by context.UndoName. Tables and scale
 * bars share ResolveDrawingScale to turn paper-sized values into drawing units. Every handler
 * reports back through ToolCatalog3.BuildEntityResult or a JSON object with the affected entities.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Scripting;

namespace Schemas;

/// <summary>
/// Assistant tools that create or change drawing content: dimensions, dimension chains,
/// leader text, tables, text replacement and scale bars.
/// </summary>
internal static class DrawingTools
{
    /// <summary>
    /// Written as an iterator, so each definition is built only when a caller enumerates that far,
    /// and callers see the tools in this yield order.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The required enum argument picks the branch in MeasureDimensionAsync. Its first three
        // values each get their own summary text, and the fourth value, or anything else, falls
        // through to the last summary.
        yield return new ToolDefinition(StringTable.GetString13046(), StringTable.GetString13047(), StringTable.GetString13048(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString991(), SchemaHelpers.EnumProperty(StringTable.GetString1545(), [StringTable.GetString218(), StringTable.GetString13022(), StringTable.GetString13023(), StringTable.GetString13049()]), true),
                (StringTable.GetString13050(), SchemaHelpers.ObjectProperty(StringTable.GetString13051()), false),
                (StringTable.GetString13052(), SchemaHelpers.ObjectProperty(StringTable.GetString13053()), false),
                (StringTable.GetString13054(), SchemaHelpers.ObjectProperty(StringTable.GetString13055()), false),
                (StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString13056()), false),
                (StringTable.GetString13057(), SchemaHelpers.PointSchema(StringTable.GetString13058()), true)]),
            ToolKind.Write, MeasureDimensionAsync,
            static args =>
            {
                var type = args.String(StringTable.GetString991());
                return type == StringTable.GetString218() ? StringTable.GetString13024()
                    : type == StringTable.GetString13022() ? StringTable.GetString13025()
                    : type == StringTable.GetString13023() ? StringTable.GetString13026()
                    : StringTable.GetString13027();
            });

        // The optional mode enum switches between a baseline chain and a chained (consecutive)
        // run. The summary appends the same two suffixes that AddDimensionChainAsync uses in its
        // result message.
        yield return new ToolDefinition(StringTable.GetString13059(), StringTable.GetString13060(), StringTable.GetString13061(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString13062()), true),
                (StringTable.GetString13036(), SchemaHelpers.PointSchema(StringTable.GetString13063()), true),
                (StringTable.GetString2107(), SchemaHelpers.EnumProperty(StringTable.GetString13064(), [StringTable.GetString13065(), StringTable.GetString13029()]), false),
                (StringTable.GetString2684(), SchemaHelpers.EnumProperty(StringTable.GetString13066(), [StringTable.GetString13037(), StringTable.GetString13039(), StringTable.GetString13040()]), false),
                (StringTable.GetString2583(), SchemaHelpers.StringProperty(StringTable.GetString13067()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, AddDimensionChainAsync,
            static args => StringTable.GetString13028()
                + (args.OptionalString(StringTable.GetString2107()) == StringTable.GetString13029() ? StringTable.GetString13031() : StringTable.GetString13030()));

        // The summary shows the text argument collapsed and truncated to 30 characters.
        yield return new ToolDefinition(StringTable.GetString13068(), StringTable.GetString13069(), StringTable.GetString13070(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString13071()), true),
                (StringTable.GetString228(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), true),
                .. SchemaHelpers.Common]),
            ToolKind.Write, AddPointsTextAsync,
            static args => StringTable.GetString13032() + AssistantEngine.CollapseAndTruncate(args.String(StringTable.GetString228()), 30));

        // The rows argument is an array of arrays whose cells use the object property schema, and
        // the widths argument is an array whose items carry the fourth schema type. Both match how
        // DrawTable reads Raw for these keys.
        yield return new ToolDefinition(StringTable.GetString13072(), StringTable.GetString6433(), StringTable.GetString13073(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.GetString13074()), true),
                (StringTable.GetString1072(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1003()] = new JsonObject
                    {
                        [StringTable.GetString991()] = StringTable.GetString1001(),
                        [StringTable.GetString1003()] = SchemaHelpers.ObjectProperty(StringTable.GetString1545())
                    },
                    [StringTable.GetString1000()] = StringTable.GetString13075()
                }, true),
                (StringTable.GetString1077(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString995() },
                    [StringTable.GetString1000()] = StringTable.GetString13076()
                }, false),
                (StringTable.GetString1078(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString1076(), SchemaHelpers.StringProperty(StringTable.GetString13077()), false),
                (StringTable.GetString1075(), SchemaHelpers.StringProperty(StringTable.GetString13078()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawTable,
            static args =>
            {
                // The title is appended after a separator only when it was supplied, so an
                // untitled table gets the bare label.
                var title = args.OptionalString(StringTable.GetString1078());
                return StringTable.GetString6433() + (title != null ? StringTable.GetString170() + title : string.Empty);
            });

        // The summary quotes the search and replacement values, each truncated to 20 characters.
        yield return new ToolDefinition(StringTable.GetString13079(), StringTable.GetString13080(), StringTable.GetString13081(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString1082(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), true),
                (StringTable.GetString1084(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), true),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13082()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString13083()), false),
                (StringTable.GetString1085(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false)]),
            ToolKind.Write, ReplaceText,
            static args => StringTable.GetString13033()
                + AssistantEngine.CollapseAndTruncate(args.String(StringTable.GetString1082()), 20)
                + StringTable.GetString13034()
                + AssistantEngine.CollapseAndTruncate(args.String(StringTable.GetString1084()), 20)
                + StringTable.GetString103());

        // The summary reads the scale with a default of 0, so a missing scale still yields a label
        // here even though DrawScaleBar rejects it.
        yield return new ToolDefinition(StringTable.GetString13084(), StringTable.GetString13085(), StringTable.GetString13086(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.GetString13087()), true),
                (StringTable.GetString1075(), SchemaHelpers.StringProperty(StringTable.GetString13088()), true),
                (StringTable.GetString1090(), SchemaHelpers.StringProperty(StringTable.GetString13089()), false),
                .. SchemaHelpers.Common]),
            ToolKind.Write, DrawScaleBar,
            static args => $"{StringTable.GetString1095()}{args.Double(StringTable.GetString1075(), 0d)}");
    }

    /// <summary>
    /// Every point placed into a generated script goes through this method, so a fixed prefix sits
    /// in front of the vector text.
    /// </summary>
    private static string FormatPoint(Vector3d point)
    {
        return StringTable.GetString1071() + ScriptTools.FormatVector(point);
    }

    /// <summary>Resolves the single entity whose handle is given under <paramref name="key"/>.</summary>
    private static Entity SingleEntity(ToolContext context, string key)
    {
        // The single handle is wrapped in a one-element array so that ToolArgs.Entities can
        // resolve it, with the limit set to 1. The first resolved entity is then returned.
        var args = new JsonObject
        {
            [StringTable.GetString63()] = new JsonArray(JsonValue.Create(context.Args.String(key)))
        };
        return new ToolArgs(args).Entities(context.Document, StringTable.GetString63(), 1)[0];
    }

    /// <summary>Runs a script and returns the entities it added to the current space.</summary>
    private static async Task<List<Entity>> RunScriptForNewEntitiesAsync(ToolContext context, string script)
    {
        // This snapshot uses reference equality, so an entity counts as new only if it is a
        // different object from every entity that existed before the script ran.
        var existing = new HashSet<Entity>(context.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        // ConfigureAwait(true) resumes on the captured context, because the document is read and
        // modified right after the await.
        var result = await ScriptTools.RunScriptAsync(context, script, null, null).ConfigureAwait(true);
        var created = context.Document.CurrentSpace.Entities.Where(entity => !existing.Contains(entity)).ToList();
        // A script counts as failed if it created nothing or its result is incomplete. The error
        // then carries the last 6 lines of the transcript so the caller can see what went wrong.
        if (created.Count == 0 || result.Incomplete)
            throw new ToolArgumentException(StringTable.GetString13094() + ScriptTools.LastLines(result.Transcript, 6));
        // A second transaction is opened only when one of the three common property keys was
        // passed. Otherwise the script's entities are returned as they were created.
        if (context.Args.Has(StringTable.GetString238()) || context.Args.Has(StringTable.GetString240()) || context.Args.Has(StringTable.GetString242()))
        {
            using var transaction = context.Document.StartTransaction(context.UndoName);
            foreach (var entity in created)
            {
                // Each entity is registered with the transaction as modified before
                // ApplyEntityProperties changes it.
                transaction.Modify(entity, null);
                ToolCatalog3.ApplyEntityProperties(context, transaction, entity);
            }
            transaction.Commit();
        }
        return created;
    }

    private static async Task<ToolOutcome> MeasureDimensionAsync(ToolContext context)
    {
        // The location argument is required for every type and is always the last point of the
        // script.
        var location = context.Args.Point(StringTable.GetString13057());
        var type = context.Args.String(StringTable.GetString991());
        string script;
        // The first two types dimension an arc or circle. The optional point is resolved onto the
        // curve, and the type only chooses which of two script commands is used.
        if (type == StringTable.GetString218() || type == StringTable.GetString13022())
        {
            var entity = SingleEntity(context, StringTable.GetString13050());
            if (entity is not (Arc or Circle))
                throw new ToolArgumentException(StringTable.GetString13095());
            var point = ToolHandlers.ResolvePointOnCurve(entity, context.Args.OptionalPoint(StringTable.GetString1923()));
            script = (type == StringTable.GetString218() ? StringTable.GetString13097() : StringTable.GetString13096())
                + StringTable.GetString194() + FormatPoint(point)
                + StringTable.GetString194() + FormatPoint(location);
        }
        else if (type == StringTable.GetString13023())
        {
            // The third type takes two entities and lets ResolvePointOnCurve pick a point on each
            // with no hint. Its measurement is later converted from radians to degrees.
            var first = SingleEntity(context, StringTable.GetString13052());
            var second = SingleEntity(context, StringTable.GetString13054());
            script = StringTable.GetString13098()
                + FormatPoint(ToolHandlers.ResolvePointOnCurve(first, null))
                + StringTable.GetString194() + FormatPoint(ToolHandlers.ResolvePointOnCurve(second, null))
                + StringTable.GetString194() + FormatPoint(location);
        }
        else if (type == StringTable.GetString13049())
        {
            // The fourth type needs no entity, only the point argument and the location.
            script = StringTable.GetString13099() + FormatPoint(context.Args.Point(StringTable.GetString1923()))
                + StringTable.GetString194() + FormatPoint(location);
        }
        else
        {
            // Any type outside the four enum values is rejected before a script is run.
            throw new ToolArgumentException(StringTable.GetString13100());
        }

        var created = await RunScriptForNewEntitiesAsync(context, script).ConfigureAwait(true);
        // The first Dimension among the created entities provides the value. If the script created
        // only other entities, the result uses the message for no value.
        var dimension = created.OfType<Dimension>().FirstOrDefault();
        // For the third type the value is converted to degrees and rounded to 4 places, so a
        // measurement of π/2 reports 90. The other types round the raw measurement to 6 places.
        var value = dimension == null ? null
            : type == StringTable.GetString13023()
                ? ScriptTools.FormatNumber(Math.Round(dimension.Measurement * 180d / Math.PI, 4)) + StringTable.GetString2126()
                : ScriptTools.FormatNumber(Math.Round(dimension.Measurement, 6));
        return ToolCatalog3.BuildEntityResult(created,
            value == null ? StringTable.GetString13102() : StringTable.GetString13101() + value + StringTable.GetString1922());
    }

    private static async Task<ToolOutcome> AddDimensionChainAsync(ToolContext context)
    {
        // The points are read with a count argument of 2, and the loop below needs at least two
        // points to produce any command.
        var points = context.Args.Points(StringTable.GetString224(), 2);
        var location = context.Args.Point(StringTable.GetString13036());
        var baseline = context.Args.OptionalString(StringTable.GetString2107()) == StringTable.GetString13029();
        var orientation = context.Args.OptionalString(StringTable.GetString2684()) ?? StringTable.GetString13037();
        var style = context.Document.CurrentDimensionStyle;
        // Without an explicit spacing, two dimension-style values are multiplied, with the second
        // raised to at least 1. For example, 10 and 0.5 give 10, while 10 and 2.5 give 25.
        var spacing = context.Args.OptionalDouble(StringTable.GetString2583())
            ?? Convert.ToDouble(style[StringTable.GetString13038()], CultureInfo.InvariantCulture)
               * Math.Max(1d, Convert.ToDouble(style[StringTable.GetString3738()], CultureInfo.InvariantCulture));
        // The default orientation matches neither test and takes the last branch. It shares its
        // command with the first orientation but uses a different suffix, and the middle
        // orientation uses another command with no suffix.
        var (command, suffix) = orientation == StringTable.GetString13039()
            ? (StringTable.GetString13041(), StringTable.GetString13042())
            : orientation == StringTable.GetString13040()
                ? (StringTable.GetString13043(), string.Empty)
                : (StringTable.GetString13041(), StringTable.GetString13044());
        // Baseline offsets step along X for the first orientation and along Y otherwise, toward
        // the side of the location relative to the first point. A zero difference steps in the
        // positive direction. For example, a location Y of 5 against a first point Y of 10 stacks
        // the lines downward.
        var direction = orientation == StringTable.GetString13039()
            ? new Vector3d(Math.Sign(location.X - points[0].X) != 0 ? Math.Sign(location.X - points[0].X) : 1, 0d, 0d)
            : new Vector3d(0d, Math.Sign(location.Y - points[0].Y) != 0 ? Math.Sign(location.Y - points[0].Y) : 1, 0d);

        var commands = new List<string>();
        for (var i = 1; i < points.Count; i++)
        {
            // In baseline mode every dimension starts at points[0] and its line moves out by
            // spacing×(i−1). With 3 points and spacing 10, the lines sit at the location and 10
            // units beyond it. In chained mode each pair of neighbouring points shares the one
            // location.
            var from = baseline ? points[0] : points[i - 1];
            var to = points[i];
            var dimensionLine = baseline ? location + direction * (spacing * (i - 1)) : location;
            // Pairs closer than 1e-12 are skipped, so a chain can hold fewer than points−1
            // dimensions. If every pair is skipped, the empty script creates nothing and
            // RunScriptForNewEntitiesAsync throws.
            if ((to - from).Length < 1e-12) continue;
            commands.Add(command + StringTable.GetString194() + FormatPoint(from)
                + StringTable.GetString194() + FormatPoint(to)
                + StringTable.GetString194() + suffix + FormatPoint(dimensionLine));
        }

        // All dimension commands are joined into one script, so a single run produces the whole
        // chain.
        var created = await RunScriptForNewEntitiesAsync(context, string.Join(StringTable.GetString194(), commands)).ConfigureAwait(true);
        var dimensions = created.OfType<Dimension>().ToList();
        var message = $"{dimensions.Count}{StringTable.GetString13045()}{(baseline ? StringTable.GetString13031() : StringTable.GetString13030())}{StringTable.GetString165()}";
        // The text of the standard entity result is parsed back into a JsonObject so that the
        // measurements array can be added to it.
        var result = (JsonObject)JsonNode.Parse(ToolCatalog3.BuildEntityResult(created, message).Text)!;
        // The measurements follow the order of the created Dimension list and are rounded to 4
        // decimals.
        result[StringTable.GetString2573()] = new JsonArray(dimensions.Select(dimension => JsonValue.Create(Math.Round(dimension.Measurement, 4))).ToArray());
        return ToolOutcome.Json(result);
    }

    private static async Task<ToolOutcome> AddPointsTextAsync(ToolContext context)
    {
        var points = context.Args.Points(StringTable.GetString224(), 2);
        // Two or three points are accepted, and more than three are rejected.
        if (points.Count > 3) throw new ToolArgumentException(StringTable.GetString13090());
        // One fixed string is removed everywhere, the text is split on newline characters, and
        // empty lines are dropped. For example, "A\n\nB" gives two lines.
        var lines = context.Args.String(StringTable.GetString228())
            .Replace(StringTable.GetString141(), string.Empty, StringComparison.Ordinal)
            .Split('\n')
            .Where(line => line.Length > 0)
            .ToList();
        // Text that is empty after this cleanup is rejected, since the script needs at least one
        // line.
        if (lines.Count == 0) throw new ToolArgumentException(StringTable.GetString13091());
        // With only two points an extra separator is added after them. Each text line is then
        // followed by a separator, and the trailing separator ends the text input.
        var script = StringTable.GetString13092()
            + string.Join(StringTable.GetString194(), points.Select(FormatPoint))
            + (points.Count < 3 ? StringTable.GetString194() : string.Empty)
            + StringTable.GetString5990()
            + string.Join(StringTable.GetString194(), lines)
            + StringTable.GetString194();
        var created = await RunScriptForNewEntitiesAsync(context, script).ConfigureAwait(true);
        return ToolCatalog3.BuildEntityResult(created, StringTable.GetString13093());
    }

    /// <summary>Drawing units per paper unit for the given scale denominator, or 1 in a paper layout.</summary>
    private static double ResolveDrawingScale(ToolContext context, double? scale)
    {
        // In a paper layout with no active viewport, sizes are already in paper units, so the
        // scale is 1.
        if (context.Document.ActiveLayout != null && context.Document.ActiveViewport == null)
            return 1d;
        double denominator;
        if (scale.HasValue)
        {
            denominator = scale.Value;
        }
        else
        {
            var stored = ProjectScale.Stored(context.Document);
            // A stored project scale is used only when it is positive, and otherwise the
            // denominator falls back to 100.
            denominator = stored > 0 ? stored : 100;
        }
        // The denominator is multiplied by the document's paper scale. For example, 100 with a
        // paper scale of 1 gives 100 drawing units per paper unit.
        return denominator * AnnotationExport.GetPaperScale(context.Document);
    }

    private static Task<ToolOutcome> DrawTable(ToolContext context)
    {
        // A non-array rows value or row throws. A null cell becomes an empty string, and any other
        // cell is converted with ToString.
        var rows = (context.Args.Raw[StringTable.GetString1072()] as JsonArray ?? throw new ToolArgumentException(StringTable.GetString1073()))
            .Select(row => (row as JsonArray ?? throw new ToolArgumentException(StringTable.GetString13035()))
                .Select(cell => cell?.ToString() ?? string.Empty)
                .ToList())
            .ToList();
        // A table with no rows, or with only empty rows, is rejected. The Count check comes first,
        // which keeps Max from running on an empty list.
        if (rows.Count == 0 || rows.Max(row => row.Count) == 0)
            throw new ToolArgumentException(StringTable.GetString1074());
        var document = context.Document;
        var scale = ResolveDrawingScale(context, context.Args.OptionalDouble(StringTable.GetString1075()));
        // The text height defaults to 2 paper units and is scaled, so a scale of 100 gives a
        // drawing height of 200.
        var textHeight = context.Args.Double(StringTable.GetString1076(), 2d) * scale;
        var columnCount = rows.Max(row => row.Count);
        var session = context.Session(new ScriptEditorUi());
        var measurer = session.TextMeasurer;
        var textStyle = document.TextStyles[document.Settings.CurrentTextStyleName];
        var widthsNode = context.Args.Raw[StringTable.GetString1077()] as JsonArray;
        // Explicit widths are used only when their count equals the column count, and they are
        // scaled. With 3 columns but 2 widths, all columns are measured instead.
        var widths = widthsNode != null && widthsNode.Count == columnCount
            ? widthsNode.Select(width => width!.GetValue<double>() * scale).ToArray()
            : Enumerable.Range(0, columnCount).Select(MeasureColumn).ToArray();
        // The row height is 2.2 times the text height, which leaves room around each centered line
        // of text.
        var rowHeight = textHeight * 2.2;
        var origin = context.Args.Point(StringTable.GetString226());
        var top = origin.Y;

        // The transaction and the entity defaults both stay open until the method returns, and the
        // transaction is committed before that.
        using var transaction = document.StartTransaction(context.UndoName);
        using var defaults = session.UseEntityDefaults();
        var created = new List<Entity>();
        var totalWidth = widths.Sum();
        var title = context.Args.OptionalString(StringTable.GetString1078());
        // A non-empty title takes one row above the grid at 1.25 times the text height, centered
        // over the total width. Top then moves down so the grid starts below it.
        if (!string.IsNullOrEmpty(title))
        {
            AddText(title, new Vector3d(origin.X + totalWidth / 2d, top - rowHeight / 2d, 0d), textHeight * 1.25, TextHorizontalAlignment.Center);
            top -= rowHeight;
        }

        // Drawing rows.Count+1 horizontal lines closes the grid at the top and bottom.
        for (var row = 0; row <= rows.Count; row++)
            AddEntity(new Line(document.CurrentLayer, new Vector3d(origin.X, top - row * rowHeight, 0d), new Vector3d(origin.X + totalWidth, top - row * rowHeight, 0d)));

        var x = origin.X;
        for (var column = 0; column <= columnCount; column++)
        {
            AddEntity(new Line(document.CurrentLayer, new Vector3d(x, top, 0d), new Vector3d(x, top - rows.Count * rowHeight, 0d)));
            // After the last of the columnCount+1 vertical lines nothing is added, because widths
            // has only columnCount entries.
            x += column < columnCount ? widths[column] : 0d;
        }

        for (var row = 0; row < rows.Count; row++)
        {
            var cellX = origin.X;
            for (var column = 0; column < columnCount; column++)
            {
                // Rows shorter than the widest row leave their trailing cells blank, and empty
                // strings produce no Text entity.
                if (column < rows[row].Count && rows[row][column].Length > 0)
                {
                    var position = new Vector3d(cellX + widths[column] / 2d, top - row * rowHeight - rowHeight / 2d, 0d);
                    AddText(rows[row][column], position, textHeight, TextHorizontalAlignment.Center);
                }
                cellX += widths[column];
            }
        }

        transaction.Commit();
        return Task.FromResult(ToolCatalog3.BuildEntityResult(created,
            $"{StringTable.GetString1079()}{rows.Count}{StringTable.GetString1080()}{columnCount}{StringTable.GetString1081()}"));

        // A column's width is its widest cell text plus 1.6 text heights of padding, and rows
        // without that column count as 0. For example, a widest text of 30 at height 2 gives 33.2.
        double MeasureColumn(int column) =>
            rows.Max(row => column < row.Count ? measurer.MeasureWidth(row[column], textStyle, textHeight, 1d) : 0d) + 1.6 * textHeight;

        // Properties are applied before the entity is added to the transaction. The entity is also
        // collected for the result.
        Entity AddEntity(Entity entity)
        {
            ToolCatalog3.ApplyEntityProperties(context, transaction, entity);
            transaction.Add(entity, null);
            created.Add(entity);
            return entity;
        }

        // The alignment point is set to the requested position with middle vertical alignment. The
        // insert point is then recomputed from the measured text so the text appears centered
        // there.
        Text AddText(string value, Vector3d position, double height, TextHorizontalAlignment alignment)
        {
            var text = new Text(document.CurrentLayer, value, position, height)
            {
                HorizontalAlignment = alignment,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = position,
                Style = textStyle
            };
            text.UpdateInsertPointFromAlignment(measurer);
            AddEntity(text);
            return text;
        }
    }

    private static Task<ToolOutcome> ReplaceText(ToolContext context)
    {
        var search = context.Args.String(StringTable.GetString1082());
        // An empty search string is rejected: it would match every text, and string.Replace does
        // not accept an empty old value.
        if (search.Length == 0)
            throw new ToolArgumentException(StringTable.GetString1083());
        var replacement = context.Args.String(StringTable.GetString1084());
        // Matching ignores case unless the flag is true, in which case it is ordinal and
        // case-sensitive.
        var comparison = context.Args.Bool(StringTable.GetString1085(), false) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // An explicit entity list is capped at the per-call limit. Without one, the whole current
        // space is searched, and the optional layer filter compares names without regard to case.
        IEnumerable<Entity> entities = context.Args.Has(StringTable.GetString244())
            ? context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall)
            : context.Document.CurrentSpace.Entities;
        var layerName = context.Args.OptionalString(StringTable.GetString238());
        if (layerName != null)
            entities = entities.Where(entity => string.Equals(entity.Layer.Name, layerName, StringComparison.OrdinalIgnoreCase));
        var measurer = context.Session(new ScriptEditorUi()).TextMeasurer;

        using var transaction = context.Document.StartTransaction(context.UndoName);
        var count = 0;
        var changed = new List<Entity>();
        // The sequence is copied to a list before any entity is modified.
        foreach (var entity in entities.ToList())
        {
            var modified = false;
            switch (entity)
            {
                case Text text:
                    // A single-line text is re-aligned after the change, because its new length
                    // moves the insert point that goes with its alignment.
                    if (text.Value.Contains(search, comparison))
                    {
                        transaction.Modify(entity, null);
                        text.Value = text.Value.Replace(search, replacement, comparison);
                        text.UpdateInsertPointFromAlignment(measurer);
                        modified = true;
                    }
                    break;
                // Multiline text is replaced without re-alignment.
                case MText mtext:
                    if (mtext.Value.Contains(search, comparison))
                    {
                        transaction.Modify(entity, null);
                        mtext.Value = mtext.Value.Replace(search, replacement, comparison);
                        modified = true;
                    }
                    break;
                // A block insert is registered with the transaction once. Then every attribute
                // that matches is replaced and re-aligned.
                case Insert insert:
                    if (insert.Attributes.Any(attribute => attribute.Value.Contains(search, comparison)))
                    {
                        transaction.Modify(entity, null);
                        foreach (var attribute in insert.Attributes.Where(attribute => attribute.Value.Contains(search, comparison)))
                        {
                            attribute.Value = attribute.Value.Replace(search, replacement, comparison);
                            attribute.UpdateInsertPointFromAlignment(measurer);
                        }
                        modified = true;
                    }
                    break;
            }
            // The count is of changed entities, not occurrences, so an insert with three changed
            // attributes counts once.
            if (modified)
            {
                count++;
                changed.Add(entity);
            }
        }
        transaction.Commit();

        // When nothing matched, the message quotes the search string instead of giving a count.
        var message = count != 0
            ? $"{count}{StringTable.GetString1086()}{search}{StringTable.GetString1087()}{replacement}{StringTable.GetString199()}"
            : StringTable.GetString103() + search + StringTable.GetString1088();
        var result = new JsonObject
        {
            [StringTable.GetString181()] = message,
            [StringTable.GetString244()] = new JsonArray(changed.Take(100).Select(entity => JsonValue.Create(JsonExtensions.ToInvariantString(entity.Handle))).ToArray())
        };
        return Task.FromResult(ToolOutcome.Json(result));
    }

    private static Task<ToolOutcome> DrawScaleBar(ToolContext context)
    {
        var scale = context.Args.Double(StringTable.GetString1075(), 0d);
        // The scale defaults to 0, so a missing, zero or negative scale is rejected here.
        if (scale <= 0d)
            throw new ToolArgumentException(StringTable.GetString1089());
        var document = context.Document;
        var drawingScale = ResolveDrawingScale(context, scale);
        var paperScale = AnnotationExport.GetPaperScale(document);
        // The default segment length is a rounded value of 20×scale×paperScale. For example, scale
        // 100 and paper scale 1 give 2000, which rounds to 2000.
        var segmentLength = context.Args.OptionalDouble(StringTable.GetString1090()) ?? RoundToNiceNumber(20d * scale * paperScale);
        // In model space drawingScale equals scale×paperScale, so the width equals the segment
        // length. In a paper layout without a viewport drawingScale is 1, so 2000 at scale 100 and
        // paper scale 1 becomes 20 units.
        var segmentWidth = segmentLength / (scale * paperScale) * drawingScale;
        var barHeight = 2d * drawingScale;
        var origin = context.Args.Point(StringTable.GetString226());
        var session = context.Session(new ScriptEditorUi());
        var measurer = session.TextMeasurer;
        var textStyle = document.TextStyles[document.Settings.CurrentTextStyleName];

        using var transaction = document.StartTransaction(context.UndoName);
        var created = new List<Entity>();
        // The bar has four segments, each with a closed outline. Segments 0 and 2 also get a solid
        // hatch, which gives the alternating pattern. Each segment's left edge is labelled with
        // the running length 0, L, 2L or 3L below the bar.
        for (var segment = 0; segment < 4; segment++)
        {
            var x = origin.X + segment * segmentWidth;
            var outline = new Polyline(document.CurrentLayer, PolylineKind.Lightweight) { IsClosed = true };
            outline.Vertices.AddRange([
                new PolylineVertex(new Vector3d(x, origin.Y, 0d), 0d, 0d, 0d),
                new PolylineVertex(new Vector3d(x + segmentWidth, origin.Y, 0d), 0d, 0d, 0d),
                new PolylineVertex(new Vector3d(x + segmentWidth, origin.Y + barHeight, 0d), 0d, 0d, 0d),
                new PolylineVertex(new Vector3d(x, origin.Y + barHeight, 0d), 0d, 0d, 0d)]);
            AddEntity(outline);
            if (segment % 2 == 0)
            {
                var fill = new Hatch(document.CurrentLayer) { IsSolid = true, PatternName = StringTable.GetString1091() };
                fill.SetLoops([
                    CurvePath.FromPoints([
                        new Vector3d(x, origin.Y, 0d),
                        new Vector3d(x + segmentWidth, origin.Y, 0d),
                        new Vector3d(x + segmentWidth, origin.Y + barHeight, 0d),
                        new Vector3d(x, origin.Y + barHeight, 0d)], true)]);
                AddEntity(fill);
            }
            AddText(FormatLength(segmentLength * segment), new Vector3d(x, origin.Y - 2.5 * drawingScale, 0d), 1.8 * drawingScale);
        }
        // The right end is labelled 4L. A suffix is added only when the paper scale lies between
        // 0.0009 and 0.0011.
        AddText(FormatLength(segmentLength * 4d) + (paperScale >= 0.0009 && paperScale <= 0.0011 ? StringTable.GetString1092() : string.Empty),
            new Vector3d(origin.X + 4d * segmentWidth, origin.Y - 2.5 * drawingScale, 0d), 1.8 * drawingScale);
        // The scale caption is centered over the middle of the bar, 3 units times drawingScale
        // above its top.
        AddText(StringTable.GetString1093() + scale.ToString(StringTable.GetString1094(), CultureInfo.InvariantCulture),
            new Vector3d(origin.X + 2d * segmentWidth, origin.Y + barHeight + 3d * drawingScale, 0d), 2.5 * drawingScale);
        transaction.Commit();

        return Task.FromResult(ToolCatalog3.BuildEntityResult(created,
            $"{StringTable.GetString1095()}{scale.ToString(StringTable.GetString1094(), CultureInfo.InvariantCulture)}{StringTable.GetString1096()}{FormatLength(segmentLength)}{StringTable.GetString165()}"));

        Entity AddEntity(Entity entity)
        {
            ToolCatalog3.ApplyEntityProperties(context, transaction, entity);
            transaction.Add(entity, null);
            created.Add(entity);
            return entity;
        }

        void AddText(string value, Vector3d position, double height)
        {
            var text = new Text(document.CurrentLayer, value, position, height)
            {
                HorizontalAlignment = TextHorizontalAlignment.Center,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = position,
                Style = textStyle
            };
            text.UpdateInsertPointFromAlignment(measurer);
            AddEntity(text);
        }
    }

    /// <summary>
    /// Lengths are formatted with one fixed format string and one named culture, so labels do not
    /// depend on the user's culture.
    /// </summary>
    private static string FormatLength(double value)
    {
        return value.ToString(StringTable.GetString1094(), CultureInfo.GetCultureInfo(StringTable.GetString1097()));
    }

    /// <summary>Rounds to 1, 2, 5 or 10 times a power of ten.</summary>
    private static double RoundToNiceNumber(double value)
    {
        // Max keeps zero or negative input out of Log10, and such input gets a magnitude of 1e-12.
        // For example, 4200 has a magnitude of 1000 and normalizes to 4.2.
        var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(Math.Max(value, 1e-12))));
        var normalized = value / magnitude;
        // The cut-offs 1.5, 3.5 and 7.5 pick the nearest step. So 4.2 becomes 5, giving 5000,
        // while 8000 normalizes to 8 and becomes 10000.
        return (normalized < 1.5 ? 1 : normalized < 3.5 ? 2 : normalized < 7.5 ? 5 : 10) * magnitude;
    }
}
