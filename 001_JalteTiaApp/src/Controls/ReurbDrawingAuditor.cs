using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls;

// Um nó da árvore de auditoria: núcleo, quadra, lote, área, via, cruzamento
// ou pendência.
public sealed record ReurbNode(
    string Kind,
    ulong Handle = 0,
    string Text = "",
    Vector3d At = default,
    // Tipo da pendência.
    string IssueKind = "",
    // -1 quando não há lado.
    int Side = -1,
    Vector3d From = default,
    Vector3d To = default)
{
    /// <summary>
    /// These strings are compared with Kind, so changing one changes which nodes match it.
    /// </summary>
    public const string Nucleus = "nucleo";
    public const string Quadra = "quadra";
    public const string Lot = "lote";
    public const string Areas = "areas";
    public const string Area = "area";
    public const string Via = "via";
    public const string Crossings = "cruzamentos";
    public const string Crossing = "cruzamento";
    public const string StreetMark = "via";
    public const string Issues = "pendencias";
    public const string IssueGroup = "grupo";
    public const string Issue = "pendencia";

    /// <summary>
    /// True only for a lot that has a side index together with a "nome" or "valorconfirmado" issue
    /// kind.
    /// </summary>
    public bool IsMissingSide => Kind == Lot
        && Side >= 0
        && (IssueKind == "nome" || IssueKind == "valorconfirmado");
}

// Uma linha do resumo: rótulo, valor e, opcionalmente, percentual.
public sealed record ReurbSummaryRow(
    string Label,
    string Value,
    string Percent = "",
    bool Good = false);
