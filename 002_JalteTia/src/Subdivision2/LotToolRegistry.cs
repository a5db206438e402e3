/*
 * Registers the assistant's lot-labeling tools and implements their handlers on top of
 * LotLabeling, LotValidation and QuadraLabeling. GetToolDefinitions pairs each handler with its
 * argument schema, a read or write kind, and sometimes a title function. The write handlers first
 * turn explicit polylines, picked points or a whole layer into lot outlines, then build label
 * requests. They run all edits inside one document transaction and build the JSON reply only after
 * it commits. ReadableScale and ResolveNumberFormat fall back to what the last labeled lot
 * recorded, so later calls follow the drawing's existing scale and number format. The read
 * handlers (validate, read, locate) inspect the drawing without opening a transaction.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// The lot-labeling verbs. They are thin over <see cref="LotLabeling"/>, so the
/// assistant and the drawing command run the same code.
/// </summary>
internal static class LotToolRegistry
{
    /// <summary>
    /// Caps how many handles each validation issue lists and how many rejected lots
    /// SummarizeResults lists; SummarizeResults reports the overflow count separately.
    /// </summary>
    public const int MaxListedItems = 10;

    /// <summary>
    /// Numbers written into labels and replies are formatted with the invariant culture, so the
    /// output does not change with the user's regional settings.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Denominators of standard 1:N scales, in ascending order. NeededScale relies on that order,
    /// because LastOrDefault over the filtered list picks the largest qualifying scale.
    /// </summary>
    static readonly double[] StandardScales = [100, 200, 250, 500, 750, 1000, 1500, 2000, 2500, 5000];

    /// <summary>
    /// Optional schema properties shared by the single-lot and batch label tools. Their keys are
    /// the ones BuildLabelSettings, ResolveNumberFormat, ReadableScale and the quadra lookups read.
    /// Because this is a property, each access builds new JsonObject instances, so the two schemas
    /// that spread it never share a node.
    /// </summary>
    static (string, JsonObject, bool)[] LabelOptions =>
    [
        (StringTable.GetString1331(), SchemaHelpers.ObjectProperty(StringTable.GetString2742()), false),
        (StringTable.GetString1075(), SchemaHelpers.StringProperty(StringTable.GetString2743()), false),
        (StringTable.GetString2744(), SchemaHelpers.BooleanProperty(StringTable.GetString2745()), false),
        (StringTable.GetString2746(), SchemaHelpers.BooleanProperty(StringTable.GetString2747()), false),
        (StringTable.GetString2748(), SchemaHelpers.BooleanProperty(StringTable.GetString2749()), false),
        (StringTable.GetString2413(), SchemaHelpers.BooleanProperty(StringTable.GetString2750()), false),
        (StringTable.GetString2751(), SchemaHelpers.EnumProperty(StringTable.GetString2752(),
            [StringTable.GetString2753(), StringTable.GetString2754()]), false),
    ];

    /// <summary>
    /// Yields the six tool definitions lazily, in a fixed order. In each schema tuple the third
    /// element is false unless the property is marked otherwise; only the read and locate tools set
    /// it to true.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Single-lot label tool. The entity and point properties are both optional in the schema,
        // but LabelAsync rejects a call that supplies neither. The title lambda appends the
        // optional number argument, and TrimEnd removes any trailing whitespace left when that
        // argument is absent.
        yield return new ToolDefinition(
            StringTable.GetString14245(),
            StringTable.GetString14246(),
            StringTable.GetString14247(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString14248()), false),
                (StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString14249()), false),
                (StringTable.GetString995(), SchemaHelpers.ObjectProperty(StringTable.GetString14250()), false),
                (StringTable.GetString2772(), SchemaHelpers.PointSchema(StringTable.GetString14251()), false),
                .. LabelOptions,
            ]),
            ToolKind.Write,
            LabelAsync,
            args => (StringTable.GetString14240()
                + (args.OptionalString(StringTable.GetString995()) ?? string.Empty)).TrimEnd());

        // Batch label tool. Its mode enum defaults to GetString2780; the value GetString1057
        // selects the relabel branch in LabelManyAsync, and the title lambda applies the same test
        // so the title matches the branch taken.
        yield return new ToolDefinition(
            StringTable.GetString613(),
            StringTable.GetString14241(),
            StringTable.GetString14252(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString2262(), SchemaHelpers.EnumProperty(StringTable.GetString14253(),
                    [StringTable.GetString2780(), StringTable.GetString1057()]), false),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString14254()), false),
                (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString14255()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString14256()), false),
                (StringTable.GetString1565(), SchemaHelpers.NumberProperty(StringTable.GetString14257()), false),
                (StringTable.GetString2456(), SchemaHelpers.BooleanProperty(StringTable.GetString14258()), false),
                .. LabelOptions,
            ]),
            ToolKind.Write,
            LabelManyAsync,
            args => (args.OptionalString(StringTable.GetString2262()) ?? StringTable.GetString2780()) == StringTable.GetString1057()
                ? StringTable.GetString14242()
                : StringTable.GetString14241());

        // Quadra label tool. Its lots array, block entity and name keys are the ones
        // LabelQuadraAsync reads; the scale key is also read through ReadableScale.
        yield return new ToolDefinition(
            StringTable.GetString615(),
            StringTable.GetString14259(),
            StringTable.GetString14260(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString14261()), false),
                (StringTable.GetString2789(), SchemaHelpers.ObjectProperty(StringTable.GetString14262()), false),
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14263()), false),
                (StringTable.GetString1075(), SchemaHelpers.StringProperty(StringTable.GetString14264()), false),
            ]),
            ToolKind.Write,
            LabelQuadraAsync,
            args => (StringTable.GetString14243()
                + (args.OptionalString(StringTable.GetString246()) ?? string.Empty)).TrimEnd());

        // Validation tool. It takes no arguments and is read-only.
        yield return new ToolDefinition(
            StringTable.GetString617(),
            StringTable.GetString14265(),
            StringTable.GetString14266(),
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            ValidateAsync,
            null);

        // Read tool. Its one property is marked true, and ReadAsync reads it through SingleEntity
        // with the non-optional String accessor.
        yield return new ToolDefinition(
            StringTable.GetString14267(),
            StringTable.GetString14268(),
            StringTable.GetString14269(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString14270()), true),
            ]),
            ToolKind.Read,
            ReadAsync,
            null);

        // Locate tool. Its point property is marked true, and LocateAsync reads it with the
        // non-optional Point accessor.
        yield return new ToolDefinition(
            StringTable.GetString14271(),
            StringTable.GetString14272(),
            StringTable.GetString14273(),
            SchemaHelpers.BuildObject(
            [
                (StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString14274()), true),
            ]),
            ToolKind.Read,
            LocateAsync,
            null);
    }

    /// <summary>
    /// Two-decimal formatting used for areas, lengths, radii and coordinates in messages and JSON.
    /// </summary>
    static string Rounded(double value) => BlockSubdivisionTool.FormatNumber(value, 2);

    /// <summary>
    /// Wraps the single handle string in a one-element array under the entity-list key. This lets
    /// one handle go through the same ToolArgs.Entities lookup as entity lists, with a limit of 1;
    /// the first result is returned.
    /// </summary>
    static Entity SingleEntity(ToolContext c)
    {
        var args = new JsonObject
        {
            [StringTable.GetString244()] = new JsonArray((JsonNode)c.Args.String(StringTable.GetString1046())),
        };
        return new ToolArgs(args).Entities(c.Document, StringTable.GetString244(), 1)[0];
    }

    /// <summary>
    /// Scale precedence: an explicit positive scale argument wins; zero or negative values are
    /// ignored. Next comes the plot scale of the last labeled lot in enumeration order, if it is
    /// positive; an empty drawing yields 0 from LastOrDefault and fails that test. Last comes the
    /// block default insert scale. Example: no argument and labeled lots recorded at 500 then 1000
    /// gives 1000.
    /// </summary>
    static double ReadableScale(ToolContext c) =>
        c.Args.OptionalDouble(StringTable.GetString1075()) is double value and > 0 ? value
        : LotLabeling.Labeled(c.Document).Select(x => x.Item2.PlotScale).LastOrDefault() is > 0 and var fromDrawing ? fromDrawing
        : BlockTools.GetDefaultInsertScale(c.Document);

    /// <summary>The dialog-equivalent settings, scale chosen per plan.</summary>
    internal static LotLabelSettings BuildLabelSettings(ToolContext c, double? shortSideMm = null)
    {
        var a = c.Args;
        // Text heights come from the shared annotation-height resolution. The three flags after
        // them default to false, true and false when absent, and the final flag defaults to true.
        // The first setting comes from shortSideMm when a caller passes it, and otherwise from
        // ReadableScale.
        var heights = BlockSubdivisionTool.ResolveAnnotationHeights(c);
        return new(
            shortSideMm ?? ReadableScale(c),
            LotLabeling.Options(heights.LotNumber, heights.LotArea, heights.LotSides,
                a.Bool(StringTable.GetString2744(), false),
                a.Bool(StringTable.GetString2746(), true),
                a.Bool(StringTable.GetString2748(), false),
                ResolveNumberFormat(c),
                null),
            a.Bool(StringTable.GetString2413(), true));
    }

    /// <summary>
    /// When no format is requested, the last labeled lot's format is reused, and GetString2753 is
    /// used when the drawing has none. A requested value other than GetString2754 collapses to
    /// GetString2753, so unknown values never pass through.
    /// </summary>
    internal static string ResolveNumberFormat(ToolContext c)
    {
        var requested = c.Args.OptionalString(StringTable.GetString2751());
        if (requested == null)
            return LotLabeling.Labeled(c.Document).Select(x => x.Item2.NumberFormat).LastOrDefault()
                ?? StringTable.GetString2753();
        return requested == StringTable.GetString2754() ? StringTable.GetString2754() : StringTable.GetString2753();
    }

    /// <summary>
    /// Runs LotValidation.Check over the whole document and copies its counters into JSON. At most
    /// 20 issues are listed, each with at most MaxListedItems handles, and the issue list key is
    /// added only when there is at least one issue.
    /// </summary>
    internal static JsonObject ValidationReport(Document document)
    {
        var check = LotValidation.Check(document, null);
        var result = new JsonObject
        {
            [StringTable.GetString1397()] = check.Ok,
            [StringTable.GetString2755()] = check.Lots,
            [StringTable.GetString2756()] = check.Quadras,
            [StringTable.GetString2567()] = check.Errors,
            [StringTable.GetString1274()] = check.Warnings,
            [StringTable.GetString181()] = check.Summary,
        };
        if (check.Issues.Count > 0)
            result[StringTable.GetString1342()] = new JsonArray(
                [.. check.Issues.Take(20).Select(i => (JsonNode)new JsonObject
                    {
                        // Issue kinds are reported through Describe, so kinds that it does not
                        // name still produce the fallback text rather than failing.
                        [StringTable.GetString1223()] = Describe(i.Kind),
                        [StringTable.GetString201()] = i.Error,
                        [StringTable.GetString181()] = i.Message,
                        [StringTable.GetString244()] = new JsonArray([.. i.Handles.Take(MaxListedItems)
                            .Select(h => (JsonNode)JsonExtensions.ToInvariantString(h))]),
                    })]);
        return result;
    }

    static string Describe(LotIssueKind kind) => kind switch
    {
        LotIssueKind.LooseDimension => StringTable.GetString2757(),
        LotIssueKind.DuplicateSide => StringTable.GetString2758(),
        LotIssueKind.LooseText => StringTable.GetString2759(),
        LotIssueKind.QuadraOverLabel => StringTable.GetString2760(),
        LotIssueKind.InvalidNumber => StringTable.GetString2761(),
        LotIssueKind.StaleAnnotation => StringTable.GetString2762(),
        LotIssueKind.DuplicateNumber => StringTable.GetString2763(),
        LotIssueKind.MissingNumber => StringTable.GetString2764(),
        LotIssueKind.AreaMismatch => StringTable.GetString2765(),
        LotIssueKind.OutOfOrder => StringTable.GetString2766(),
        LotIssueKind.StaleQuadra => StringTable.GetString2767(),
        _ => StringTable.GetString2768(),
    };

    /// <summary>
    /// Next free lot number as LotLabeling computes it from the document; used when no number is
    /// supplied.
    /// </summary>
    static int NextNumber(Document document) => LotLabeling.NextNumber(document);

    /// <summary>
    /// Turns either an explicit entity or a point into a cleaned outline, the polyline it came
    /// from, and a method string. The explicit entity takes precedence, so a point passed with it
    /// is ignored.
    /// </summary>
    static (LotOutline Outline, Polyline? Source, string Method) Resolve(
        Document document, Entity? explicitLot, Vector3d? point)
    {
        if (explicitLot != null)
        {
            // The entity must be a Polyline that FromPolyline accepts at tolerance 0.01. Anything
            // else raises an argument error naming its handle, and that error is raised before any
            // transaction starts.
            if (explicitLot is not Polyline polyline || LotOutline.FromPolyline(polyline, 0.01) is not { } closed)
                throw new ToolArgumentException(
                    StringTable.GetString1907() + JsonExtensions.ToInvariantString(explicitLot.Handle) + StringTable.GetString2769());
            // An explicit outline is cleaned at 0.05 and reported with a fixed method string
            // instead of a detection method.
            return (closed.Cleaned(0.05), polyline, StringTable.GetString420());
        }
        // Callers pass a point whenever explicitLot is null; Value on an empty Vector3d? would
        // throw InvalidOperationException. When no boundary contains the point, the error quotes
        // its X and Y rounded to two decimals.
        var found = LotBoundary.Find(document, point!.Value, null)
            ?? throw new ToolArgumentException(
                StringTable.GetString2770() + Rounded(point.Value.X) + StringTable.GetString208()
              + Rounded(point.Value.Y) + StringTable.GetString1126());
        return (found.Outline, found.Source, found.Method);
    }

    static Task<ToolOutcome> LabelAsync(ToolContext c)
    {
        var a = c.Args;
        var document = c.Document;
        // At least one of the entity and point arguments must be present; with both present, the
        // entity is used.
        if (!a.Has(StringTable.GetString1046()) && !a.Has(StringTable.GetString1923()))
            throw new ToolArgumentException(StringTable.GetString2771());
        var explicitLot = a.Has(StringTable.GetString1046()) ? SingleEntity(c) : null;
        var (outline, source, method) = Resolve(document, explicitLot, a.OptionalPoint(StringTable.GetString1923()));
        // An existing record on the source polyline supplies fallbacks for the number, quadra and
        // front, so relabeling a lot keeps its previous values unless the arguments override them.
        var sourceLot = source is null ? null : LotRecord.Of(source);
        // Number precedence: the argument, then the record's number, then the next free number.
        // Example: with no argument, no record and NextNumber returning 12, the lot becomes "12".
        var spec = a.OptionalString(StringTable.GetString995())
            ?? sourceLot?.Number
            ?? NextNumber(document).ToString(Invariant);

        // Front precedence: a parsed point wins. If the key is present but yields no point, the
        // front is explicitly null and the record's front is not reused. Only when the key is
        // absent is the record's front used.
        var front = a.OptionalPoint(StringTable.GetString2772())
            ?? (a.Has(StringTable.GetString2772()) ? null : sourceLot?.Front);
        var session = c.Session(new ScriptEditorUi());
        // Commit is reached only when Label returns; the using declaration disposes the
        // transaction on any exception thrown before that.
        using var tr = document.StartTransaction(c.UndoName);
        var request = new LotLabelRequest(outline, source, spec,
            a.OptionalString(StringTable.GetString1331()) ?? sourceLot?.Quadra, front, null);
        // A single request is sent, so the result of interest sits at index 0.
        var labeled = LotLabeling.Label(
                document, tr, session.TextMeasurer, [request],
                BuildLabelSettings(c), null)[0];
        tr.Commit();
        // The reply lists the handles of the entities just created rather than the record's stored
        // labels.
        var description = ToJson(labeled.Lot, labeled.Record,
            labeled.Created.Select(e => JsonExtensions.ToInvariantString(e.Handle)));
        description[StringTable.GetString2773()] = method;
        // This flag is written only when labeling had to create the outline; otherwise the key is
        // absent.
        if (labeled.CreatedOutline) description[StringTable.GetString2774()] = true;
        // The message states the number, class and area, and counts the number texts in the plan.
        // It mentions omitted items only when there are any.
        description[StringTable.GetString181()] = StringTable.GetString2775() + spec + StringTable.GetString2776()
            + LotRecord.ClassName(labeled.Record.Class) + StringTable.GetString2777()
            + LotGeometry.SquareMeters(labeled.Record.Area) + StringTable.GetString205()
            + labeled.Plan.Texts.Count(t => t.Kind == LotTextKind.Number) + StringTable.GetString2778()
            + (labeled.Plan.Omitted.Count > 0
                ? StringTable.GetString205() + labeled.Plan.Omitted.Count + StringTable.GetString2779()
                : StringTable.GetString165());
        return Task.FromResult(ToolOutcome.Json(description));
    }

    static Task<ToolOutcome> LabelManyAsync(ToolContext c)
    {
        var a = c.Args;
        var document = c.Document;
        // The session is created up front because both branches need its text measurer.
        var session = c.Session(new ScriptEditorUi());

        // Relabel path: existing labels give outline, number and front back.
        if ((a.OptionalString(StringTable.GetString2262()) ?? StringTable.GetString2780()) == StringTable.GetString1057())
        {
            // The lots list is null when no entities are given. Entities that are not polylines
            // are dropped silently by OfType.
            var lots = a.Has(StringTable.GetString244())
                ? a.Entities(document, StringTable.GetString244(), c.Limits.MaxEntitiesPerCall).OfType<Polyline>().ToList()
                : null;
            using var ts = document.StartTransaction(c.UndoName);
            var relabeled = LotLabeling.Update(document, ts, session.TextMeasurer, lots, false);
            ts.Commit();
            // The summary message is prefixed with the count of relabeled lots.
            var summary = SummarizeResults(relabeled);
            summary[StringTable.GetString181()] = relabeled.Count + StringTable.GetString2781()
                + (string?)summary[StringTable.GetString181()];
            return Task.FromResult(ToolOutcome.Json(summary));
        }

        // Outline sources in precedence order: explicit entities, then picked points, then every
        // polyline on a layer.
        var outlines = new List<(LotOutline Outline, Polyline? Source)>();
        if (a.Has(StringTable.GetString244()))
        {
            foreach (var entity in a.Entities(document, StringTable.GetString244(), c.Limits.MaxEntitiesPerCall))
            {
                // Each entity goes through Resolve, so a single unusable entity aborts the whole
                // call before any transaction starts.
                var (outline, source, _) = Resolve(document, entity, null);
                outlines.Add((outline, source));
            }
        }
        else if (a.Has(StringTable.GetString224()))
        {
            foreach (var p in a.Points(StringTable.GetString224(), 1))
            {
                var (outline, source, _) = Resolve(document, null, p);
                // Two points inside the same lot yield one request. Duplicates are detected by the
                // same source polyline reference, or by equal outline signatures, which also
                // covers outlines that have no source.
                if (!outlines.Exists(f => f.Source is not null && ReferenceEquals(f.Source, source))
                    && !outlines.Exists(f => f.Outline.Signature() == outline.Signature()))
                    outlines.Add((outline, source));
            }
        }
        else
        {
            // The layer defaults to GetString1356 and is matched case-insensitively. Open
            // polylines drop out because FromPolyline returns null for them; the rest are cleaned
            // at 0.05, as in Resolve.
            var onLayer = a.OptionalString(StringTable.GetString238()) ?? StringTable.GetString1356();
            outlines.AddRange(document.CurrentSpace.Entities.OfType<Polyline>()
                .Where(p => string.Equals(p.Layer.Name, onLayer, StringComparison.OrdinalIgnoreCase))
                .Select(p => (Outline: LotOutline.FromPolyline(p, 0.01), Source: p))
                .Where(x => x.Outline != null)
                .Select(x => (x.Outline!.Cleaned(0.05), (Polyline?)x.Source)));
            // An empty layer and a layer with more than 2000 closed polylines both fail before any
            // transaction is opened.
            if (outlines.Count == 0)
                throw new ToolArgumentException(
                    StringTable.GetString2782() + onLayer + StringTable.GetString2783());
            if (outlines.Count > 2000)
                throw new ToolArgumentException(
                    outlines.Count + StringTable.GetString2784() + onLayer + StringTable.GetString2785());
        }
        // Points and layer scans are sorted into reading order; explicit entities keep the order
        // the caller gave.
        if (!a.Has(StringTable.GetString244()))
            outlines = LotLabeling.ReadingOrder(outlines, o => o.Outline);
        var renumber = a.Bool(StringTable.GetString2456(), false);
        // Start number: an explicit start (1 if it cannot be read as an int), else 1 when
        // renumbering, else the next free number in the drawing.
        var first = a.Has(StringTable.GetString1565()) ? a.Int(StringTable.GetString1565(), 1) : renumber ? 1 : NextNumber(document);
        var requests = new List<LotLabelRequest>();
        foreach (var (outline, source) in outlines)
        {
            var record = source is null ? null : LotRecord.Of(source);
            string number;
            // Only renumbered or unlabeled lots consume numbers from first; already-labeled lots
            // keep theirs. Example: first = 5 and lots [unlabeled, labeled "9", unlabeled] give
            // "5", "9", "6".
            if (renumber || record is null)
                number = (first++).ToString(Invariant);
            else
                number = record.Number;
            // The quadra argument overrides each record's quadra, while the front always comes
            // from the record.
            requests.Add(new(outline, source, number,
                a.OptionalString(StringTable.GetString1331()) ?? record?.Quadra,
                record?.Front, null));
        }
        using var tr = document.StartTransaction(c.UndoName);
        // The whole batch is labeled in one transaction, so it is undone as a single step under
        // c.UndoName.
        var labeled = LotLabeling.Label(
            document, tr, session.TextMeasurer, requests, BuildLabelSettings(c), null);
        tr.Commit();
        var result = SummarizeResults(labeled);
        var createdOutlines = labeled.Count(l => l.CreatedOutline);
        // The message quotes the first result's plot scale, rounded with the GetString17 format,
        // and adds a created-outline count only when it is nonzero.
        result[StringTable.GetString181()] = labeled.Count + StringTable.GetString2786()
            + Math.Round(labeled[0].Record.PlotScale).ToString(StringTable.GetString17(), Invariant)
            + (createdOutlines > 0
                ? StringTable.GetString1043() + createdOutlines + StringTable.GetString2787()
                : string.Empty)
            + StringTable.GetString163()
            + (string?)result[StringTable.GetString181()];
        // Validation runs after the commit, so the report reflects the labels just written.
        result[StringTable.GetString2788()] = ValidationReport(document);
        return Task.FromResult(ToolOutcome.Json(result));
    }

    static Task<ToolOutcome> LabelQuadraAsync(ToolContext c)
    {
        var a = c.Args;
        var document = c.Document;
        // A call needs lots, a block polyline, or both.
        if (!a.Has(StringTable.GetString244()) && !a.Has(StringTable.GetString2789()))
            throw new ToolArgumentException(StringTable.GetString2790());
        // Listed lots that are not polylines, or are not closed, are dropped silently; only the
        // block argument is strictly checked.
        var lots = a.Has(StringTable.GetString244())
            ? a.Entities(document, StringTable.GetString244(), c.Limits.MaxEntitiesPerCall).OfType<Polyline>()
                .Where(p => LotOutline.FromPolyline(p, 0.01) != null).ToList()
            : new List<Polyline>();
        Polyline? block = null;
        if (a.Has(StringTable.GetString2789()))
        {
            // The block handle goes through the same one-element-array lookup as SingleEntity. A
            // non-polyline and an unclosed polyline raise the same GetString2791 error.
            var blockArgs = new JsonObject
            {
                [StringTable.GetString244()] = new JsonArray((JsonNode)a.String(StringTable.GetString2789())),
            };
            block = new ToolArgs(blockArgs).Entities(document, StringTable.GetString244(), 1)[0] as Polyline
                ?? throw new ToolArgumentException(StringTable.GetString2791());
        }
        if (block != null && LotOutline.FromPolyline(block, 0.01) == null)
            throw new ToolArgumentException(StringTable.GetString2791());
        // The call fails when filtering left no lots and no block was given.
        if (lots.Count == 0 && block == null)
            throw new ToolArgumentException(StringTable.GetString2792());
        // Name precedence: the argument, then the first non-empty quadra among the lots' records,
        // then QuadraLabeling.NextName. The name is then trimmed, the GetString2793 prefix (the
        // one the title adds back) is stripped case-insensitively, and the result is uppercased.
        // So a name given as that prefix plus " b" ends up as "B".
        var name = (a.OptionalString(StringTable.GetString246())
            ?? lots.Select(l => LotRecord.Of(l)?.Quadra).FirstOrDefault(q => q is { Length: > 0 })
            ?? QuadraLabeling.NextName(document)).Trim();
        if (name.StartsWith(StringTable.GetString2793(), StringComparison.OrdinalIgnoreCase))
            name = name.Substring(StringTable.GetString2793().Length).Trim();
        name = name.ToUpperInvariant();
        // A name that is empty after stripping is rejected before the transaction opens.
        if (name.Length == 0)
            throw new ToolArgumentException(StringTable.GetString2794());
        var session = c.Session(new ScriptEditorUi());
        using var tr = document.StartTransaction(c.UndoName);
        // The quadra label uses the same scale precedence as lot labels through ReadableScale and
        // returns the single entity it created.
        var created = QuadraLabeling.Label(
            document, tr, session.TextMeasurer,
            lots, block, name,
            ReadableScale(c), 3.8, true);
        tr.Commit();
        var title = StringTable.GetString2793() + name;
        // The reply distinguishes an MText result from any other entity type, both in the text and
        // in a boolean field.
        var kind = created is MText ? StringTable.GetString2796() : StringTable.GetString2795();
        var result = new JsonObject
        {
            [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(created.Handle),
            [StringTable.GetString1234()] = title,
            [StringTable.GetString2755()] = lots.Count,
            [StringTable.GetString2797()] = created is MText,
        };
        result[StringTable.GetString181()] = title + StringTable.GetString2798() + kind + StringTable.GetString1043()
            + (lots.Count <= 0 ? StringTable.GetString2799() : lots.Count + StringTable.GetString2800())
            + StringTable.GetString2801() + 55 + StringTable.GetString2802();
        return Task.FromResult(ToolOutcome.Json(result));
    }

    static Task<ToolOutcome> ValidateAsync(ToolContext c) =>
        Task.FromResult(ToolOutcome.Json(ValidationReport(c.Document)));

    internal static JsonObject SummarizeResults(IReadOnlyList<LotLabelResult> labeled)
    {
        // Lots classed Critical count as rejected. The message has three forms: nothing labeled,
        // none rejected, or the rejected count.
        var rejected = labeled.Where(x => x.Record.Class == LotClass.Critical).ToList();
        var omitted = labeled.Sum(x => x.Plan.Omitted.Count);
        var result = new JsonObject
        {
            [StringTable.GetString181()] = labeled.Count == 0 ? StringTable.GetString2805()
                : rejected.Count == 0
                    ? StringTable.GetString2804()
                    : rejected.Count + StringTable.GetString2803(),
            [StringTable.GetString2806()] = labeled.Count(l => l.Record.Class == LotClass.Regular),
            [StringTable.GetString2807()] = labeled.Count(l => l.Record.Class == LotClass.Irregular),
            [StringTable.GetString2808()] = rejected.Count,
            [StringTable.GetString2809()] = omitted,
        };
        if (rejected.Count > 0)
        {
            // Lists at most MaxListedItems rejected lots, each with its number prefixed by its
            // quadra when the quadra is non-empty, and its reasons joined.
            result[StringTable.GetString2810()] = new JsonArray([.. rejected.Take(MaxListedItems)
                .Select(l =>
                {
                    var entry = new JsonObject { [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(l.Lot.Handle) };
                    entry[StringTable.GetString2754()] = l.Record.Quadra is { Length: > 0 } q
                        ? q + StringTable.GetString1621() + l.Record.Number
                        : l.Record.Number;
                    entry[StringTable.GetString1255()] = string.Join(StringTable.GetString208(), l.Record.Reasons);
                    return (JsonNode)entry;
                })]);
            // Example: 13 rejected lots list 10 and report 3 more.
            if (rejected.Count > MaxListedItems)
                result[StringTable.GetString2811()] = rejected.Count - MaxListedItems;
            // Identical suggestions are grouped with a count, and rejected lots without a
            // suggestion are left out.
            result[StringTable.GetString1690()] = new JsonArray([.. rejected
                .Where(x => x.Record.Suggestion != null)
                .GroupBy(x => x.Record.Suggestion)
                .Select(g => (JsonNode)(g.Key + StringTable.GetString1043() + g.Count() + StringTable.GetString14244()))]);
        }
        if (omitted > 0)
        {
            // The omission advice names a scale only when NeededScale finds one.
            var scale = NeededScale(labeled);
            result[StringTable.GetString2812()] = StringTable.GetString2813()
                + (scale is { } needed
                    ? StringTable.GetString2814() + needed.ToString(StringTable.GetString17(), Invariant) + StringTable.GetString165()
                    : string.Empty);
        }
        return result;
    }

    /// <summary>The standard 1:N to suggest for sides the drawing's reading rule omitted.</summary>
    static double? NeededScale(IReadOnlyList<LotLabelResult> results)
    {
        // Only omissions made by the reading rule that have a positive paper size count toward the
        // suggestion.
        var omissions = results.SelectMany(r => r.Plan.Omitted
                .Where(o => o.ByRule && o.PaperMm > 0)
                .Select(o => (PaperMm: o.PaperMm, Scale: r.Record.PlotScale)))
            .ToList();
        if (omissions.Count == 0)
            return null;
        // Each value is the 1:N at which that side would print at the default ShortSideMm. For
        // example, if ShortSideMm were 4, a side printing 2 mm at 1:1000 would give 500.
        var needed = omissions
            .Select(x => x.Scale * x.PaperMm / new LotLabelOptions().ShortSideMm)
            .Order()
            .ToList();
        // Takes the value at index Floor(count × 0.1) of the sorted list, so up to the smallest
        // tenth is ignored. With 25 values it takes index 2; with fewer than 10 it takes the
        // smallest.
        var lowerBound = needed[(int)Math.Floor(needed.Count * 0.1)];
        var upperBound = omissions.Max(x => x.Scale);
        // Returns the largest standard scale that is no greater than the lower bound and strictly
        // finer than the coarsest scale in use, or null if there is none. Example: sorted [480,
        // 600, 900] at 1:1000 gives 480, and the qualifying scales 100, 200 and 250 yield 250; a
        // lower bound under 100 yields null.
        return StandardScales.Where(s => s <= lowerBound && s < upperBound).Select(s => (double?)s).LastOrDefault();
    }

    static JsonObject ToJson(
        Polyline lot, LotRecord record, IEnumerable<string>? labels = null)
    {
        // Areas and lengths are two-decimal strings, and the scale is a prefix plus the rounded
        // denominator. Reasons, suggestion, omissions and the area-hidden flag are added only when
        // they carry information.
        var result = new JsonObject
        {
            [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(lot.Handle),
            [StringTable.GetString2754()] = record.Number,
            [StringTable.GetString1331()] = record.Quadra,
            [StringTable.GetString32()] = Rounded(record.Area),
            [StringTable.GetString39()] = Rounded(record.Perimeter),
            [StringTable.GetString2815()] = LotRecord.ClassName(record.Class),
            [StringTable.GetString1194()] = StringTable.GetString1196()
                + Math.Round(record.PlotScale).ToString(StringTable.GetString17(), Invariant),
            [StringTable.GetString2172()] = new JsonArray([.. record.Sides.Select(s => (JsonNode)SideJson(
                s.Name, s.Length, s.AzimuthDeg, s.Radius, s.Neighbor, s.Written))]),
        };
        if (record.Reasons.Count > 0)
            result[StringTable.GetString2816()] = new JsonArray([.. record.Reasons.Select(r => (JsonNode)r)]);
        if (record.Suggestion is { } suggestion)
            result[StringTable.GetString1340()] = suggestion;
        if (record.Omitted.Count > 0)
            result[StringTable.GetString2817()] = new JsonArray([.. record.Omitted.Select(o =>
                (JsonNode)$"{o.Name}{StringTable.GetString170()}{o.Value}{StringTable.GetString167()}{o.Reason}")]);
        if (!record.AreaShown)
            result[StringTable.GetString2818()] = false;
        // Handles passed by the caller replace the record's stored labels, so a fresh label call
        // reports exactly what it created.
        result[StringTable.GetString2819()] = new JsonArray([.. (labels ?? record.Labels).Select(l => (JsonNode)l)]);
        return result;
    }

    /// <summary>One side's description; neighbour and written flag only when known.</summary>
    static JsonObject SideJson(string name, double meters, double azimuthDeg, double radiusMeters,
        string? neighbor, bool? asWritten)
    {
        // The azimuth arrives in degrees and is converted to radians for LotGeometry.Dms.
        var side = new JsonObject
        {
            [StringTable.GetString1234()] = name,
            [StringTable.GetString1588()] = Rounded(meters),
            [StringTable.GetString2167()] = LotGeometry.Dms(azimuthDeg * Math.PI / 180),
        };
        // A radius is written only when positive, a neighbour only when non-empty, and the written
        // flag only when it is explicitly false; null and true are omitted.
        if (radiusMeters > 0)
            side[StringTable.GetString1931()] = Rounded(radiusMeters);
        if (neighbor is { Length: > 0 })
            side[StringTable.GetString1258()] = neighbor;
        if (asWritten == false)
            side[StringTable.GetString2820()] = false;
        return side;
    }

    static Task<ToolOutcome> ReadAsync(ToolContext c)
    {
        var document = c.Document;
        var entity = SingleEntity(c);
        // When the given entity is a lot label, the entity is swapped for the lot whose handle the
        // label points to. The call fails if that lot is no longer in the current space.
        if (LotRecord.Label(entity) is { } label)
            entity = document.CurrentSpace.Entities.FirstOrDefault(e => e.Handle == label.Item1)
                ?? throw new ToolArgumentException(
                    StringTable.GetString2821() + JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString2822());
        // After that swap, the entity must be a closed polyline at tolerance 0.01.
        if (entity is not Polyline lot || LotOutline.FromPolyline(lot, 0.01) is not { } outline)
            throw new ToolArgumentException(
                StringTable.GetString1907() + JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString2823());
        var record = LotRecord.Of(lot);
        // A labeled lot is described from its stored record, with a warning key added when the
        // current geometry no longer matches that record.
        if (record != null)
        {
            var described = ToJson(lot, record);
            if (!LotLabeling.SameGeometry(record, outline))
                described[StringTable.GetString1702()] = StringTable.GetString2824();
            return Task.FromResult(ToolOutcome.Json(described));
        }
        // An unlabeled lot is analysed on the fly and nothing is written: its front is found from
        // the streets and the labeled outlines, and its sides are oriented from that front.
        var streets = LotStreets.Collect(document);
        var labeledOutlines = LotLabeling.Labeled(document)
            .Select(x => LotOutline.FromPolyline(x.Item1, 0.01))
            .OfType<LotOutline>()
            .Select(o => o.Clockwise())
            .ToList();
        var clockwise = outline.Cleaned(0.05).Clockwise();
        var oriented = LotSides.Oriented(clockwise,
            LotSides.FrontIndex(clockwise, streets, labeledOutlines, null, null));
        var sides = LotSides.Of(oriented);
        // Neighbours are found with this lot listed first under a fixed name, which is why index 0
        // is passed, followed by every labeled lot under its number.
        var neighbours = LotSides.Neighbors(
            [(oriented, StringTable.GetString310()),
             .. LotLabeling.Labeled(document)
                 .Select(x => (Outline: LotOutline.FromPolyline(x.Item1, 0.01), Number: x.Item2.Number))
                 .Where(x => x.Outline != null)
                 .Select(x => (x.Outline!.Clockwise(), x.Number))],
            0, streets);
        // Drawing units are converted to meters; the area uses the factor squared.
        var meters = PaperUnits.MetersPerUnit(document);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(lot.Handle),
            [StringTable.GetString2825()] = false,
            [StringTable.GetString32()] = Rounded(oriented.Area * meters * meters),
            [StringTable.GetString39()] = Rounded(oriented.Perimeter * meters),
            [StringTable.GetString2172()] = new JsonArray([.. sides.Select(s => (JsonNode)SideJson(
                s.Name, s.Length * meters, s.Azimuth * 180 / Math.PI, s.Edge.Radius * meters,
                neighbours[s.Index].Text, null))]),
            [StringTable.GetString181()] = StringTable.GetString2826(),
        }));
    }

    static Task<ToolOutcome> LocateAsync(ToolContext c)
    {
        var document = c.Document;
        var point = c.Args.Point(StringTable.GetString1923());
        var located = LotBoundary.Find(document, point, null);
        // A point outside any boundary yields a warning outcome rather than an argument error.
        if (located is null)
            return Task.FromResult(ToolOutcome.Warning(
                StringTable.GetString2770() + Rounded(point.X) + StringTable.GetString208()
                + Rounded(point.Y) + StringTable.GetString1126(),
                StringTable.GetString2827()));
        var outline = located.Outline;
        var meters = PaperUnits.MetersPerUnit(document);
        var result = new JsonObject
        {
            [StringTable.GetString2773()] = located.Method,
            [StringTable.GetString32()] = Rounded(outline.Area * meters * meters),
            [StringTable.GetString39()] = Rounded(outline.Perimeter * meters),
            [StringTable.GetString1242()] = new JsonArray([.. Enumerable.Range(0, outline.Count).Select(i
                => (JsonNode)new JsonArray(
                    Math.Round(outline.Vertices[i].X, 4), Math.Round(outline.Vertices[i].Y, 4),
                    Math.Round(outline.Bulges[i], 6)))]),
        };
        result[StringTable.GetString181()] = StringTable.GetString2828() + outline.Count + StringTable.GetString2829()
            + (outline.HasArcs ? StringTable.GetString2830() : string.Empty)
            + StringTable.GetString205() + LotGeometry.SquareMeters(outline.Area * meters * meters)
            + StringTable.GetString1043() + located.Method + StringTable.GetString1126();
        // The source handle is included only when the boundary came from a polyline, and its lot
        // number only when that polyline has a record.
        if (located.Source is { } source)
        {
            result[StringTable.GetString420()] = JsonExtensions.ToInvariantString(source.Handle);
            if (LotRecord.Of(source) is { } record)
                result[StringTable.GetString2754()] = record.Number;
        }
        return Task.FromResult(ToolOutcome.Json(result));
    }
}
