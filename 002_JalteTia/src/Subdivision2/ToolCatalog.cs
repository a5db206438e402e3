/*
 * Defines five assistant tools: a table review, a question, a plan proposal, a drawing pick and an
 * entity highlight. Each is a ToolDefinition with a name, a German title, an English description
 * and a JSON schema for its arguments, and GetToolDefinitions yields them in a fixed order. The
 * four ask tools are built through AskTool, which puts a handler taking an AskToolContext into
 * RunAsk; that handler validates the raw arguments, awaits one dialog call and turns the reply
 * into a ToolOutcome with a short Summary. The view tool's handler, Show, works directly on the
 * document and host instead. Bad arguments throw ToolArgumentException with a German message,
 * while a cancelled or unanswered dialog comes back as an Error or Warning outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using Schemas;

namespace Subdivision2;

/// <summary>
/// The assistant's ask and view tools: a table the user reviews, a question to the user, a plan proposal,
/// a pick in the drawing, and highlighting drawing objects. Ask tools run through the dialog service and
/// return the user's answer as the tool result; the view tool marks entities and frames the view onto them.
/// </summary>
internal static class ToolCatalog
{
    /// <summary>
    /// These limits are interpolated into the schema descriptions the model reads and are also
    /// enforced by the parsers below, so changing one value changes both the advertised bound and
    /// the check.
    /// </summary>
    public const int MaxTableRows = 300;
    public const int MaxTableColumns = 12;
    public const int MaxAskOptions = 8;
    /// <summary>
    /// MaxPlanSteps is also reused in Pick as the length of the entity sample list, so raising it
    /// makes that sample longer too.
    /// </summary>
    public const int MaxPlanSteps = 20;
    public const int MaxPlanAlternatives = 3;

    /// <summary>
    /// The catalog, in the order it is presented to the model.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The method is an iterator, so each enumeration builds fresh ToolDefinition objects and
        // schemas. The yield order here is the order the model sees.
        yield return ReviewTable();
        yield return AskQuestion();
        yield return ProposePlan();
        yield return PickEntity();
        yield return ShowEntities();
    }

    // ══════ VIEW ═══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Highlights the named drawing objects and, unless <c>zoom</c> is false, frames the view onto their
    /// extents with a 25% margin.
    /// </summary>
    private static ToolDefinition ShowEntities() => new(
        "show_entities",
        "Legt die genannten Zeichnungsobjekte auf den Bildschirm — per Handle EINER Abfrage.",
        "Makes the named drawing objects visible — pass one query's handles (at most 50), and from an examination result pass the handles 1:1, those are exactly the ones every handover check saw.\n" +
            "They get a marker overlay (like the 'Select' overlay — they do NOT become the selection, unless the user means selecting) and the view is framed onto their window, in drawing order. Use it when the user wants to BROWSE matches in context: 'show them to me', 'zeig mir die Treffer', '… in den Plan', 'gehen Sie zu einem'. The answer reports handles — or counts and problems — so the next turn can show a further handover without asking again.\n" +
            "A result of `Suite.Ask(choose …)` carries the same handles as a `entities` entry — pass those, both mean the choosing entity.",
        SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
        {
            ("entities", SchemaHelpers.ObjectArraySchema("Die zu zeigenden Objekte, 1–50 Handles."), true),
            ("label", SchemaHelpers.ObjectProperty("Optional, die Statuszeile — sonst „N gezeigte Objekte“."), false),
            ("zoom", SchemaHelpers.BooleanProperty("Rahmt die Ansicht auf das Umschlag der gefundenen Objekte (Default ja)."), false),
        }),
        ToolKind.View,
        Show,
        null);

    /// <summary>
    /// Handler for show_entities. It resolves handles to entities, highlights them, optionally
    /// zooms to their padded extents, and reports the count together with a label.
    /// </summary>
    private static Task<ToolOutcome> Show(ToolContext context)
    {
        // Entities are resolved only when "entities" is a non-empty JSON array. A missing,
        // non-array or empty value yields an empty list without calling Args.Entities.
        JsonArray? handles = context.Args.Raw["entities"] as JsonArray;
        // The resolved list is capped by the host's MaxQueryResults limit rather than by the 50
        // named in the description.
        IReadOnlyList<Entity> entities = handles is { Count: > 0 } ? context.Args.Entities(context.Document, "entities", context.Limits.MaxQueryResults) : new List<Entity>();
        // Highlight runs before the empty check, so it is called even when nothing was found and
        // then receives an empty list.
        context.Host.Highlight(entities);

        // An empty result is not an error outcome: it returns a message JSON with the Summary
        // "Nichts zu zeigen." and skips zooming.
        if (entities.Count == 0)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject { ["message"] = "Ich habe keines der genannten Zeichnungsobjekte gefunden (Handle unbekannt oder im Dokument nicht vorhanden)." }) with
                { Summary = "Nichts zu zeigen." });
        }

        // Zooming defaults to true when "zoom" is absent.
        if (context.Args.Bool("zoom", true))
        {
            var bounds = context.Document.ComputeExtents(entities, null);
            // An empty bounding box from ComputeExtents leaves the view unchanged, while the
            // highlight still applies.
            if (!bounds.IsEmpty)
            {
                // The margin is a quarter of the larger side, but at least 1 drawing unit. Extents
                // of 40 by 10 give a margin of 10, so the view box runs from -10..50 in X and
                // -10..20 in Y. Extents of 2 by 2 would give 0.5, which is raised to 1.0.
                double margin = Math.Max(Math.Max(bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y) * 0.25, 1.0);
                // The zoom box is flattened to Z = 0 on both corners, so only the XY extents frame
                // the view.
                context.Host.ZoomTo(new BoundingBox3d(
                    new Vector3d(bounds.Min.X - margin, bounds.Min.Y - margin, 0),
                    new Vector3d(bounds.Max.X + margin, bounds.Max.Y + margin, 0)));
            }
        }

        string? labelArg = context.Args.OptionalString("label");
        // A non-empty label is trimmed and used as given. Otherwise the label is built from the
        // count, e.g. "7 gezeigte Objekte", and doubles as the Summary.
        string label = labelArg is { Length: > 0 } ? labelArg.Trim() : $"{entities.Count} gezeigte Objekte";
        var outcome = ToolOutcome.Json(new JsonObject { ["highlighted"] = entities.Count, ["message"] = label });
        return Task.FromResult(outcome with { Summary = label });
    }

    // ══════ ASK ════════════════════════════════════════════════════════════════════════════

    private static ToolDefinition AskQuestion() => AskTool(
        "ask_question",
        "Fragt den Nutzer, was du wissen musst — OHNE eine Aktion im Modell.",
        "Asks the user for missing FACTS — nothing is built or changed in the model. Put the question in your reply instead whenever it is small talk or easy to ask after the action.",
        SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
        {
            ("question", SchemaHelpers.ObjectProperty("Die Frage an den Nutzer."), true),
            ("options", new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = $"Optional, die Auswahl; der Nutzer kann einen Eigentext eingeben, sofern allow_text nicht unterbindet. Höchstens {MaxAskOptions}.",
            }, false),
            ("allow_text", SchemaHelpers.BooleanProperty("Erlaubt eine Eigeneingabe"), false),
        }),
        Ask,
        static args => "Frage: " + AssistantEngine.CollapseAndTruncate(args.String("question"), 50));

    /// <summary>
    /// RunAsk handler for ask_question. It validates the question and options, awaits the dialog,
    /// and reports the chosen option as a 1-based number next to the answer text.
    /// </summary>
    private static async Task<ToolOutcome> Ask(AskToolContext context)
    {
        // String("question") is trimmed before the emptiness check, so a whitespace-only question
        // is rejected as missing.
        string text = context.Args.String("question").Trim();
        if (text.Length == 0) throw new ToolArgumentException("Es fehlt die Frage.");

        // Options pass through NodeText so that non-string entries become their JSON text. Each is
        // trimmed, blanks are dropped, and duplicates are removed case-insensitively while the
        // first spelling and the original order are kept. For example, ["Ja", " ja ", "", "Nein"]
        // becomes ["Ja", "Nein"].
        var options = (context.Args.Raw["options"] as JsonArray ?? new JsonArray()).Select(NodeText).Select(static s => s.Trim()).Where(static s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The maximum is checked after de-duplication, so nine entries that collapse to eight
        // distinct ones are accepted.
        if (options.Count > MaxAskOptions) throw new ToolArgumentException($"höchstens {MaxAskOptions} Antwortmöglichkeiten je Frage.");

        // Free text is allowed by default. With allow_text false, at least two distinct options
        // are required, because otherwise the user would have nothing to choose between.
        bool allowText = context.Args.Bool("allow_text", true);
        if (!allowText && options.Count < 2)
            throw new ToolArgumentException("bei allow_text=false sind mindestens zwei zur Auswahl stehende Antworten nötig — sonst wüsste die Aktion nicht, was der Nutzer will.");

        var question = new UserQuestion(text, options) { AllowText = allowText };

        var answer = await context.Dialogs.AskUserAsync(question, context.CancellationToken).ConfigureAwait(false);
        // A null answer means the dialog itself was cancelled and becomes an Error. An answer
        // object with Answered false means a timeout and becomes a Warning whose English half
        // tells the model to ask again in its next prompt.
        if (answer is null) return ToolOutcome.Error("Die Frage ist unbeantwortet geblieben.");
        if (!answer.Answered) return ToolOutcome.Warning("Die Frage wurde nach Ende der Antwortzeit nicht beantwortet.", "User gave no answer before the dialog timed out. Answer it in the next prompt.");

        var data = new JsonObject { ["answer_text"] = answer.Text };
        // answer.Option is a 0-based index into the options list. It is reported 1-based, so the
        // second option yields selected_option_number 2 and the message "Option 2".
        if (answer.Option is { } index) data["selected_option_number"] = index + 1;
        data["message"] = answer.Option is { } i ? $"Der Nutzer hat Option {i + 1} gewählt." : "Der Nutzer hat eine passende Eigentext-Antwort angeboten, aber keine Auswahl.";
        return ToolOutcome.Json(data) with { Summary = "Nutzer antwortete: " + AssistantEngine.CollapseAndTruncate(answer.Text, 60) };
    }

    private static ToolDefinition PickEntity() => AskTool(
        "pick_entity",
        "Fordert den Nutzer auf, einen Punkt, ein Objekt, ein Fenster oder ein Polygon auszuwählen.",
        "Asks the user to PICK a point, an entity, a window or a polygon — the suite's single pick entry point. 'point': the same C#/Fusion pick the panel's 'Pick (C#/Fusion)' button uses. 'entity'/'window'/'polygon': the engine's own command catches the pointer, frames it, pulses the chosen entities and names them in the model log — no clicking a panel first. Pick (or cancel) before asking again; never pick a second time to refine. The result is a status and a summary, never a raw web blob or pdf.",
        SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
        {
            ("kind", SchemaHelpers.EnumProperty("Was aufgenommen wird.", new[] { "point", "entity", "window", "polygon" }), true),
            ("label", SchemaHelpers.ObjectProperty("Einzeilig in der Chat-Panel-Sprache, woran die Aktion geht."), true),
        }),
        Pick,
        static args => "Auswahl: " + AssistantEngine.CollapseAndTruncate(args.String("label"), 50));

    /// <summary>
    /// RunAsk handler for pick_entity. It maps the kind word, awaits the host pick, then fills
    /// point, window or polygon coordinates and, for entity and window picks, the picked handles.
    /// </summary>
    private static async Task<ToolOutcome> Pick(AskToolContext context)
    {
        string kindWord = context.Args.String("kind");
        // The kind word is matched case-sensitively and exactly; "Point" or "lines" throws a
        // ToolArgumentException that lists the four allowed words.
        UserPickKind kind = kindWord switch
        {
            "point"   => UserPickKind.Point,
            "entity"  => UserPickKind.Entity,
            "window"  => UserPickKind.Window,
            "polygon" => UserPickKind.Polygon,
            _ => throw new ToolArgumentException($"„{kindWord}“ ist keine Auswahlart — „point/entity/window/polygon“ ist erlaubt.")
        };

        string prompt = context.Args.String("label").Trim();
        if (prompt.Length == 0) throw new ToolArgumentException("Der Auswahl-Hinweis fehlt.");

        var result = await context.Dialogs.PickAsync(new UserPickRequest(kind, prompt), context.CancellationToken)
            .ConfigureAwait(false);

        if (result is null) return ToolOutcome.Error("Der Auswahl-Versuch wurde abgebrochen.");
        // A result that is not Done becomes a Warning. The host's Problem text is used when
        // present, otherwise "Keine Auswahl.", and the German half adds a request to rephrase.
        if (!result.Done) return ToolOutcome.Warning((result.Problem ?? "Keine Auswahl.") + " Formulieren Sie die Frage erneut.", result.Problem ?? "No selection.");

        JsonObject data = new();
        // Entity picks add no coordinate key here. Window picks add both their corner points and,
        // below, the entities inside.
        switch (kind)
        {
            case UserPickKind.Point:
                // A point pick reports only the first returned point.
                data["picked_point"] = JsonExtensions.ToJsonArray(result.Points[0]);
                break;

            case UserPickKind.Window:
                data["picked_window"] = new JsonArray(result.Points.Select(static p => (JsonNode?)JsonExtensions.ToJsonArray(p)).ToArray());
                break;

            case UserPickKind.Polygon:
                data["picked_polygon"] = new JsonArray(result.Points.Select(static p => (JsonNode?)JsonExtensions.ToJsonArray(p)).ToArray());
                break;
        }

        // Handles go out as invariant strings. The entities list is capped at 200, and the sample
        // holds up to MaxPlanSteps (20) of those with name and layer, keeping the outcome small
        // for large window selections.
        if (kind is UserPickKind.Entity or UserPickKind.Window)
        {
            var listed = result.Entities.Take(200).ToList();
            data["entities"] = new JsonArray(listed.Select(static e => (JsonNode?)JsonExtensions.ToInvariantString(e.Handle)).ToArray());
            data["sample"] = new JsonArray(listed.Take(MaxPlanSteps).Select(static e => (JsonNode?)new JsonObject
            {
                ["handle"] = JsonExtensions.ToInvariantString(e.Handle),
                ["name"] = e.DisplayName,
                ["layer"] = e.Layer.Name,
            }).ToArray());
            // When the cap cuts the list, listed_truncated states both numbers; for example, 350
            // picked entities give "350 Objekte gewählt — nur die ersten 200 wurden übergeben."
            if (result.Entities.Count > listed.Count)
                data["listed_truncated"] = $"{result.Entities.Count} Objekte gewählt — nur die ersten {listed.Count} wurden übergeben.";
        }

        // Summary counts use the full Entities count, not the capped list, so a window with 350
        // entities reports 350 here even though only 200 handles are passed on. Polygon picks
        // report their corner count.
        string summary = kind switch
        {
            UserPickKind.Point  => "Punkt aufgenommen",
            UserPickKind.Entity => $"{result.Entities.Count} Objekt(e) aufgenommen",
            UserPickKind.Window => $"Auswahlfenster aufgezogen — {result.Entities.Count} Objekt(e) im Fenster",
            _ => $"Auswahlpolygon gesetzt — {result.Points.Count} Eckpunkte",
        };
        data["message"] = summary + ".";
        return ToolOutcome.Json(data) with { Summary = summary };
    }

    private static ToolDefinition ProposePlan() => AskTool(
        "propose_plan",
        "Legt dem Nutzer einen MODELLAKTION-PLAN zur Genehmigung vor — er kann annehmen, eine Version anklicken oder bejustieren.",
        "Presents a document-ACTION plan to the user for approval: it runs only if the user confirms. Strictly for document actions (Erkennen, Entfernen, Optimieren, Ändern …) — NEVER for analysis of an answer in hand. When your plan would call an ASR-restricted tool or the layer tools (LINI/LILO/LAYSETCUR/LAYTHAW/FREEZE/LAYDEL), don't present an answer without listing it here — the user expects to see and accept those levers. Right after this tool returns, run every step for real, in document and list order. Choice and Eigentext arrive out-of-band as a chat message; adjustments re-run the same tool with additional_information.",
        SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
        {
            ("title", SchemaHelpers.ObjectProperty("Was die Alternativen gemeinsam erreichen soll."), true),
            ("suggested_steps", new JsonObject
            {
                ["type"] = "array",
                ["items"] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    ("step", SchemaHelpers.ObjectProperty("Ein kurzer Schritt-Name in der Chat-Panel-Sprache."), true),
                    ("tool", SchemaHelpers.ObjectProperty("Der Tool-Name."), false),
                    ("detail", SchemaHelpers.ObjectProperty("Optional, was der Schritt genau tut."), false),
                }),
                ["description"] = $"Die Schritte in Ausführungsreihenfolge, mindestens 1, höchstens {MaxPlanSteps}.",
            }, true),
            ("possible_notes", SchemaHelpers.ObjectProperty("Hinweise an den Nutzer (vorsichtig mit personenbezogenen Daten)."), false),
            ("alternatives", new JsonObject
            {
                ["type"] = "array",
                ["items"] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    ("id", SchemaHelpers.ObjectProperty("Die Kennung der Alternative, z. B. „A“."), true),
                    ("title", SchemaHelpers.ObjectProperty("Ein kurzer Titel der Alternative."), true),
                    ("detail", SchemaHelpers.ObjectProperty("Optional, was diese Alternative anders macht."), false),
                }),
                ["description"] = $"Optional, höchstens {MaxPlanAlternatives} Varianten desselben Ziels; der Nutzer wählt eine davon.",
            }, false),
            ("recommended", SchemaHelpers.ObjectProperty("Optional: die Kennung der Alternative, die du empfiehlst."), false),
        }),
        Plan,
        static args => "Plan: " + AssistantEngine.CollapseAndTruncate(args.String("title"), 50));

    /// <summary>
    /// RunAsk handler for propose_plan. It parses and validates the proposal, attaches thumbnails
    /// to alternatives, awaits the user's decision, and turns approve, adjust or decline into
    /// instructions for the model.
    /// </summary>
    private static async Task<ToolOutcome> Plan(AskToolContext context)
    {
        PlanProposal planProposal = ParsePlanProposal(context.Args);
        // Thumbnails are fetched only when alternatives exist. The export runs inside
        // Host.InvokeAsync, and when the host has no open document the result is an empty
        // dictionary.
        if (planProposal.Alternatives.Count > 0)
        {
            var thumbnails = await context.Host.InvokeAsync(() =>
            {
                Document? document = context.Host.Document;
                return Task.FromResult(document is not null ? PolylineTools.ExportPages(document) : new Dictionary<string, byte[]>());
            }).ConfigureAwait(false);

            var alternatives = new List<PlanAlternative>();
            // Export keys are matched against alternative ids, which the parser has already
            // upper-cased. Alternatives without a matching key keep their null Thumbnail, and the
            // records are copied with "with" rather than changed in place.
            alternatives.AddRange(planProposal.Alternatives.Select(d => thumbnails.TryGetValue(d.Id, out byte[]? png)
                ? d with { Thumbnail = png }
                : d));
            planProposal = planProposal with { Alternatives = new ReadOnlyListView<PlanAlternative>(alternatives) };
        }

        PlanDecision? decision = await context.Dialogs.ProposePlanAsync(planProposal, context.CancellationToken).ConfigureAwait(false);
        // A null decision means the dialog was cancelled and becomes an Error. Every other
        // decision yields a JSON payload whose "message" tells the model what to do next.
        if (decision is null) return ToolOutcome.Error("Der Plan-Vorschlag wurde abgebrochen.");

        var data = new JsonObject();
        switch (decision.Choice)
        {
            case PlanChoice.Approve:
                // An approval that names an alternative tells the model to run that variant's
                // steps. A plain approval reports the step count through FormatCount, e.g. "(3
                // Schritte)".
                if (decision.Alternative is { } id)
                {
                    data["choice"] = "approved";
                    data["alternative"] = id;
                    data["message"] = $"Der Nutzer hat Variante {id} gewählt — führe jetzt die Schritte von Variante {id} der Reihe nach aus.";
                    return ToolOutcome.Json(data) with { Summary = "Der Nutzer hat Variante " + id + " gewählt — Plan wird ausgeführt." };
                }

                data["choice"] = "approved";
                data["message"] = "Der Nutzer hat den Plan angenommen — führe die Schritte jetzt der Reihe nach aus.";
                return ToolOutcome.Json(data) with { Summary = "Der Nutzer hat den Plan angenommen (" + FormatCount(planProposal.Steps.Count) + ")." };

            case PlanChoice.Adjust:
                data["choice"] = "adjust";
                // A missing adjustment text is sent as an empty string so that the "adjustment"
                // key is always present for the model.
                data["adjustment"] = decision.Adjustment ?? string.Empty;
                data["message"] = "Der Nutzer möchte den Plan anpassen — plane das Vorgehen mit seiner Anmerkung neu und lege es erneut vor.";
                return ToolOutcome.Json(data) with { Summary = "Der Nutzer hat bejustiert: " + AssistantEngine.CollapseAndTruncate(decision.Adjustment ?? string.Empty, 60) };

            // Any choice other than Approve or Adjust counts as declined. The JSON is serialized
            // into the Warning's message, and its English text tells the model to drop the
            // approach.
            default:
                data["choice"] = "declined";
                data["message"] = "The user declined the plan — cancel this approach entirely and wait for a new instruction.";
                return ToolOutcome.Warning(data.ToJsonString(AssistantJson.Options), "Der Nutzer hat abgelehnt");
        }
    }

    private static ToolDefinition ReviewTable() => AskTool(
        "review_resulting_table",
        "Zeigt eine strukturierte Tabelle (Statuslinie, Rangliste, Treffer …) zur Fehlerkorrektur oder Bewertung durch den Nutzer.",
        "Shows a structured report — a status line, an ordered list, or grouped hits — to the user so a wrong row can be marked and commented. Confirm puffs the table back into the engine; a verdict is sent as the next prompt. A report only, no action.",
        SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
        {
            ("title", SchemaHelpers.ObjectProperty("Ein kurzer Titel für die Tabelle."), true),
            ("columns", new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] = $"Die Kopfzeile, 1–{MaxTableColumns} Spalten.",
            }, true),
            ("rows", new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                },
                ["description"] = $"Pro Zeile die Zellen, höchstens so viele wie Spalten (fehlende werden leer), höchstens {MaxTableRows} Zeilen.",
            }, true),
            ("doubtful", new JsonObject
            {
                ["type"] = "array",
                ["items"] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    ("row", SchemaHelpers.NumberProperty("Die Zeile der Zelle, 1-basiert."), true),
                    ("column", SchemaHelpers.ObjectProperty("Der Spaltenkopf der Zelle."), true),
                    ("note", SchemaHelpers.ObjectProperty("Warum die Zelle zweifelhaft ist."), false),
                }),
                ["description"] = "Zweifelhafte Zellen, die der Anwender gezielt prüfen soll.",
            }, false),
            ("source", SchemaHelpers.ObjectProperty("Wo die Daten herkommen, z. B. „Abfrage 3872 (u)“ — in den Abschlussbericht."), false),
        }),
        Review,
        static args => "Tabelle prüfen: " + AssistantEngine.CollapseAndTruncate(args.String("title"), 40));

    /// <summary>
    /// RunAsk handler for review_resulting_table. It shows the parsed table, and on confirmation
    /// reports every changed cell together with the full reviewed rows.
    /// </summary>
    private static async Task<ToolOutcome> Review(AskToolContext context)
    {
        TableReviewRequest request = ParseTableReviewRequest(context.Args);

        var result = await context.Dialogs.ReviewTableAsync(request, context.CancellationToken).ConfigureAwait(false);
        // A dismissed review is a Warning. A non-empty user comment is quoted into the German
        // message, and the English half tells the model the table was not accepted.
        if (!result.Confirmed)
            return ToolOutcome.Warning("Der Anwender hat die Prüfung verworfen" + (result.Comment is { Length: > 0 } reason ? " („" + reason + "“)." : "."), "The user dismissed the review — the table was not taken into the result. Wait for a new instruction.");

        var corrections = new JsonArray();
        // Cells are compared ordinally within the bounds of both the requested and the returned
        // table, so rows or cells the dialog returns beyond the request are never reported as
        // corrections. For example, changing row 2's "Länge" cell from "12" to "13" yields {row:
        // 2, column: "Länge", previous_value: "12", new_value: "13"}.
        for (int row = 0; row < request.Rows.Count && row < result.Rows.Count; row++)
            for (int col = 0; col < request.Columns.Count && col < result.Rows[row].Count; col++)
                if (!string.Equals(request.Rows[row][col], result.Rows[row][col], StringComparison.Ordinal))
                    corrections.Add(new JsonObject { ["row"] = row + 1, ["column"] = request.Columns[col], ["previous_value"] = request.Rows[row][col], ["new_value"] = result.Rows[row][col] });

        string summary = corrections.Count != 0
            ? $"Der Anwender hat {corrections.Count} Korrektur(en) vorgenommen; die Tabelle ist geprüft."
            : "Der Anwender hat die Tabelle geprüft — alle Werte sind korrekt; kein Korrekturbedarf.";

        // The returned rows come from the dialog result rather than the request, so they carry the
        // user's edits. The columns still come from the request header.
        var data = new JsonObject
        {
            ["certified"] = true,
            ["columns"] = new JsonArray(request.Columns.Select(static c => (JsonNode?)c).ToArray()),
            ["rows"] = new JsonArray(result.Rows.Select(static r => (JsonNode?)new JsonArray(r.Select(static c => (JsonNode?)c).ToArray())).ToArray()),
            ["corrections"] = corrections,
            ["message"] = summary + " Die Zeilen unter „rows“ sind der geprüfte Stand.",
        };
        if (result.Comment is { Length: > 0 } comment)
            data["comment"] = comment;

        return ToolOutcome.Json(data) with { Summary = summary };
    }

    // ══════ helpers ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// A <see cref="ToolDefinition"/> for an ask tool: it runs through <c>RunAsk</c>; its plain handler only
    /// reports that the question belongs to the chat panel.
    /// </summary>
    private static ToolDefinition AskTool(string name, string title, string description, JsonObject parameters,
        Func<AskToolContext, Task<ToolOutcome>> runAsk, Func<ToolArgs, string>? summarize)
        => new(name, title, description, parameters, ToolKind.Ask, static _ => Task.FromResult(ToolOutcome.Error("Die Frage wird im Chat-Panel, nicht im internen Pfad behandelt.")), summarize) { RunAsk = runAsk };

    /// <summary>
    /// Turns a JSON node into display text. Null becomes an empty string and a JSON string yields
    /// its raw value without quotes. Any other node becomes its JSON text, so 5 gives "5", true
    /// gives "true" and an object gives its serialized form.
    /// </summary>
    private static string NodeText(JsonNode? node)
    {
        if (node is null) return string.Empty;
        if (node is JsonValue value && value.GetValueKind() == JsonValueKind.String) return value.GetValue<string>();
        return node.ToJsonString(null);
    }

    /// <summary>
    /// Arguments for <c>propose_plan</c>: a title, 1–<see cref="MaxPlanSteps"/> named steps, at most
    /// <see cref="MaxPlanAlternatives"/> alternatives with distinct ids, and an optional recommended id
    /// that must name one of them.
    /// </summary>
    internal static PlanProposal ParsePlanProposal(ToolArgs args)
    {
        // The title is trimmed and must be non-empty, and the trimmed value is what the proposal
        // stores.
        string title = args.String("title").Trim();
        if (title.Length == 0) throw new ToolArgumentException("Der Plan braucht einen Titel.");

        // A missing or non-array steps value, an empty array, or more than MaxPlanSteps entries
        // all fail with the same 1–20 message.
        if (args.Raw["suggested_steps"] is not JsonArray stepsNode || stepsNode.Count is 0 or > MaxPlanSteps)
            throw new ToolArgumentException($"der Plan braucht 1–{MaxPlanSteps} Schritte.");

        var steps = new List<PlanStep>();
        // Each step must be an object with a non-blank "step" name. A failure names the 1-based
        // position, so the third entry being a bare string reports "Schritt 3". The tool and
        // detail fields are normalized to null when blank.
        foreach (var (node, index) in stepsNode.Select((n, i) => (n, i)))
        {
            var step = node as JsonObject;
            string? name = step is null ? null : new ToolArgs(step).OptionalString("step");
            if (step is null || name is not { Length: > 0 })
                throw new ToolArgumentException($"Schritt {index + 1} hat keinen Namen.");

            var stepArgs = new ToolArgs(step);
            steps.Add(new PlanStep(name.Trim(), NormalizeOptional(stepArgs.OptionalString("tool")), NormalizeOptional(stepArgs.OptionalString("detail"))));
        }

        var alternatives = new List<PlanAlternative>();
        var alternativesNode = args.Raw["alternatives"] as JsonArray ?? new JsonArray();
        // An absent or non-array "alternatives" value is treated as no alternatives. Each entry
        // must be an object whose id and title are both non-empty, and the title is read only once
        // an id exists.
        foreach (var (node, index) in alternativesNode.Select((n, i) => (n, i)))
        {
            ToolArgs? alternative = node is JsonObject obj ? new ToolArgs(obj) : null;
            string? id = alternative?.OptionalString("id");
            string? altTitle = id is { Length: > 0 } ? alternative!.OptionalString("title") : null;
            if (id is not { Length: > 0 } || altTitle is not { Length: > 0 })
                throw new ToolArgumentException($"Alternative {index + 1} braucht eine Kennung und einen Titel.");

            // Ids are trimmed and upper-cased. This makes "a" and " A" the same id, which the
            // duplicate check below then rejects, and it matches the upper-cased thumbnail lookup
            // and recommended id.
            alternatives.Add(new PlanAlternative(id.Trim().ToUpperInvariant(), altTitle.Trim(), NormalizeOptional(alternative!.OptionalString("detail")), null));
        }

        // The count limit is checked only after every alternative has parsed, so a malformed fifth
        // entry reports its missing id before the too-many error.
        if (alternatives.Count > MaxPlanAlternatives)
            throw new ToolArgumentException($"höchstens {MaxPlanAlternatives} Alternativen je Plan.");

        if (alternatives.Select(static a => a.Id).Distinct().Count() != alternatives.Count)
            throw new ToolArgumentException("Jede Alternative braucht eine eigene Kennung.");

        // The recommended id is normalized and upper-cased like the alternative ids, so "b"
        // matches alternative "B". Any recommendation is rejected when there are no alternatives.
        string? recommended = NormalizeOptional(args.OptionalString("recommended"))?.ToUpperInvariant();
        if (recommended is not null && !alternatives.Exists(a => a.Id == recommended))
            throw new ToolArgumentException("Die empfohlene Alternative „" + recommended + "“ gibt es im Plan nicht.");

        return new PlanProposal(title, steps) { Notes = NormalizeOptional(args.OptionalString("possible_notes")), Alternatives = alternatives, Recommended = recommended };
    }

    /// <summary>
    /// Arguments for <c>review_resulting_table</c>: 1–<see cref="MaxTableColumns"/> columns,
    /// 1–<see cref="MaxTableRows"/> rows no longer than the header (short rows are padded with empty cells),
    /// plus the optional doubtful-cell markings whose coordinates must point at a real cell.
    /// </summary>
    internal static TableReviewRequest ParseTableReviewRequest(ToolArgs args)
    {
        // The title is passed through untrimmed and unchecked, unlike the plan title.
        string title = args.String("title");

        // Headers pass through NodeText, so non-string header entries become their JSON text. A
        // missing or non-array "columns" value throws its own message before the count check.
        var columns = (args.Raw["columns"] as JsonArray)?.Select(NodeText).ToList();
        if (columns is null) throw new ToolArgumentException("Es fehlt die Kopfzeile (columns).");
        if (columns.Count is 0 or > MaxTableColumns) throw new ToolArgumentException($"die Kopfzeile braucht 1–{MaxTableColumns} Spalten.");

        if (args.Raw["rows"] is not JsonArray grid || grid.Count is 0 or > MaxTableRows)
            throw new ToolArgumentException($"die Tabelle braucht 1–{MaxTableRows} Zeilen.");

        var rows = new List<IReadOnlyList<string>>();
        for (int r = 0; r < grid.Count; r++)
        {
            // Each row must be an array no longer than the header. A short row is padded with
            // empty strings, so with three columns ["a"] becomes ["a", "", ""], and every stored
            // row then has exactly columns.Count cells.
            if (grid[r] is not JsonArray cells || cells.Count > columns.Count)
                throw new ToolArgumentException($"Zeile {r + 1} ist keine Liste oder hat mehr als {columns.Count} Zellen.");

            var line = new List<string>();
            line.AddRange(cells.Select(NodeText));
            line.AddRange(Enumerable.Repeat(string.Empty, columns.Count - cells.Count));
            rows.Add(new ReadOnlyListView<string>(line));
        }

        var doubtful = new List<TableCellNote>();
        // Non-object entries in "doubtful" are skipped silently. A missing row number defaults to
        // 0 and is rejected, because rows are numbered from 1.
        foreach (var mark in (args.Raw["doubtful"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var item = new ToolArgs(mark);
            int row = item.Int("row", 0);
            string column = item.String("column");
            // The column is matched case-insensitively against the header, and the first match
            // wins when headers repeat. An unknown column gives -1 and is rejected.
            int col = columns.FindIndex(p => string.Equals(p, column, StringComparison.OrdinalIgnoreCase));
            if (row < 1 || row > rows.Count || col < 0)
                throw new ToolArgumentException($"Der zweifelhafte Hinweis {row}/{column} zeigt auf keine Zelle der Tabelle (Zeilennummern sind 1-basiert).");
            // Notes are stored with a 0-based row, so {row: 1, column: "Name"} points at the first
            // data row.
            doubtful.Add(new TableCellNote(row - 1, col, item.OptionalString("note")));
        }

        return new TableReviewRequest(title, columns, rows) { Doubtful = doubtful, Source = args.OptionalString("source") };
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only text, and the trimmed text otherwise; "  x "
    /// gives "x".
    /// </summary>
    internal static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// German step count for summaries: 1 gives "1 Schritt", while 0, 2 and every other value give
    /// "N Schritte".
    /// </summary>
    internal static string FormatCount(int count) => count != 1 ? $"{count} Schritte" : "1 Schritt";
}
