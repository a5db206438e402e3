using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoConfrontanteCard
{
    /// <summary>The layer the cards' blocks are drawn on.</summary>
    public const string LayerName = "UMB-GEO-CARTAO";

    /// <summary>
    /// Gives the cards (all of the drawing's when <paramref name="cards"/> is null) the style, in
    /// one undo step; with <paramref name="drawingDefault"/> the style also becomes every gleba's
    /// default. <paramref name="also"/> runs inside the same step. Null when it went through, else
    /// what stopped it.
    /// </summary>
    public static string? SetStyle(EditorSession s, GeoCardStyle style, IReadOnlyList<Insert>? cards, bool drawingDefault,
        string undoName = UndoName, Action<Transaction>? also = null)
    {
        var d = s.Document;
        var targets = cards ?? [.. Cards(d).Select(c => c.Card)];
        using var tr = s.StartTransaction(undoName);
        var glebas = new List<GeoState>();
        foreach (var card in targets)
        {
            if (Read(card) is not { } data || StateOf(d, data) is not { } state || GroupOf(state, data) is not { } group)
                continue;
            tr.Modify(card);
            Write(card, data with { Style = style.Id }, group.Color);
            if (!glebas.Any(g => g.Polyline == state.Polyline)) glebas.Add(state);
        }
        if (drawingDefault)
            foreach (var g in GeoGlebas.All(d))
                GeoPerimeter.SetCardStyle(tr, g.State, style.Id);
        also?.Invoke(tr);
        foreach (var state in glebas)
            PointLabels.Arrange(s, tr, new LabelArrangeOptions { Resize = false, Cards = true, State = state });
        tr.Commit();
        return null;
    }
}

/// <summary>The card's band (tarja) texts.</summary>
internal static class GeoTarja
{
    /// <summary>Shown in a card field the user has not filled yet.</summary>
    public const string Placeholder = "—";
}
