/*
 * Tool handlers that register, update and list urbanization lots and record land registrations on
 * the drawing. RegisterLot and RecordRegistration find an outline either from a polyline handle or
 * from a point inside an enclosure. They write inside a single document transaction and then build
 * the JSON reply from a fresh ReurbContext. RegisterLot refuses outlines that are already the
 * nucleus, a lot or a registration, while RecordRegistration drops such a polyline and passes no
 * source polyline on. UpdateLot and ListLots work on existing lots through ResolveTargetLot, and
 * LotToJson is the shared serializer for lot replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>
    /// Creates a lot from a handle or a point and takes quadra and number from the arguments, an
    /// existing lot on the polyline, or the next free number. It returns the lot as JSON with its
    /// sides.
    /// </summary>
    private static Task<ToolOutcome> RegisterLot(ToolContext ctx)
    {
        var args = ctx.Args;
        var doc = ctx.Document;
        Polyline? polyline;
        LotOutline outline;
        if (args.Has("handle"))
        {
            polyline = FindEntityByHandle(ctx, "handle") as Polyline;
            // A missing handle, a non-polyline entity and an outline that LotOutline.FromPolyline
            // rejects all end in the same argument error.
            var outline0 = polyline == null ? null : LotOutline.FromPolyline(polyline, 0.01);
            if (outline0 == null) throw new ToolArgumentException("handle inválido. Informe o identificador de uma polilinha fechada existente.");
            outline = outline0;
            // Outlines that already carry nucleus, lot or registration data are rejected here, so
            // existing lots can only change through the update tool.
            if (ReferenceEquals(ReurbStore.Nucleus(doc)?.Item1, polyline) || polyline.GetAppData(ReurbStore.LotRecord) != null || polyline.GetAppData(ReurbStore.RegistrationRecord) != null)
                throw new ToolArgumentException("O contorno já é um elemento de urbanização. Use reurb_lot_update para alterar os dados.");
        }
        else if (args.OptionalPoint("point") is { } point)
        {
            // On the point path the source polyline may be null, so the later steps treat the lot
            // as having no existing record and pass handle 0 to the clash check.
            var resolved = FindBoundaryLot(doc, point, false);
            outline = resolved.Outline;
            polyline = resolved.Source;
        }
        else
        {
            throw new ToolArgumentException("Informe \"point\" (enclosure under point) or \"handle\" (polyline).");
        }

        var lot = polyline == null ? null : ReurbStore.LotOf(polyline);
        // Quadra precedence is a trimmed, non-empty argument resolved through
        // ReurbQuadras.Resolve, then the existing lot's quadra, then an empty string.
        var quadra = args.OptionalString("quadra")?.Trim()
            is var q0 and { Length: > 0 } ? ReurbQuadras.Resolve(doc, q0)
            : lot?.Quadra ?? string.Empty;
        // Take an existing lot with quadra "A" and number 3. A call with no number keeps 3 only if
        // the quadra keys still match. If the call passes quadra "B", the number comes from
        // NextInQuadra for "B".
        var number = args.OptionalString("number")?.Trim() is var n0 and { Length: > 0 } ? n0
            : lot != null && ReurbQuadras.Key(lot.Quadra) == ReurbQuadras.Key(quadra) ? lot.Number
            : ReurbOps.NumberText(doc, quadra, ReurbOps.NextInQuadra(doc, quadra));
        // The polyline's own handle is passed so the lot does not clash with itself when it is
        // re-registered.
        var clash = ReurbOps.Clash(doc, quadra, number, polyline?.Handle ?? 0);
        if (clash != null) throw new ToolArgumentException("Já existe um lote com essa quadra e numeração" + " (" + clash.Title + ").");

        var rawData = args.Raw["data"] as JsonObject;
        // The patched object is thrown away, so this call matters only for an exception it raises
        // before the transaction opens and the drawing changes.
        if (rawData != null)
            ApplyLotArgs(new ReurbLotData(), rawData);
        var session = ctx.Session(new ScriptEditorUi());
        var hint = args.OptionalPoint("frontHint");
        var auto = ReurbFrontAuto.Classify(doc, outline, polyline?.Handle);
        // An explicit frontHint overrides the automatic hint and always records the origin as
        // AutoNear; otherwise the classifier's own origin is kept.
        var hintValue = hint ?? auto.Hint;
        var origin = hint.HasValue ? ReurbFrontOrigin.AutoNear : auto.Origin;
        Polyline made;
        using (var tx = doc.StartTransaction(ctx.UndoName))
        {
            // Cloning keeps the existing lot's data object unchanged until the new values are
            // written inside the transaction.
            var source = lot?.Data ?? new ReurbLotData();
            var data = source.Clone();
            data.FrontOrigin = origin;
            made = ReurbOps.RegisterLot(doc, tx, session.TextMeasurer, ReurbOps.LotSettings(doc, BlockSubdivisionTool.ResolveAnnotationHeights(ctx), null), outline, polyline, quadra, number, hintValue, null, data).Lot;
            // The data patch is applied again to the record RegisterLot stored. FrontOrigin is set
            // after the patch so the origin chosen above is what gets written.
            if (rawData != null)
            {
                var again = ReurbStore.LotOf(made);
                ApplyLotArgs(again.Data, rawData);
                again.Data.FrontOrigin = origin;
                ReurbStore.Write(tx, made, again.Data);
            }
            ReurbFrontAuto.Refresh(doc, tx, session.TextMeasurer);
            tx.Commit();
        }
        // The context is rebuilt after commit so the reported area reflects the lot just written.
        var ctx2 = ReurbContext.Of(doc);
        var node = LotToJson(ctx2, ReurbStore.LotOf(made), true);
        node["message"] = $"{ReurbStore.LotTitle(quadra, number)} registrado com {LotGeometry.SquareMeters(ctx2.LotArea(ReurbStore.LotOf(made)))}.";
        return Task.FromResult(ToolOutcome.Json(node));
    }

    /// <summary>
    /// Applies a required "data" patch to a clone of the target lot's data and writes it in one
    /// transaction; a missing patch throws before anything changes.
    /// </summary>
    private static Task<ToolOutcome> UpdateLot(ToolContext ctx)
    {
        var doc = ctx.Document;
        var lot = ResolveTargetLot(ctx);
        var data = lot.Data.Clone();
        var patch = ctx.Args.Raw["data"] as JsonObject ?? throw new ToolArgumentException("Informe \"data\" com os campos a alterar.");
        ApplyLotArgs(data, patch);
        using (var tx = doc.StartTransaction(ctx.UndoName))
        {
            ReurbStore.Write(tx, lot.Polyline, data);
            tx.Commit();
        }
        var node = LotToJson(ReurbContext.Of(doc), ReurbStore.LotOf(lot.Polyline), true);
        node["message"] = $"{lot.Title} atualizado.";
        return Task.FromResult(ToolOutcome.Json(node));
    }

    /// <summary>
    /// Any of handle, point or number selects a single lot; otherwise all lots are listed in order,
    /// filtered by quadra key when a quadra is given.
    /// </summary>
    private static Task<ToolOutcome> ListLots(ToolContext ctx)
    {
        var context = ReurbContext.Of(ctx.Document);
        var args = ctx.Args;
        ReurbLot? target = args.Has("handle") || args.Has("point") || args.Has("number") ? ResolveTargetLot(ctx) : null;
        var quadra = args.OptionalString("quadra")?.Trim();
        var list = target == null
            ? context.Ordered().Where(l => string.IsNullOrEmpty(quadra) || ReurbQuadras.Key(l.Quadra) == ReurbQuadras.Key(ReurbQuadras.Resolve(ctx.Document, quadra))).ToList()
            : new List<ReurbLot> { target };
        // The count reports the full list, but only up to max entries are serialized. With 80 lots
        // and no max_lots, count is 80 and 60 lots are returned; the limit is clamped to 1–500.
        var max = Math.Clamp(args.Int("max_lots", 60), 1, 500);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["count"] = list.Count,
            ["lots"] = new JsonArray(list.Take(max).Select(l => (JsonNode)LotToJson(context, l, false)).ToArray()),
        }) with { Summary = ReurbText.Lots(list.Count) });
    }

    /// <summary>
    /// Serializes a lot; the per-side geometry is included only when sides is true. An empty
    /// FrontOrigin is reported as AutoNear.
    /// </summary>
    private static JsonObject LotToJson(ReurbContext context, ReurbLot lot, bool sides)
    {
        var node = new JsonObject
        {
            ["handle"] = FormatHandle(lot.Polyline.Handle),
            ["quadra"] = lot.Quadra,
            ["number"] = lot.Number,
            ["area_m2"] = Math.Round(context.LotArea(lot), 2),
            ["use"] = lot.Data.Use,
            ["modality"] = lot.Data.Modality,
            ["real_right"] = lot.Data.RealRight,
            ["real_right_other"] = lot.Data.RealRightOther,
            ["rights"] = ReurbLists.RealRightText(lot.Data),
            ["front"] = lot.Data.FrontOrigin is { Length: > 0 } origin ? origin : ReurbFrontOrigin.AutoNear,
            ["address"] = lot.Data.Address(),
            ["registration"] = lot.Data.Registration,
            ["occupants"] = lot.Data.Occupants,
            ["built_m2"] = Math.Round(context.BuiltArea(lot), 2),
        };
        if (sides)
            node["sides"] = new JsonArray(context.Sides(lot).Select(s => (JsonNode)new JsonObject
            {
                // Side indexes are reported from 1, while s.Index starts at 0.
                ["index"] = s.Index + 1,
                ["front"] = s.Street,
                ["length_m"] = Math.Round(s.Edge.Length, 3),
                ["bearing"] = JalteTia.Assistant.Engineering.GeoPerimeter.Bearing(s.Edge.Start, s.Edge.End),
                ["from"] = Schemas.JsonExtensions.ToJsonArray(s.Edge.Start),
                ["to"] = Schemas.JsonExtensions.ToJsonArray(s.Edge.End),
            }).ToArray());
        return node;
    }

    /// <summary>
    /// Creates or updates a registration outline from a handle or a point and returns its data with
    /// its area and its overlap area.
    /// </summary>
    private static Task<ToolOutcome> RecordRegistration(ToolContext ctx)
    {
        var doc = ctx.Document;
        var args = ctx.Args;
        Polyline? target;
        LotOutline outline;
        if (args.Has("handle"))
        {
            target = FindEntityByHandle(ctx, "handle") as Polyline;
            var outline0 = target == null ? null : LotOutline.FromPolyline(target, 0.01);
            if (outline0 == null) throw new ToolArgumentException("handle inválido. Informe o identificador de uma polilinha fechada existente.");
            outline = outline0;
        }
        else if (args.OptionalPoint("point") is { } point)
        {
            var resolved = FindBoundaryLot(doc, point, true);
            outline = resolved.Outline;
            target = resolved.Source;
        }
        else
        {
            throw new ToolArgumentException("Informe \"point\" (ponto dentro da matrícula) ou \"handle\" (polilinha).");
        }
        // A polyline that already belongs to the nucleus, a lot or a registration is not rejected.
        // Target becomes null, and MarkRegistration receives only the outline.
        if (target != null)
        {
            var nucleus = ReurbStore.Nucleus(doc);
            if (ReferenceEquals(nucleus?.Item1, target)
                || target.GetAppData(ReurbStore.RegistrationRecord) != null
                || target.GetAppData(ReurbStore.LotRecord) != null
                || LotRecord.Of(target) != null
                || target.GetAppData(ReurbStore.RegistrationRecord) != null) target = null;
        }
        var old = target == null ? null : ReurbJson.Parse<ReurbRegistrationData>(target.GetAppData(ReurbStore.RegistrationRecord));
        var raw = ctx.Args.Raw["data"] as JsonObject ?? new JsonObject();
        // Only five keys are accepted in data, and the first unknown key is reported by name.
        var clash = raw.Select(p => p.Key).FirstOrDefault(k => !new[] { "registration", "office", "cns", "owner", "source" }.Contains(k));
        if (clash != null) throw new ToolArgumentException("Campo desconhecido" + " \"" + clash + "\" " + "em data. Use os nomes catalogados da matrícula.");
        var patch = new ToolArgs(raw);
        // Each field falls back from the trimmed argument to the earlier record, then to a
        // default. An empty registration number is rejected.
        var registration = patch.OptionalString("registration")?.Trim() ?? old?.Registration ?? string.Empty;
        if (registration.Length == 0) throw new ToolArgumentException("Informe a matrícula (\"registration\").");
        // Source defaults to the first catalogued entry and must match one of the catalogue keys
        // exactly.
        var source = patch.OptionalString("source")?.Trim() ?? old?.Source ?? ReurbLists.RegistrationSources[0].Key;
        if (ReurbLists.RegistrationSources.All(s => s.Key != source))
            throw new ToolArgumentException("source inválida. Valores aceitos:" + " " + string.Join(", ", ReurbLists.RegistrationSources.Select(s => s.Key)) + ".");
        var data = new ReurbRegistrationData
        {
            Registration = registration,
            Office = patch.OptionalString("office")?.Trim() ?? old?.Office ?? string.Empty,
            Cns = patch.OptionalString("cns")?.Trim() ?? old?.Cns ?? string.Empty,
            Owner = patch.OptionalString("owner")?.Trim() ?? old?.Owner ?? string.Empty,
            Source = source,
        };
        Polyline written;
        using (var tx = doc.StartTransaction(ctx.UndoName))
        {
            // Failures from MarkRegistration become argument errors. The transaction is then
            // disposed without Commit.
            try { written = ReurbOps.MarkRegistration(doc, tx, outline, target, data); }
            catch (InvalidOperationException ex) { throw new ToolArgumentException(ex.Message); }
            tx.Commit();
        }
        var context = ReurbContext.Of(doc);
        // The new context is read after commit; hit may be null, and then the overlap is reported
        // as 0 and left out of the message unless positive.
        var mark = context.Registrations.First(m => m.Polyline == written);
        var hit = context.RegistrationHits().FirstOrDefault(h => h.Registration.Polyline == written);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["handle"] = FormatHandle(written.Handle),
            ["registration"] = data.Registration,
            ["office"] = data.Office,
            ["cns"] = data.Cns,
            ["owner"] = data.Owner,
            ["source"] = data.Source,
            ["area_m2"] = Math.Round(context.Outline(mark) is { } area ? context.SquareMeters(area.Area) : 0, 2),
            ["hit_m2"] = Math.Round(hit?.HitArea ?? 0, 2),
            ["layer"] = written.Layer.Name,
            ["message"] = mark.Title + " " + LotGeometry.SquareMeters(context.Outline(mark) is { } outlineMark ? context.SquareMeters(outlineMark.Area) : 0)
                + (hit is { HitArea: > 0 } ? ", " + LotGeometry.SquareMeters(hit.HitArea) : string.Empty) + ".",
        }));
    }
}
