/*
 * Converts the subdivision layout rules between a JSON document and this record, and checks them.
 * FromJson takes each numeric rule from the layerRules object when present, otherwise from the
 * PlanningParameters defaults, derives the corner style and size from the corner radius, and reads
 * avenue settings from the avenida object. Problem reports the first rule broken, or null.
 * WriteJson writes the rules back and keeps avenida and loteType consistent with the Avenue flag.
 */
using System.Text.Json.Nodes;
using Localization;
using Subdivision2;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Parâmetros do layout aplicados no motor C#.<br/>
/// <b>Regras de layout</b>: <b>Faixa</b> = rua, <b>Calçada</b>, <b>Esquina</b> = corte do quarteirão (5 m se não houver raio),
/// <b>Avenida</b> = rua dupla com canteiro, <b>Verde</b> e os percentuais mínimos de verde / institucional.
/// </summary>
public sealed record LoteamentoLayoutRules(
    double StreetWidth,
    double Sidewalk,
    string Corner,
    double CornerSize,
    double Depth,
    bool Avenue,
    double AvenueWidth,
    double Median,
    string Green)
{
    /// <summary>
    /// -1 means unset: WriteJson skips negative values, and Problem's over-50 check never flags
    /// them.
    /// </summary>
    public double GreenPct { get; init; } = -1;

    public double InstitutionalPct { get; init; } = -1;

    public static IReadOnlyList<string> Corners { get; } = [StringTable.bmm(), StringTable.aNf(), StringTable.Eg()];

    internal static LoteamentoLayoutRules FromJson(JsonObject root, PlanningParameters d, double diagonal)
    {
        var dxfRules = root["layerRules"] as JsonObject;
        // Returns the override stored under key s in layerRules, otherwise the default p; with no
        // layerRules object, every rule takes its default.
        double R(string s, double p) => dxfRules?[s] is { } n ? PolylineTools.ReadNumber(n) : p;
        double radius = R("esquinaRaio", d.CornerRadius);
        var corner = (string?)dxfRules?["esquinaEstilo"] ?? d.CornerStyle;
        var shape = root["avenida"] as JsonObject;
        // Example: a diagonal of 250000 gives 25, and 199999 gives 20.
        int defaultAvenueWidth = diagonal >= 200_000 ? 25 : 20;
        double sw = R("faixaViaria", d.StreetWidth);
        double sdw = R("calcada", d.Sidewalk);
        // A radius of 0 or less forces the StringTable.bmm() style whatever style is stored. A
        // positive radius keeps aNf, and any other style becomes Eg.
        var crnr = radius <= 0 ? StringTable.bmm() : corner == StringTable.aNf() ? StringTable.aNf() : StringTable.Eg();
        // Example: radius 3 gives size 3, and radius 0 gives size 5.
        double csz = radius > 0 ? radius : 5;
        double dp = R("profundidade", d.Depth);
        bool av = shape is not null;
        // The stored width is used only when positive. Example: largura 0 with diagonal 250000
        // gives 25.
        double aw = shape is not null && PolylineTools.ReadNumber(shape["largura"]) is var lw && lw > 0 ? lw : defaultAvenueWidth;
        // The median defaults to 4 only when there is no avenida object.
        double md = shape is not null ? PolylineTools.ReadNumber(shape["canteiro"]) : 4;
        // An explicit verde value wins; otherwise the green type depends on whether loteType
        // equals StringTable.alI().
        string gr = (string?)root["verde"] ?? ((string?)root["loteType"] == StringTable.alI() ? StringTable.alM() : StringTable.pO());
        return new(sw, sdw, crnr, csz, dp, av, aw, md, gr)
        {
            GreenPct = R("pctVerde", d.GreenMinPct),
            InstitutionalPct = R("pctInstitucional", d.InstitutionalMinPct),
        };
    }

    /// <summary>Item de resumo quando as regras de layout estão violadas.</summary>
    public string? Problem()
    {
        if (StreetWidth < 6)
            return "STREET demasiado estreita";
        // Example: street 8 with sidewalk 3 leaves 8 - 6 = 2 < 3, so it is flagged. A sidewalk of
        // 0 skips the width check.
        if (Sidewalk < 0 || (Sidewalk > 0 && StreetWidth - 2 * Sidewalk < 3))
            return "calçada insuficiente para largura de rua";
        if (Depth < 10)
            return "profundidade insuficiente";
        // Corner size matters only for rounded or cut corners, so the bmm style is never
        // range-checked.
        if (Corner != StringTable.bmm() && CornerSize is < 0.5 or > 20)
            return "tamanho de esquina inválido (0,5–20 metros)";
        if (Avenue && AvenueWidth < StreetWidth)
            return "width da avenida menor que a rua; aumenta-se";
        if (Avenue && (Median < 0 || Median >= AvenueWidth))
            return "width do canteiro entre 0,5 e 50";
        if (GreenPct > 50 || InstitutionalPct > 50)
            return "percentual de verde/institucional impossível";
        return null;
    }

    /// <summary>Grava as regras no <c>layerRules</c> do documento; com avenida grava a <c>avenida</c> (largura/canteiro/tipo),
    /// sem avenida remove-a, e ajusta o <c>loteType</c> ao caso.</summary>
    internal void WriteJson(JsonObject root)
    {
        var dxfRules = root["layerRules"] as JsonObject;
        if (dxfRules is null)
        {
            dxfRules = new JsonObject();
        }

        dxfRules["faixaViaria"] = StreetWidth;
        dxfRules["profundidade"] = Depth;
        dxfRules["calcada"] = Sidewalk;
        // Writing 0 for the bmm style makes FromJson read it back as bmm, with size 5.
        dxfRules["esquinaRaio"] = Corner == StringTable.bmm() ? 0 : CornerSize;
        dxfRules["esquinaEstilo"] = Corner == StringTable.aNf() ? StringTable.aNf() : StringTable.Eg();
        if (GreenPct >= 0)
        {
            dxfRules["pctVerde"] = GreenPct;
        }

        if (InstitutionalPct >= 0)
        {
            dxfRules["pctInstitucional"] = InstitutionalPct;
        }

        // Reassigning the object is needed when a new JsonObject was created above.
        root["layerRules"] = dxfRules;

        var type = (string?)root["loteType"];
        if (Avenue)
        {
            // This replaces any existing avenida object completely.
            root["avenida"] = new JsonObject { ["largura"] = AvenueWidth, ["canteiro"] = Median, ["tipo"] = "dupla" };
            if (type == StringTable.all() || type == StringTable.alI())
            {
                root["loteType"] = StringTable.alh();
            }
        }
        else
        {
            root.Remove("avenida");
            // Removing the avenue resets the three avenue lot types to StringTable.all().
            if (type == StringTable.alh() || type == StringTable.aLO() || type == StringTable.aLP())
            {
                root["loteType"] = StringTable.all();
            }
        }
    }
}
