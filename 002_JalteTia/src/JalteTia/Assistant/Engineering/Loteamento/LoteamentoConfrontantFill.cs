namespace JalteTia.Assistant.Engineering.Loteamento;

using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Lots;

/// <summary>Preenche os confrontantes de cada lote a partir da vizinhança das plantas.</summary>
/// <remarks>
/// Lote sem planta (sem lados) fica como está; lado sem vizinho recebe o limite do loteamento.
/// </remarks>
public static class LoteamentoConfrontantFill
{
    public const string ExternalNeighbor = "Limite do loteamento";

    /// <summary>Aplica. Sem <paramref name="tr"/>, abre e comita a própria transação.
    /// Devolve quantos lados mudaram.</summary>
    public static int Apply(Document d, Transaction? tr = null)
    {
        var streets = LotStreets.Collect(d);
        var labeled = LotLabeling.Labeled(d).ToList();
        // Returns before any transaction is opened, so a caller's transaction is left untouched.
        if (labeled.Count == 0) return 0;

        // Lots whose outline cannot be built are dropped. From here on, indexes refer to this
        // filtered list, so the same index lines up in allRecords.
        var outlines = labeled.Select(x => (o: LotOutline.FromPolyline(x.Lot, 0.01)?.Clockwise(), x.Record.Number, p: x.Lot, lot: x.Record))
            .Where(x => x.o is not null).ToList();
        int changed = 0;
        // A transaction passed in by the caller is neither committed nor disposed here.
        bool owned = tr is null;                          // comando solto: abrimos e comitamos
        var t = tr ?? d.StartTransaction(ExternalNeighbor);
        try
        {
        var allRecords = outlines.Select(x => (x.o!, x.lot.Number)).ToList();
        for (int i = 0; i < outlines.Count; i++)
        {
            var nbrList = LotSides.Neighbors(allRecords, i, streets);
            var nbrs = outlines[i];
            var rec = nbrs.lot;
            var sides = rec.Sides.ToList();
            if (sides.Count == 0) continue;               // sem planta: nada a fazer
            bool touched = false;
            // Only pairs up to the shorter list are filled; extra sides keep their neighbour.
            for (int k = 0; k < sides.Count && k < nbrList.Count; k++)
            {
                var s = sides[k];
                string want = nbrList[k].Text.Trim();
                if (want.Length == 0) want = ExternalNeighbor;
                // The comparison is ordinal, so a case-only difference still counts as a change.
                if (string.Equals(s.Neighbor, want, StringComparison.Ordinal)) continue;
                sides[k] = s with { Neighbor = want };
                touched = true; changed++;
            }
            if (!touched) continue;
            var poly = nbrs.p;
            // The polyline is registered as modified before its app data is rewritten.
            t.Modify(poly, null);
            poly.SetAppData(LotRecord.AppName, (rec with { Sides = sides }).ToJson());
        }
        // If an exception occurs, the commit is skipped and the owned transaction is disposed
        // uncommitted.
        if (owned) t.Commit();
        }
        finally { if (owned) t.Dispose(); }
        return changed;
    }
}
