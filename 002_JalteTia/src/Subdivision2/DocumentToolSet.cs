/*
 * Defines three assistant tools for the project's generated documents: one reads them, one edits
 * them through many actions, and one closes the project into a package. Reads and most edits
 * rebuild the document set from the drawing with DocBuilder and load the persisted DocState. They
 * derive new immutable state copies, then write the state and any data-field values in one
 * transaction. Each edit either applies directly or records a suggestion to accept later, and
 * reports per-paragraph diffs from a rebuild after the commit. The profile, model and
 * change-report actions branch off before that shared path. Closing plans first, saves if
 * modified, then packages under a busy indicator.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Editor.Scripting;
using JalteTia.Editor.Sheets;

namespace Subdivision2;

internal static partial class DocumentToolSet
{
    /// <summary>
    /// Number of most recent history entries returned when the read tool is asked for history.
    /// </summary>
    private const int RecentTake = 30;
    /// <summary>
    /// Paragraph count above which the read output shrinks untouched paragraphs to their id and
    /// block name. The check runs on the paragraphs left after any filter.
    /// </summary>
    private const int BlocksTake = 80;

    /// <summary>
    /// Yields the three tool definitions in a fixed order. Each schema is built from (name, schema,
    /// required) triples, so the boolean in each tuple marks the property as required.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Read tool. All three properties are optional, there is no describer, and ReadDocuments
        // does the work.
        yield return new ToolDefinition(StringTable.cAy(), StringTable.cAZ(), StringTable.cAz(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.Qh(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.QK(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.Qn(), SchemaHelpers.BooleanProperty(StringTable.os()), false),
            }),
            ToolKind.Read, ReadDocuments, null)
        {
            CompactResponse = false,
        };

        // Item schema for the edits array: each item must carry the paragraph id and the new text,
        // and may carry a source. ReadTextEdits and ReadDataEdits read the same three keys.
        var editItems = new JsonObject
        {
            [StringTable.GetString991()] = StringTable.GetString1001(),
            [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.QK(), SchemaHelpers.ObjectProperty(StringTable.os()), true),
                (StringTable.GetString228(), SchemaHelpers.ObjectProperty(StringTable.os()), true),
                (StringTable.rb(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
            }),
        };
        // Edit tool. Only the action property is required. Its enum lists the eleven action names
        // that EditDocuments and DescribeEdit branch on, so a new action must be added in all
        // three places.
        yield return new ToolDefinition(StringTable.gm(), StringTable.caA(), StringTable.caa(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.FN(), SchemaHelpers.EnumProperty(StringTable.os(), new[]
                {
                    StringTable.op(), StringTable.qA(), StringTable.GetString1056(), StringTable.qa(), StringTable.qB(),
                    StringTable.GetString1042(), StringTable.Qz(), StringTable.qb(), StringTable.Ma(), StringTable.Qy(), StringTable.QZ(),
                }), true),
                (StringTable.Rx(), editItems, false),
                (StringTable.rD(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString998() },
                }, false),
                (StringTable.rd(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.GetString228(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.RJ(), SchemaHelpers.EnumProperty(StringTable.os(), new[] { StringTable.Rj(), StringTable.rg(), StringTable.RK() }), false),
                (StringTable.rH(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = StringTable.caB(),
                }, false),
                (StringTable.qm(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = StringTable.cab(),
                }, false),
                (StringTable.RI(), SchemaHelpers.EnumProperty(StringTable.os(), new[] { StringTable.Qt(), StringTable.QU(), StringTable.Qu() }), false),
                (StringTable.Rk(), SchemaHelpers.EnumProperty(StringTable.os(), new[] { StringTable.RL(), StringTable.Rl(), StringTable.pb(), StringTable.Mx() }), false),
                (StringTable.RB(), SchemaHelpers.ObjectProperty(StringTable.Rm()), false),
                (StringTable.PZ(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString992() },
                    [StringTable.GetString1000()] = StringTable.caC(),
                }, false),
                (StringTable.pA(), SchemaHelpers.BooleanProperty(StringTable.cac()), false),
            }),
            ToolKind.Write, EditDocuments, DescribeEdit);

        // Close tool, with an empty schema. Its ordinary handler always returns an error. The real
        // work runs through RunFiles, and the describer returns fixed text.
        yield return new ToolDefinition(StringTable.gJ(), StringTable.caD(), StringTable.cad(),
            SchemaHelpers.BuildObject(Array.Empty<(string, JsonObject, bool)>()),
            ToolKind.Files,
            _ => Task.FromResult(ToolOutcome.Error(StringTable.Cwy())),
            _ => StringTable.cAT())
        {
            // CloseProject and CloseCaution both call PrepareClose, so the caution shown
            // beforehand comes from the same plan the close will use.
            RunFiles = CloseProject,
            FileCaution = CloseCaution,
            Modifies = true,
        };
    }

    /// <summary>
    /// Maps the action to short descriptive text. The structure action's text depends on the apply
    /// flag, the template and model actions append their arguments, and any other action gets a
    /// generic text.
    /// </summary>
    private static string DescribeEdit(ToolArgs args)
    {
        string? action = args.OptionalString(StringTable.FN());
        // The apply flag is read from the raw node, so a missing, non-boolean or false value all
        // select the suggestion wording.
        if (action == StringTable.qb())
            return args.Raw[StringTable.pA()] is JsonValue applyNode && applyNode.TryGetValue<bool>(out var apply) && apply
                ? StringTable.cAO()
                : StringTable.cAn();
        if (action == StringTable.qA()) return StringTable.cAo();
        if (action == StringTable.GetString1056()) return StringTable.cAP();
        if (action == StringTable.qa()) return StringTable.cAp();
        if (action == StringTable.qB()) return StringTable.cAQ();
        if (action == StringTable.GetString1042()) return StringTable.RU() + args.OptionalString(StringTable.rd());
        if (action == StringTable.Qz()) return StringTable.cAq();
        if (action == StringTable.Ma()) return StringTable.cAR();
        // Model text joins the requested operation and document kind with a separator. Either part
        // is empty when absent.
        if (action == StringTable.Qy())
            return StringTable.cAr() + args.OptionalString(StringTable.Rk()) + StringTable.GetString170() + args.OptionalString(StringTable.RI());
        if (action == StringTable.QZ()) return StringTable.cAS();
        return StringTable.cAs();
    }

    /// <summary>
    /// Builds the set without persisted state and fails when no document exists. With no document
    /// id it lists document summaries; with an id it returns that document's paragraphs,
    /// suggestions and warnings. The history flag adds history and changes in both cases.
    /// </summary>
    private static Task<ToolOutcome> ReadDocuments(ToolContext context)
    {
        var drawing = context.Document;
        var set = DocBuilder.Build(drawing, null, null);
        if (set.Documents.Count == 0)
            throw new ToolArgumentException(StringTable.Qg());
        // State is read separately from the build so suggestions, history and versions can be
        // matched to the paragraphs.
        var state = DocState.Read(drawing, StringTable.QH());

        var result = new JsonObject();
        string? documentId = context.Args.OptionalString(StringTable.Qh());
        if (documentId == null)
        {
            result[StringTable.pG()] = new JsonArray(set.Documents.Select(d => DocumentSummary(d, state)).ToArray());
            result[StringTable.MN()] = new JsonArray(set.Warnings.Select(WarningToJson).ToArray());
            // True when any history entry carries that exact summary text.
            result[StringTable.QI()] = state.History.Any(h => h.Summary == StringTable.BhM());
            result[StringTable.GetString181()] = $"{set.Documents.Count}{StringTable.Qi()}{set.Warnings.Count}{StringTable.QJ()}";
        }
        else
        {
            // An unknown id fails with a message listing every document id in the set.
            var document = set.Find(documentId)
                ?? throw new ToolArgumentException(
                    $"{StringTable.QA()}{documentId}{StringTable.Qa()}{string.Join(StringTable.GetString205(), set.Documents.Select(d => d.Id))}{StringTable.GetString165()}");
            result[StringTable.lO()] = document.Id;
            result[StringTable.Qj()] = document.Title;

            IReadOnlyList<DocParagraph> shown = document.Paragraphs;
            string? filter = context.Args.OptionalString(StringTable.QK());
            if (!string.IsNullOrEmpty(filter))
            {
                // A filter matches a paragraph whose id equals it or ends with the separator
                // followed by it. A short trailing part of an id is therefore enough.
                shown = new ReadOnlyListView<DocParagraph>(document.Paragraphs
                    .Where(p => p.Id == filter || p.Id.EndsWith(StringTable.acl() + filter, StringComparison.Ordinal))
                    .ToList());
                // When the filter matches nothing, the error suggests at most eight editable ids
                // from the same document.
                if (shown.Count == 0)
                    throw new ToolArgumentException(
                        $"{StringTable.pW()}{filter}{StringTable.QC()}{document.Id}{StringTable.Qk()}{string.Join(StringTable.GetString205(), document.Paragraphs.Where(p => p.Editable).Take(8).Select(p => p.Id))}{StringTable.GetString165()}");
            }

            // Example: 120 shown paragraphs exceed 80, so every paragraph without a template key,
            // edit or insertion is reduced to id and block name. Filtering down to five paragraphs
            // avoids the truncation.
            bool truncated = shown.Count > BlocksTake;
            result[StringTable.QL()] = new JsonArray(shown.Select(p =>
                truncated && p.TemplateKey == null && !p.Edited && !p.Inserted
                    ? (JsonNode)new JsonObject { [StringTable.lO()] = p.Id, [StringTable.ln()] = BlockName(p.Block) }
                    : ParagraphToJson(p, state)).ToArray());
            // Default insert anchor, so a caller can see where an insert without an anchor would
            // go.
            result[StringTable.Ql()] = DocStructure.DefaultAnchor(document);
            if (document.Removed.Count > 0)
                result[StringTable.QM()] = new JsonArray(document.Removed.Select(id => (JsonNode)id).ToArray());
            if (truncated)
                result[StringTable.GetString181()] = $"{shown.Count}{StringTable.Qm()}";

            // Only suggestions for shown paragraphs are listed, so a filter also narrows the
            // suggestions.
            var suggestions = state.Suggestions.Where(s => shown.Any(p => p.Id == s.ParagraphId)).ToList();
            if (suggestions.Count > 0)
                result[StringTable.QN()] = new JsonArray(suggestions.Select(SuggestionToJson).ToArray());
            // Document-level output keeps warnings for this document plus those with no document
            // id. The document id is dropped from each.
            result[StringTable.MN()] = new JsonArray(set.Warnings
                .Where(w => w.DocumentId == document.Id || w.DocumentId == null)
                .Select(WarningSummaryToJson).ToArray());
        }

        // When asked for history, returns the last thirty entries and the change list. The change
        // list is scoped to the selected document when an id was given.
        if (context.Args.Bool(StringTable.Qn(), false))
        {
            result[StringTable.QO()] = new JsonArray(state.History.TakeLast(RecentTake).Select(HistoryToJson).ToArray());
            string? selectedId = context.Args.OptionalString(StringTable.Qh());
            GeoDoc? selected = selectedId != null ? set.Find(selectedId) : null;
            result[StringTable.Qo()] = new JsonArray(DocChanges.Of(set, state, selected).Select(ChangeToJson).ToArray());
            // Version history is only available with a document id, and only for paragraphs that
            // have stored versions.
            if (selected != null)
                result[StringTable.QP()] = new JsonArray(selected.Paragraphs
                    .Where(p => state.Versions.ContainsKey(p.Id))
                    .Select(p => VersionsToJson(p, state)).ToArray());
        }
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Per-document counts: editable, edited and stale paragraphs, plus suggestions whose paragraph
    /// belongs to this document. The editable count goes under the same key that carries full
    /// paragraph lists elsewhere.
    /// </summary>
    private static JsonNode DocumentSummary(GeoDoc document, DocState state) => new JsonObject
    {
        [StringTable.lO()] = document.Id,
        [StringTable.ln()] = KindName(document.Kind),
        [StringTable.Qj()] = document.Title,
        [StringTable.QL()] = document.Paragraphs.Count(p => p.Editable),
        [StringTable.cAV()] = document.Paragraphs.Count(p => p.Edited),
        [StringTable.cAv()] = document.Paragraphs.Count(p => p.Stale),
        [StringTable.QN()] = state.Suggestions.Count(s => document.Paragraphs.Any(p => p.Id == s.ParagraphId)),
    };

    /// <summary>
    /// Numbers versions from one. The first version gets fixed text, and each later version is
    /// diffed against the one before it, summarised to four items. Example: three versions give v1
    /// fixed text, v2 as v1→v2 and v3 as v2→v3.
    /// </summary>
    private static JsonNode VersionsToJson(DocParagraph paragraph, DocState state)
    {
        var versions = state.VersionsOf(paragraph.Id);
        return new JsonObject
        {
            [StringTable.Wp()] = paragraph.Id,
            [StringTable.BWc()] = new JsonArray(versions.Select((version, index) => (JsonNode)new JsonObject
            {
                [StringTable.GetString46()] = index + 1,
                [StringTable.lV()] = DocState.OriginText(version.Origin),
                [StringTable.BDx()] = DocDiff.When(version.At),
                [StringTable.pd()] = index == 0
                    ? StringTable.cAW()
                    : DocDiff.Compare(versions[index - 1].Text, version.Text).Summary(4),
            }).ToArray()),
        };
    }

    /// <summary>
    /// Full warning form for the overview list, including the owning document id.
    /// </summary>
    private static JsonNode WarningToJson(DocWarning warning) => new JsonObject
    {
        [StringTable.Ej()] = warning.Text,
        [StringTable.vT()] = warning.Target,
        [StringTable.li()] = warning.DocumentId,
    };

    /// <summary>
    /// Warning form without the document id, used when the caller has already chosen a document.
    /// </summary>
    private static JsonNode WarningSummaryToJson(DocWarning warning) => new JsonObject
    {
        [StringTable.Ej()] = warning.Text,
        [StringTable.vT()] = warning.Target,
    };

    private static JsonNode SuggestionToJson(DocSuggestion suggestion) => new JsonObject
    {
        [StringTable.lO()] = suggestion.Id,
        [StringTable.Wp()] = suggestion.ParagraphId,
        [StringTable.cAt()] = suggestion.Proposed,
        [StringTable.nG()] = suggestion.Reason,
    };

    /// <summary>
    /// The timestamp is formatted with the invariant culture so the output does not change with the
    /// machine locale.
    /// </summary>
    private static JsonNode HistoryToJson(DocHistory entry) => new JsonObject
    {
        [StringTable.BDx()] = entry.At.ToString(StringTable.to(), CultureInfo.InvariantCulture),
        [StringTable.Wp()] = entry.ParagraphId,
        [StringTable.lV()] = DocState.OriginText(entry.Origin),
        [StringTable.Rc()] = entry.Summary,
    };

    /// <summary>
    /// Joins the piece and passage into one label. The diff is reported as counts followed by a
    /// summary capped at six items.
    /// </summary>
    private static JsonNode ChangeToJson(DocChange change) => new JsonObject
    {
        [StringTable.Wp()] = change.ParagraphId,
        [StringTable.GetString11187()] = change.Piece + StringTable.adi() + change.Passage,
        [StringTable.cAU()] = change.AuthorText,
        [StringTable.BDx()] = DocDiff.When(change.At),
        [StringTable.pf()] = change.Pending,
        [StringTable.aqu()] = change.Diff.Counts + StringTable.cAu() + change.Diff.Summary(6),
    };

    /// <summary>
    /// Builds the full paragraph record. Status checks run in order: inserted, then edited, then
    /// templated, then default, so an edited template paragraph reports as edited. Optional keys
    /// are added only when they carry information.
    /// </summary>
    private static JsonObject ParagraphToJson(DocParagraph paragraph, DocState state)
    {
        var result = new JsonObject
        {
            [StringTable.lO()] = paragraph.Id,
            [StringTable.ln()] = BlockName(paragraph.Block),
            [StringTable.Qp()] = paragraph.Inserted ? StringTable.Qq()
                : paragraph.Edited ? StringTable.QQ()
                : paragraph.TemplateKey != null ? StringTable.GetString1042()
                : StringTable.lt(),
        };
        // Only present when true, so a missing key means the paragraph is not required.
        if (DocStructure.Required(paragraph))
            result[StringTable.QR()] = true;
        if (paragraph.Editable)
            result[StringTable.lV()] = DocState.OriginText(paragraph.Origin);
        // The source is listed only when non-empty.
        if (paragraph.Source.Length > 0)
            result[StringTable.Qr()] = paragraph.Source;
        // Templated paragraphs report their key and the layer that supplies it from the state's
        // templates.
        if (paragraph.TemplateKey is { } templateKey)
        {
            result[StringTable.GetString1042()] = templateKey;
            result[StringTable.QS()] = DocTemplates.LayerOf(templateKey, state.Templates);
        }
        // Generated text and the stale flag only matter once a paragraph was edited. Stale is set
        // only for edited paragraphs.
        if (paragraph.Edited)
        {
            result[StringTable.Qs()] = paragraph.Generated;
            if (paragraph.Stale)
                result[StringTable.QT()] = true;
        }
        result[StringTable.Ej()] = ParagraphText(paragraph);
        return result;
    }

    /// <summary>
    /// Flattens structured blocks into plain text: info rows as label and value, tables as a header
    /// line then one line per row, and signatures one per line. A table block with no table data
    /// falls through to the plain text.
    /// </summary>
    internal static string ParagraphText(DocParagraph paragraph)
    {
        switch (paragraph.Block)
        {
            case DocBlock.Info:
                return string.Join(StringTable.GetString208(),
                    (paragraph.Info ?? Array.Empty<DocInfoRow>()).Select(row => row.Label + StringTable.GetString167() + row.Value));
            case DocBlock.Table when paragraph.Table is { } table:
                return string.Join(StringTable.mg(), table.Header) + StringTable.GetString194()
                    + string.Join(StringTable.GetString194(), table.Rows.Select(row => string.Join(StringTable.mg(), row.Select(cell => cell.Text))));
            case DocBlock.Signatures:
                return string.Join(StringTable.GetString208(),
                    (paragraph.Signatures ?? Array.Empty<DocSignature>()).Select(SignatureText));
            default:
                return paragraph.Text;
        }
    }

    /// <summary>
    /// Role and name, followed by the extra lines in brackets only when there are any, so an empty
    /// list adds nothing.
    /// </summary>
    private static string SignatureText(DocSignature signature) =>
        signature.Role + StringTable.GetString167() + signature.Name
        + (signature.Lines.Count > 0
            ? StringTable.GetString1043() + string.Join(StringTable.GetString205(), signature.Lines) + StringTable.GetString922()
            : string.Empty);

    /// <summary>
    /// Kind names. ManageModel parses these same three strings back, and any kind other than the
    /// first two maps to the third name.
    /// </summary>
    private static string KindName(DocKind kind) => kind switch
    {
        DocKind.Memorial => StringTable.Qt(),
        DocKind.Carta => StringTable.QU(),
        _ => StringTable.Qu(),
    };

    /// <summary>
    /// Block kind names for output and error messages. Unlisted kinds fall back to the generic text
    /// name.
    /// </summary>
    private static string BlockName(DocBlock block) => block switch
    {
        DocBlock.Title => StringTable.Qj(),
        DocBlock.Subtitle => StringTable.QV(),
        DocBlock.Heading => StringTable.Qv(),
        DocBlock.Info => StringTable.oO(),
        DocBlock.Table => StringTable.QW(),
        DocBlock.Note => StringTable.Qw(),
        DocBlock.Place => StringTable.QX(),
        DocBlock.Signatures => StringTable.QF(),
        DocBlock.Image => StringTable.Qx(),
        DocBlock.Break => StringTable.QY(),
        _ => StringTable.Ej(),
    };

    /// <summary>
    /// Profile, model and report actions return before the document set is built. Every other
    /// action builds the set over the persisted state, derives a new state and a list of data
    /// writes, and commits both in one transaction. It then rebuilds to report what changed.
    /// </summary>
    private static Task<ToolOutcome> EditDocuments(ToolContext context)
    {
        string? action = context.Args.OptionalString(StringTable.FN());
        if (action == StringTable.Ma())
            return Task.FromResult(SetProfile(context));
        if (action == StringTable.Qy())
            return Task.FromResult(ManageModel(context));
        if (action == StringTable.QZ())
            return Task.FromResult(ExportChangeReport(context));

        var drawing = context.Document;
        var original = DocState.Read(drawing, StringTable.QH());
        var built = DocBuilder.Build(drawing, original, null);
        if (built.Documents.Count == 0)
            throw new ToolArgumentException(StringTable.Qg());

        // One timestamp is taken for the whole call, so every edit, suggestion and log entry it
        // creates shares it.
        var now = DateTime.Now;
        // Read again as required. The optional read above only handled the early-return actions.
        string? command = context.Args.String(StringTable.FN());
        var state = original;
        string summary;
        JsonArray? structure = null;
        var touched = new List<string>();
        var dataWrites = new List<(string Key, string Value)>();

        // Apply and suggest share this branch. Applying queues data-field writes and records
        // paragraph edits as Ai. Suggesting records proposals, using the field's current value as
        // the old value, or empty when the field has no value.
        if (command == StringTable.op() || command == StringTable.qA())
        {
            bool apply = command == StringTable.op();
            var values = GeoPropertyData.Read(drawing);
            foreach (var (key, value, source) in ReadDataEdits(context))
            {
                if (apply)
                    dataWrites.Add((key, value));
                else
                    state = DocEditing.SuggestData(state, key,
                        values.FirstOrDefault(v => v.Field.Key == key)?.Value ?? string.Empty,
                        value, source ?? string.Empty, now);
                // Data-field ids are built from a prefix and the field key. ParagraphChange
                // recognises them through DocEditing.DataKey and reports them as field values, not
                // paragraph text.
                touched.Add(StringTable.qC() + key);
            }
            // ReadTextEdits skips data-key entries that ReadDataEdits already handled. It fails
            // when the edits array is missing or empty.
            foreach (var (paragraph, text, source) in ReadTextEdits(context, built))
            {
                state = apply
                    ? DocEditing.Edit(state, paragraph, text, DocOrigin.Ai, now, source)
                    : DocEditing.Suggest(state, paragraph, text, source ?? string.Empty, now);
                touched.Add(paragraph.Id);
            }
            // Only the suggest action opens the documents panel, so pending proposals are visible
            // for review.
            if (command == StringTable.qA())
                context.Host.SetPanelVisible(StringTable.pG(), true);
            summary = apply
                ? $"{touched.Count}{StringTable.qD()}"
                : $"{touched.Count}{StringTable.qc()}";
        }
        else if (command == StringTable.GetString1056())
        {
            // Each id must exist in the built set. The paragraph is reverted to its generated
            // text. A bad id throws before the transaction starts, so earlier reverts in the loop
            // are never written.
            foreach (string id in ReadParagraphIds(context))
            {
                var (_, paragraph) = built.FindParagraph(id)
                    ?? throw new ToolArgumentException(StringTable.pW() + id + StringTable.pw());
                state = DocEditing.Revert(state, id, DocOrigin.Ai, now, paragraph.Generated);
                touched.Add(id);
            }
            summary = $"{touched.Count}{StringTable.qd()}";
        }
        else if (command == StringTable.qa() || command == StringTable.qB())
        {
            // An empty id list targets every suggestion. A non-empty list targets only suggestions
            // on those paragraphs. Finding none is an error, with the message depending on whether
            // ids were given.
            var selected = ReadParagraphIds(context);
            var resolved = state.Suggestions
                .Where(s => selected.Count == 0 || selected.Contains(s.ParagraphId))
                .Select(s => s.ParagraphId)
                .ToList();
            if (resolved.Count == 0)
                throw new ToolArgumentException(StringTable.qE() + (selected.Count == 0 ? StringTable.GetString165() : StringTable.qe()));
            bool accept = command == StringTable.qa();
            // DataOf runs on the state before Resolve, so the data values of accepted suggestions
            // are collected for writing before the resolved state replaces it.
            if (accept)
                dataWrites.AddRange(DocEditing.DataOf(state, selected.Count == 0 ? null : selected));
            state = DocEditing.Resolve(state, built, selected.Count == 0 ? null : selected, accept, now);
            touched.AddRange(resolved);
            summary = $"{resolved.Count}{StringTable.qF()}{(accept ? StringTable.qG() : StringTable.qf())}{StringTable.GetString165()}";
        }
        else if (command == StringTable.GetString1042())
        {
            // User-level templates are saved through the host and leave the drawing state
            // untouched. Project-level templates are stored in the state and logged. A null text
            // removes the override at either level.
            var (key, template, userLevel) = ReadTemplateEdit(context);
            if (userLevel)
            {
                // The copy is compared by ordinal key, and only the copy is changed before the
                // host saves it.
                var templates = new Dictionary<string, string>(DocTemplates.User, StringComparer.Ordinal);
                if (template == null)
                    templates.Remove(key);
                else
                    templates[key] = template;
                context.Host.SaveDocumentTemplates(templates);
                summary = template == null
                    ? StringTable.qg() + DocTemplates.LabelOf(key) + StringTable.qh()
                    : StringTable.qg() + DocTemplates.LabelOf(key) + StringTable.qH();
            }
            else
            {
                state = state.WithTemplate(key, template).Log(string.Empty, DocOrigin.Ai,
                    StringTable.qI() + key + (template == null ? StringTable.qJ() : StringTable.qi()), now);
                summary = template == null
                    ? StringTable.GetString1028() + DocTemplates.LabelOf(key) + StringTable.qK()
                    : StringTable.GetString1028() + DocTemplates.LabelOf(key) + StringTable.qj();
            }
        }
        else if (command == StringTable.Qz())
        {
            // Options are replaced as a whole with the result of ApplyOptions. Any invalid entry
            // throws before this assignment.
            state = state with { Options = ApplyOptions(context, state.Options) };
            summary = StringTable.qk();
        }
        else if (command == StringTable.qb())
        {
            (state, summary, structure) = ApplyStructure(context, state, built, now);
        }
        else
        {
            // Reached only by an action name that no branch handles.
            throw new ToolArgumentException(StringTable.qL());
        }

        // Field values are read before writing so ParagraphChange can diff data-field edits.
        var valuesBefore = GeoPropertyData.Read(drawing);
        // Nothing is written when the state is unchanged and no data writes are queued.
        if (state != original || dataWrites.Count > 0)
        {
            // State and data writes share one transaction named after the undo text. Throwing
            // inside the block skips Commit.
            using (var transaction = drawing.StartTransaction(context.UndoName))
            {
                // A failed state write aborts the whole edit before any data field is written.
                if (state != original && !DocState.Write(transaction, drawing, state, StringTable.QH()))
                    throw new ToolArgumentException(StringTable.ql());
                if (dataWrites.Count > 0)
                {
                    // Field values are written through an editor session, and certificate paths
                    // are resolved against the tool context. Any reported error fails the call,
                    // which skips Commit.
                    var errors = GeoPropertyData.Write(context.Session(new ScriptEditorUi()), transaction, dataWrites, null,
                        path => ToolRegistry2.ResolveCertificatePath(context, path, StringTable.Bes())).Item2;
                    if (errors.Count > 0)
                        throw new ToolArgumentException(string.Join(StringTable.GetString170(), errors));
                }
                transaction.Commit();
            }
        }

        // Rebuilt and re-read from the drawing after the commit, so the reported warnings,
        // suggestions and texts reflect the stored result.
        var after = DocBuilder.Build(drawing, null, null);
        var stateAfter = DocState.Read(drawing, StringTable.QH());
        var valuesAfter = GeoPropertyData.Read(drawing);

        var result = new JsonObject { [StringTable.GetString181()] = summary };
        // Ids touched more than once, such as a paragraph edited twice in one call, are reported
        // once.
        if (touched.Count > 0)
            result[StringTable.QL()] = new JsonArray(touched.Distinct()
                .Select(id => ParagraphChange(id, built, after, stateAfter, valuesBefore, valuesAfter))
                .ToArray());
        if (structure != null)
            result[StringTable.qb()] = structure;
        result[StringTable.qM()] = stateAfter.Suggestions.Count;
        result[StringTable.MN()] = after.Warnings.Count;
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// For a data-field id, compares the value before the write with the pending proposal if one
    /// exists, otherwise with the value after. Example: value "A" with a proposal "B" diffs A→B
    /// while the current value stays "A".
    /// </summary>
    private static JsonNode ParagraphChange(string id, DocSet before, DocSet after, DocState state,
        List<GeoDataValue> valuesBefore, List<GeoDataValue> valuesAfter)
    {
        string? dataKey = DocEditing.DataKey(id);
        if (dataKey != null)
        {
            string previous = valuesBefore.FirstOrDefault(v => v.Field.Key == dataKey)?.Value ?? string.Empty;
            string current = valuesAfter.FirstOrDefault(v => v.Field.Key == dataKey)?.Value ?? string.Empty;
            string? proposed = state.Suggestions.FirstOrDefault(s => s.ParagraphId == id)?.Proposed;
            var diff = DocDiff.Compare(previous, proposed ?? current);
            return new JsonObject
            {
                [StringTable.lO()] = id,
                [StringTable.Ej()] = current,
                [StringTable.aqu()] = diff.Counts + StringTable.cAu() + diff.Summary(6),
            };
        }

        // For paragraph ids, old text comes from the set built before the edit and new text from
        // the rebuilt set. A paragraph missing afterwards reports empty text and a null origin.
        string oldText = before.FindParagraph(id)?.Item2.Text ?? string.Empty;
        var found = after.FindParagraph(id);
        string newText = found?.Item2.Text ?? string.Empty;
        // A pending suggestion on the paragraph takes precedence over the stored text for the
        // diff, so suggest mode shows the proposed change.
        string? proposedText = state.Suggestions.FirstOrDefault(s => s.ParagraphId == id)?.Proposed;
        var textDiff = DocDiff.Compare(oldText, proposedText ?? newText);
        return new JsonObject
        {
            [StringTable.lO()] = id,
            [StringTable.lV()] = found is { } hit ? DocState.OriginText(hit.Item2.Origin) : null,
            [StringTable.Ej()] = newText,
            [StringTable.aqu()] = textDiff.Counts + StringTable.cAu() + textDiff.Summary(6),
        };
    }

    /// <summary>
    /// Runs a non-empty list of structure operations in order. Each one receives the state returned
    /// by the previous one, so later operations see earlier inserts and removals. Entries that are
    /// not objects are skipped.
    /// </summary>
    private static (DocState State, string Summary, JsonArray Results) ApplyStructure(ToolContext context, DocState state, DocSet set, DateTime now)
    {
        if (context.Args.Raw[StringTable.PZ()] is not JsonArray operations || operations.Count == 0)
            throw new ToolArgumentException(StringTable.Pz());
        // Without an explicit true, every operation becomes a suggestion, not a direct change.
        bool apply = context.Args.Bool(StringTable.pA(), false);
        var current = state;
        var results = new JsonArray();

        foreach (var operation in operations.OfType<JsonObject>())
        {
            string op = StringOf(operation[StringTable.pa()]);
            string reason = StringOf(operation[StringTable.nG()]);
            JsonObject result;
            if (op == StringTable.pB())
            {
                (current, result) = InsertBlock(context, current, set, operation, apply, reason, now);
            }
            else if (op == StringTable.mL())
            {
                (current, result) = MoveBlock(current, set, operation, apply, reason, now);
            }
            else if (op == StringTable.Kj())
            {
                (current, result) = RemoveBlock(current, set, operation, apply, reason, now);
            }
            else if (op == StringTable.pb())
            {
                // Only ids currently in the removed list can be restored. The same check runs in
                // suggest mode.
                string id = StringOf(operation[StringTable.lO()]);
                if (!current.Removed.Contains(id))
                    throw new ToolArgumentException(StringTable.GetString103() + id + StringTable.pC());
                var payload = new JsonObject { [StringTable.pa()] = StringTable.pb(), [StringTable.lO()] = id };
                current = apply
                    ? DocStructure.Restore(current, id, DocOrigin.Ai, now)
                    : DocStructure.Suggest(current, id, payload, StringTable.pc(), StringTable.pD() + id, reason, now);
                result = new JsonObject { [StringTable.lO()] = id, [StringTable.pd()] = StringTable.pE() };
            }
            else
            {
                throw new ToolArgumentException(StringTable.pe() + op + StringTable.pF());
            }
            // Every result is marked pending when applying was not requested.
            result[StringTable.pf()] = !apply;
            results.Add(result);
        }

        if (!apply)
            context.Host.SetPanelVisible(StringTable.pG(), true);
        string summary = apply
            ? $"{results.Count}{StringTable.pH()}"
            : $"{results.Count}{StringTable.pg()}";
        return (current, summary, results);
    }

    /// <summary>
    /// Validates one insert, builds a DocInsert with a fresh id, and either inserts it or records
    /// it as a suggestion. The target document and anchor are resolved before any content checks.
    /// </summary>
    private static (DocState, JsonObject) InsertBlock(ToolContext context, DocState state, DocSet set, JsonObject operation,
        bool apply, string reason, DateTime now)
    {
        var kind = DocStructure.ParseKind(StringOf(operation[StringTable.ln()]))
            ?? throw new ToolArgumentException(StringTable.ph());
        var document = ResolveTargetDocument(set, state, operation);
        string after = ResolveAnchor(document, state, StringOf(operation[StringTable.pI()]));
        // The text field wins. When it is empty after reading, the second field is used, and the
        // chosen text is normalized before the emptiness check below.
        string text = DocEditing.Normalize(StringOf(operation[StringTable.Ej()]).Length > 0
            ? StringOf(operation[StringTable.Ej()])
            : StringOf(operation[StringTable.pi()]));

        // Paragraph, section and table inserts need text. The text comes from the text field, or
        // from the second field when the text field is empty, and is normalized before this check.
        bool needsText = kind is DocInsertKind.Paragraph or DocInsertKind.Section or DocInsertKind.Table;
        if (needsText && text.Length == 0)
            throw new ToolArgumentException(StringTable.pJ());

        // Digits of every non-empty project data value. Number-shaped sequences in the insert text
        // must equal one of these exactly.
        var known = GeoPropertyData.Read(context.Document)
            .Select(v => DigitsOnly(v.Value))
            .Where(v => v.Length > 0)
            .ToList();
        // Example: text containing "111.222.333-44" reduces to "11122233344", and the insert fails
        // unless some stored value has exactly those digits.
        if (TaxIdPattern().Matches(text).Select(m => DigitsOnly(m.Value)).Any(digits => !known.Contains(digits)))
            throw new ToolArgumentException(StringTable.pj());

        // One reserved path value skips resolution and instead requires the project stamp image to
        // exist. Any other non-empty path is resolved through the certificate path helper.
        string path = StringOf(operation[StringTable.pK()]);
        if (path.Length > 0 && path != StringTable.pk())
            path = ToolRegistry2.ResolveCertificatePath(context, path, StringTable.pL());
        if (kind == DocInsertKind.Image && path.Length == 0)
            throw new ToolArgumentException(StringTable.pl());
        if (path == StringTable.pk() && ProjectStamp.ImagePath(context.Document, StringTable.pM()) == null)
            throw new ToolArgumentException(StringTable.pm());

        // Width accepts a JSON number or a string with a comma or dot decimal. "12,5" becomes
        // 12.5. Unparseable values leave 0, and negatives are clamped to 0 when stored.
        double width = 0d;
        if (operation[StringTable.pN()] is JsonValue widthNode)
        {
            if (widthNode.TryGetValue<double>(out var number))
                width = number;
            else if (widthNode.TryGetValue<string>(out var raw)
                     && double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                width = parsed;
        }

        string alignRaw = StringOf(operation[StringTable.pn()]);
        // Alignment defaults when the field is absent or empty, and must be one of
        // DocStructure.Aligns.
        string align = alignRaw.Length > 0 ? alignRaw : StringTable.pO();
        if (!DocStructure.Aligns.Contains(align))
            throw new ToolArgumentException(StringTable.po());

        BrandCrop? crop = null;
        if (operation[StringTable.pP()] is JsonObject cropNode)
        {
            try
            {
                // Parse errors become argument errors so the caller sees the message, not an
                // unhandled exception.
                crop = BrandCrop.Parse(cropNode);
            }
            catch (FormatException ex)
            {
                throw new ToolArgumentException(StringTable.pp() + ex.Message);
            }
        }

        // A non-integer page gives 0, and negative pages are clamped to 0.
        int page = operation[StringTable.GetString147()] is JsonValue pageNode && pageNode.TryGetValue<int>(out var pageNumber)
            ? Math.Max(0, pageNumber)
            : 0;
        bool border = operation[StringTable.pQ()] is JsonValue borderNode && borderNode.TryGetValue<bool>(out var bordered) && bordered;

        // The id comes from the state threaded through ApplyStructure, which already holds any
        // inserts made earlier in the same call.
        string id = DocStructure.NextId(state);
        var insert = new DocInsert
        {
            Id = id,
            DocumentId = document.Id,
            After = after,
            Kind = kind,
            Text = kind == DocInsertKind.Matricula ? string.Empty : text,
            Path = path,
            Page = page,
            WidthMm = Math.Max(0d, width),
            Align = align,
            Border = border,
            Crop = crop,
            Origin = DocOrigin.Ai,
            At = now,
        };

        string place = StringTable.pq() + DescribeAnchor(document, after);
        string description = DocStructure.Describe(insert) + StringTable.GetString170() + place;
        // Suggest mode stores the serialized insert inside the suggestion payload, so accepting it
        // can rebuild the same insert later.
        var next = apply
            ? DocStructure.Insert(state, insert, now)
            : DocStructure.Suggest(state, id,
                new JsonObject { [StringTable.pa()] = StringTable.pB(), [StringTable.Eo()] = DocStructure.ToJson(insert) },
                StringTable.pR(), StringTable.pr() + description, reason, now);
        return (next, new JsonObject
        {
            [StringTable.lO()] = id,
            [StringTable.li()] = document.Id,
            [StringTable.pd()] = description,
        });
    }

    /// <summary>
    /// Moves a block that is either an applied insert or a pending insert suggestion, located by a
    /// marker prefix on the unit id. Any other id is rejected. A pending insert is relocated in
    /// place whatever the apply flag says.
    /// </summary>
    private static (DocState, JsonObject) MoveBlock(DocState state, DocSet set, JsonObject operation, bool apply, string reason, DateTime now)
    {
        string id = DocStructure.UnitOf(StringOf(operation[StringTable.lO()]));
        string marker = StringTable.pV() + id;
        var insert = state.Inserts.FirstOrDefault(i => i.Id == id);
        bool pending = state.Suggestions.Any(s =>
            s.ParagraphId == marker && s.Op != null && s.Op.Contains(StringTable.cAw(), StringComparison.Ordinal));
        if (insert == null && !pending)
            throw new ToolArgumentException(StringTable.GetString103() + id + StringTable.pS());

        // When no insert exists, pending must be true, so First always finds a suggestion with
        // this marker.
        string? documentId = insert?.DocumentId
            ?? DocChanges.DocumentOf(state.Suggestions.First(s => s.ParagraphId == marker), set, state);
        var document = set.Find(documentId ?? string.Empty) ?? throw new ToolArgumentException(StringTable.ps());
        string after = ResolveAnchor(document, state, StringOf(operation[StringTable.pI()]));
        string place = StringTable.pq() + DescribeAnchor(document, after);

        // Relocating a pending insert updates its suggestion directly. A null result from
        // MovePending keeps the state unchanged.
        if (pending)
            return (DocStructure.MovePending(state, id, after) ?? state, new JsonObject
            {
                [StringTable.lO()] = id,
                [StringTable.pd()] = StringTable.pT() + place,
            });

        // From here on insert is non-null, because a missing insert without a pending suggestion
        // already threw.
        DocState next;
        try
        {
            next = apply
                ? DocStructure.Move(state, id, after, DocOrigin.Ai, now)
                : DocStructure.Suggest(state, id,
                    new JsonObject { [StringTable.pa()] = StringTable.mL(), [StringTable.lO()] = id, [StringTable.pI()] = after },
                    DocStructure.Describe(insert!),
                    StringTable.pt() + DocStructure.Describe(insert!) + StringTable.pU() + place, reason, now);
        }
        catch (ArgumentException ex)
        {
            throw new ToolArgumentException(ex.Message);
        }
        return (next, new JsonObject { [StringTable.lO()] = id, [StringTable.pd()] = StringTable.pu() + place });
    }

    /// <summary>
    /// Removes a paragraph or insert, or withdraws a pending insert suggestion. Withdrawing drops
    /// every suggestion with that marker and ignores the apply flag.
    /// </summary>
    private static (DocState, JsonObject) RemoveBlock(DocState state, DocSet set, JsonObject operation, bool apply, string reason, DateTime now)
    {
        string target = StringOf(operation[StringTable.lO()]);
        string id = DocStructure.UnitOf(target);
        string marker = StringTable.pV() + id;

        if (state.Suggestions.Any(s =>
                s.ParagraphId == marker && s.Op != null && s.Op.Contains(StringTable.cAw(), StringComparison.Ordinal)))
        {
            var withdrawn = state with
            {
                Suggestions = new ReadOnlyListView<DocSuggestion>(state.Suggestions.Where(s => s.ParagraphId != marker).ToList()),
            };
            return (withdrawn, new JsonObject { [StringTable.lO()] = id, [StringTable.pd()] = StringTable.pv() });
        }

        var result = new JsonObject { [StringTable.lO()] = id };
        string passage;
        // Applied inserts are removed by their unit id. Generated paragraphs are removed by their
        // full id, which is why the id is replaced with the target below.
        var insert = state.Inserts.FirstOrDefault(i => i.Id == id);
        if (insert != null)
        {
            passage = DocStructure.Describe(insert);
        }
        else
        {
            var (_, paragraph) = set.FindParagraph(target)
                ?? throw new ToolArgumentException(StringTable.pW() + target + StringTable.pw());
            // Removing a required paragraph needs an explicit true confirmation flag. When it is
            // given, the result carries a notice naming what was removed.
            if (DocStructure.Required(paragraph))
            {
                string name = DocStructure.RequiredName(paragraph);
                bool confirmed = operation[StringTable.pX()] is JsonValue confirmNode && confirmNode.TryGetValue<bool>(out var confirm) && confirm;
                if (!confirmed)
                    throw new ToolArgumentException($"{StringTable.GetString103()}{target}{StringTable.px()}{name}{StringTable.pY()}");
                result[StringTable.GetString200()] = StringTable.py() + name + StringTable.pZ();
            }
            id = target;
            passage = DocChanges.PassageOf(paragraph);
        }

        // Suggest mode records the removal with the passage text, so the reviewer sees what would
        // disappear.
        var next = apply
            ? DocStructure.Remove(state, id, DocOrigin.Ai, now)
            : DocStructure.Suggest(state, id,
                new JsonObject { [StringTable.pa()] = StringTable.Kj(), [StringTable.lO()] = id },
                passage, StringTable.pc(), reason, now);
        result[StringTable.pd()] = StringTable.pz() + passage;
        return (next, result);
    }

    /// <summary>
    /// Picks the target document in this order: the explicit document id, then the owner of the
    /// anchor or id reference as a paragraph or insert, then the first memorial, then the first
    /// document. An unknown explicit id fails rather than falling back.
    /// </summary>
    private static GeoDoc ResolveTargetDocument(DocSet set, DocState state, JsonObject operation)
    {
        string documentId = StringOf(operation[StringTable.li()]);
        if (documentId.Length > 0)
            return set.Find(documentId)
                ?? throw new ToolArgumentException(
                    $"{StringTable.QA()}{documentId}{StringTable.Qa()}{string.Join(StringTable.GetString205(), set.Documents.Select(d => d.Id))}{StringTable.GetString165()}");

        // The anchor is checked before the id, and empty references are skipped.
        var references = new[] { StringOf(operation[StringTable.pI()]), StringOf(operation[StringTable.lO()]) }
            .Where(r => r.Length > 0);
        foreach (string reference in references)
        {
            if (set.FindParagraph(reference) is { } found)
                return found.Item1;
            var insert = state.Inserts.FirstOrDefault(i => i.Id == DocStructure.UnitOf(reference));
            if (insert != null && set.Find(insert.DocumentId) is { } owner)
                return owner;
        }
        return set.Documents.FirstOrDefault(d => d.Kind == DocKind.Memorial) ?? set.Documents[0];
    }

    /// <summary>
    /// Resolves an anchor to the id an insert should follow. Exact paragraph ids, inserts in this
    /// document and pending insert markers are accepted as is. Otherwise the anchor must match
    /// exactly one non-inserted paragraph by id suffix.
    /// </summary>
    private static string ResolveAnchor(GeoDoc document, DocState state, string anchor)
    {
        if (anchor.Length == 0)
            return DocStructure.DefaultAnchor(document);

        string unit = DocStructure.UnitOf(anchor);
        if (document.Paragraphs.Any(p => p.Id == anchor)
            || state.Inserts.Any(i => i.Id == unit && i.DocumentId == document.Id)
            || state.Suggestions.Any(s => s.ParagraphId == StringTable.pV() + unit))
            return unit.StartsWith(StringTable.QB(), StringComparison.Ordinal) ? unit : anchor;

        var matches = document.Paragraphs
            .Where(p => !p.Inserted && p.Id.EndsWith(StringTable.acl() + anchor, StringComparison.Ordinal))
            .ToList();
        // Zero or several suffix matches both fail. Example: two paragraphs whose ids end in the
        // separator and the anchor give an ambiguity error.
        if (matches.Count != 1)
            throw new ToolArgumentException(
                $"{StringTable.Qb()}{anchor}{StringTable.QC()}{document.Id}{StringTable.Qc()}{document.Id}{StringTable.QD()}{document.Id}{StringTable.Qd()}");
        return matches[0].Id;
    }

    /// <summary>
    /// Human-readable name for an anchor. Unknown ids are returned unchanged, generated tables,
    /// info blocks and signatures get fixed names, ids with a given ending get a fixed label, and
    /// anything else shows its passage.
    /// </summary>
    private static string DescribeAnchor(GeoDoc document, string anchor)
    {
        var paragraph = document.Paragraphs.FirstOrDefault(p => p.Id == anchor);
        if (paragraph == null)
            return anchor;

        switch (paragraph.Block)
        {
            case DocBlock.Table when !paragraph.Inserted:
                return StringTable.QE();
            case DocBlock.Info:
                return StringTable.Qe();
            case DocBlock.Signatures:
                return StringTable.QF();
        }
        return paragraph.Id.EndsWith(StringTable.Qf(), StringComparison.Ordinal)
            ? StringTable.QG()
            : DocChanges.PassageOf(paragraph);
    }

    /// <summary>
    /// Writes company profile values, either into the project or into the host's remembered
    /// profile. Clearing, crops and per-key values all become (tag, value) pairs first, and are
    /// then written in one transaction.
    /// </summary>
    private static ToolOutcome SetProfile(ToolContext context)
    {
        var drawing = context.Document;
        if (context.Args.Raw[StringTable.qm()] is not JsonObject profile || profile.Count == 0)
            throw new ToolArgumentException(StringTable.qN());

        // Project scope needs an explicit boolean true. Anything else writes to the remembered
        // profile.
        bool project = profile[StringTable.lv()] is JsonValue scopeNode && scopeNode.TryGetValue<bool>(out var scope) && scope;

        // The clear entry: true clears every tag, false clears none, and a string clears that
        // group's tags or fails when the group is unknown. Any other type clears nothing.
        IReadOnlyList<string> cleared = profile[StringTable.GetString1049()] switch
        {
            JsonValue node when node.TryGetValue<bool>(out var all) => all ? CompanyProfile.Tags : Array.Empty<string>(),
            JsonValue node when node.TryGetValue<string>(out var name) =>
                CompanyProfile.TagsOf(name) is { Count: > 0 } tags
                    ? tags
                    : throw new ToolArgumentException(StringTable.qn() + name + StringTable.qO()),
            _ => Array.Empty<string>(),
        };

        // Cleared tags are written as empty values. Host storage treats empty values as entries to
        // forget.
        var fields = new List<(string, string)>(cleared.Select(tag => (tag, string.Empty)));
        var images = new JsonArray();
        if (profile[StringTable.pP()] is JsonObject crop)
            fields.AddRange(ApplyCrops(context, crop, project, images));

        // Every key other than clear, scope and crop must name a profile group, and its trimmed
        // value goes to all of that group's tags.
        foreach (var (key, node) in profile.Where(p =>
                     p.Key != StringTable.GetString1049() && p.Key != StringTable.lv() && p.Key != StringTable.pP()))
        {
            var tags = CompanyProfile.TagsOf(key);
            if (tags.Count == 0)
                throw new ToolArgumentException(StringTable.qo() + key + StringTable.qP());

            string value = StringOf(node).Trim();
            if (tags[0] == StringTable.qp() && value.Length > 0)
            {
                // A model value matches a key case-insensitively or the start of a label, and the
                // first match in the list wins. It is stored as the model key.
                var model = PlanStyle.Models.FirstOrDefault(o =>
                        string.Equals(o.Key, value, StringComparison.OrdinalIgnoreCase)
                        || o.Label.StartsWith(value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ToolArgumentException(
                        $"{StringTable.qQ()}{value}{StringTable.qq()}{string.Join(StringTable.GetString205(), PlanStyle.Models.Select(o => o.Key))}{StringTable.GetString165()}");
                value = model.Key;
            }
            else if (tags[0] == StringTable.qR() && value.Length > 0)
            {
                // One reserved word is kept in its canonical form. Any other colour must normalize
                // to a non-empty value or the call fails.
                if (!value.Equals(StringTable.GetString1042(), StringComparison.OrdinalIgnoreCase))
                {
                    string? color = PlanStyle.NormalizeColor(value);
                    if (string.IsNullOrEmpty(color))
                        throw new ToolArgumentException(StringTable.qr() + value + StringTable.qS());
                    value = color;
                }
                else
                {
                    value = StringTable.GetString1042();
                }
            }

            // Image values are resolved as logo paths for project scope and as image paths for the
            // remembered profile. Empty values stay empty so they still clear.
            if (CompanyProfile.ImageTags.Contains(tags[0]) && value.Length > 0)
                value = project
                    ? ToolRegistry2.ResolveLogoPath(context, value)
                    : ToolRegistry2.ResolveImagePath(context, value);

            fields.AddRange(tags.Select(tag => (tag, value)));
        }

        // Fails when nothing would be written, such as a profile with only false clear and scope
        // entries.
        if (fields.Count == 0)
            throw new ToolArgumentException(StringTable.qs());

        var session = context.Session(new ScriptEditorUi());
        int written = 0;
        using (var transaction = drawing.StartTransaction(context.UndoName))
        {
            if (project)
            {
                // Project scope writes all pairs into the drawing, and the writer's return value
                // is the written count.
                written = CompanyProfile.WriteProject(session, transaction, fields);
            }
            else
            {
                // Remembered profile: empty values are forgotten, and non-empty values are stored
                // with the last value winning for a repeated tag.
                context.Host.ForgetProfile(fields.Where(f => f.Item2.Length == 0).Select(f => f.Item1).ToList());
                context.Host.RememberProfile(fields.Where(f => f.Item2.Length > 0)
                    .GroupBy(f => f.Item1, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Last().Item2, StringComparer.Ordinal));
                // A full clear also empties the project copy, so no project value keeps showing
                // after everything was forgotten.
                if (cleared.Count == CompanyProfile.Tags.Count)
                    written += CompanyProfile.WriteProject(session, transaction, cleared.Select(tag => (tag, string.Empty)));
                // Stamps are refreshed inside the transaction so sheets pick up the new profile.
                GeoSheet.RefreshStamps(session, transaction);
                written += fields.Count;
            }
            transaction.Commit();
        }

        // Documents are refreshed after the commit, and the returned brand reflects the stored
        // result.
        context.Host.RefreshDocuments();
        var brand = DocBrand.Of(drawing);
        return ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = cleared.Count == CompanyProfile.Tags.Count
                ? StringTable.qu()
                : StringTable.qT() + (project ? StringTable.qU() : StringTable.qt()) + StringTable.GetString165(),
            [StringTable.lT()] = brand.Name,
            [StringTable.qV()] = brand.Cnpj,
            [StringTable.qv()] = brand.Site,
            [StringTable.qW()] = !brand.FactoryLogo,
            [StringTable.qw()] = brand.Own,
            [StringTable.lt()] = written,
            [StringTable.qX()] = images,
        });
    }

    /// <summary>
    /// Builds the change list over the persisted state and writes it as a PDF report. Trial mode
    /// returns the path and change count without writing. The report needs theme colours and at
    /// least one document.
    /// </summary>
    private static ToolOutcome ExportChangeReport(ToolContext context)
    {
        var drawing = context.Document;
        var state = DocState.Read(drawing, StringTable.QH());
        var set = DocBuilder.Build(drawing, state, null);
        if (set.Documents.Count == 0)
            throw new ToolArgumentException(StringTable.Qg());

        var colors = DocCompareColors.Theme?.Invoke() ?? throw new ToolArgumentException(StringTable.Ra());
        string? requested = context.Args.OptionalString(StringTable.RB());
        string path = ResolveOutputPath(context, !string.IsNullOrEmpty(requested) ? requested : StringTable.Rb(), StringTable.RC());
        var changes = DocChanges.Of(set, state, null);

        if (context.IsTrial)
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.pK()] = path,
                [StringTable.Rc()] = $"{StringTable.RD()}{changes.Count}{StringTable.Rd()}",
            });

        // The report title comes from the first memorial, or else from the first document.
        string title = set.Documents.FirstOrDefault(d => d.Kind == DocKind.Memorial)?.Title ?? set.Documents[0].Title;
        File.WriteAllBytes(path, DocChangeReport.Pdf(changes, colors, title, DateTime.Now));
        // Registering the file lets a later export overwrite it, because ResolveOutputPath accepts
        // files this session created.
        context.AiSession?.RegisterFile(path);
        return ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString181()] = $"{StringTable.RE()}{changes.Count}{StringTable.Re()}{changes.Count(c => c.Pending)}{StringTable.RF()}",
            [StringTable.pK()] = path,
        });
    }

    /// <summary>
    /// Adds the extension when the name lacks it, ignoring case, so "report" gains it and a name
    /// that already ends with it in any case is kept. Existing files are refused unless this
    /// session created them.
    /// </summary>
    private static string ResolveOutputPath(ToolContext context, string name, string extension)
    {
        string path = ResolveWritablePath(context, name);
        if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            path += extension;
        if (File.Exists(path) && context.AiSession?.IsCreatedFile(path) != true)
            throw new ToolArgumentException(StringTable.Rf() + path + StringTable.RG());
        return path;
    }

    /// <summary>
    /// Resolves a user name against the drawing's folder, or else the first allowed folder. The
    /// result must fall inside the drawing folder or an allowed folder. Example: "../x" from the
    /// drawing folder lands outside it and fails unless an allowed folder contains it.
    /// </summary>
    private static string ResolveWritablePath(ToolContext context, string name)
    {
        name = name.Trim();
        // Empty names and names with invalid path characters fail before any path is combined.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new ToolArgumentException(StringTable.Rg() + name + StringTable.GetString199());

        IReadOnlyList<string> allowed = context.Host.Files?.AllowedFolders ?? Array.Empty<string>();
        string? drawingPath = context.Host.Document?.FilePath;
        string? drawingFolder = !string.IsNullOrEmpty(drawingPath)
            ? Path.GetDirectoryName(Path.GetFullPath(drawingPath))
            : null;
        string root = drawingFolder ?? allowed.FirstOrDefault() ?? throw new ToolArgumentException(StringTable.RH());
        // A rooted name replaces the root in Path.Combine, so absolute paths are accepted only
        // through the folder check below.
        string full = Path.GetFullPath(Path.Combine(root, name));

        if ((drawingFolder == null || !FileToolCatalog.IsWithinFolders(full, new SingleItemList<string>(drawingFolder)))
            && !FileToolCatalog.IsWithinFolders(full, allowed))
            throw new ToolArgumentException(
                $"{StringTable.GetString103()}{full}{StringTable.Rh()}{string.Join(StringTable.GetString208(), allowed)}{StringTable.kR()}");
        return full;
    }

    /// <summary>
    /// Handles document models for one kind. The operations are export, import, remove and select,
    /// and each is checked in that order. Any other operation fails. The level defaults to company
    /// when absent or unrecognised.
    /// </summary>
    private static ToolOutcome ManageModel(ToolContext context)
    {
        string? kindName = context.Args.OptionalString(StringTable.RI());
        DocKind kind = kindName == StringTable.Qt() ? DocKind.Memorial
            : kindName == StringTable.QU() ? DocKind.Carta
            : kindName == StringTable.Qu() ? DocKind.Termo
            : throw new ToolArgumentException(StringTable.Ri());
        string label = DocModels.Label(kind);
        string? drawingPath = context.Host.Document?.FilePath;

        string? levelName = context.Args.OptionalString(StringTable.RJ());
        DocModelLevel level = levelName == StringTable.Rj() ? DocModelLevel.Project
            : levelName == StringTable.RK() ? DocModelLevel.Factory
            : DocModelLevel.Company;
        string levelLabel = DocModels.LevelLabel(level).ToLowerInvariant();

        string? operation = context.Args.OptionalString(StringTable.Rk());
        if (operation == StringTable.RL())
        {
            string path = ResolveOutputPath(context,
                context.Args.OptionalString(StringTable.RB()) ?? throw new ToolArgumentException(StringTable.RM()),
                StringTable.Rm());
            // Export reads from the factory model when no level was given, even though the level
            // variable defaults to company.
            var source = context.Args.OptionalString(StringTable.RJ()) == null ? DocModelLevel.Factory : level;
            if (context.IsTrial)
                return ToolOutcome.Json(new JsonObject
                {
                    [StringTable.pK()] = path,
                    [StringTable.Rc()] = $"{StringTable.RN()}{label}{StringTable.Rn()}{path}{StringTable.GetString165()}",
                });

            // Trial mode stops before this write, and the file is registered so a repeat export
            // can overwrite it.
            File.WriteAllBytes(path, DocModels.Bytes(source, kind, drawingPath));
            context.AiSession?.RegisterFile(path);
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString181()] =
                    $"{StringTable.GetString1028()}{DocModels.LevelLabel(source).ToLowerInvariant()}{StringTable.RO()}{label}{StringTable.Ro()}{path}{StringTable.GetString165()}",
                [StringTable.RP()] = new JsonArray(DocModels.RequiredMarkers(kind)
                    .Select(marker => (JsonNode)(StringTable.arQ() + marker + StringTable.arR())).ToArray()),
                [StringTable.Rp()] = new JsonArray(DocModels.OptionalMarkers(kind)
                    .Select(marker => (JsonNode)(StringTable.arQ() + marker + StringTable.arR())).ToArray()),
            });
        }

        if (operation == StringTable.Rl())
        {
            string path = ResolveWritablePath(context,
                context.Args.OptionalString(StringTable.RB()) ?? throw new ToolArgumentException(StringTable.RQ()));
            // Import writes only to project or company level, and the file must pass inspection
            // first.
            if (level == DocModelLevel.Factory)
                throw new ToolArgumentException(StringTable.Rq());
            var (inspection, bytes) = DocModels.Inspect(kind, path);
            if (!inspection.Ok)
                throw new ToolArgumentException(string.Join(StringTable.GetString170(), inspection.Warnings));
            if (context.IsTrial)
                return ToolOutcome.Json(new JsonObject
                {
                    [StringTable.Rc()] =
                        $"{StringTable.GetString103()}{label}{StringTable.RR()}{path}{StringTable.GetString1043()}{levelLabel}{StringTable.kR()}",
                });

            try
            {
                // Write failures reported as InvalidOperationException become argument errors with
                // the same message.
                DocModels.Write(level, kind, drawingPath, bytes);
            }
            catch (InvalidOperationException ex)
            {
                throw new ToolArgumentException(ex.Message);
            }
            // After importing, the new model is selected so the documents use it at once.
            SelectModel(context, kind, level);
            // Inspection warnings that did not block the import are counted in the summary and
            // listed separately.
            string warnings = inspection.Warnings.Count <= 0
                ? StringTable.GetString165()
                : $"{StringTable.me()}{inspection.Warnings.Count}{StringTable.QJ()}";
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString181()] =
                    $"{StringTable.GetString103()}{label}{StringTable.Rr()}{levelLabel}{StringTable.GetString922()}" + warnings,
                [StringTable.MN()] = new JsonArray(inspection.Warnings.Select(w => (JsonNode)w).ToArray()),
            });
        }

        if (operation == StringTable.pb())
        {
            if (context.IsTrial)
                return ToolOutcome.Json(new JsonObject
                {
                    [StringTable.Rc()] = $"{StringTable.RS()}{levelLabel}{StringTable.Rs()}{label}{StringTable.RT()}",
                });

            // The factory model is never removed. The selection is cleared, and the message names
            // the level now in use for the kind.
            bool removed = level != DocModelLevel.Factory && DocModels.Remove(level, kind, drawingPath);
            SelectModel(context, kind, null);
            string message = removed
                ? $"{StringTable.RU()}{levelLabel}{StringTable.Rs()}{label}{StringTable.Ru()}{DocModels.LevelLabel(DocModels.InUse(kind, drawingPath, null)).ToLowerInvariant()}{StringTable.GetString165()}"
                : $"{StringTable.Rt()}{levelLabel}{StringTable.Rs()}{label}{StringTable.GetString199()}";
            return ToolOutcome.Json(new JsonObject { [StringTable.GetString181()] = message });
        }

        if (operation == StringTable.Mx())
        {
            // Selecting requires the model to exist at that level.
            if (!DocModels.Exists(level, kind, drawingPath))
                throw new ToolArgumentException($"{StringTable.RV()}{levelLabel}{StringTable.Rs()}{label}{StringTable.Rv()}");
            SelectModel(context, kind, level);
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString181()] = $"{StringTable.GetString103()}{label}{StringTable.RW()}{levelLabel}{StringTable.Rw()}",
            });
        }

        throw new ToolArgumentException(StringTable.RX());
    }

    /// <summary>
    /// Stores the model choice, or a cleared choice when the level is null, in the document state
    /// in its own transaction. It commits only when the state write succeeds, and refreshes the
    /// documents even when no drawing is open.
    /// </summary>
    private static void SelectModel(ToolContext context, DocKind kind, DocModelLevel? level)
    {
        var drawing = context.Host.Document;
        if (drawing != null)
        {
            using var transaction = drawing.StartTransaction(context.UndoName);
            if (DocState.Write(transaction, drawing, DocState.Read(drawing, StringTable.QH()).WithModel(kind, level), StringTable.QH()))
                transaction.Commit();
        }
        context.Host.RefreshDocuments();
    }

    /// <summary>
    /// Matches eleven-digit numbers shaped 3-3-3-2 or fourteen-digit numbers shaped 2-3-3-4-2. The
    /// dots, slash and dash are optional, and word boundaries stop matches inside longer digit
    /// runs.
    /// </summary>
    [GeneratedRegex("\\b\\d{3}\\.?\\d{3}\\.?\\d{3}-?\\d{2}\\b|\\b\\d{2}\\.?\\d{3}\\.?\\d{3}/?\\d{4}-?\\d{2}\\b")]
    private static partial Regex TaxIdPattern();

    /// <summary>
    /// Parses paragraph text edits. The edits array must be non-empty, and non-object entries and
    /// data-field entries are skipped. Each remaining paragraph must exist, be editable and receive
    /// non-blank text, and must not add a new number matching the pattern.
    /// </summary>
    private static List<(DocParagraph Paragraph, string Text, string? Source)> ReadTextEdits(ToolContext context, DocSet set)
    {
        if (context.Args.Raw[StringTable.Rx()] is not JsonArray entries || entries.Count == 0)
            throw new ToolArgumentException(StringTable.RY());

        var edits = new List<(DocParagraph Paragraph, string Text, string? Source)>();
        foreach (var entry in entries.OfType<JsonObject>())
        {
            string id = StringOf(entry[StringTable.QK()]);
            if (DocEditing.DataKey(id) != null)
                continue;

            string text = StringOf(entry[StringTable.GetString228()]);
            var (_, paragraph) = set.FindParagraph(id)
                ?? throw new ToolArgumentException(StringTable.pW() + id + StringTable.pw());
            if (!paragraph.Editable)
                throw new ToolArgumentException(
                    $"{StringTable.GetString103()}{id}{StringTable.px()}{BlockName(paragraph.Block)}{StringTable.Ry()}{paragraph.Source}{StringTable.RZ()}");
            if (DocEditing.Normalize(text).Length == 0)
                throw new ToolArgumentException(StringTable.Rz() + id + StringTable.rA());

            // Digits are checked as substrings of the generated text's digits. Example: generated
            // "lot 12, 111.222.333-44" gives "1211122233344", which contains "11122233344", so
            // that number is allowed.
            string generated = DigitsOnly(paragraph.Generated);
            var unknown = TaxIdPattern().Matches(text)
                .Select(m => DigitsOnly(m.Value))
                .Where(digits => !generated.Contains(digits, StringComparison.Ordinal))
                .ToList();
            if (unknown.Count > 0)
                throw new ToolArgumentException(StringTable.ra() + id + StringTable.rB());

            // The source is null when absent and empty when present but not a string.
            edits.Add((paragraph, text, entry[StringTable.rb()] is { } source ? StringOf(source) : null));
        }
        return edits;
    }

    /// <summary>
    /// Parses data-field edits from the same array. A missing array yields no edits, leaving
    /// ReadTextEdits to report it. Only ids that DataKey maps to a key are used, and each value
    /// goes through the field's own normalizer.
    /// </summary>
    private static List<(string Key, string Value, string? Source)> ReadDataEdits(ToolContext context)
    {
        var edits = new List<(string Key, string Value, string? Source)>();
        var entries = context.Args.Raw[StringTable.Rx()] as JsonArray ?? new JsonArray();
        foreach (var entry in entries.OfType<JsonObject>())
        {
            string? key = DocEditing.DataKey(StringOf(entry[StringTable.QK()]));
            if (key == null)
                continue;

            var field = GeoPropertyData.Field(key)
                ?? throw new ToolArgumentException(StringTable.rC() + key + StringTable.rc());
            var (value, error) = GeoPropertyData.Normalize(field.Key, StringOf(entry[StringTable.GetString228()]));
            // A normalizer error aborts the whole call before anything is written.
            if (error != null)
                throw new ToolArgumentException(error);
            edits.Add((field.Key, value ?? string.Empty, entry[StringTable.rb()] is { } source ? StringOf(source) : null));
        }
        return edits;
    }

    /// <summary>
    /// Keeps only ASCII digits, so "12.3-4" becomes "1234" and an empty or digit-free text becomes
    /// empty.
    /// </summary>
    private static string DigitsOnly(string text) => new string(text.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// A missing or non-array value gives an empty list, which the accept and reject actions treat
    /// as all suggestions. Blank and non-string ids are dropped.
    /// </summary>
    private static List<string> ReadParagraphIds(ToolContext context)
    {
        if (context.Args.Raw[StringTable.rD()] is not JsonArray ids)
            return new List<string>();
        return ids.Select(StringOf).Where(id => id.Length > 0).ToList();
    }

    /// <summary>
    /// Reads a template change. The key must exist, and the text must be present. Text that
    /// normalizes to empty becomes null, which removes the override. Unknown variables fail with a
    /// list of the key's allowed variables.
    /// </summary>
    private static (string Key, string? Text, bool UserLevel) ReadTemplateEdit(ToolContext context)
    {
        string key = context.Args.OptionalString(StringTable.rd()) ?? throw new ToolArgumentException(StringTable.rE());
        if (!DocTemplates.Exists(key))
            throw new ToolArgumentException(StringTable.GetString1028() + key + StringTable.NA());

        string raw = context.Args.OptionalString(StringTable.GetString228()) ?? throw new ToolArgumentException(StringTable.re());
        string text = DocEditing.Normalize(raw);
        var unknown = DocTemplates.Unknown(key, text);
        if (unknown.Count > 0)
            throw new ToolArgumentException(
                $"{StringTable.rF()}{key}{StringTable.rf()}{string.Join(StringTable.GetString205(), unknown)}{StringTable.rG()}{string.Join(StringTable.GetString205(), DocTemplates.VariablesOf(key).Select(v => StringTable.arQ() + v + StringTable.arR()))}{StringTable.GetString165()}");

        // The user level is chosen only when the level argument equals that exact name. Anything
        // else stores the template in the document state.
        return (key, text.Length == 0 ? null : text, context.Args.OptionalString(StringTable.RJ()) == StringTable.rg());
    }

    /// <summary>
    /// Applies a non-empty set of option changes to a copy, one record field per name. An unknown
    /// name or a badly typed value aborts the whole change, so nothing partial is stored.
    /// </summary>
    private static DocOptions ApplyOptions(ToolContext context, DocOptions options)
    {
        if (context.Args.Raw[StringTable.rH()] is not JsonObject changes || changes.Count == 0)
            throw new ToolArgumentException(StringTable.rh());

        foreach (var (name, value) in changes)
        {
            if (name == StringTable.rI())
            {
                options = options with { WholeProperty = ReadBool(value) };
            }
            else if (name == StringTable.ri())
            {
                options = options with { VertexTable = ReadBool(value) };
            }
            else if (name == StringTable.rj())
            {
                options = options with { OwnerSignsMemorial = ReadBool(value) };
            }
            else if (name == StringTable.rJ())
            {
                options = options with { SketchMemorial = ReadBool(value) };
            }
            else if (name == StringTable.rK())
            {
                options = options with { SketchCarta = ReadBool(value) };
            }
            else if (name == StringTable.rk())
            {
                if (value is not JsonArray publics)
                    throw new ToolArgumentException(StringTable.rM());
                // Blank entries are dropped, and the rest keep their original spacing.
                options = options with
                {
                    PublicsOut = new ReadOnlyListView<string>(publics.Select(StringOf).Where(p => p.Trim().Length > 0).ToList()),
                };
            }
            else if (name == StringTable.rL())
            {
                // Only JSON numbers are accepted. A numeric string fails.
                if (value is not JsonValue number || !number.TryGetValue<double>(out var reservoir))
                    throw new ToolArgumentException(StringTable.rm());
                options = options with { ReservoirLevel = reservoir };
            }
            else if (name == StringTable.rl())
            {
                // An empty date clears the option. Any other value must match the exact invariant
                // format.
                string date = StringOf(value).Trim();
                DateTime? parsed = null;
                if (date.Length > 0)
                {
                    if (!DateTime.TryParseExact(date, StringTable.rN(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                        throw new ToolArgumentException(StringTable.rn());
                    parsed = day;
                }
                options = options with { Date = parsed };
            }
            else
            {
                throw new ToolArgumentException(StringTable.rO() + name + StringTable.NA());
            }
        }
        return options;
    }

    /// <summary>
    /// Only JSON string values pass through. Numbers, booleans, objects and null all become empty
    /// strings.
    /// </summary>
    private static string StringOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    /// <summary>
    /// Requires an open drawing saved to a file and a close plan with no blocking problems. The
    /// problems are joined into the error.
    /// </summary>
    private static (Document Drawing, DocSet Set, ClosePlan Plan) PrepareClose(FileToolContext context)
    {
        var drawing = context.Host.Document ?? throw new ToolArgumentException(StringTable.mc());
        if (drawing.FilePath == null)
            throw new ToolArgumentException(StringTable.ro());

        var set = DocBuilder.Build(drawing, null, null);
        var plan = ProjectClose.Plan(drawing, drawing.FilePath, set, context.Host.Packager);
        if (!plan.CanClose)
            throw new ToolArgumentException(string.Join(StringTable.GetString170(), plan.Problems));
        return (drawing, set, plan);
    }

    /// <summary>
    /// Builds the pre-close caution from the piece count and root folder, and appends the warning
    /// count only when there are warnings.
    /// </summary>
    private static string CloseCaution(FileToolContext context)
    {
        var plan = PrepareClose(context).Plan;
        string caution = $"{StringTable.rP()}{plan.Pieces.Count}{StringTable.rp()}{plan.Root}{StringTable.rQ()}{StringTable.rq()}{StringTable.kR()}";
        if (plan.Warnings.Count <= 0)
            return caution;
        return caution + $"{StringTable.GetString170()}{plan.Warnings.Count}{StringTable.rR()}";
    }

    /// <summary>
    /// Re-plans, then saves a modified drawing in its current format so the package uses the saved
    /// file. It writes the package under a busy indicator with progress and cancellation, then
    /// marks the project closed. Cancelling becomes an argument error, and the drawing is not
    /// marked closed.
    /// </summary>
    private static async Task<ToolOutcome> CloseProject(FileToolContext context)
    {
        var (drawing, set, plan) = PrepareClose(context);
        if (drawing.IsModified)
        {
            var (format, version) = context.Files.CurrentFormat;
            await context.Files.SaveAsync(drawing.FilePath, format, version).ConfigureAwait(true);
        }

        // Brand, path, plotter and colour setting are captured before the background write so it
        // works from fixed values.
        var now = DateTime.Now;
        var brand = DocBrand.Of(drawing);
        string projectPath = drawing.FilePath;
        var plotter = context.Host.Plotter;
        bool originalColors = context.Host.SigefOriginalColors;

        CloseResult result;
        try
        {
            var packager = context.Host.Packager;
            result = await context.Host.BusyAsync<CloseResult>(StringTable.cAX(), (progress, cancellation) =>
                    ProjectClose.Write(drawing, plan, set, brand, projectPath, plotter, originalColors, now, progress, cancellation, packager))
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw new ToolArgumentException(StringTable.cAx());
        }

        // Marked closed only after a successful write.
        ProjectClose.MarkClosed(drawing, StringTable.gh(), DocOrigin.Ai, now);
        return ToolOutcome.Json(new JsonObject
        {
            [StringTable.TX()] = result.Root,
            [StringTable.Ze()] = new JsonArray(result.Written.Select(file => (JsonNode)Path.GetRelativePath(result.Root, file)).ToArray()),
            [StringTable.cAY()] = result.Archived.Count,
            [StringTable.MN()] = new JsonArray(plan.Warnings.Select(w => (JsonNode)w.Text).ToArray()),
            [StringTable.GetString193()] = new JsonArray(result.Notes.Select(note => (JsonNode)note).ToArray()),
            [StringTable.ain()] = CadastroToolHandlers.AutoSaveProject(drawing, projectPath),
            [StringTable.GetString181()] = ProjectClose.Summary(result),
        });
    }

    /// <summary>
    /// Strict boolean reader: only a JSON true or false is accepted. A string such as "true" or a
    /// missing value fails.
    /// </summary>
    internal static bool ReadBool(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue<bool>(out var flag))
            throw new ToolArgumentException(StringTable.rr());
        return flag;
    }
}
