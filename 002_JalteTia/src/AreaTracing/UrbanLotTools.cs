/*
 * Exposes a document's urban-lot inscriptions as one tool whose required action argument selects
 * listing, creating, activating, editing fields, registering a picked parcel, listing sides,
 * checking the memorial or splitting. Definitions builds the schema and passes Act as the handler.
 * Act dispatches on the action: the read-only actions return JSON directly, while the others each
 * run in a document transaction named by the undo name. Most handlers choose their target by an
 * explicit id or else the active inscription. Bad input surfaces as ToolArgumentException,
 * including InvalidOperationException thrown by the registration and split code.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using Subdivision2;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

namespace AreaTracing;

internal static class UrbanLotTools
{
    /// <summary>
    /// Action values accepted in the action argument; the same constants feed the schema enum, the
    /// description switch and the dispatch in Act, so a new action needs all three.
    /// </summary>
    private const string ListAction = "listar";
    private const string WriteAction = "gravar";
    private const string CreateAction = "novo";
    private const string ActivateAction = "ativar";
    private const string RecordAction = "cadastrar";
    private const string SidesAction = "confrontantes";
    private const string CheckAction = "conferir";
    private const string SplitAction = "dividir";

    /// <summary>
    /// Actions that change the document; any action outside this set, including the default list
    /// action, is reported as a dry run by the tool definition.
    /// </summary>
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal)
    {
        WriteAction, CreateAction, ActivateAction, RecordAction, SplitAction,
    };

    /// <summary>
    /// Keys that Write accepts inside the field-set object; each one has a matching branch in
    /// Apply(UrbanProperty, JsonObject), so adding a key here without a branch would accept it and
    /// silently ignore it.
    /// </summary>
    private static readonly HashSet<string> Writable = new(StringComparer.Ordinal)
    {
        StringTable.GetString4629(), StringTable.GetString1234(), StringTable.GetString3215(),
        StringTable.GetString1108(), StringTable.GetString3348(), StringTable.GetString4647(),
        StringTable.GetString36(), StringTable.GetString3222(), StringTable.GetString3197(),
        StringTable.GetString2368(), StringTable.GetString1230(),
        StringTable.GetString3354(), StringTable.GetString3356(),
        StringTable.GetString3369(), StringTable.GetString4650(), StringTable.GetString4651(),
        StringTable.GetString2753(), StringTable.GetString3181(), StringTable.GetString3366(),
    };

    /// <summary>
    /// Keys that Write rejects with their own message; they are checked before Writable, so a key
    /// listed here never reaches the generic unknown-key error.
    /// </summary>
    private static readonly HashSet<string> HumanOnly = new(StringComparer.Ordinal)
    {
        StringTable.GetString1214(), StringTable.GetString1215(), StringTable.GetString3349(),
        StringTable.GetString4677(), StringTable.GetString4678(), StringTable.GetString4679(),
        StringTable.GetString4680(), StringTable.GetString4681(),
    };

    /// <summary>
    /// A missing action argument falls back to the list action, so a call without arguments is a
    /// read-only listing.
    /// </summary>
    private static string ActionOf(ToolArgs args)
        => args.OptionalString(StringTable.GetString546()) ?? ListAction;

    /// <summary>The single dispatch table: every MCP operation in this file.</summary>
    public static IEnumerable<ToolDefinition> Definitions()
    {
        // One tool definition covers every action; the action property is the only required one,
        // and the id, points, mode, value and field-set object are read only by the actions that
        // use them.
        yield return new ToolDefinition(StringTable.GetString731(), StringTable.GetString15040(), StringTable.GetString15041(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString546(), SchemaHelpers.EnumProperty(StringTable.GetString14209(), new[]
                {
                    ListAction, WriteAction, CreateAction, ActivateAction, RecordAction, SidesAction, CheckAction, SplitAction,
                }), true),
                (StringTable.GetString1224(), SchemaHelpers.ObjectProperty(StringTable.GetString15042()), false),
                (StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString15043()), false),
                (StringTable.GetString2772(), SchemaHelpers.PointSchema(StringTable.GetString15044()), false),
                (StringTable.GetString3589(), SchemaHelpers.EnumProperty(StringTable.GetString15045(), new[]
                {
                    StringTable.GetString4674(), StringTable.GetString32(),
                }), false),
                (StringTable.GetString4672(), SchemaHelpers.StringProperty(StringTable.GetString15046()), false),
                (StringTable.GetString1235(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = StringTable.GetString15047(),
                }, false),
            }), ToolKind.Write, Act,
            a => ActionOf(a) switch
            {
                WriteAction => StringTable.GetString15032(),
                CreateAction => StringTable.GetString15033(),
                ActivateAction => StringTable.GetString15034(),
                RecordAction => StringTable.GetString15035(),
                SidesAction => StringTable.GetString15036(),
                CheckAction => StringTable.GetString15037(),
                SplitAction => StringTable.GetString15038(),
                _ => StringTable.GetString15039(),
            })
        {
            // Listing, sides and check fall outside Actions, so they count as dry runs; an
            // unrecognised action also lands here but then fails in Act.
            DryRun = a => !Actions.Contains(ActionOf(a)),
        };
    }

    /// <summary>
    /// Synchronous results are wrapped with Task.FromResult so every branch returns a Task; an
    /// unknown action throws rather than falling back to the listing.
    /// </summary>
    private static Task<ToolOutcome> Act(ToolContext c)
    {
        var action = ActionOf(c.Args);
        return action switch
        {
            ListAction => Task.FromResult(ToolOutcome.Json(List(c.Document))),
            WriteAction => Write(c),
            CreateAction => Create(c),
            ActivateAction => Activate(c),
            RecordAction => Record(c),
            SidesAction => Task.FromResult(ToolOutcome.Json(Sides(c))),
            CheckAction => Task.FromResult(ToolOutcome.Json(Check(c))),
            SplitAction => Split(c),
            _ => throw new ToolArgumentException(StringTable.GetString3174() + action + StringTable.GetString4628()),
        };
    }

    /// <summary>
    /// Builds one row per stored inscription plus a count and a status message that switches on
    /// whether the list is empty.
    /// </summary>
    private static JsonObject List(Document document)
    {
        var items = UrbanStore.All(document);
        var lots = new JsonArray();
        foreach (var item in items)
        {
            // Personal data is reduced before output: when PeopleLocked is set the name is
            // replaced by fixed text and the CPF by an empty string, and an empty CPF also yields
            // an empty string instead of being masked.
            var d = item.Data;
            lots.Add(new JsonObject
            {
                [StringTable.GetString1224()] = d.Id, [StringTable.GetString1234()] = d.Title,
                [StringTable.GetString4629()] = d.Service, [StringTable.GetString4630()] = UrbanServices.Label(d.Service),
                [StringTable.GetString1108()] = d.Place, [StringTable.GetString36()] = d.Registration,
                [StringTable.GetString3366()] = PlanFormats.Normalize(d.PlanFormat), [StringTable.GetString4631()] = d.Active,
                [StringTable.GetString39()] = item.Outline != null,
                [StringTable.GetString3349()] = d.PeopleLocked ? StringTable.GetString4632()
                    : ReurbPrivacy.ShortName(d.Applicant.Name),
                [StringTable.GetString1214()] = d.PeopleLocked || d.Applicant.Cpf.Length == 0
                    ? string.Empty : ReurbPrivacy.MaskCpf(d.Applicant.Cpf),
            });
        }
        return new JsonObject
        {
            [StringTable.GetString4633()] = lots, [StringTable.GetString1994()] = items.Count,
            [StringTable.GetString181()] = items.Count == 0 ? StringTable.GetString4635() : items.Count + StringTable.GetString4634(),
        };
    }

    /// <summary>
    /// Creates an inscription with an empty name in its own transaction and returns the id and
    /// title the store assigned.
    /// </summary>
    private static Task<ToolOutcome> Create(ToolContext c)
    {
        UrbanItem item;
        using (var tx = c.Document.StartTransaction(c.UndoName))
        {
            item = UrbanStore.Create(c.Document, tx, new UrbanProperty { Name = string.Empty });
            tx.Commit();
        }
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1224()] = item.Data.Id, [StringTable.GetString1234()] = item.Data.Title,
            [StringTable.GetString181()] = StringTable.GetString4636(),
        }));
    }

    /// <summary>
    /// The id is required here, unlike in the other handlers, and an unknown id fails before any
    /// transaction is opened.
    /// </summary>
    private static Task<ToolOutcome> Activate(ToolContext c)
    {
        var id = c.Args.OptionalString(StringTable.GetString1224()) ?? throw new ToolArgumentException(StringTable.GetString4637());
        if (UrbanStore.ById(c.Document, id) == null)
            throw new ToolArgumentException(StringTable.GetString4638());
        using (var tx = c.Document.StartTransaction(c.UndoName))
        {
            UrbanStore.SetActive(c.Document, tx, id);
            tx.Commit();
        }
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1224()] = id, [StringTable.GetString181()] = StringTable.GetString4639(),
        }));
    }

    /// <summary>
    /// Field edits run in three stages: every key is checked against the allowed sets, then the
    /// values are validated and applied, and only then are they written in a transaction, so one
    /// bad key or value changes nothing in the document.
    /// </summary>
    private static Task<ToolOutcome> Write(ToolContext c)
    {
        var set = (c.Args.Raw[StringTable.GetString1235()] as JsonObject)
            ?? throw new ToolArgumentException(StringTable.GetString3212());

        foreach (var key in set.Select(p => p.Key))
        {
            if (HumanOnly.Contains(key))
                throw new ToolArgumentException(StringTable.GetString3385() + key + StringTable.GetString4640());

            if (!Writable.Contains(key))
            {
                // The error lists every writable key in ordinal order, so the message is stable
                // from call to call.
                throw new ToolArgumentException(StringTable.GetString3190()
                    + key + StringTable.GetString4641()
                    + string.Join(StringTable.GetString205(), Writable.Order(StringComparer.Ordinal))
                    + StringTable.GetString1126());
            }
        }

        var id = c.Args.OptionalString(StringTable.GetString1224());
        // An empty id counts as absent and selects the active inscription, the same rule Resolve
        // uses.
        var item = id is { Length: > 0 } ? UrbanStore.ById(c.Document, id) : UrbanStore.Active(c.Document);
        if (item == null)
            throw new ToolArgumentException(StringTable.GetString4642());

        // Validate before opening the transaction: a bad value applies nothing.
        Apply(item.Data, set);
        // Inside the transaction the inscription is fetched again by id and the validated fields
        // are copied onto that fetched object before writing, so the write goes through the
        // store's own entity.
        var id2 = item.Data.Id;
        using (var tx = c.Document.StartTransaction(c.UndoName))
        {
            var live = UrbanStore.ById(c.Document, id2)
                ?? throw new ToolArgumentException(StringTable.GetString4643());
            Apply(item.Data, live.Data);
            UrbanStore.Write(tx, live.Entity, live.Data, true);
            tx.Commit();
        }

        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1224()] = item.Data.Id, [StringTable.GetString1234()] = item.Data.Title,
            [StringTable.GetString4629()] = item.Data.Service, [StringTable.GetString181()] = StringTable.GetString4644(),
        }));
    }

    /// <summary>Validates and reads the agent-settable fields into the detached copy.</summary>
    private static void Apply(UrbanProperty d, JsonObject set)
    {
        if (set.ContainsKey(StringTable.GetString4629()))
        {
            var service = ReadStringValue(set, StringTable.GetString4629());
            if (!UrbanServices.Known(service))
                throw new ToolArgumentException(StringTable.GetString4645());
            d.Service = service;
        }
        if (set.ContainsKey(StringTable.GetString1234())) d.Name = ReadStringValue(set, StringTable.GetString1234());
        if (set.ContainsKey(StringTable.GetString3215())) d.Address = ReadStringValue(set, StringTable.GetString3215());
        if (set.ContainsKey(StringTable.GetString1108())) d.Municipality = ReadStringValue(set, StringTable.GetString1108());
        if (set.ContainsKey(StringTable.GetString3348()))
        {
            // The state is upper-cased and must be empty or exactly two characters: "sp" is stored
            // as "SP", while a three-character value throws.
            var state = ReadStringValue(set, StringTable.GetString3348()).ToUpperInvariant();
            if (state.Length > 0 && state.Length != 2)
                throw new ToolArgumentException(StringTable.GetString4646());
            d.State = state;
        }
        if (set.ContainsKey(StringTable.GetString4647()))
        {
            var kind = ReadStringValue(set, StringTable.GetString4647());
            // The registration kind accepts only two fixed values and is compared
            // case-sensitively, unlike the plan format below.
            if (kind != StringTable.GetString36() && kind != StringTable.GetString4648())
                throw new ToolArgumentException(StringTable.GetString4649());
            d.RegistrationKind = kind;
        }
        if (set.ContainsKey(StringTable.GetString36())) d.Registration = ReadStringValue(set, StringTable.GetString36());
        if (set.ContainsKey(StringTable.GetString3222())) d.Office = ReadStringValue(set, StringTable.GetString3222());
        if (set.ContainsKey(StringTable.GetString3197())) d.Inscription = ReadStringValue(set, StringTable.GetString3197());
        if (set.ContainsKey(StringTable.GetString2368())) d.CoordinateSystem = ReadStringValue(set, StringTable.GetString2368());
        if (set.ContainsKey(StringTable.GetString1230())) d.Technician = ReadStringValue(set, StringTable.GetString1230());
        if (set.ContainsKey(StringTable.GetString3354())) d.TechnicianTitle = ReadStringValue(set, StringTable.GetString3354());
        if (set.ContainsKey(StringTable.GetString3356())) d.Art = ReadStringValue(set, StringTable.GetString3356());
        // The numeric fields use an indexer test instead of ContainsKey, so a key whose value is
        // JSON null is skipped and the old number is kept.
        if (set[StringTable.GetString3369()] is { } min) d.MinArea = Double(min, StringTable.GetString3369());
        if (set[StringTable.GetString4650()] is { } min2) d.MinFrontage = Double(min2, StringTable.GetString4650());
        if (set[StringTable.GetString4651()] is { } warn) d.AreaWarnPercent = Double(warn, StringTable.GetString4651());
        if (set.ContainsKey(StringTable.GetString2753())) d.LotNumber = ReadStringValue(set, StringTable.GetString2753());
        if (set.ContainsKey(StringTable.GetString3181())) d.Street = ReadStringValue(set, StringTable.GetString3181());
        if (set.ContainsKey(StringTable.GetString3366()))
        {
            var value = ReadStringValue(set, StringTable.GetString3366());
            // A plan format may be given as a format's key or its label, ignoring case, and the
            // canonical key is always what gets stored.
            var match = PlanFormats.All.FirstOrDefault(f => string.Equals(f.Key, value, StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Label, value, StringComparison.OrdinalIgnoreCase))?.Key;
            if (match == null)
            {
                throw new ToolArgumentException(StringTable.GetString4652());
            }
            d.PlanFormat = match;
        }
    }

    /// <summary>
    /// Accepts either a JSON string or a JSON number. A string value is parsed as written, and any
    /// other node is parsed from its JSON text with the invariant culture. "12.5" and 12.5 both
    /// give 12.5, 0 is allowed, and negative, NaN, infinite or non-numeric input throws naming the
    /// key.
    /// </summary>
    private static double Double(JsonNode node, string key)
    {
        var text = node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node.ToJsonString();
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n) || n < 0)
            throw new ToolArgumentException(StringTable.GetString3385() + key + StringTable.GetString4653());
        return n;
    }

    /// <summary>
    /// Copies every field that Apply(UrbanProperty, JsonObject) can set, so a field added there
    /// must be added here too or its new value is never written.
    /// </summary>
    private static void Apply(UrbanProperty from, UrbanProperty to)
    {
        to.Service = from.Service;
        to.Name = from.Name;
        to.Address = from.Address;
        to.Municipality = from.Municipality;
        to.State = from.State;
        to.RegistrationKind = from.RegistrationKind;
        to.Registration = from.Registration;
        to.Office = from.Office;
        to.Inscription = from.Inscription;
        to.CoordinateSystem = from.CoordinateSystem;
        to.Technician = from.Technician;
        to.TechnicianTitle = from.TechnicianTitle;
        to.Art = from.Art;
        to.MinArea = from.MinArea;
        to.MinFrontage = from.MinFrontage;
        to.AreaWarnPercent = from.AreaWarnPercent;
        to.LotNumber = from.LotNumber;
        to.Street = from.Street;
        to.PlanFormat = from.PlanFormat;
    }

    /// <summary>Registers a picked parcel onto the chosen or active inscription.</summary>
    private static Task<ToolOutcome> Record(ToolContext c)
    {
        // The picked point selects the boundary lot, and the front classifier runs on that lot's
        // outline and source handle.
        var point = c.Args.OptionalPoint(StringTable.GetString1923())
            ?? throw new ToolArgumentException(StringTable.GetString4654());
        var area = ReurbToolHandlers.FindBoundaryLot(c.Document, point, false);
        var auto = ReurbFrontAuto.Classify(c.Document, area.Outline, area.Source?.Handle);
        var hint = c.Args.OptionalPoint(StringTable.GetString2772());
        // When the front cannot be decided automatically, the caller must supply a hint point; the
        // classifier's message is appended to explain why.
        if (auto.Decision != ReurbFrontDecision.Automatic && hint == null)
            throw new ToolArgumentException(StringTable.GetString4655() + auto.Message);
        var id = c.Args.OptionalString(StringTable.GetString1224());
        var inscription = id is { Length: > 0 }
            ? UrbanStore.ById(c.Document, id)
            : UrbanStore.Active(c.Document);
        // An explicit id must exist; with no id, the active inscription is used, and if there is
        // none a new one is created inside the same transaction.
        if (id is { Length: > 0 } && inscription == null)
            throw new ToolArgumentException(StringTable.GetString4642());
        using (var tx = c.Document.StartTransaction(c.UndoName))
        {
            inscription ??= UrbanStore.Create(c.Document, tx, null);
            // The session supplies the text measurer and annotation heights the register call
            // needs to lay out its annotations.
            var session = c.Session(new ScriptEditorUi());
            try
            {
                UrbanBook.Register(
                    c.Document, tx, session.TextMeasurer, session.AnnotationHeights, inscription,
                    area.Outline, area.Source, hint ?? auto.Hint);
            }
            catch (InvalidOperationException ex)
            {
                // Registration failures reach the caller as argument errors, and Commit is
                // skipped.
                throw new ToolArgumentException(ex.Message);
            }
            tx.Commit();
        }
        // The inscription is fetched again after the commit so the memorial is computed from
        // stored data; a null memorial reports area and perimeter as 0.
        var live = UrbanStore.ById(c.Document, inscription.Data.Id)!;
        var memorial = UrbanBook.Memorial(c.Document, live);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1224()] = live.Data.Id, [StringTable.GetString32()] = memorial?.Area ?? 0,
            [StringTable.GetString39()] = memorial?.Perimeter ?? 0, [StringTable.GetString181()] = StringTable.GetString4656(),
        }));
    }

    /// <summary>Lists the lot's memorial sides with each one's neighbor.</summary>
    private static JsonObject Sides(ToolContext c)
    {
        var item = Resolve(c);
        var sides = UrbanBook.Sides(c.Document, item);
        var rows = new JsonArray();
        foreach (var side in sides)
        {
            // Links are keyed by the side index as invariant text, e.g. index 3 looks up "3".
            var consent = item.Data.Links.TryGetValue(side.Index.ToString(CultureInfo.InvariantCulture), out var link)
                ? link.Consent : string.Empty;
            // Consent maps three ways: one fixed value gives one label, an empty string stays
            // empty, and any other value gives the other label; a side with no neighbor gets
            // placeholder text.
            rows.Add(new JsonObject
            {
                [StringTable.GetString1389()] = side.Name,
                [StringTable.GetString1258()] = side.Neighbor.Length > 0 ? side.Neighbor : StringTable.GetString4657(),
                [StringTable.GetString4658()] = consent == StringTable.GetString4659() ? StringTable.GetString4661()
                    : consent.Length == 0 ? string.Empty : StringTable.GetString4660(),
            });
        }
        return new JsonObject
        {
            [StringTable.GetString1224()] = item.Data.Id, [StringTable.GetString2172()] = rows,
            [StringTable.GetString4662()] = UrbanBook.Missing(sides),
        };
    }

    /// <summary>Recomputes the lot memorial and checks it against the outline.</summary>
    private static JsonObject Check(ToolContext c)
    {
        // Fails when no memorial can be built, so a missing memorial is reported instead of being
        // treated as zero.
        var item = Resolve(c);
        var memorial = UrbanBook.Memorial(c.Document, item)
            ?? throw new ToolArgumentException(StringTable.GetString4663());
        var closure = ReurbMemorial.Closure(memorial);
        var missing = UrbanBook.Missing(UrbanBook.Sides(c.Document, item));
        // The closure flag and the status share the 0.02 threshold, and the status also needs zero
        // missing sides: closure 0.015 with no missing sides gives the passing message, while 0.03
        // gives the other.
        return new JsonObject
        {
            [StringTable.GetString1224()] = item.Data.Id, [StringTable.GetString32()] = memorial.Area, [StringTable.GetString39()] = memorial.Perimeter,
            [StringTable.GetString4664()] = closure <= 0.02, [StringTable.GetString4665()] = closure,
            [StringTable.GetString4662()] = missing,
            [StringTable.GetString181()] = missing == 0 && closure <= 0.02 ? StringTable.GetString4667() : StringTable.GetString4666(),
        };
    }

    /// <summary>Splits the planned lot by area or by its own street testada.</summary>
    private static Task<ToolOutcome> Split(ToolContext c)
    {
        // Splitting works only for one specific service and needs an outline, and both the mode
        // and the numeric value are required before any transaction is opened.
        var item = Resolve(c);
        if (item.Data.Service != StringTable.GetString4668())
            throw new ToolArgumentException(StringTable.GetString4669());
        if (item.Outline == null)
            throw new ToolArgumentException(StringTable.GetString4670());
        var mode = c.Args.OptionalString(StringTable.GetString3589()) ?? throw new ToolArgumentException(StringTable.GetString4671());
        var value = c.Args.OptionalDouble(StringTable.GetString4672())
            ?? throw new ToolArgumentException(StringTable.GetString4673());
        var session = c.Session(new ScriptEditorUi());
        try
        {
            // The using declaration disposes the transaction when the try block exits, after
            // Commit or after a throw. The mode is matched case-insensitively against the same two
            // values offered in the schema enum, and any other mode throws.
            using var tx = c.Document.StartTransaction(c.UndoName);
            if (mode.Equals(StringTable.GetString32(), StringComparison.OrdinalIgnoreCase))
                UrbanSplit.ByArea(c.Document, tx, item, session.TextMeasurer, session.AnnotationHeights, value);
            else if (mode.Equals(StringTable.GetString4674(), StringComparison.OrdinalIgnoreCase))
                UrbanSplit.ByFrontage(c.Document, tx, item, session.TextMeasurer, session.AnnotationHeights, value);
            else throw new ToolArgumentException(StringTable.GetString4675());
            tx.Commit();
        }
        catch (InvalidOperationException ex)
        {
            // Split failures reach the caller as argument errors.
            throw new ToolArgumentException(ex.Message);
        }
        // Falls back to the pre-split item if the fetch by id returns null, so the report still
        // has an item to inspect.
        var live = UrbanStore.ById(c.Document, item.Data.Id) ?? item;
        var report = UrbanSplit.Check(c.Document, live);
        var parts = new JsonArray();
        // Each part is listed with its name and neighbor handles, under the same key string as
        // SidesAction.
        foreach (var part in live.Data.Parts)
            parts.Add(new JsonObject
            {
                [StringTable.GetString1234()] = part.Name,
                [SidesAction] = new JsonArray(part.Neighbors.Select(h => (JsonNode)h).ToArray()),
            });
        // The status is the first note from the split check when there is one; otherwise it is a
        // fixed success text.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1224()] = live.Data.Id, [StringTable.GetString1550()] = parts,
            [StringTable.GetString4314()] = report.Sum, [StringTable.GetString2275()] = report.Difference,
            [StringTable.GetString1274()] = new JsonArray(report.Notes.Select(n => (JsonNode)n).ToArray()),
            [StringTable.GetString181()] = report.Notes.Count == 0 ? StringTable.GetString4676() : report.Notes[0],
        }));
    }

    /// <summary>
    /// Shared target lookup for Sides, Check and Split: a non-empty id must match an inscription,
    /// otherwise the active one is used, and a null result either way throws.
    /// </summary>
    private static UrbanItem Resolve(ToolContext c)
    {
        var id = c.Args.OptionalString(StringTable.GetString1224());
        var item = id is { Length: > 0 }
            ? UrbanStore.ById(c.Document, id)
            : UrbanStore.Active(c.Document);
        return item ?? throw new ToolArgumentException(StringTable.GetString4642());
    }

    /// <summary>
    /// Missing keys and JSON nulls become an empty string, and values are trimmed; a value that is
    /// not a JSON string makes GetValue throw.
    /// </summary>
    internal static string ReadStringValue(JsonObject set, string key)
        => set[key]?.GetValue<string>()?.Trim() ?? string.Empty;
}
