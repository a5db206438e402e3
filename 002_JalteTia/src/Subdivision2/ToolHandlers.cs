/*
 * Defines a set of drawing-edit tools for an assistant tool catalog, each pairing a JSON input
 * schema, an async handler and a lambda that builds the undo name from the call's arguments. Some
 * handlers turn resolved entities and points into a command script and run it through ScriptTools.
 * They then find what the script created by comparing the current space before and after the run.
 * The other handlers edit the document directly inside a Transaction that is committed only after
 * every check and change has succeeded. Shared helpers resolve handles through ToolArgs, choose a
 * point on a curve when none is given, and build the shared entity-result payload through
 * ToolCatalog3.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// Holds no state of its own: every handler reads the document, arguments, limits and undo name
/// from the ToolContext it is given.
/// </summary>
internal static class ToolHandlers
{
    /// <summary>
    /// Schema for one entity-plus-point entry. The handle is required and the point is optional,
    /// because ParseEntityPoint falls back to a point chosen by ResolvePointOnCurve when the point
    /// is missing.
    /// </summary>
    private static JsonObject EntityPointSchema(string description) => SchemaHelpers.BuildObject(
    [
        (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.HandleDescription()), true),
        (StringTable.PointKey(), SchemaHelpers.PointSchema(StringTable.PointDescription()), false),
    ]);

    /// <summary>
    /// Array schema whose items are entity-point entries; EntityPointsAsync reads this shape.
    /// </summary>
    private static JsonObject EntityPointArraySchema(string description) => new JsonObject
    {
        [StringTable.GetString991()] = StringTable.GetString1001(),
        [StringTable.GetString1003()] = EntityPointSchema(StringTable.NoDescription()),
        [StringTable.GetString1000()] = description,
    };

    /// <summary>
    /// Yields the definitions lazily in a fixed order. Each undo lambda is evaluated against the
    /// call's arguments, so the undo label can name the chosen mode, count or order.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The mode selects which of two scripts EntityPointsAsync runs. Boundary entities are
        // optional; when they are absent the script gets an empty boundary section.
        yield return new ToolDefinition(StringTable.EntityPointsToolName(), StringTable.EntityPointsTitle(), StringTable.EntityPointsDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.ModeKey(), SchemaHelpers.EnumProperty(StringTable.NoDescription(), [StringTable.EntityPointsFirstMode(), StringTable.EntityPointsSecondMode()]), true),
                (StringTable.EntityPointsKey(), EntityPointArraySchema(StringTable.EntityPointsArgDescription()), true),
                (StringTable.BoundaryEntitiesKey(), SchemaHelpers.ObjectArraySchema(StringTable.BoundaryEntitiesDescription()), false),
            ]),
            ToolKind.Write, EntityPointsAsync,
            args => args.String(StringTable.ModeKey()) == StringTable.EntityPointsSecondMode() ? StringTable.EntityPointsSecondUndo() : StringTable.EntityPointsFirstUndo());

        // When the target key is present, DimensionAsync returns before reading the two
        // entity-point entries, so in that case the entries need not be supplied.
        yield return new ToolDefinition(StringTable.DimensionToolName(), StringTable.DimensionTitle(), StringTable.DimensionDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.ModeKey(), SchemaHelpers.EnumProperty(StringTable.NoDescription(), [StringTable.DimensionFirstMode(), StringTable.DimensionSecondMode()]), true),
                (StringTable.FirstEntityPointKey(), EntityPointSchema(StringTable.NoDescription()), false),
                (StringTable.SecondEntityPointKey(), EntityPointSchema(StringTable.NoDescription()), false),
                (StringTable.DimensionTargetKey(), SchemaHelpers.ObjectProperty(StringTable.DimensionTargetDescription()), false),
                (StringTable.GetString218(), SchemaHelpers.StringProperty(StringTable.DimensionDistanceDescription()), false),
                (StringTable.FirstDistanceKey(), SchemaHelpers.StringProperty(StringTable.FirstDistanceDescription()), false),
                (StringTable.SecondDistanceKey(), SchemaHelpers.StringProperty(StringTable.SecondDistanceDescription()), false),
            ]),
            ToolKind.Write, DimensionAsync,
            args => args.String(StringTable.ModeKey()) == StringTable.DimensionSecondMode() ? StringTable.DimensionSecondUndo() : StringTable.DimensionFirstUndo());

        // The undo label checks only whether the second-point key is present, which is the same
        // test PointCommandAsync uses to build its script.
        yield return new ToolDefinition(StringTable.PointCommandToolName(), StringTable.PointCommandTitle(), StringTable.PointCommandDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.NoDescription()), true),
                (StringTable.FirstPointKey(), SchemaHelpers.PointSchema(StringTable.FirstPointDescription()), true),
                (StringTable.SecondPointKey(), SchemaHelpers.PointSchema(StringTable.SecondPointDescription()), false),
            ]),
            ToolKind.Write, PointCommandAsync,
            args => args.Has(StringTable.SecondPointKey()) ? StringTable.PointCommandDoubleUndo() : StringTable.PointCommandSingleUndo());

        // Join needs at least two entities; JoinAsync enforces this because the schema only marks
        // the array as required.
        yield return new ToolDefinition(StringTable.JoinToolName(), StringTable.JoinTitle(), StringTable.JoinDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true),
            ]),
            ToolKind.Write, JoinAsync, args => StringTable.JoinUndo());

        // Explode runs directly on the document rather than through a script.
        yield return new ToolDefinition(StringTable.ExplodeToolName(), StringTable.ExplodeTitle(), StringTable.ExplodeDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true),
            ]),
            ToolKind.Write, ExplodeAsync, args => StringTable.ExplodeTitle());

        // Rectangular arrays read rows, columns and the two spacings; polar arrays read the
        // center, count and fill angle. ArrayAsync ignores the keys that belong to the other kind.
        yield return new ToolDefinition(StringTable.GetString1001(), StringTable.ArrayTitle(), StringTable.ArrayDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.ArrayKindKey(), SchemaHelpers.EnumProperty(StringTable.NoDescription(), [StringTable.RectangularArrayKind(), StringTable.PolarArrayKind()]), true),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true),
                (StringTable.RowsKey(), SchemaHelpers.NumberProperty(StringTable.NoDescription()), false),
                (StringTable.ColumnsKey(), SchemaHelpers.NumberProperty(StringTable.NoDescription()), false),
                (StringTable.RowSpacingKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
                (StringTable.ColumnSpacingKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
                (StringTable.GetString216(), SchemaHelpers.PointSchema(StringTable.PolarArrayKind()), false),
                (StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.ArrayCountDescription()), false),
                (StringTable.FillAngleKey(), SchemaHelpers.StringProperty(StringTable.FillAngleDescription()), false),
            ]),
            ToolKind.Write, ArrayAsync,
            args => StringTable.ArrayUndoPrefix() + (args.String(StringTable.ArrayKindKey()) == StringTable.PolarArrayKind() ? StringTable.PolarArrayKind() : StringTable.RectangularArrayLabel()));

        // Both the window and the destination are required and are passed straight into the
        // script.
        yield return new ToolDefinition(StringTable.WindowCommandToolName(), StringTable.WindowCommandTitle(), StringTable.WindowCommandDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.WindowKey(), SchemaHelpers.WindowSchema(StringTable.WindowDescription()), true),
                (StringTable.DestinationKey(), SchemaHelpers.PointSchema(StringTable.DestinationDescription()), true),
            ]),
            ToolKind.Write, WindowCommandAsync, args => StringTable.WindowCommandTitle());

        // Either endpoint may be omitted; SetLineEndpoints keeps the existing endpoint when its
        // key is absent.
        yield return new ToolDefinition(StringTable.SetEndpointsToolName(), StringTable.SetEndpointsTitle(), StringTable.SetEndpointsDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.LineHandleDescription()), true),
                (StringTable.StartPointKey(), SchemaHelpers.PointSchema(StringTable.StartPointDescription()), false),
                (StringTable.EndPointKey(), SchemaHelpers.PointSchema(StringTable.EndPointDescription()), false),
            ]),
            ToolKind.Write, SetLineEndpoints, args => StringTable.SetEndpointsTitle());

        // When more than one of new length, percent and delta is given, ResolveNewLength decides
        // which one wins.
        yield return new ToolDefinition(StringTable.ExtendToolName(), StringTable.ExtendTitle(), StringTable.ExtendDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.NoDescription()), true),
                (StringTable.PointKey(), SchemaHelpers.PointSchema(StringTable.ExtendPointDescription()), true),
                (StringTable.DeltaKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
                (StringTable.NewLengthKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
                (StringTable.PercentKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
            ]),
            ToolKind.Write, Extend, args => StringTable.ExtendTitle());

        // Takes the first two source points and the first two target points; the optional boolean
        // turns on uniform scaling in AlignTransform.
        yield return new ToolDefinition(StringTable.GetString268(), StringTable.AlignTitle(), StringTable.AlignDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true),
                (StringTable.SourceKey(), SchemaHelpers.PointArraySchema(StringTable.SourcePointsDescription()), true),
                (StringTable.GetString252(), SchemaHelpers.PointArraySchema(StringTable.TargetPointsDescription()), true),
                (StringTable.GetString236(), SchemaHelpers.BooleanProperty(StringTable.NoDescription()), false),
            ]),
            ToolKind.Write, AlignTransform, args => StringTable.AlignTitle());

        // Built as a list, instead of inline like the other schemas, so that the shared Common
        // properties can be appended before the array is passed to BuildObject.
        List<(string, JsonObject, bool)> divideProperties =
        [
            (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.NoDescription()), true),
            (StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.NoDescription()), false),
            (StringTable.SpacingKey(), SchemaHelpers.StringProperty(StringTable.NoDescription()), false),
            (StringTable.BlockKey(), SchemaHelpers.ObjectProperty(StringTable.BlockDescription()), false),
        ];
        // Common adds the entity-property arguments that ToolCatalog3.ApplyEntityProperties later
        // applies to each marker.
        divideProperties.AddRange(SchemaHelpers.Common);
        // The undo label includes the division count only when the count key is present; a
        // spacing-only call gets the plain label.
        yield return new ToolDefinition(StringTable.DivideToolName(), StringTable.DivideTitle(), StringTable.DivideDescription(),
            SchemaHelpers.BuildObject(divideProperties.ToArray()),
            ToolKind.Write, Divide,
            args => args.Has(StringTable.GetString176()) ? $"{StringTable.DivideUndoPrefix()}{args.Int(StringTable.GetString176(), 0)}" : StringTable.DivideUndo());

        // The spread of Common places the shared property arguments after the point and the gap
        // tolerance.
        yield return new ToolDefinition(StringTable.HatchBoundaryToolName(), StringTable.HatchBoundaryTitle(), StringTable.HatchBoundaryDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.PointKey(), SchemaHelpers.PointSchema(StringTable.HatchPointDescription()), true),
                (StringTable.GapToleranceKey(), SchemaHelpers.StringProperty(StringTable.GapToleranceDescription()), false),
                .. SchemaHelpers.Common,
            ]),
            ToolKind.Write, HatchBoundaryOutline, args => StringTable.HatchBoundaryTitle());

        // Match copies properties from one source entity onto the target list.
        yield return new ToolDefinition(StringTable.MatchToolName(), StringTable.MatchTitle(), StringTable.MatchDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.SourceKey(), SchemaHelpers.ObjectProperty(StringTable.NoDescription()), true),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.MatchTargetsDescription()), true),
            ]),
            ToolKind.Write, MatchProperties, args => StringTable.MatchTitle());

        // The above and below orders also need the reference entities; DrawOrder rejects those
        // orders when the references are missing.
        yield return new ToolDefinition(StringTable.DrawOrderToolName(), StringTable.DrawOrderTitle(), StringTable.DrawOrderDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true),
                (StringTable.OrderKey(), SchemaHelpers.EnumProperty(StringTable.NoDescription(), [StringTable.DrawOrderFront(), StringTable.DrawOrderBack(), StringTable.DrawOrderAbove(), StringTable.DrawOrderBelow()]), true),
                (StringTable.ReferenceEntitiesKey(), SchemaHelpers.ObjectArraySchema(StringTable.ReferenceEntitiesDescription()), false),
            ]),
            ToolKind.Write, DrawOrder, args => StringTable.DrawOrderUndoPrefix() + args.String(StringTable.OrderKey()));

        // A single tool covers creating, deleting and listing named groups, selected by the mode.
        yield return new ToolDefinition(StringTable.GroupsToolName(), StringTable.GroupsTitle(), StringTable.GroupsDescription(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.ModeKey(), SchemaHelpers.EnumProperty(StringTable.NoDescription(), [StringTable.GroupCreateAction(), StringTable.GroupDeleteAction(), StringTable.GroupListAction()]), true),
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.NoDescription()), false),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), false),
            ]),
            ToolKind.Write, Groups, args => StringTable.GroupsUndoPrefix() + args.String(StringTable.ModeKey()))
        {
            // A list call is flagged as a dry run, since Groups returns the listing without
            // opening a transaction or changing the document.
            DryRun = args => args.OptionalString(StringTable.ModeKey()) == StringTable.GroupListAction()
        };
    }

    /// <summary>
    /// Wraps the single handle in a one-element JSON array, so it goes through the same
    /// ToolArgs.Entities lookup and error reporting as list arguments, with a limit of one; the
    /// only element is returned.
    /// </summary>
    private static Entity ResolveEntity(ToolContext context, string handle)
    {
        JsonObject args = new JsonObject
        {
            [StringTable.GetString63()] = new JsonArray((JsonNode)handle)
        };
        return new ToolArgs(args).Entities(context.Document, StringTable.GetString63(), 1)[0];
    }

    /// <summary>
    /// Chooses a point on or for an entity. For anything PlanarCurve can represent, a missing point
    /// becomes the curve point at half the parameter range. A given point becomes the curve point
    /// at the parameter ParamOf returns for it. Non-curve entities require an explicit point, which
    /// is returned unchanged.
    /// </summary>
    internal static Vector3d ResolvePointOnCurve(Entity entity, Vector3d? near)
    {
        // A null result means the entity is not a supported planar curve, which moves control to
        // the explicit-point branch.
        PlanarCurve curve = PlanarCurve.From(entity);
        if (curve != null)
        {
            if (!near.HasValue)
            {
                // The midpoint is taken in parameter space: a three-segment curve gives parameter
                // 1.5, the middle of the second segment, which is not the half-length point when
                // segments differ in length.
                return curve.PointAt(curve.Count / 2d);
            }
            // Replaces the supplied point with the curve point at its parameter, so a slightly
            // off-curve pick still yields a point on the curve.
            return curve.PointAt(curve.ParamOf(near.Value));
        }

        // Without a curve there is no way to choose a default point, so the caller must give one.
        if (!near.HasValue)
        {
            // The message embeds the entity's handle in invariant form so that the caller can tell
            // which entry failed.
            throw new ToolArgumentException(StringTable.PointRequiredPrefix() + JsonExtensions.ToInvariantString(entity.Handle) + StringTable.PointRequiredSuffix());
        }
        // Returned as given, including its Z value.
        return near.Value;
    }

    /// <summary>
    /// Parses one entity-point entry into its entity and a resolved point. The argName is used only
    /// in the error message.
    /// </summary>
    private static (Entity, Vector3d) ParseEntityPoint(ToolContext context, JsonNode node, string argName)
    {
        // Rejects any entry that is not an object or whose handle is not a JSON string, before any
        // document lookup happens.
        if (node is not JsonObject entry || entry[StringTable.GetString1046()] is not JsonValue handleValue || !handleValue.TryGetValue<string>(out string handle))
        {
            throw new ToolArgumentException(StringTable.GetString103() + argName + StringTable.EntryHandleMissingSuffix());
        }

        // An unknown handle fails inside ResolveEntity before the point is read.
        Entity entity = ResolveEntity(context, handle);
        // Only the first two coordinates are read and Z is fixed at 0. An array with fewer than
        // two numbers is treated as no point, so the entity falls back to its curve midpoint.
        Vector3d? point = entry[StringTable.PointKey()] is JsonArray coords && coords.Count >= 2
            ? new Vector3d(coords[0].GetValue<double>(), coords[1].GetValue<double>(), 0d)
            : null;
        // Every returned point goes through ResolvePointOnCurve, so curve entities always yield an
        // on-curve point.
        return (entity, ResolvePointOnCurve(entity, point));
    }

    /// <summary>
    /// Formats a point as the script expects it: a fixed prefix followed by the vector text from
    /// ScriptTools.
    /// </summary>
    private static string FormatPoint(Vector3d point)
    {
        return StringTable.ScriptPointPrefix() + ScriptTools.FormatVector(point);
    }

    /// <summary>
    /// Runs a command script and reports the entities it added. Before the run it takes a snapshot
    /// of the current space. Afterwards, any entity absent from the snapshot counts as created;
    /// entities the script erased or modified do not appear. A refusal, an incomplete run or a
    /// timeout becomes a ToolArgumentException.
    /// </summary>
    private static async Task<(int, List<Entity>)> RunScriptForNewEntitiesAsync(ToolContext context, string script, IReadOnlyList<Entity> pickFirst = null)
    {
        Document document = context.Document;
        // Uses reference equality so that membership means the same object, whatever equality the
        // entity type defines.
        HashSet<Entity> existing = new HashSet<Entity>(document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);

        // ConfigureAwait(true) resumes on the captured context, so the document is read after the
        // run in the same context as before it.
        ScriptRunResult result = await ScriptTools.RunScriptAsync(context, script, pickFirst, null).ConfigureAwait(true);

        if (result.Refused is { } refusal)
        {
            // The refusal's guidance text is passed on as the tool error.
            throw new ToolArgumentException(refusal.Guidance);
        }

        if (result.Incomplete || result.TimedOut)
        {
            // Only the last six transcript lines are included, enough to show where the script
            // stopped without returning the whole transcript.
            throw new ToolArgumentException(StringTable.ScriptIncompletePrefix() + ScriptTools.LastLines(result.Transcript, 6));
        }

        // Scans the whole current space after the run; the cost grows with drawing size, not with
        // the number of new entities.
        List<Entity> created = document.CurrentSpace.Entities.Where(e => !existing.Contains(e)).ToList();
        // The count always equals the list's count; callers in this file use only the list.
        return (created.Count, created);
    }

    /// <summary>
    /// Forwards to ToolCatalog3.BuildEntityResult, which takes its arguments in the reverse order.
    /// </summary>
    private static ToolOutcome EntityResult(string message, IEnumerable<Entity> entities)
    {
        return ToolCatalog3.BuildEntityResult(entities, message);
    }

    /// <summary>
    /// Builds a script of the form: command line, one point per boundary entity, a blank line, one
    /// point per target, and a blank line. It counts success as new entities, plus targets that are
    /// no longer in the current space after the run.
    /// </summary>
    private static async Task<ToolOutcome> EntityPointsAsync(ToolContext context)
    {
        // Any mode value other than the second mode's value is treated as the first mode.
        bool secondMode = context.Args.String(StringTable.ModeKey()) == StringTable.EntityPointsSecondMode();
        // The raw node is read so that each entry keeps both its handle and its point.
        JsonArray picks = context.Args.Raw[StringTable.EntityPointsKey()] as JsonArray ?? throw new ToolArgumentException(StringTable.EntityPointsMissing());
        // Every entry is parsed, and every handle is resolved, before the script is built, so one
        // bad entry fails the call with nothing run.
        List<(Entity, Vector3d)> targets = picks.Select(node => ParseEntityPoint(context, node, StringTable.EntityPointsKey())).ToList();
        // Boundary entities are limited by MaxEntitiesPerCall; targets are not passed through that
        // limit here.
        List<Entity> boundaries = context.Args.Has(StringTable.BoundaryEntitiesKey())
            ? context.Args.Entities(context.Document, StringTable.BoundaryEntitiesKey(), context.Limits.MaxEntitiesPerCall)
            : new List<Entity>();

        List<string> lines = new List<string> { secondMode ? StringTable.EntityPointsSecondScript() : StringTable.EntityPointsFirstScript() };
        // Boundaries have no pick point, so each one uses its curve midpoint from
        // ResolvePointOnCurve; a boundary that is not a curve throws there.
        lines.AddRange(boundaries.Select(e => FormatPoint(ResolvePointOnCurve(e, null))));
        // This blank line ends the boundary section of the script, even when that section is
        // empty.
        lines.Add(string.Empty);
        // Targets use the points resolved by ParseEntityPoint.
        lines.AddRange(targets.Select(t => FormatPoint(t.Item2)));
        // This final blank line ends the target section of the script.
        lines.Add(string.Empty);

        // Captured before the script runs, so that targets the script removes can be counted
        // afterwards by checking the current space again.
        List<(Entity, bool)> presence = targets.Select(t => (t.Item1, context.Document.CurrentSpace.Entities.Contains(t.Item1))).ToList();

        // The lines are joined with the script separator from StringTable.
        var (_, created) = await RunScriptForNewEntitiesAsync(context, string.Join(StringTable.GetString194(), lines)).ConfigureAwait(true);

        // Example: no new entities and two targets gone gives 2 and a success message, while 0 in
        // total gives the warning.
        int changed = created.Count + presence.Count(x => !context.Document.CurrentSpace.Entities.Contains(x.Item1));
        if (changed != 0 || created.Count != 0)
        {
            // The message reports the number of targets requested, not the number changed; the
            // entity list holds only the created entities.
            return EntityResult($"{targets.Count}{StringTable.EntityPointsResultInfix()}{(secondMode ? StringTable.EntityPointsSecondResult() : StringTable.EntityPointsFirstResult())}{StringTable.GetString165()}", created);
        }

        // Nothing created and no target removed is reported as a warning with a hint, not as an
        // error.
        return ToolOutcome.Warning(secondMode ? StringTable.EntityPointsSecondNothing() : StringTable.EntityPointsFirstNothing(), StringTable.EntityPointsNothingHint());
    }

    /// <summary>
    /// Always runs a setup script that sets the distance value or values first, then runs the
    /// dimension command itself. The command works either on one target entity or on two
    /// entity-point entries.
    /// </summary>
    private static async Task<ToolOutcome> DimensionAsync(ToolContext context)
    {
        bool secondMode = context.Args.String(StringTable.ModeKey()) == StringTable.DimensionSecondMode();
        // The same command string starts both the setup script and the command script.
        string command = secondMode ? StringTable.DimensionSecondCommand() : StringTable.DimensionFirstCommand();

        // The first mode sets a single distance. The second mode sets two, and the second defaults
        // to the first: a first distance of 5 with no second distance gives 5 and 5. Missing
        // distances default to 0.
        string setup = !secondMode
            ? command + StringTable.DimensionFirstSetting() + ScriptTools.FormatNumber(context.Args.Double(StringTable.GetString218(), 0d))
            : $"{command}{StringTable.DimensionSecondSetting()}{ScriptTools.FormatNumber(context.Args.Double(StringTable.FirstDistanceKey(), 0d))}{StringTable.GetString194()}{ScriptTools.FormatNumber(context.Args.Double(StringTable.SecondDistanceKey(), context.Args.Double(StringTable.FirstDistanceKey(), 0d)))}";

        // Entities created by the setup run are discarded; only the command run's entities are
        // returned.
        await RunScriptForNewEntitiesAsync(context, setup).ConfigureAwait(true);

        // A target handle takes priority over the entity-point entries, which are then never
        // parsed.
        string target = context.Args.OptionalString(StringTable.DimensionTargetKey());
        if (target != null)
        {
            // The target's point is its curve midpoint, so a target that is not a curve fails in
            // ResolvePointOnCurve.
            Entity entity = ResolveEntity(context, target);
            // The target variant uses a different separator between the command and the point than
            // the two-point variant.
            var (_, targetCreated) = await RunScriptForNewEntitiesAsync(context, command + StringTable.DimensionTargetSeparator() + FormatPoint(ResolvePointOnCurve(entity, null))).ConfigureAwait(true);
            // The message labels the mode; the result lists only the entities from this second
            // run.
            return EntityResult(StringTable.DimensionResultPrefix() + (secondMode ? StringTable.DimensionSecondLabel() : StringTable.DimensionFirstLabel()) + StringTable.GetString165(), targetCreated);
        }

        (Entity, Vector3d) first = ParseEntityPoint(context, context.Args.Raw[StringTable.FirstEntityPointKey()], StringTable.FirstEntityPointKey());
        (Entity, Vector3d) second = ParseEntityPoint(context, context.Args.Raw[StringTable.SecondEntityPointKey()], StringTable.SecondEntityPointKey());

        // Both entries are parsed before this run, so a missing or malformed entry fails before
        // the command script starts.
        var (_, created) = await RunScriptForNewEntitiesAsync(context, $"{command}{StringTable.GetString194()}{FormatPoint(first.Item2)}{StringTable.GetString194()}{FormatPoint(second.Item2)}").ConfigureAwait(true);
        // The message depends only on the mode; the result lists the entities this run created.
        return EntityResult(secondMode ? StringTable.DimensionSecondResult() : StringTable.DimensionFirstResult(), created);
    }

    /// <summary>
    /// Runs a point command on one entity with one or two points. Each point is first moved onto
    /// the entity's curve, when the entity is a curve.
    /// </summary>
    private static async Task<ToolOutcome> PointCommandAsync(ToolContext context)
    {
        // The handle is read as a plain string here, even though the schema describes it as an
        // object.
        Entity entity = ResolveEntity(context, context.Args.String(StringTable.GetString1046()));
        // The first point is required; ResolvePointOnCurve moves it onto a curve entity.
        Vector3d first = ResolvePointOnCurve(entity, context.Args.Point(StringTable.FirstPointKey()));
        Vector3d? secondArg = context.Args.OptionalPoint(StringTable.SecondPointKey());
        // Falls back to the first point, but that fallback is never written to the script, because
        // the script checks the second-point key instead.
        Vector3d second = secondArg.HasValue ? ResolvePointOnCurve(entity, secondArg.Value) : first;

        // Without a second point, a fixed token from StringTable takes the second point's place in
        // the script.
        string script = StringTable.PointCommandScript() + FormatPoint(first) + StringTable.GetString194()
            + (context.Args.Has(StringTable.SecondPointKey()) ? FormatPoint(second) : StringTable.PointCommandNoSecondPoint());

        var (_, created) = await RunScriptForNewEntitiesAsync(context, script).ConfigureAwait(true);
        // The message mirrors the undo label: single or double, by presence of the second-point
        // key.
        return EntityResult(context.Args.Has(StringTable.SecondPointKey()) ? StringTable.PointCommandDoubleResult() : StringTable.PointCommandSingleResult(), created);
    }

    /// <summary>
    /// Joins two or more entities through a script that lists one curve-midpoint pick per entity.
    /// When the first entity is a Line and any other entity is not a Line collinear with it, the
    /// first line is first replaced by an equivalent lightweight polyline.
    /// </summary>
    private static async Task<ToolOutcome> JoinAsync(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        // Fewer than two entities, including an empty list, is rejected before any change is made.
        if (entities.Count < 2)
        {
            throw new ToolArgumentException(StringTable.JoinNeedsTwo());
        }

        Line firstLine = entities[0] as Line;
        // The replacement happens only when the first entity is a Line and at least one other
        // entity is a non-Line or a non-collinear Line; an all-collinear set of lines is left as
        // lines.
        if (firstLine != null && entities.Skip(1).Any(e => e is not Line other || !IsCollinear(firstLine, other)))
        {
            // The line's curve supplies the segments for the replacement polyline.
            PlanarCurve curve = PlanarCurve.From(firstLine);
            if (curve != null)
            {
                // The replacement is committed in its own transaction before the join script
                // starts.
                using (Transaction transaction = context.Document.StartTransaction(context.UndoName))
                {
                    // Builds an open polyline (the false argument) from the line's segments on the
                    // line's layer; CopyCommon carries over the line's shared entity properties.
                    Entity polyline = CurveFactory.CopyCommon<Entity>(firstLine, CurveFactory.Build(new Polyline(firstLine.Layer, PolylineKind.Lightweight), curve.Segs, false));
                    // Added before the line is erased, since AddAbove is given the line as its
                    // reference.
                    transaction.AddAbove(polyline, firstLine, null);
                    transaction.Erase(firstLine, null);
                    transaction.Commit();
                    // Replacing the list element makes the first script pick come from the
                    // polyline rather than from the erased line.
                    entities[0] = polyline;
                }
            }
        }

        // The first pick is listed separately because entities[0] may have just been replaced.
        List<string> lines = new List<string> { StringTable.JoinScript(), FormatPoint(ResolvePointOnCurve(entities[0], null)) };
        lines.AddRange(entities.Skip(1).Select(e => FormatPoint(ResolvePointOnCurve(e, null))));
        // This trailing blank line ends the selection in the script.
        lines.Add(string.Empty);

        var (_, created) = await RunScriptForNewEntitiesAsync(context, string.Join(StringTable.GetString194(), lines)).ConfigureAwait(true);
        // The message reports how many entities were submitted; the result lists what the script
        // created.
        return EntityResult($"{entities.Count}{StringTable.JoinResultSuffix()}", created);
    }

    /// <summary>
    /// Tests in the XY plane whether both endpoints of other lie within 1e-6 of the infinite line
    /// through reference; Z is ignored. Example: reference (0,0)-(10,0) with other (12,0)-(20,0)
    /// gives distances 0 and passes, while (0,1)-(5,1) gives 1 and fails.
    /// </summary>
    private static bool IsCollinear(Line reference, Line other)
    {
        Vector3d direction = reference.End - reference.Start;
        return DistanceToLine(other.Start) < 1e-06 && DistanceToLine(other.End) < 1e-06;

        // The 2D cross product of the direction and the offset, divided by the direction's length,
        // is the perpendicular distance. With a zero-length reference the numerator is also zero,
        // so every point measures 0.
        double DistanceToLine(Vector3d point) =>
            Math.Abs(direction.X * (point.Y - reference.Start.Y) - direction.Y * (point.X - reference.Start.X)) / Math.Max(direction.Length, 1e-12);
    }

    /// <summary>
    /// Explodes the entities directly with ExplodeCommand inside one transaction, using a session
    /// with a script editor UI, and returns the pieces produced.
    /// </summary>
    private static async Task<ToolOutcome> ExplodeAsync(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        EditorSession session = context.Session(new ScriptEditorUi());

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);
        // ExplodeAll receives the session and the open transaction, so all pieces belong to this
        // one commit.
        List<Entity> pieces = ExplodeCommand.ExplodeAll(session, transaction, entities);
        transaction.Commit();
        await Task.CompletedTask.ConfigureAwait(true);

        // No pieces, for example when none of the entities can be exploded, gives a warning
        // instead of an error.
        return pieces.Count != 0
            ? EntityResult($"{entities.Count}{StringTable.ExplodeResultInfix()}{pieces.Count}{StringTable.GetString165()}", pieces)
            : ToolOutcome.Warning(StringTable.ExplodeNothingTitle(), StringTable.ExplodeNothingHint());
    }

    /// <summary>
    /// Runs a window-based script command: two window corners, then the origin and the destination
    /// as a pair of points. It returns whatever entities the script created.
    /// </summary>
    private static async Task<ToolOutcome> WindowCommandAsync(ToolContext context)
    {
        // Read as optional and then checked, so that a missing window produces its own specific
        // message.
        BoundingBox3d? window = context.Args.OptionalWindow(StringTable.WindowKey());
        if (!window.HasValue)
        {
            throw new ToolArgumentException(StringTable.WindowRequired());
        }

        BoundingBox3d box = window.Value;
        Vector3d destination = context.Args.Point(StringTable.DestinationKey());
        // The window's Min and Max corners come first, then a separator, then the origin and the
        // destination as a point pair.
        string script = $"{StringTable.WindowScriptPrefix()}{FormatPoint(box.Min)}{StringTable.GetString194()}{FormatPoint(box.Max)}{StringTable.WindowScriptSeparator()}{FormatPoint(Vector3d.Zero)}{StringTable.GetString194()}{FormatPoint(destination)}";

        var (_, created) = await RunScriptForNewEntitiesAsync(context, script).ConfigureAwait(true);
        return EntityResult(StringTable.WindowCommandResult(), created);
    }

    /// <summary>
    /// Maps the order string to a DrawOrderMove and applies it to the entities. Above and below
    /// need reference entities; front and back pass them along when given, otherwise null.
    /// </summary>
    private static Task<ToolOutcome> DrawOrder(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        string order = context.Args.String(StringTable.OrderKey());
        DrawOrderMove move;
        if (order == StringTable.DrawOrderFront())
        {
            move = DrawOrderMove.Front;
        }
        else if (order == StringTable.DrawOrderBack())
        {
            move = DrawOrderMove.Back;
        }
        else if (order == StringTable.DrawOrderAbove())
        {
            move = DrawOrderMove.Above;
        }
        else if (order == StringTable.DrawOrderBelow())
        {
            // The below order maps to DrawOrderMove.Under.
            move = DrawOrderMove.Under;
        }
        else
        {
            // Any order string outside the four known values is rejected before the references are
            // read.
            throw new ToolArgumentException(StringTable.UnknownDrawOrder());
        }

        // A null, rather than empty, reference list marks references as absent; the next check
        // depends on that.
        List<Entity> reference = context.Args.Has(StringTable.ReferenceEntitiesKey())
            ? context.Args.Entities(context.Document, StringTable.ReferenceEntitiesKey(), context.Limits.MaxEntitiesPerCall)
            : null;

        if ((move == DrawOrderMove.Above || move == DrawOrderMove.Under) && reference == null)
        {
            throw new ToolArgumentException(StringTable.DrawOrderNeedsReference());
        }

        // DrawOrderEdit opens its own undo step under the given undo name; no transaction is
        // started in this method.
        DrawOrderEdit.Apply(context.Session(new ScriptEditorUi()), context.UndoName, entities, move, reference);

        // Returns a message only, with no entity list, since no entities are created.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = $"{entities.Count}{StringTable.DrawOrderResultInfix()}{context.Args.String(StringTable.OrderKey())}{StringTable.GetString165()}"
        }));
    }

    /// <summary>
    /// Builds one transform per copy, never including the identity, then clones every entity once
    /// per transform. The total number of copies is checked against MaxEntitiesPerCall before any
    /// clone is made.
    /// </summary>
    private static Task<ToolOutcome> ArrayAsync(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        List<Matrix3d> transforms = new List<Matrix3d>();

        if (context.Args.String(StringTable.ArrayKindKey()) == StringTable.PolarArrayKind())
        {
            Vector3d center = context.Args.Point(StringTable.GetString216());
            // A missing count defaults to 0 and is then rejected by the check that follows.
            int count = context.Args.Int(StringTable.GetString176(), 0);
            // A missing fill angle defaults to a full circle of 360 degrees.
            double fillAngle = context.Args.Double(StringTable.FillAngleKey(), 360d);
            if (count < 2)
            {
                throw new ToolArgumentException(StringTable.PolarCountTooSmall());
            }

            // A full circle spreads the copies over count steps, so the last copy does not land on
            // the original: count 4 gives 90 degrees, with copies at 90, 180 and 270. A partial
            // fill uses count − 1 steps so the last copy sits on the fill end: count 4 with 180
            // gives 60, 120 and 180.
            double step = Math.Abs(fillAngle - 360d) < 1e-09 ? fillAngle / count : fillAngle / (count - 1);
            // Starts at 1 because index 0 would be the original position.
            for (int i = 1; i < count; i++)
            {
                // Moves the center to the origin, rotates about Z in radians, then moves back, so
                // the rotation is about the center.
                transforms.Add(Matrix3d.Translation(center) * Matrix3d.RotationZ(step * i * Math.PI / 180d) * Matrix3d.Translation(-center));
            }
        }
        else
        {
            // Rows and columns are clamped to at least 1, so a 0 or a negative value gives a
            // single row or column.
            int rows = Math.Max(1, context.Args.Int(StringTable.RowsKey(), 1));
            int columns = Math.Max(1, context.Args.Int(StringTable.ColumnsKey(), 1));
            double rowSpacing = context.Args.Double(StringTable.RowSpacingKey(), 0d);
            double columnSpacing = context.Args.Double(StringTable.ColumnSpacingKey(), 0d);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Skips cell (0,0), which is the original. Example: 2 rows by 3 columns gives
                    // 5 transforms.
                    if (row > 0 || column > 0)
                    {
                        // Columns step along X and rows along Y, each by its spacing; a missing
                        // spacing of 0 stacks copies on the original.
                        transforms.Add(Matrix3d.Translation(new Vector3d(column * columnSpacing, row * rowSpacing, 0d)));
                    }
                }
            }
        }

        // Example: 5 transforms and 3 entities gives 15 copies, which must not exceed the per-call
        // limit.
        if (transforms.Count * entities.Count > context.Limits.MaxEntitiesPerCall)
        {
            throw new ToolArgumentException($"{StringTable.TooManyCopiesPrefix()}{transforms.Count * entities.Count}{StringTable.TooManyCopiesInfix()}{context.Limits.MaxEntitiesPerCall}{StringTable.GetString165()}");
        }

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);
        List<Entity> copies = new List<Entity>();
        foreach (Matrix3d transform in transforms)
        {
            foreach (Entity entity in entities)
            {
                // Each copy starts as a clone of the original and is then given its own handle.
                Entity copy = entity.Clone();
                // A fresh handle keeps the copy from sharing the original's handle in the
                // document.
                copy.Handle = context.Document.AllocateHandle();
                copy.TransformBy(transform);
                transaction.Add(copy, null);
                copies.Add(copy);
            }
        }

        // All copies are committed together as one undo step.
        transaction.Commit();
        return Task.FromResult(EntityResult($"{copies.Count}{StringTable.ArrayResultSuffix()}", copies));
    }

    /// <summary>
    /// Sets one or both endpoints of a Line directly. Only X and Y come from the arguments; each
    /// endpoint keeps its own Z.
    /// </summary>
    private static Task<ToolOutcome> SetLineEndpoints(ToolContext context)
    {
        // The as cast turns any non-Line into null, which the next check rejects.
        Line line = ResolveEntity(context, context.Args.String(StringTable.GetString1046())) as Line;
        if (line == null)
        {
            throw new ToolArgumentException(StringTable.NotALine());
        }

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);
        // Registered with the transaction before either endpoint changes. Every direct edit in
        // this file calls Modify before it changes anything.
        transaction.Modify(line, null);

        Vector3d? start = context.Args.OptionalPoint(StringTable.StartPointKey());
        // Keeps the old Z, so a 2D point never moves the line out of its plane.
        line.Start = start.HasValue ? new Vector3d(start.Value.X, start.Value.Y, line.Start.Z) : line.Start;

        Vector3d? end = context.Args.OptionalPoint(StringTable.EndPointKey());
        line.End = end.HasValue ? new Vector3d(end.Value.X, end.Value.Y, line.End.Z) : line.End;

        transaction.Commit();

        // Returns both endpoints as JSON arrays together with the rounded new length.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = $"{StringTable.EndpointsResultPrefix()}{JsonExtensions.ToJsonArray(line.Start).ToJsonString()}{StringTable.EndpointsResultSeparator()}{JsonExtensions.ToJsonArray(line.End).ToJsonString()}{StringTable.GetString165()}",
            [StringTable.LengthKey()] = JsonExtensions.RoundForJson((line.End - line.Start).Length)
        }));
    }

    /// <summary>
    /// Lengthens or shortens a Line, or the end segment of an open Polyline, at whichever end is
    /// nearer the pick point. The other end of that segment stays fixed. The target length comes
    /// from ResolveNewLength.
    /// </summary>
    private static Task<ToolOutcome> Extend(ToolContext context)
    {
        Entity entity = ResolveEntity(context, context.Args.String(StringTable.GetString1046()));
        Vector3d pick = context.Args.Point(StringTable.PointKey());

        using (Transaction transaction = context.Document.StartTransaction(context.UndoName))
        {
            // Modify is called before the entity type is checked.
            transaction.Modify(entity, null);
            double newLength;

            if (entity is Line line)
            {
                // A tie between the two distances goes to the end point.
                bool atEnd = (pick - line.End).Length <= (pick - line.Start).Length;
                double length = (line.End - line.Start).Length;
                if (!(length > 1e-12))
                {
                    throw new ToolArgumentException(StringTable.NotExtendable());
                }
                // Example: line (0,0)-(10,0), pick (9,0), delta 5 gives target 15, so End moves to
                // (15,0).
                double target = ResolveNewLength(context, length);
                // A zero-length line is rejected above, since it has no direction; the length check
                // in ResolveNewLength only checks the target, not the current length.
                Vector3d direction = (line.End - line.Start) * (1d / length);
                if (atEnd)
                {
                    line.End = line.Start + direction * target;
                }
                else
                {
                    // Picking near the start moves Start backward along the direction, keeping End
                    // fixed.
                    line.Start = line.End - direction * target;
                }

                newLength = target;
            }
            else if (entity is Polyline polyline && !polyline.IsClosed && polyline.Vertices is { Count: >= 2 } vertices)
            {
                // The same nearer-end test as for lines, applied to the polyline's first and last
                // vertices.
                bool atEnd = (pick - vertices[^1].Location).Length <= (pick - vertices[0].Location).Length;
                Vector3d anchor = atEnd ? vertices[^2].Location : vertices[1].Location;
                Vector3d moving = atEnd ? vertices[^1].Location : vertices[0].Location;
                // The bulge of the segment's first vertex describes that segment, so at the end
                // the second-to-last vertex is read, and at the start the first vertex.
                double bulge = atEnd ? vertices[^2].Bulge : vertices[0].Bulge;
                if (bulge != 0d)
                {
                    // Only straight end segments can be extended; a nonzero bulge marks an arc
                    // segment.
                    throw new ToolArgumentException(StringTable.ArcSegmentNotSupported());
                }

                double length = (moving - anchor).Length;
                if (!(length > 1e-12))
                {
                    throw new ToolArgumentException(StringTable.NotExtendable());
                }
                double target = ResolveNewLength(context, length);
                // Scales the segment about its anchor: anchor (0,0), moving vertex (4,0) and
                // target 6 give (6,0).
                Vector3d moved = anchor + (moving - anchor) * (target / length);
                int index = atEnd ? vertices.Count - 1 : 0;
                PolylineVertex vertex = vertices[index];
                // The with expression yields a new vertex value, so it has to be stored back into
                // the list for the change to apply.
                vertex = vertex with { Location = moved };
                vertices[index] = vertex;
                // For a polyline the reported length is that of the end segment, not of the whole
                // polyline.
                newLength = target;
            }
            else
            {
                // Closed polylines, polylines with fewer than two vertices, and other entity types
                // all end up here.
                throw new ToolArgumentException(StringTable.NotExtendable());
            }

            transaction.Commit();
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString181()] = string.Concat(StringTable.ExtendResultPrefix(), ScriptTools.FormatNumber(Math.Round(newLength, 4)), StringTable.GetString165()),
                [StringTable.LengthKey()] = JsonExtensions.RoundForJson(newLength)
            }));
        }
    }

    /// <summary>
    /// Works out the target length. An explicit new length wins, then a percentage of the current
    /// length, then the current length plus a delta; with none of them the length is unchanged.
    /// Example: current length 8 with percent 50 gives 4.
    /// </summary>
    private static double ResolveNewLength(ToolContext context, double currentLength)
    {
        double length = context.Args.OptionalDouble(StringTable.NewLengthKey())
            ?? (context.Args.OptionalDouble(StringTable.PercentKey()) is double percent
                ? currentLength * percent / 100d
                : currentLength + context.Args.Double(StringTable.DeltaKey(), 0d));

        // The result must exceed 1e-9: current length 8 with delta −10 gives −2 and is rejected.
        // The negated comparison also rejects NaN.
        if (!(length > 1e-09))
        {
            throw new ToolArgumentException(StringTable.LengthNotPositive());
        }

        return length;
    }

    /// <summary>
    /// Moves the entities so that source point 0 lands on target point 0 and the source direction
    /// lines up with the target direction in XY. Lengths are scaled by the ratio of the two vectors
    /// only when the boolean is set.
    /// </summary>
    private static Task<ToolOutcome> AlignTransform(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        List<Vector3d> source = context.Args.Points(StringTable.SourceKey(), 2);
        List<Vector3d> target = context.Args.Points(StringTable.GetString252(), 2);

        Vector3d from = source[1] - source[0];
        Vector3d to = target[1] - target[0];
        // Either pair of coinciding points leaves no direction to align.
        if (from.Length < 1e-12 || to.Length < 1e-12)
        {
            throw new ToolArgumentException(StringTable.DegenerateAlignment());
        }

        // The rotation is the difference of the two vector angles. Source (0,0)-(1,0) and target
        // (5,5)-(5,7) give 90 degrees.
        double rotation = Math.Atan2(to.Y, to.X) - Math.Atan2(from.Y, from.X);
        // With scaling enabled, the example above gives 2 / 1 = 2, so source point 1 lands exactly
        // on (5,7).
        double scale = context.Args.Bool(StringTable.GetString236(), false) ? to.Length / from.Length : 1d;
        // Applied right to left: move source point 0 to the origin, scale, rotate, then move to
        // target point 0.
        Matrix3d transform = Matrix3d.Translation(target[0]) * Matrix3d.RotationZ(rotation) * Matrix3d.Scaling(scale) * Matrix3d.Translation(-source[0]);

        using (Transaction transaction = context.Document.StartTransaction(context.UndoName))
        {
            foreach (Entity entity in entities)
            {
                // Each entity is registered with the transaction before it is transformed.
                transaction.Modify(entity, null);
                entity.TransformBy(transform);
            }

            transaction.Commit();
            // The message gives the rotation in degrees to 3 decimals and adds the scale only when
            // it is not 1.
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString181()] = $"{entities.Count}{StringTable.AlignResultInfix()}{Math.Round(rotation * 180d / Math.PI, 3)}{StringTable.AlignRotationSuffix()}{(scale == 1d ? string.Empty : $"{StringTable.AlignScalePrefix()}{Math.Round(scale, 4)}")}{StringTable.AlignResultEnd()}"
            }));
        }
    }

    /// <summary>
    /// Places markers along a curve at equal divisions or at a fixed spacing. Each marker is a
    /// Point, or an Insert of the named block rotated to the curve's tangent. The number of markers
    /// is checked against MaxEntitiesPerCall, and an unknown block name is rejected, before the
    /// transaction opens.
    /// </summary>
    private static Task<ToolOutcome> Divide(ToolContext context)
    {
        Entity entity = ResolveEntity(context, context.Args.String(StringTable.GetString1046()));
        // Entities that PlanarCurve cannot represent are rejected.
        PlanarCurve curve = PlanarCurve.From(entity) ?? throw new ToolArgumentException(StringTable.NotACurve());
        double totalLength = curve.Length;
        List<double> distances = new List<double>();

        // A positive spacing takes priority; a spacing of zero or below falls back to the division
        // count.
        if (context.Args.OptionalDouble(StringTable.SpacingKey()) is double spacing && spacing > 0d)
        {
            // Places markers at multiples of the spacing, stopping 1e-9 short of the end. Length
            // 10 with spacing 2.5 gives 2.5, 5 and 7.5, with no marker on the endpoint.
            for (double distance = spacing; distance < totalLength - 1e-09; distance += spacing)
            {
                distances.Add(distance);
            }
        }
        else
        {
            // A missing count defaults to 0, which the next check rejects.
            int divisions = context.Args.Int(StringTable.GetString176(), 0);
            if (divisions < 2)
            {
                throw new ToolArgumentException(StringTable.DivideCountTooSmall());
            }

            // A count of n gives n − 1 inner markers: count 4 on length 10 gives 2.5, 5 and 7.5.
            distances.AddRange(Enumerable.Range(1, divisions - 1).Select(i => totalLength * i / divisions));
        }

        // Markers are counted before any entity is built, so an oversized request creates nothing.
        if (distances.Count > context.Limits.MaxEntitiesPerCall)
        {
            throw new ToolArgumentException($"{StringTable.TooManyMarkersPrefix()}{distances.Count}{StringTable.TooManyMarkersInfix()}{context.Limits.MaxEntitiesPerCall}{StringTable.GetString165()}");
        }

        string blockName = context.Args.OptionalString(StringTable.BlockKey());
        // A null name means plain Point markers; a named block that is missing throws instead of
        // falling back to points.
        BlockDefinition block = blockName == null
            ? null
            : context.Document.Blocks[blockName] ?? throw new ToolArgumentException(string.Concat(StringTable.UnknownBlockPrefix(), blockName, StringTable.NotFoundSuffix()));

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);
        List<Entity> markers = new List<Entity>();
        foreach (double distance in distances)
        {
            // Converts each distance into a curve parameter through ParamAtLength.
            double param = ParamAtLength(curve, distance);
            Vector3d point = curve.PointAt(param);
            // An Insert's rotation is the angle of the tangent at the marker, so the block follows
            // the curve's direction.
            Entity marker = block != null
                ? new Insert(context.Document.CurrentLayer, block, point) { Rotation = Math.Atan2(curve.TangentAt(param).Y, curve.TangentAt(param).X) }
                : new Point(context.Document.CurrentLayer, point);
            // Applies the Common property arguments to each marker before it is added.
            ToolCatalog3.ApplyEntityProperties(context, transaction, marker);
            transaction.Add(marker, null);
            markers.Add(marker);
        }

        transaction.Commit();
        // The message reports the marker count and the curve's total length to four decimals.
        return Task.FromResult(EntityResult($"{markers.Count}{StringTable.DivideResultInfix()}{ScriptTools.FormatNumber(Math.Round(totalLength, 4))}{StringTable.GetString165()}", markers));
    }

    /// <summary>
    /// Converts a distance along the curve into a parameter: the index of the segment that contains
    /// it, plus the fraction of that segment's length. Example: segment lengths 3 and 4 with
    /// distance 5 give 1 + 2/4 = 1.5.
    /// </summary>
    private static double ParamAtLength(PlanarCurve curve, double length)
    {
        double walked = 0d;
        for (int i = 0; i < curve.Count; i++)
        {
            double segmentLength = curve.Segs[i].Length;
            // The greater-or-equal test puts a distance that falls exactly on a segment end at
            // fraction 1 of that segment.
            if (walked + segmentLength >= length)
            {
                // The 1e-12 floor keeps a zero-length segment from dividing by zero.
                return i + (length - walked) / Math.Max(segmentLength, 1e-12);
            }

            walked += segmentLength;
        }

        // A distance beyond the total length returns the end parameter.
        return curve.Count;
    }

    /// <summary>
    /// Traces the closed region around a pick point from the selectable entities in the current
    /// space and adds its outer loop as a closed lightweight polyline. The result adds the loop's
    /// area and length to the usual entity payload.
    /// </summary>
    private static Task<ToolOutcome> HatchBoundaryOutline(ToolContext context)
    {
        Vector3d pick = context.Args.Point(StringTable.PointKey());
        // Only selectable entities take part in building the boundary pieces.
        List<HatchBoundary.Piece> pieces = HatchBoundary.Collect(context.Document, context.Document.CurrentSpace.Entities.Where(EditorSession.IsSelectable));
        // Uses the outer style; a negative gap tolerance is raised to 0.
        HatchBoundaryResult boundary = HatchBoundary.Trace(pieces, pick, HatchStyle.Outer, Math.Max(0d, context.Args.Double(StringTable.GapToleranceKey(), 0d)));

        // A null result, missing loops or an empty loop list all mean no region was found at the
        // pick.
        if (boundary == null || boundary.Loops == null || boundary.Loops.Count <= 0)
        {
            throw new ToolArgumentException(StringTable.NoBoundaryFound());
        }

        // Only the first loop becomes the outline; any other loops are not used.
        List<Seg> segs = HatchBoundary.ToSegs(boundary.Loops[0]);

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);
        // The true argument builds the polyline closed, on the current layer.
        Entity outline = CurveFactory.Build(new Polyline(context.Document.CurrentLayer, PolylineKind.Lightweight), segs, true);
        ToolCatalog3.ApplyEntityProperties(context, transaction, outline);
        transaction.Add(outline, null);
        transaction.Commit();

        PlanarCurve areaCurve = PlanarCurve.From(outline);
        // The absolute value makes the area positive whichever way the loop winds.
        double area = areaCurve != null ? Math.Abs(CurveOps.SignedArea(areaCurve)) : 0d;

        // Parses the entity result's text back into a JsonObject so the extra fields can be added
        // to it; this depends on that text being a JSON object.
        JsonObject result = (JsonObject)JsonNode.Parse(EntityResult(StringTable.BoundaryResultLabel(), new SingleItemList<Entity>(outline)).Text);
        result[StringTable.GetString32()] = Math.Round(area, 4);

        PlanarCurve lengthCurve = PlanarCurve.From(outline);
        // Reports the outline's length rounded to four decimals, or 0 when it cannot be read as a
        // curve.
        result[StringTable.GetString39()] = lengthCurve != null ? Math.Round(lengthCurve.Length, 4) : 0d;

        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Copies layer, color, line type, line type scale and line weight from the source onto every
    /// target. Style settings are copied only when source and target are of the same kind: Text,
    /// MText or Dimension.
    /// </summary>
    private static Task<ToolOutcome> MatchProperties(ToolContext context)
    {
        Entity source = ResolveEntity(context, context.Args.String(StringTable.SourceKey()));
        List<Entity> targets = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);

        using Transaction transaction = context.Document.StartTransaction(context.UndoName);

        // Skips the source when it also appears in the target list.
        foreach (Entity target in targets.Where(e => e != source))
        {
            transaction.Modify(target, null);
            target.Layer = source.Layer;
            target.Color = source.Color;
            target.LineTypeName = source.LineTypeName;
            target.LineTypeScale = source.LineTypeScale;
            target.LineWeight = source.LineWeight;

            // A Text source copies style, height and width factor only onto Text targets; other
            // targets keep just the general properties.
            if (source is Text sourceText)
            {
                if (target is Text text)
                {
                    text.Style = sourceText.Style;
                    text.Height = sourceText.Height;
                    text.WidthFactor = sourceText.WidthFactor;
                }
            }
            else if (source is MText sourceMText)
            {
                // An MText source copies style and height only onto MText targets.
                if (target is MText mtext)
                {
                    mtext.Style = sourceMText.Style;
                    mtext.Height = sourceMText.Height;
                }
            }
            else if (source is Dimension sourceDimension && target is Dimension dimension)
            {
                // Dimension targets take only the source's style name.
                dimension.StyleName = sourceDimension.StyleName;
            }
        }

        transaction.Commit();

        // The count is the size of the target list as given, including the source if it was
        // listed.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = $"{StringTable.MatchResultPrefix()}{targets.Count}{StringTable.ObjectsSuffix()}"
        }));
    }

    /// <summary>
    /// Handles the list, create and delete actions on the document's named groups. Create and
    /// delete change the group collection directly, then record a pair of closures with the
    /// transaction: the first reverses the change and the second reapplies it.
    /// </summary>
    private static Task<ToolOutcome> Groups(ToolContext context)
    {
        Document document = context.Document;
        string action = context.Args.String(StringTable.ModeKey());

        // Listing opens no transaction and skips anonymous groups; this is the action marked as a
        // dry run.
        if (action == StringTable.GroupListAction())
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GroupsKey()] = new JsonArray(document.Groups.Where(group => !group.IsAnonymous).Select(DescribeGroup).ToArray())
            }));
        }

        if (action == StringTable.GroupCreateAction())
        {
            // Surrounding whitespace is trimmed from the new group's name.
            string name = context.Args.String(StringTable.GetString246()).Trim();
            // Names are compared case-insensitively, so a name differing from an existing one only
            // in case is rejected.
            if (document.Groups.Exists(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ToolArgumentException(StringTable.GroupExistsPrefix() + name + StringTable.GetString199());
            }

            EntityGroup group = new EntityGroup(name);
            // Members are resolved before the transaction opens, so a bad handle fails before the
            // group is added.
            group.Entities.AddRange(context.Args.Entities(document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall));

            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // The group is added first; the recorded closures then let the transaction remove
                // it again and restore it.
                document.Groups.Add(group);
                transaction.Record(() => document.Groups.Remove(group), () => document.Groups.Add(group), false);
                transaction.Commit();

                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    [StringTable.GetString181()] = $"{StringTable.GroupPrefix()}{name}{StringTable.GroupCreatedInfix()}{group.Entities.Count}{StringTable.ObjectsSuffix()}"
                }));
            }
        }

        if (action == StringTable.GroupDeleteAction())
        {
            string name = context.Args.String(StringTable.GetString246());
            // The lookup ignores case, matching the uniqueness check used when creating.
            EntityGroup group = document.Groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ToolArgumentException(StringTable.UnknownGroupPrefix() + name + StringTable.NotFoundSuffix());

            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // The group is removed first; the recorded closures then add it back and remove it
                // again.
                document.Groups.Remove(group);
                transaction.Record(() => document.Groups.Add(group), () => document.Groups.Remove(group), false);
                transaction.Commit();

                return Task.FromResult(ToolOutcome.Json(new JsonObject
                {
                    [StringTable.GetString181()] = StringTable.GroupPrefix() + name + StringTable.GroupDeletedSuffix()
                }));
            }
        }

        // Any action other than list, create or delete is rejected.
        throw new ToolArgumentException(StringTable.UnknownGroupAction());
    }

    /// <summary>
    /// Describes a group by its name, its full member count and at most 50 member handles, so the
    /// count can be larger than the handle list.
    /// </summary>
    private static JsonNode DescribeGroup(EntityGroup group)
    {
        return new JsonObject
        {
            [StringTable.NameKey()] = group.Name,
            [StringTable.CountKey()] = group.Entities.Count,
            [StringTable.GetString244()] = new JsonArray(group.Entities.Take(50).Select(e => (JsonNode)JsonExtensions.ToInvariantString(e.Handle)).ToArray())
        };
    }
}
