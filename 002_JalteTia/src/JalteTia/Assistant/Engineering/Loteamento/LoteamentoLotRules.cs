using System.Text.Json.Nodes;
using Localization;
using Subdivision2;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Regras de lote do projeto: modo, a testada-alvo (12 m se não vier) e o comércio alinhado (ligado se não vier).
/// </summary>
public sealed record LoteamentoLotRules(string Mode, double Front, bool Align, double ShopFront)
{
    /// <summary>
    /// Missing or non-positive testada falls back to 12 m; a missing or non-boolean
    /// comercioAlinhado counts as true, so only an explicit false turns it off.
    /// </summary>
    public static LoteamentoLotRules From(JsonObject args)
    {
        var o = args["lotes"];
        var mode = (string?)o?["modo"] ?? StringTable.CMc();
        var front = PolylineTools.ReadNumber(o?["testada"]);
        return new(mode, front > 0 ? front : 12,
            o?["comercioAlinhado"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b,
            ShopFront: 15);
    }

    /// <summary>Item de resumo quando as regras de lote estão violadas: uma testada que não é positiva.</summary>
    public string? Problem()
    {
        if (Front <= 0)
            return "testada do lote inválida";
        if (ShopFront <= 0)
            return "testada do comércio inválida";
        return null;
    }
}
