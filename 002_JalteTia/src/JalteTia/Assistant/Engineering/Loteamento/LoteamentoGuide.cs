/*
 * Builds the subdivision checklist from the drawing and from LoteamentoStore without changing
 * either. Guide gathers counts, the configured parameters, the boundary polyline and an area
 * report, and derives eight fixed-position steps. NextStep then picks the first step that is
 * pending, or flagged for steps 3 and 6, and returns its text, button and command.
 * CountUnfrontedEdges measures how much of each boundary edge is touched by labeled lot outlines
 * and asks LotSides whether a street faces it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>Um passo da lista de verificação da aba — ⚪ pendente · ✅ feito · ⚠️ feito, com atenção.</summary>
public sealed record LoteamentoStep(bool Done, string Note, bool Warning);

/// <summary>A lista inteira de um loteamento, mais o «próximo passo» materializado (texto + botão + comando).</summary>
public sealed record LoteamentoGuide(IReadOnlyList<LoteamentoStep> Steps, string NextText, string NextButton, string NextCommand);

/// <summary>
/// A LEITURA do loteamento: que etapas estão feitas, o que falta e qual é o próximo passo — derivado do desenho e da base de dados, sem o usuário
/// precisar lembrar nada. Puro, leitura pura.
/// </summary>
public static class LoteamentoScene
{
    /// <summary>
    /// Formatting culture used only for the green-area percentage shown in step 3.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.kc());

    /// <summary>A lista de passos + o próximo passo concreto (texto, o botão a clicar e o comando correspondente).</summary>
    public static LoteamentoGuide Guide(Document? d)
    {
        // With no document, every one of the eight steps is pending with an empty note, and the
        // guide has text but no button or command.
        if (d is null) return new LoteamentoGuide(Enumerable.Repeat(new LoteamentoStep(false, string.Empty, false), 8).ToList(), Localization.StringTable.CmW(), string.Empty, string.Empty);

        Subdivision2.PlanningParameters? cfg = Subdivision2.BlockSubdivisionTool.ReadLotParameters(d);
        Polyline? gleba = LoteamentoStore.Gleba(d);
        int lotes = LoteamentoStore.LotCount(d), quadras = LoteamentoStore.QuadraCount(d), comNumero = LoteamentoStore.LabeledLots(d);
        int aLote = System.Linq.Enumerable.Count(d.ModelSpace.Entities, static e => e.Layer.Name.Equals(Localization.StringTable.abT(), System.StringComparison.OrdinalIgnoreCase));
        // Subdivision counts as done when blocks exist, or when entities sit on the layer counted
        // in aLote and lots also exist; entities on that layer alone are not enough.
        bool temSub = quadras > 0 || (aLote > 0 && lotes > 0);
        // Any saved parameters, lots or subdivision marks the subdivision as started, even if the
        // earlier steps are incomplete.
        bool iniciado = cfg is not null || lotes > 0 || temSub;

        JsonObject? rel = null;
        if (gleba is not null)
        {
            // A failing report is swallowed, so both percentages below fall back to 0.
            try { rel = Subdivision2.BlockSubdivisionTool.BuildReport(d, gleba); } catch { rel = null; }
        }
        double verdePct = LoteamentoScene.ReadPercentage(Localization.StringTable.aOz(), ref rel), instPct = LoteamentoScene.ReadPercentage(Localization.StringTable.aoA(), ref rel);
        double verdeMin = cfg?.GreenMinPct ?? 0, instMin = cfg?.InstitutionalMinPct ?? 0;
        // A minimum of 0 never flags a shortfall. The 1e-6 tolerance keeps rounding noise from
        // flagging a shortfall: a minimum of 10 and a measured 9.9999995 passes, while 8 is short.
        bool verdeShort = verdeMin > 0 && verdePct + 1e-6 < verdeMin, instShort = instMin > 0 && instPct + 1e-6 < instMin;

        // Edge checking runs only when both a boundary and lots exist; otherwise it reports 0
        // unfronted edges.
        int lotSemCerca = (gleba is not null && lotes > 0) ? LoteamentoScene.CountUnfrontedEdges(d, gleba) : 0;

        string muni = cfg is not null ? (cfg.Municipality.Length > 0 ? cfg.Municipality : Localization.StringTable.Cmx()) : (iniciado ? Localization.StringTable.CmX() : Localization.StringTable.Cmw());
        string linhaSub = temSub ? (quadras > 0 ? quadras + Localization.StringTable.CMC() : aLote + Localization.StringTable.CmY()) : Localization.StringTable.Cmy();
        bool linhaVerificar = temSub && !verdeShort && !instShort;

        // NextStep reads these entries by index 0–7, so adding, removing or reordering entries
        // shifts which action is suggested.
        var steps = new System.Collections.Generic.List<LoteamentoStep>
        {
            new LoteamentoStep(iniciado, muni, false),
            new LoteamentoStep(gleba is not null, gleba is not null ? Localization.StringTable.agQ() : Localization.StringTable.CmZ(), false),
            new LoteamentoStep(temSub, linhaSub, false),
            new LoteamentoStep(linhaVerificar, !temSub ? string.Empty : (verdeShort || instShort) ? Localization.StringTable.CNA() : (rel is not null ? verdePct.ToString(Localization.StringTable.bfI(), Culture) + Localization.StringTable.Cmz() : string.Empty), temSub && (verdeShort || instShort)),
            new LoteamentoStep(lotes > 0, lotes == 0 ? Localization.StringTable.CNa() : lotes + Localization.StringTable.aaW(), false),
            new LoteamentoStep(comNumero >= lotes && lotes > 0, lotes == 0 ? string.Empty : (comNumero >= lotes ? Localization.StringTable.CNB() : comNumero + Localization.StringTable.GetString916() + lotes), comNumero < lotes && lotes > 0),
            new LoteamentoStep(lotSemCerca == 0 && lotes > 0, lotSemCerca > 0 ? Localization.StringTable.anG() + lotSemCerca : (lotes == 0 ? string.Empty : Localization.StringTable.CNB()), lotSemCerca > 0),
            new LoteamentoStep(lotes > 0 && gleba is not null, lotes == 0 ? string.Empty : Localization.StringTable.CNb(), false),
        };

        var (next, btn, cmd) = NextStep(steps);
        return new LoteamentoGuide(steps, next, btn, cmd);
    }

    /// <summary>O primeiro passo pendente (ou com atenção): texto, o botão onde ele clicaria e o comando correspondente.</summary>
    private static (string next, string button, string command) NextStep(IReadOnlyList<LoteamentoStep> s)
    {
        if (!s[0].Done) return (Localization.StringTable.CNC(), Localization.StringTable.CNc(), Localization.StringTable.CND());
        if (!s[1].Done) return (Localization.StringTable.CNd(), Localization.StringTable.CNE(), Localization.StringTable.CNe());
        if (!s[2].Done) return (Localization.StringTable.CNF(), Localization.StringTable.CMg(), Localization.StringTable.CNf());
        // Step 3 is revisited while its warning is set, so a green or institutional shortfall
        // keeps it as the next step even after subdivision is done.
        if (!s[3].Done || s[3].Warning) return (Localization.StringTable.CNG(), Localization.StringTable.bvw(), Localization.StringTable.CNg());
        if (!s[4].Done) return (Localization.StringTable.CNH(), Localization.StringTable.CNh(), Localization.StringTable.CNI());
        if (!s[5].Done) return (Localization.StringTable.CNi(), Localization.StringTable.CNJ(), Localization.StringTable.CNj());
        // Step 6 likewise stays the next step while any boundary edge is unfronted.
        if (!s[6].Done || s[6].Warning) return (Localization.StringTable.CNK(), Localization.StringTable.ResolveText10775(), Localization.StringTable.CNk());
        if (!s[7].Done) return (Localization.StringTable.CNL(), Localization.StringTable.awB(), Localization.StringTable.CNl());
        // Reached only when all eight steps are done with no warnings on steps 3 or 6.
        return (Localization.StringTable.CNM(), Localization.StringTable.CNm(), Localization.StringTable.CNN());
    }

    /// <summary>Quantas arestas do perímetro da gleba (margem 0,01 m) ficam quase sem lote encostado e sem rua de frente.</summary>
    internal static int CountUnfrontedEdges(Document d, Polyline gleba)
    {
        var ruas = LotStreets.Collect(d);
        var com = LotLabeling.Labeled(d).ToList();
        // A boundary that LotOutline cannot build yields 0, which Guide shows as no problem.
        LotOutline? perimetro = LotOutline.FromPolyline(gleba, 0.01);
        if (perimetro is null) return 0;
        LotOutline ccw = perimetro.Clockwise();
        // Lot outlines that fail to build are dropped by OfType. Both the lot outlines and the
        // boundary are passed through Clockwise so that their edges are compared in the same
        // orientation.
        var outlines = com.Select(static x => LotOutline.FromPolyline(x.Item1, 0.01)).OfType<LotOutline>().Select(static o => o.Clockwise()).ToList();
        int sem = 0;
        foreach (LotEdge e in ccw.Edges())
        {
            // Overlap is summed over every edge of every lot, so several lots sharing one boundary
            // edge add up their contact lengths.
            double sobre = outlines.Sum(o => o.Edges().Sum(oe => LotSides.Overlap(e, oe)));
            // The street search, within 20, runs only when lots cover under 90% of the edge.
            string? streetFacing = sobre < e.Length * 0.9 ? LotSides.StreetFacing(e, ruas, outlines, 20) : null;
            // An edge counts only below 30% coverage and with no street. For a 100 m edge with 25
            // m covered, it counts unless a street is found. With 50 m covered, it never counts,
            // and with 95 m covered, the street search is skipped.
            if (sobre < e.Length * 0.3 && streetFacing is null) sem++;
        }
        // Returns the number of boundary edges, not lots, despite how the result is named in
        // Guide.
        return sem;
    }

    /// <summary>A percentagem guardada no relatório pelo código de área, lida com segurança (0 se o campo falta).</summary>
    private static double ReadPercentage(string codigo, ref JsonObject? rel)
        => rel is not null && rel[codigo] is JsonValue v && v.TryGetValue<double>(out double x) ? x : 0;
}
