/*
 * Implements the street tools of a nucleus: choosing which street owns a crossing, creating or
 * tagging street axes, running the street generator, marking curbs and drawing the area table.
 * Each handler reads its arguments from a ToolContext and checks them by throwing
 * ToolArgumentException before any edit. It then changes the document inside one transaction named
 * by context.UndoName and returns a JSON body. Replies are built after the transaction closes,
 * from organizer or generator results or a fresh ReurbContext, so they describe the edited
 * document. MarkCurbs reuses BuildSidewalkSummary to report sidewalk widths against the nucleus
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// Street tools of the nucleus: the owner of a crossing, the axes, the
/// generated layout, the curbs, the sidewalk widths and the area table.
/// </summary>
internal static partial class ReurbToolHandlers
{
    /// <summary>
    /// The crossing comes from an explicit entity handle or from a point inside it, and "entity"
    /// wins when both are given. An empty owner, or one that folds to "nenhum", clears the owner.
    /// Any other owner must match side A or side B of the crossing.
    /// </summary>
    private static Task<ToolOutcome> SetStreetOwner(ToolContext context)
    {
        var document = context.Document;
        var args = context.Args;
        Polyline? island = null;
        if (args.Has("entity"))
        {
            island = FindEntityByHandle(context, "entity") as Polyline;
        }
        else if (args.OptionalPoint("point") is { } point)
        {
            island = ReurbStreetOrganizer.CrossingAt(document, point)?.Item1;
        }
        ReurbCrossingData? crossing = null;
        if (island is not null)
        {
            // The polyline must carry REURB_CROSSING data, so a polyline found by handle without
            // it is rejected the same way as a missing one.
            crossing = ReurbJson.Parse<ReurbCrossingData>(island.GetAppData("REURB_CROSSING"));
        }
        if (island is null || crossing is null)
        {
            throw new ToolArgumentException(
                "Faltou apontar o cruzamento (paredes e o que há dentro): a entidade dele, ou um ponto dentro das paredes.");
        }
        // First throws when the street map has no crossing with this handle, so the island must
        // also be known to ReurbStreets.Map.
        var mapped = ReurbStreets.Map(ReurbContext.Of(document)).Crossings
            .First(x => x.Polyline.Handle == island.Handle);
        var owner = args.OptionalString("owner")?.Trim() ?? string.Empty;
        string? set = null;
        // The folded owner is compared with the stored keys A and B and with the folded mapped
        // names. On a match, the stored key is what gets saved, not the text the caller typed.
        if (owner.Length > 0 && ReurbLists.Fold(owner) != "nenhum")
        {
            var option = ReurbLists.Fold(owner);
            if (option == crossing.A || option == ReurbLists.Fold(mapped.NameA))
            {
                set = crossing.A;
            }
            else if (option == crossing.B || option == ReurbLists.Fold(mapped.NameB))
            {
                set = crossing.B;
            }
            else
            {
                throw new ToolArgumentException(
                    "O dono indicado não é lado deste cruzamento, que liga " +
                    $"{mapped.NameA} e {mapped.NameB}.");
            }
        }

        var editor = context.Session(new ScriptEditorUi());
        ReurbOrganizeResult classification;
        // Clearing and setting both run in one committed transaction, so a single undo step
        // restores the previous owner.
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            classification = set is null
                ? ReurbStreetOrganizer.ClearOwner(document, transaction, editor.TextMeasurer, island)
                : ReurbStreetOrganizer.SetOwner(document, transaction, editor.TextMeasurer, island, set);
            transaction.Commit();
        }
        var body = OrganizeResultJson(document, classification);
        // The organizer may return no entry for this crossing, and then the body keeps whatever
        // OrganizeResultJson put in it.
        var back = classification.Crossings.FirstOrDefault(x => x.Handle == island.Handle);
        if (back is not null)
        {
            body["message"] = $"{back.Title}: lados de {ReurbStreetKinds.WithArticle(back.Owner)} ({back.Reason}). " +
                              $"O recuo que sobra são {LotGeometry.SquareMeters(classification.After)}.";
        }
        return Task.FromResult(ToolOutcome.Json(body));
    }

    /// <summary>
    /// Takes an "axis" object whose keys are limited to name, kind, code, width and points. Any
    /// other key is rejected by name before anything is written.
    /// </summary>
    private static Task<ToolOutcome> CreateAxis(ToolContext context)
    {
        var document = context.Document;
        var raw = context.Args.Raw["axis"] as JsonObject
            ?? throw new ToolArgumentException(
                "Diga o que definir: o nome, a espécie, o código ou a largura externa.");
        var unknown = raw.Select(pair => pair.Key)
            .FirstOrDefault(key => key is not ("name" or "kind" or "code" or "width" or "points"));
        if (unknown is not null)
        {
            throw new ToolArgumentException("O argumento \"" + unknown + "\" não é conhecido.");
        }
        var args = new ToolArgs(raw);

        var name = args.OptionalString("name")?.Trim() ?? string.Empty;
        // Without a name, ReurbAxes.NextName supplies one, and the axis is flagged Provisional,
        // which also adds a note to the reply.
        var resolved = name.Length > 0 ? name : ReurbAxes.NextName(document);
        var kind = args.OptionalString("kind")?.Trim();
        // The kind is trimmed and must equal one of the ReurbStreetKinds keys exactly. The error
        // lists every valid key.
        if (!string.IsNullOrEmpty(kind) && ReurbStreetKinds.All.All(o => o.Key != kind))
        {
            throw new ToolArgumentException(
                "A espécie indicada não existe. As que há são: " +
                string.Join(" ", ReurbStreetKinds.All.Select(o => o.Key)) + ".");
        }

        // Roadway is set only when "width" is present and positive. For example, a width of 0 or
        // -3 leaves it null rather than storing that value.
        var data = new ReurbAxisData
        {
            Name = resolved,
            StreetKind = string.IsNullOrEmpty(kind) ? null : kind,
            Code = args.OptionalString("code")?.Trim() is { Length: > 0 } code ? code : null,
            Roadway = raw["width"] is not null && args.Double("width", 0) is var width && width > 0
                ? width : null,
            Provisional = name.Length == 0,
        };

        Entity axisEntity;
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            // With "entity", an existing line is tagged as an axis once CanBeAxis accepts it.
            // Otherwise a new axis is added from the "points" list.
            if (context.Args.Has("entity"))
            {
                axisEntity = FindEntityByHandle(context, "entity");
                if (!ReurbAxes.CanBeAxis(axisEntity))
                {
                    // Throwing here leaves the transaction uncommitted, so nothing written in this
                    // call is kept.
                    throw new ToolArgumentException(
                        "A linha indicada não é a trajetória de uma rua; para criar uma nova, não informa a entidade.");
                }
                ReurbAxes.Write(document, transaction, axisEntity, data);
            }
            else
            {
                axisEntity = ReurbAxes.Add(document, transaction, args.Points("points", 2), data);
            }
            transaction.Commit();
        }

        // Length is in drawing units, and MetersPerUnit converts it to meters. For example, 250
        // units at 0.2 m per unit reports 50 m. First expects the axis just written to be listed
        // by ReurbAxes.All.
        var meters = ReurbAxes.All(document).First(a => a.Entity.Handle == axisEntity.Handle).Length
                     * PaperUnits.MetersPerUnit(document);
        var generated = ReurbStreetGenerator.HasGenerated(document)
            ? "O núcleo foi repartido de novo, para que a via entrasse no desenho."
            : "O núcleo fica como está, até gerar.";
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["message"] = resolved + ": " + LotGeometry.Meters(meters) + " de eixo. " +
                          (name.Length == 0 ? "Nome provisório. " : string.Empty) +
                          generated,
            ["entity"] = FormatHandle(axisEntity.Handle),
        }));
    }

    private static Task<ToolOutcome> GenerateStreets(ToolContext ctx)
    {
        var document = ctx.Document;
        var session = ctx.Session(new ScriptEditorUi());
        // Snapshot returns null with a reason in why when the document cannot be processed, and
        // that reason becomes the tool error.
        ReurbStreetGenerator.Input? input = ReurbStreetGenerator.Snapshot(document, out var why, ReurbStreetGenerator.Search.All);
        if (input is null)
        {
            throw new ToolArgumentException(why);
        }
        // The plan is computed before the transaction opens, and only Apply edits the document.
        var plan = ReurbStreetGenerator.Compute(input, null, default);
        ReurbGenerateResult summary;
        using (var transaction = document.StartTransaction(ctx.UndoName))
        {
            summary = ReurbStreetGenerator.Apply(document, transaction, session.TextMeasurer, plan);
            // Commits only when Apply reports a change. Otherwise the transaction is disposed
            // without a commit and no undo step is left.
            if (summary.Changed)
            {
                transaction.Commit();
            }
        }

        var body = BuildMapJson(ReurbContext.Of(document));
        body["message"] = summary.Summary();
        body["changed"] = summary.Changed;
        body["area"] = Math.Round(summary.Area, 2);
        // found_streets lists at most 60 streets, while still_being_done counts the provisional
        // ones across the whole found list.
        if (plan.Found.Count > 0)
        {
            body["found_streets"] = new JsonArray(plan.Found.Take(60).Select(StreetToJson).ToArray());
            body["still_being_done"] = plan.Found.Count(IsStreetProvisional);
        }
        if (summary.Notes.Count > 0)
        {
            body["attention"] = new JsonArray(summary.Notes.Select(n => (JsonNode?)n).ToArray());
        }
        return Task.FromResult(ToolOutcome.Json(body));
    }

    /// <summary>
    /// Only entities that ReurbPrint.Neutral accepts are kept, and the others are dropped silently;
    /// the call fails only when none remain. Any kept entity that CanBeAxis accepts rejects the
    /// whole call before marking.
    /// </summary>
    private static Task<ToolOutcome> MarkCurbs(ToolContext context)
    {
        var document = context.Document;
        var entities = context.Args.Entities(document, "entities", 1).Where(ReurbPrint.Neutral).ToList();
        if (entities.Count == 0)
        {
            throw new ToolArgumentException("Nenhuma das entidades indicadas é neutra.");
        }
        var axis = entities.FirstOrDefault(ReurbAxes.CanBeAxis);
        if (axis is not null)
        {
            throw new ToolArgumentException(
                $"{FormatHandle(axis.Handle)} é a trajetória de uma rua, construída de linhas -erigidas- sem rótulo. " +
                "Esta tool não marca meio-fio que está além da calçada; estenda um logradouro no cruzamento: guide.extend_collinear_streets.");
        }
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            ReurbAxes.MarkCurbs(document, transaction, entities);
            transaction.Commit();
        }
        // The sidewalk summary's own message is appended after the count of marked entities, so
        // the reply carries both.
        var body = BuildSidewalkSummary(ReurbContext.Of(document), 60);
        body["message"] = $"{ReurbText.Count(entities.Count, "Marcado", "Marcados", true)} como meio-fio. " +
                          body["message"]?.ToString();
        return Task.FromResult(ToolOutcome.Json(body));
    }

    /// <summary>
    /// Measures every sidewalk and flags those below MinSidewalk or above MaxSidewalk of the
    /// nucleus. When the context has no nucleus, the limits of a new ReurbNucleus are used.
    /// </summary>
    private static JsonObject BuildSidewalkSummary(ReurbContext context, int sample)
    {
        var nucleus = context.Nucleus ?? new ReurbNucleus();
        var walks = ReurbSidewalks.Measure(context);
        var filter = new SidewalkFilter { OwnerNucleus = nucleus };
        var issues = walks.Where(w => filter.IsBelowMinimum(w) || filter.IsAboveMaximum(w)).ToList();
        var tooShort = issues.Count(filter.IsBelowMinimum);
        var tooLong = issues.Count(filter.IsAboveMaximum);
        string message;
        if (issues.Count > 0)
        {
            // A sidewalk without a width counts as 0 in the reported range.
            message =
                ReurbText.Lots(issues.Count) + " fora do recuo: " +
                $"de {LotGeometry.Meters(issues.Min(w => w.Width ?? 0))} " +
                $"a {LotGeometry.Meters(issues.Max(w => w.Width ?? 0))}. " +
                $"{ReurbText.Count(tooShort, "curta demais", "curtas demais", true)} (abaixo de " +
                $"{LotGeometry.Meters(nucleus.MinSidewalk)}) e " +
                $"{ReurbText.Count(tooLong, "longa demais", "longas demais", true)} (acima de " +
                $"{LotGeometry.Meters(nucleus.MaxSidewalk)}).";
        }
        else
        {
            message = context.Curbs.Count == 0
                ? "Todas as calçadas do núcleo estão dentro do recuo."
                : $"Os meios-fio estão dans la plage; há {context.Curbs.Count} além da calçada " +
                  "de cada via, que não são medidos.";
        }
        return new JsonObject
        {
            ["message"] = message,
            ["min_distance"] = nucleus.MinSidewalk,
            ["max_distance"] = nucleus.MaxSidewalk,
            ["sidewalks"] = new JsonArray(walks.OrderBy(w => w.Width).Take(Math.Clamp(sample, 1, 500))
                .Select(w => (JsonNode?)filter.SidewalkToJson(w)).ToArray()),
        };
    }

    /// <summary>
    /// Reads the area rows from the current document before drawing, then places the table at the
    /// given point in one committed transaction. The reply lists every row.
    /// </summary>
    private static Task<ToolOutcome> BuildAreaTable(ToolContext context)
    {
        var document = context.Document;
        var origin = context.Args.Point("point");
        var rows = ReurbContext.Of(document).AreaTable(true);
        var session = context.Session(new ScriptEditorUi());
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            ReurbTables.AreaTable(document, transaction, session.TextMeasurer, origin, ReurbTables.ModelK(document), rows, 0);
            transaction.Commit();
        }
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["message"] = $"Tabela de lados e tabela de medidas com {rows.Count} linhas, num lugar livre do papel.",
            ["lots"] = new JsonArray(rows.Select(DelegateCache.Default.AreaRowDetailToJson).ToArray()),
        }));
    }

    /// <summary>
    /// Fetches the nucleus from ReurbStore and returns its occupants grouped by key. It throws when
    /// there is no nucleus or when ReurbOccupancy.All returns null.
    /// </summary>
    private static Dictionary<string, List<ReurbOccupant>> LoadOccupancies(Document document)
    {
        (var _, ReurbNucleus nucleus) = ReurbStore.Nucleus(document) ?? throw new ToolArgumentException("Sem núcleo houve ocupantes a se reocupar quando uma rua que ainda não existe em milhas já foi refeita?");
        return ReurbOccupancy.All(document, nucleus) ?? throw new ToolArgumentException("Sem ocupantes?");
    }
}
