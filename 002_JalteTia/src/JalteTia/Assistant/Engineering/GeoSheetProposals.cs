/*
 * Builds a short, ranked list of sheet-layout proposals for one document. Each proposal is a
 * GeoSheetPlan that GeoSheet.Plan produces from a variant of a baseline set of options. Build
 * plans the automatic baseline first and derives the other variants from its format, orientation,
 * scale and tables; a local TryAdd rejects failed or duplicate plans and records why each key was
 * skipped. Order then flags one proposal as recommended and moves it to the front. Slack, FreeArea
 * and FitText measure how tightly the drawing sits on the first sheet, Contents, Alerts and ToJson
 * turn a proposal into text and JSON, and PrecheckItems gathers warnings to show before a sheet is
 * built.
 */
using System.Linq;
using System.Text.Json.Nodes;
using JalteTia.Core.Model;
using JalteTia.Editor;
using GeoSheetProposalsFmt = Localization.StringTable;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Propostas concretas de pranchas para o MESMO terreno. A primeira da lista é a recomendada.
/// </summary>
public static class GeoSheetProposals
{
    public const string AutoId = "automatica";
    public const string RoomyId = "folgada";
    public const string EconomyId = "economica";
    public const string A4Id = "a4";
    public const string OrientationId = "orientacao";
    public const string SheetTwoId = "folha02";

    /// <summary>Número máximo de propostas.</summary>
    public const int Max = 5;

    /// <summary>A partir desta folga o texto sugere a próxima escala.</summary>
    public const double WideSlack = 0.45;

    /// <summary>Abaixo disto o mapeamento fica <b>apertado</b>.</summary>
    public const double TightSlack = 0.03;

    public const string SmallestFormat = "A3";

    /// <summary>Passos de progresso do produtor de propostas.</summary>
    public const int Attempts = 7;

    /// <summary>Monta o conjunto de propostas; a primeira é a recomendada.</summary>
    public static IReadOnlyList<GeoSheetProposal> Build(
        EditorSession s,
        GeoSheetOptions? start = null) => Build(s, start, null);

    /// <summary>
    /// Monta o conjunto de propostas. <paramref name="missing"/> recebe, por chave, o motivo
    /// de cada proposta que ficou de fora.
    /// </summary>
    public static IReadOnlyList<GeoSheetProposal> Build(
        EditorSession s,
        GeoSheetOptions? start,
        IDictionary<string, string>? missing) => Build(s, start, missing, null, System.Threading.CancellationToken.None);

    /// <summary>Monta o conjunto de propostas, relatando o progresso e aceitando cancelamento.</summary>
    public static IReadOnlyList<GeoSheetProposal> Build(
        EditorSession s,
        GeoSheetOptions? start,
        IDictionary<string, string>? missing,
        IProgress<WorkProgress>? progress,
        System.Threading.CancellationToken cancel)
    {
        var doc = s.Document;
        int step = 0;

        // TryAdd keeps the first reason given for a key, so a later reason for the same key never
        // overwrites it, and a null dictionary simply discards reasons.
        void Missing(string key, string reason) => missing?.TryAdd(key, reason);

        // Without caller options the baseline starts from a default format with every other
        // setting empty or zero.
        var recommendedStart = start ?? new GeoSheetOptions(GeoSheetProposalsFmt.Xk(), null, 0, 0, 0, null, null);
        // The caller's remaining settings (tables, info, stamp model and so on) are kept, but
        // format, orientation, scale, details, positions and table separation are cleared so the
        // first plan is chosen automatically; each variant below is built from this cleared copy,
        // not from the caller's choices.
        var options = recommendedStart with
        {
            Format = GeoSheetProposalsFmt.Xk(),
            Landscape = null,
            Scale = 0, Details = null, Positions = null, TablesApart = false,
        };
        // The stamp model saved in the perimeter settings, or null when the document has no
        // perimeter; it is used to resolve stamp model ids below.
        var stampModel = GeoPerimeter.Read(doc)?.Settings.StampModel;
        var proposals = new List<GeoSheetProposal>();

        // Tries one variant and reports whether it joined the list; every refusal is written to
        // the missing dictionary under the variant's key, and cancellation is checked before any
        // planning work.
        bool TryAdd(string key, string title, GeoSheetOptions o,
            Func<GeoSheetPlan, string?>? reject = null)
        {
            cancel.ThrowIfCancellationRequested();
            // Each call advances the shared step counter against Attempts, whether or not the
            // variant is accepted.
            if (progress is not null) progress.Report(new(GeoSheetProposalsFmt.cup(), step++, Attempts));
            // Capacity is Max for the Bsw-keyed variant and Max - 1 for any other, so one slot
            // stays free for that last variant; with Max = 5, a fifth proposal can only be the Bsw
            // one.
            if (proposals.Count >= (key == GeoSheetProposalsFmt.Bsw() ? GeoSheetProposals.Max : GeoSheetProposals.Max - 1))
            {
                Missing(key, $"{GeoSheetProposalsFmt.cuQ()}{GeoSheetProposals.Max}{GeoSheetProposalsFmt.cuq()}");
                return false;
            }
            GeoSheetPlan plan;
            // Only InvalidOperationException and ArgumentException from the planner are treated as
            // a rejected variant; any other exception propagates out of Build.
            try { plan = GeoSheet.Plan(s, o); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException)
            {
                Missing(key, e.Message);
                return false;
            }
            // The optional reject callback inspects the finished plan and returns a reason to drop
            // it, or null to accept it.
            var rejected = reject?.Invoke(plan);
            if (rejected is not null) { Missing(key, rejected); return false; }

            // A plan that matches an earlier one on the fields compared by Same is dropped, and
            // the reason names the earlier proposal's title.
            var prior = proposals.FirstOrDefault(p => Same(p.Plan, plan));
            if (prior is not null)
            {
                Missing(key, GeoSheetProposalsFmt.cuR() + prior.Title + GeoSheetProposalsFmt.GetString103());
                return false;
            }
            // A stamp model is looked up only when the plan's stamp model has a non-empty compact
            // id; otherwise StampWarning receives null.
            var model = plan.StampModel.Compact is { Length: > 0 } id ? GeoStampModels.Find(id, stampModel) : null;
            // StampProblem is set only when the plan reports a stamp fit that does not fit.
            proposals.Add(new(key, title, o, plan)
            {
                StampProblem = plan.StampFit is { Fits: false } f ? GeoSheet.StampWarning(plan.SheetStamp, f, model) : null,
            });
            return true;
        }

        // The baseline proposal; its plan is the reference that every later variant is compared
        // with.
        TryAdd(GeoSheetProposalsFmt.Bso(), GeoSheetProposalsFmt.BsP(), options);
        // If the baseline itself fails there is nothing to derive from, so an empty list is
        // returned and the failure reason stays in the missing dictionary.
        if (proposals.Count == 0) return proposals;
        var referencePlan = proposals[0].Plan;
        var series = AbntSheet.Series.ToList();
        // Position of the reference format in the standard series, or -1 for a format outside it,
        // which disables both the next-format and previous-format variants.
        var indexSheet = series.FindIndex(f => f.Name == referencePlan.Format.Name);
        var primary = series.FindIndex(f => f.Name == GeoSheetProposalsFmt.BOU());
        // The separate-tables variant keeps the reference format and orientation and is kept only
        // if its scale number is smaller than the reference's; for example, reference 1:2000 and
        // variant 1:2000 is rejected, while 1:1000 is accepted.
        if (options.Tables && referencePlan.Tables.Count > 0)
        {
            TryAdd(
                GeoSheetProposalsFmt.Bsp(),
                GeoSheetProposalsFmt.BsQ(),
                options with { TablesApart = true, Format = referencePlan.Format.Name, Landscape = referencePlan.Landscape },
                plan => plan.Scale >= referencePlan.Scale ? GeoSheetProposalsFmt.cur() : null);
        } else Missing(
            GeoSheetProposalsFmt.Bsp(),
            options.Tables ? GeoSheetProposalsFmt.BsR() : GeoSheetProposalsFmt.Bsq());
        // Uses the next entry of the series in the reference orientation, when the reference is
        // not already the last entry.
        if (indexSheet >= 0 && indexSheet + 1 < series.Count)
            TryAdd(GeoSheetProposalsFmt.Bsr(), GeoSheetProposalsFmt.BsS(), options with
            {
                Format = series[indexSheet + 1].Name,
                Landscape = referencePlan.Landscape,
            });
        else Missing(
            GeoSheetProposalsFmt.Bsr(),
            GeoSheetProposalsFmt.Bss() + referencePlan.Format.Name + GeoSheetProposalsFmt.BsT());
        // Uses the previous entry of the series, letting the planner pick the orientation, only
        // when the reference sits after the BOU() format in the series.
        if (indexSheet > primary)
            TryAdd(GeoSheetProposalsFmt.Bst(), GeoSheetProposalsFmt.BsU(), options with { Format = series[indexSheet - 1].Name });
        else Missing(GeoSheetProposalsFmt.Bst(), GeoSheetProposalsFmt.Bsu());
        // An orientation flip of the same format is tried only while fewer than three proposals
        // exist and the format is a standard one.
        if (proposals.Count < 3 && !referencePlan.Format.IsCustom)
            TryAdd(
                GeoSheetProposalsFmt.ev(),
                referencePlan.Landscape ? GeoSheetProposalsFmt.Bsv() : GeoSheetProposalsFmt.BsV(),
                options with { Format = referencePlan.Format.Name, Landscape = !referencePlan.Landscape });
        // This variant forces the BOt() format and is skipped when the reference already uses it.
        if (referencePlan.Format.Name != GeoSheetProposalsFmt.BOt())
        {
            var stampId = options.StampModel;
            // An explicit stamp model in the options is matched first; otherwise the document's
            // saved model is resolved.
            var model = stampId is not null ? GeoStampModels.Match(stampId, stampModel) : GeoStampModels.Resolve(stampModel);
            // Falls back to the Bjr() id when the resolved model has no compact form.
            var id = model?.Compact is { Length: > 0 } ? model.Id : GeoSheetProposalsFmt.Bjr();
            var phrase = model?.Compact is { Length: > 0 } compact ? compact : GeoSheetProposalsFmt.Bjr();
            var phrased = GeoStampModels.Find(phrase, stampModel)?.Name ?? GeoSheetProposalsFmt.BsW();
            // The variant is rejected when its density is not readable at the minimum gap or its
            // stamp does not fit, so it is only offered when both checks pass.
            TryAdd(
                GeoSheetProposalsFmt.Bsw(),
                GeoSheetProposalsFmt.BsX() + phrased + GeoSheetProposalsFmt.Bsx(),
                options with { Format = GeoSheetProposalsFmt.BOt(), StampModel = id },
                plan => plan.Density?.Readable(GeoSheetDensities.MinGapMm) == false
                    ? GeoSheetProposalsFmt.cuO()
                    : plan.StampFit is { Fits: false } ? GeoSheetProposalsFmt.cun() : null);
        }

        // Order reorders the list and sets the recommended flag and its reason on the first entry.
        return Order(proposals);
    }

    /// <summary>Registro da proposta pelo id, pelo título ou pela palavra da recomendada.</summary>
    public static GeoSheetProposal? Find(IReadOnlyList<GeoSheetProposal> proposals, string? id) =>
        id is null ? null
            : proposals.FirstOrDefault(p => string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? proposals.FirstOrDefault(p => string.Equals(p.Title, id.Trim(), StringComparison.CurrentCultureIgnoreCase))
              ?? (string.Equals(id.Trim(), GeoSheetProposalsFmt.Pp(), StringComparison.OrdinalIgnoreCase)
                  ? proposals.FirstOrDefault(p => p.Recommended) : null);

    /// <summary>Avisos <b>antes</b> de montar a prancha, como texto.</summary>
    public static List<string> Precheck(EditorSession s, GeoSheetPlan? plan) =>
        PrecheckItems(s, plan).Select(m => m.Detail).ToList();

    /// <summary>
    /// Os mesmos avisos, com endereço. O texto é <see cref="GeoPrecheckItem.Detail"/>.
    /// </summary>
    public static List<GeoPrecheckItem> PrecheckItems(EditorSession s, GeoSheetPlan? plan)
    {
        var doc = s.Document;
        // Without any gleba the other checks are skipped and one blocking item is returned alone.
        if (GeoGlebas.All(doc).Count == 0)
            return [new GeoPrecheckItem(GeoSheetProposalsFmt.GetString39(), GeoSheetProposalsFmt.aZx(), GeoSheetProposalsFmt.BsY(), GeoSheetProposalsFmt.Bsy(), GeoSheetProposalsFmt.Gi())];
        var state = GeoPerimeter.Read(doc);
        // Only non-Ok results of four perimeter check keys are kept, each mapped to an area label,
        // a severity (warnings stay warnings, anything else uses the BsY() severity) and an
        // action.
        var items = GeoPerimeter.Check(doc).Items
            .Where(g => g.Status != GeoCheckStatus.Ok
                && (g.Key == GeoSheetProposalsFmt.GetString39() || g.Key == GeoSheetProposalsFmt.lx() || g.Key == GeoSheetProposalsFmt.Blo() || g.Key == GeoSheetProposalsFmt.sJ()))
            .Select(g => new GeoPrecheckItem(
                g.Key,
                g.Key == GeoSheetProposalsFmt.GetString39() ? GeoSheetProposalsFmt.aZx()
                    : g.Key == GeoSheetProposalsFmt.lx() ? GeoSheetProposalsFmt.ResolveText10775()
                    : g.Key == GeoSheetProposalsFmt.Blo() ? GeoSheetProposalsFmt.cuS()
                    : GeoSheetProposalsFmt.cus(),
                g.Status == GeoCheckStatus.Warning ? GeoSheetProposalsFmt.aEU() : GeoSheetProposalsFmt.BsY(),
                g.Text,
                g.Key == GeoSheetProposalsFmt.GetString39() ? GeoSheetProposalsFmt.Gi() : g.Key == GeoSheetProposalsFmt.sJ() ? GeoSheetProposalsFmt.gf() : GeoSheetProposalsFmt.Gk())
            { Vertices = g.Vertices, Target = g.Key == GeoSheetProposalsFmt.Blo() && state is not null && g.Vertices.Count > 0 && g.Vertices[0] < state.Sides.Count ? state.Sides[g.Vertices[0]].Name : null })
            .ToList();
        // Missing property data adds one item listing every missing field's label and targets the
        // first missing field.
        var dataGaps = GeoPropertyData.Missing(doc);
        if (dataGaps is { Count: > 0 })
            items.Add(new GeoPrecheckItem(
                GeoSheetProposalsFmt.BsZ(),
                GeoSheetProposalsFmt.auF(),
                GeoPropertyData.MissingText(dataGaps.Count).ToLowerInvariant(),
                GeoPropertyData.MissingText(dataGaps.Count) + GeoSheetProposalsFmt.aiq()
                    + string.Join(GeoSheetProposalsFmt.GetString205(), dataGaps.Select(d => d.Field.Label)) + GeoSheetProposalsFmt.Bsz(),
                GeoSheetProposalsFmt.Ge()) { Target = dataGaps[0].Field.Key });
        // Stamp checks need a plan, so with a null plan only the perimeter and data items are
        // returned.
        if (plan is null) return items;

        var stampGaps = GeoSheet.StampMissing(doc, plan);
        if (stampGaps is { Count: > 0 })
        {
            // Targets the first missing stamp entry that maps to a property-data field; when none
            // maps, the item uses the Gd() action instead of Ge().
            var targetHere = stampGaps
                .SelectMany(m => m.Missing)
                .Select(k => GeoPropertyData.OfMissing(k)?.Key)
                .OfType<string>()
                .FirstOrDefault();
            items.Add(new(
                GeoSheetProposalsFmt.Blr(),
                GeoSheetProposalsFmt.BTA(),
                $"{stampGaps.Count}{GeoSheetProposalsFmt.BTa()}",
                $"{GeoSheetProposalsFmt.BTB()}{stampGaps.Count}{GeoSheetProposalsFmt.Bls()}"
                    + string.Join(GeoSheetProposalsFmt.GetString205(), stampGaps.Select(m => m.Label))
                    + GeoSheetProposalsFmt.BTb(),
                targetHere is null ? GeoSheetProposalsFmt.Gd() : GeoSheetProposalsFmt.Ge()
            ) { Target = targetHere });
        }

        return items;
    }

    /// <summary>Fração da moldura ocupada pelo conteúdo da primeira folha (0 a 1).</summary>
    internal static double FillRatio(GeoSheetPlan plan)
    {
        // Adds the areas of the drawing, stamp, first-sheet tables, first-sheet blocks of a
        // non-default kind and all details, and divides by the frame area; overlapping boxes count
        // twice, so the result is capped at 1. Example: frame 100 by 100 = 10000, drawing 3000 and
        // stamp 2000 give 0.5.
        var frame = RectArea(plan.Frame);
        // A frame with no area returns 0 instead of dividing by zero.
        if (frame <= 0) return 0;
        var used = RectArea(plan.Drawing) + RectArea(plan.Stamp)
            + plan.Tables.Where(t => t.Sheet == 1).Sum(t => RectArea(t.Box))
            + plan.Blocks.Where(b => b.Sheet == 1 && b.Kind != default).Sum(b => RectArea(b.Box))
            + plan.Details.Sum(d => RectArea(d.Box));
        return Math.Min(1, used / frame);
    }

    /// <summary>Área livre para o desenho na primeira folha, descontados os quadros ao lado e abaixo.</summary>
    internal static JalteTia.Core.Geometry.Rect2d FreeArea(GeoSheetPlan plan)
    {
        // The free area starts from the scheme's left region when there is a scheme, otherwise
        // from the whole frame.
        var area = plan.Scheme?.Left ?? plan.Frame;
        var drawingBox = plan.Drawing;
        var boxes = plan.Tables.Where(t => t.Sheet == 1).Select(t => t.Box).ToList();
        // Tables lying wholly below the drawing raise the free area's bottom to 5 units above
        // their top edge; the 1e-6 tolerance accepts edges that touch.
        var bottom = boxes
            .Where(r => r.MaxY <= drawingBox.MinY + 1e-6)
            .Select(r => r.MaxY + 5)
            .DefaultIfEmpty(area.MinY)
            .Max();
        // Tables to the right of the drawing that reach above its bottom pull the right edge to 5
        // units left of their left side.
        var right = boxes
            .Where(r => r.MinX >= drawingBox.MaxX - 1e-6 && r.MaxY > drawingBox.MinY + 1e-6)
            .Select(r => r.MinX - 5)
            .DefaultIfEmpty(area.MaxX)
            .Min();
        // The result is widened where needed so it always contains the drawing's bottom and right
        // edges.
        return new JalteTia.Core.Geometry.Rect2d(area.MinX, Math.Min(bottom, drawingBox.MinY), Math.Max(right, drawingBox.MaxX), area.MaxY);
    }

    /// <summary>
    /// Two plans count as the same proposal when format, orientation, scale, number of details and
    /// stamp id all match; other differences, such as table separation, are ignored.
    /// </summary>
    static bool Same(GeoSheetPlan a, GeoSheetPlan b) =>
        a.Format.Name == b.Format.Name
        && a.Landscape == b.Landscape
        && a.Scale == b.Scale
        && a.Details.Count == b.Details.Count
        && a.SheetStamp.Id == b.SheetStamp.Id;

    static int Level(GeoSheetPlan p)
    {
        // Series position of the plan's format; a format outside the series ranks after every
        // series entry.
        var i = AbntSheet.Series.ToList().FindIndex(s => s.Name == p.Format.Name);
        return i < 0 ? AbntSheet.Series.Count : i;
    }

    static IReadOnlyList<GeoSheetProposal> Order(List<GeoSheetProposal> p)
    {
        if (p.Count == 0) return p;
        // Series position of the default format, used below to push formats earlier in the series
        // than the default toward the back.
        var smat = AbntSheet.Series.ToList().FindIndex(s => s.Name == GeoSheet.NormalizeDefaultFormat(GeoSheet.DefaultFormat));
        // Sort keys in priority order: the Bsw-keyed proposal last, then readable plans, no stamp
        // problem, fewer unplaced items, no lateral stamp in a non-column scheme, formats not
        // before the default, a single sheet, earlier series position, smaller scale number and
        // fewer details; ties keep list order.
        var best = p
            .OrderBy(q => q.Id == GeoSheetProposalsFmt.Bsw() ? 1 : 0)
            .ThenBy(q => q.Readable ? 0 : 1)
            .ThenBy(q => q.StampProblem is null ? 0 : 1)
            .ThenBy(q => q.Unplaced)
            .ThenBy(q => q.Plan.Scheme is { IsColumn: false } && GeoSheetSchemes.IsLateral(q.Plan.SheetStamp) ? 1 : 0)
            .ThenBy(q => Level(q.Plan) < smat ? 1 : 0)
            .ThenBy(q => q.Plan.Sheets > 1 ? 1 : 0)
            .ThenBy(q => Level(q.Plan))
            .ThenBy(q => q.Plan.Scale)
            .ThenBy(q => q.Plan.Details.Count)
            .First();
        // The record copy carries the recommended flag and the reason text; the original is left
        // unchanged.
        var recommended = best with { Recommended = true, Reason = Reason(best, p) };

        var list = new List<GeoSheetProposal> { recommended };
        // The original instance of the chosen proposal is excluded by reference, so every other
        // proposal keeps its relative order behind the recommended one.
        list.AddRange(p.Where(q => !ReferenceEquals(q, best)));
        return new System.Collections.ObjectModel.ReadOnlyCollection<GeoSheetProposal>(list);
    }

    static string Reason(GeoSheetProposal br, List<GeoSheetProposal> all)
    {
        // An unreadable recommendation gets one fixed reason instead of the composed text.
        if (!br.Readable) return GeoSheetProposalsFmt.BTP();
        var scale = GeoSheetProposalsFmt.lA() + ProjectScale.Format(br.Plan.Scale);
        // The stamp note is added whenever any proposal in the list, not just this one, has a
        // stamp problem.
        var stampNote = all.Any(o => o.StampProblem is not null)
            ? GeoSheetProposalsFmt.BTp() : string.Empty;
        var column = br.Plan.Scheme is { IsColumn: true }
            ? GeoSheetProposalsFmt.BTQ() : string.Empty;
        // The opening phrase differs depending on whether the format equals the normalized default
        // format; a column scheme appends the column text.
        var format = br.Plan.Format.Name == GeoSheet.NormalizeDefaultFormat(GeoSheet.DefaultFormat)
            ? GeoSheetProposalsFmt.BTR() + br.Plan.Format.Name + GeoSheetProposalsFmt.GetString922() + column
            : GeoSheetProposalsFmt.BTq() + br.Plan.Format.Name + GeoSheetProposalsFmt.GetString922() + column;
        // Leader lines are mentioned only when the density reports at least one, with singular
        // wording for exactly one.
        var leaders = br.Plan.Density is { Leaders: > 0 } ld
            ? (ld.Leaders == 1 ? GeoSheetProposalsFmt.BTS() : GeoSheetProposalsFmt.GetString208() + ld.Leaders + GeoSheetProposalsFmt.BTr())
            : string.Empty;
        var body = br.Plan.Sheets != 1
            ? format + GeoSheetProposalsFmt.BTT() + scale + GeoSheetProposalsFmt.BTt() + stampNote + leaders
            : format + GeoSheetProposalsFmt.BTU() + scale + GeoSheetProposalsFmt.GetString922() + stampNote + leaders;
        // The reason always begins with the fit text of the recommended plan.
        return FitText(br.Plan) + GeoSheetProposalsFmt.BTs() + body;
    }

    internal static double RectArea(JalteTia.Core.Geometry.Rect2d r) =>
        Math.Max(0, r.Width) * Math.Max(0, r.Height);

    /// <summary>
    /// Folga do desenho dentro da área livre da primeira folha, de 0 a 1.
    /// </summary>
    public static double Slack(GeoSheetPlan plan)
    {
        var paper = FreeArea(plan);
        var dw = plan.Drawing;
        // Slack is 1 minus the larger of the width and height ratios of drawing to free area,
        // clamped to 0..1. Example: free 400 by 300 and drawing 300 by 150 give ratios 0.75 and
        // 0.5, so slack 0.25; any non-positive size gives 0.
        return (paper.Width <= 0 || paper.Height <= 0 || dw.Width <= 0 || dw.Height <= 0)
            ? 0
            : Math.Clamp(1 - Math.Max(dw.Width / paper.Width, dw.Height / paper.Height), 0, 1);
    }

    /// <summary>A resposta única da pergunta "cabe/aperta?": escala + mapeamento + próxima escala.</summary>
    public static string FitText(GeoSheetPlan plan)
    {
        var c = System.Globalization.CultureInfo.GetCultureInfo(GeoSheetProposalsFmt.kc());
        var head = plan.Format.Describe(plan.Landscape) + GeoSheetProposalsFmt.BTC() + ProjectScale.Format(plan.Scale);
        // An overflowing plan reports the overflow and skips the slack figures.
        if (plan.Overflow) return head + GeoSheetProposalsFmt.BTc();
        var slack = Slack(plan);
        // The percentage is formatted with the kc() culture, while ToJson formats it with the
        // invariant culture.
        var percent = (slack * 100).ToString(GeoSheetProposalsFmt.GetString17(), c) + GeoSheetProposalsFmt.BTD();
        var tail = head + GeoSheetProposalsFmt.BTd() + percent + GeoSheetProposalsFmt.BTE()
            + (slack < TightSlack ? GeoSheetProposalsFmt.BTe() : string.Empty);
        if (slack >= WideSlack)
        {
            // The next larger scale is the biggest listed scale number below the current one; for
            // example, scales 500, 1000 and 2000 with the plan at 2000 give 1000, and with none
            // smaller the text says no larger scale exists.
            var larger = GeoSheet.Scales.Where(s => s < plan.Scale).DefaultIfEmpty(0).Max();
            tail += larger > 0 ? GeoSheetProposalsFmt.BTf() + ProjectScale.Format(larger) + GeoSheetProposalsFmt.BTG() : GeoSheetProposalsFmt.BTF();
        }

        return tail;
    }

    /// <summary>
    /// O conteúdo de cada folha da série: <b>quais blocos aparecem em cada prancha</b>.
    /// </summary>
    public static IReadOnlyList<string> Contents(GeoSheetPlan plan)
    {
        var lines = new List<string>();
        // At least one line is produced even when the plan reports zero sheets.
        for (int sheet = 1; sheet <= Math.Max(1, plan.Sheets); sheet++)
        {
            var bits = new List<string>();
            if (sheet == 1) bits.Add(GeoSheetProposalsFmt.BTg());
            // Counts distinct glebas whose tables sit on this sheet; on later sheets a suffix is
            // added when earlier sheets already held tables.
            var parcels = plan.Tables.Where(t => t.Sheet == sheet).Select(t => t.Gleba).Distinct().Count();
            if (parcels > 0) bits.Add((parcels == 1 ? GeoSheetProposalsFmt.BTh() : $"{parcels}{GeoSheetProposalsFmt.BTH()}") + (sheet > 1 && plan.Tables.Any(t => t.Sheet < sheet) ? GeoSheetProposalsFmt.BJz() : string.Empty));
            // The stamp label is listed on every sheet.
            bits.Add(GeoSheetProposalsFmt.Blr());
            // Block kinds are listed in GeoSheetBlocks.Kinds order, each once, when any block of
            // that kind is on this sheet.
            bits.AddRange(GeoSheetBlocks.Kinds.Where(k => plan.Blocks.Any(b => b.Kind == k && b.Sheet == sheet)).Select(BlockKindLabel));
            // Info and details are placed on the first sheet only.
            if (sheet == 1 && plan.Options.Info) bits.Add(GeoSheetProposalsFmt.BTI());
            if (sheet == 1 && plan.Details.Count > 0) bits.Add(plan.Details.Count == 1 ? GeoSheetProposalsFmt.BTJ() : $"{plan.Details.Count}{GeoSheetProposalsFmt.BTi()}");
            lines.Add($"{GeoSheetProposalsFmt.BTj()}{sheet.ToString(GeoSheetProposalsFmt.anU())}{GeoSheetProposalsFmt.GetString167()}{string.Join(GeoSheetProposalsFmt.GetString205(), bits)}");
        }

        return lines;
    }

    /// <summary>
    /// Os alertas de uma proposta: problema do carimbo, avisos do plano e, se ilegível,
    /// os problemas de densidade.
    /// </summary>
    public static IReadOnlyList<string> Alerts(GeoSheetProposal p)
    {
        var a = new List<string>();
        if (p.StampProblem is not null) a.Add(GeoSheetProposalsFmt.BTK() + p.StampProblem);
        // Plan warnings that already contain the stamp problem text are skipped to avoid repeating
        // it.
        a.AddRange(p.Plan.Warnings.Where(w => p.StampProblem is null || !w.Contains(p.StampProblem, StringComparison.Ordinal)));
        // For an unreadable plan, density problems are appended only when no alert so far contains
        // either of the two marker texts.
        if (!p.Readable && !a.Any(static w => w.Contains(GeoSheetProposalsFmt.cuo(), StringComparison.Ordinal) || w.Contains(GeoSheetProposalsFmt.cuP(), StringComparison.Ordinal)))
            a.Add(GeoSheetProposalsFmt.BTk() + (p.Plan.Density?.Problems(GeoSheetDensities.MinGapMm) ?? string.Empty));
        // Duplicate alert lines are removed, keeping the first occurrence.
        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(a.Distinct().ToList());
    }

    /// <summary>
    /// Recommended and its reason are null for other proposals, and details, alerts and notes are
    /// null when empty; percentages use the invariant culture with the aoF() suffix.
    /// </summary>
    public static JsonObject ToJson(GeoSheetProposal p) => new()
    {
        [GeoSheetProposalsFmt.lO()] = p.Id,
        [GeoSheetProposalsFmt.Qj()] = p.Title,
        [GeoSheetProposalsFmt.Pp()] = p.Recommended ? true : null,
        [GeoSheetProposalsFmt.nG()] = p.Recommended ? p.Reason : null,
        [GeoSheetProposalsFmt.BTL()] = p.Fit,
        [GeoSheetProposalsFmt.BTl()] = (p.Slack * 100).ToString(GeoSheetProposalsFmt.GetString17(), System.Globalization.CultureInfo.InvariantCulture)
            + GeoSheetProposalsFmt.aoF(),
        [GeoSheetProposalsFmt.BTM()] = new JsonArray(p.Contents.Select(c => (JsonNode)c).ToArray()),
        [GeoSheetProposalsFmt.aBN()] = p.Plan.Format.Describe(p.Plan.Landscape),
        [GeoSheetProposalsFmt.LZ()] = GeoSheetProposalsFmt.lA() + ProjectScale.Format(p.Plan.Scale),
        [GeoSheetProposalsFmt.aCN()] = p.Plan.Sheets,
        [GeoSheetProposalsFmt.BTm()] = (p.Occupancy * 100).ToString(GeoSheetProposalsFmt.GetString17(), System.Globalization.CultureInfo.InvariantCulture)
            + GeoSheetProposalsFmt.aoF(),
        [GeoSheetProposalsFmt.BTN()] = p.Unplaced,
        [GeoSheetProposalsFmt.BTn()] = p.SmallText,
        [GeoSheetProposalsFmt.Blr()] = p.Plan.SheetStamp.Name,
        [GeoSheetProposalsFmt.BTO()] = p.StampProblem,
        [GeoSheetProposalsFmt.mW()] = p.Plan.Details.Count > 0 ? GeoSheetDetails.Describe(p.Plan.Details) : null,
        [GeoSheetProposalsFmt.MN()] = p.Alerts.Count > 0 ? new JsonArray(p.Alerts.Select(w => (JsonNode)w).ToArray()) : null,
        [GeoSheetProposalsFmt.BTo()] = p.Plan.Notes.Count > 0 ? new JsonArray(p.Plan.Notes.Select(w => (JsonNode)w).ToArray()) : null,
    };

    // Nome de cada tipo de bloco no texto das propostas.
    internal static string BlockKindLabel(GeoBlockKind k) => k switch
    {
        GeoBlockKind.Malha => GeoSheetProposalsFmt.BqZ(),
        GeoBlockKind.Norte => GeoSheetProposalsFmt.BTu(),
        GeoBlockKind.Convencoes => GeoSheetProposalsFmt.BTV(),
        _ => GeoSheetProposalsFmt.BTv(),
    };
}
