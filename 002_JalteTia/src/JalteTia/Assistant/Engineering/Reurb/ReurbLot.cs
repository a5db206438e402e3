using JalteTia.Core.Entities;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Um lote à disposição do roteiro de memorial: a polilinha do documento, o registro do lote
/// e os dados conferidos com ele.
/// </summary>
public sealed record ReurbLot(Polyline Polyline, LotRecord Lot, ReurbLotData Data)
{
    /// <summary>Número do lote.</summary>
    public string Number => Lot.Number;

    /// <summary>Quadra do lote; vazia quando o registro não a tem.</summary>
    public string Quadra => Lot.Quadra ?? string.Empty;

    /// <summary>A chave do lote, formada pela quadra e pelo número.</summary>
    public string Key => ReurbStore.LotKey(Quadra, Number);

    /// <summary>O título do lote, formado pela quadra e pelo número.</summary>
    public string Title => ReurbStore.LotTitle(Quadra, Number);
}
