/*
 * Runs the card commands for geo confrontante cards in the main window: asking for a cadastro
 * password, setting a card's adjustment factor, choosing which stretch a card fronts, and picking
 * card styles. The factor, stretch and style commands read input from the editor session or a
 * dialog, pass the change to GeoConfrontanteCard with Cmd.Undo, then write either the returned
 * error text or a confirmation. When the CadastroPasswordPrompt or CardStyleDialog hooks are set,
 * they replace the real dialogs.
 */
using Avalonia.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using Polyline = JalteTia.Core.Entities.Polyline;
using JalteTia.App.Dialogs;
using JalteTia.App.Commands;

namespace JalteTia.App;

public partial class MainWindow :Window,ICadHost
{
    private async Task<string?> AskCadastroPassword(Window owner, bool novo)
    {
        // A set prompt hook answers directly, so no window is shown.
        if (CadastroPasswordPrompt is { } prompt) return prompt(novo);
        var dlg = new CadastroPasswordWindow(novo);
        await dlg.ShowDialog(owner);
        return dlg.Password;      // null se cancelou
    }
    private async Task GeoLancamento(EditorSession ed, GeoConfrontanteCard.CardData gc, Insert ins)
    {
        var currentFactor = gc.Factor.ToString("F2", FormatCulture);
        var factor = await ed.GetStringAsync(
            $"Lançamento do fator de ajuste ({0.25.ToString("F2", FormatCulture)}..{4d.ToString("F2", FormatCulture)}) <{currentFactor}>: ", false);
        // Cancel or an empty answer keeps the current factor. The 0.25..4 range only appears in
        // the prompt text; SetFactor does the checking and returns non-null error text on failure.
        if (factor.IsCancel || factor.Text.Length == 0) return;
        // Commas become dots, so "1,5" parses as 1.5.
        if (!InputParser.TryParseNumber(factor.Text.Replace(',', '.'), out var newFactor))
        { WriteLine(Cmd.GeoEditBad); return; }
        if (GeoConfrontanteCard.SetFactor(ed, ins, newFactor, Cmd.Undo) is { } err) { WriteLine(err); return; }
        WriteLine($"✓ {gc.Name} — fator {newFactor.ToString("F2", FormatCulture)}");
    }
    private async Task GeoSeleçãoManual(EditorSession ed, GeoState state, GeoConfrontanteGroup group, Insert ins)
    {
        if (group.Stretches.Count == 1) { WriteLine($"⊗ {group.Name} — só um trecho"); return; }
        var run = ObjectPicker.PickAsync(ed,
            $"Seleção frente por geo.area.dist.card.edit — informar a frente do cartão [{group.Name}] (Enter = manter):",
            GeoPickFilters.Stretches(state, group));
        var picked = await run;
        if (!picked.IsOk) return;
        // A pick that lands on a stretch uses its index; with no hit or a negative index, the
        // stretch nearest the clicked point is used.
        var hit = picked.Hit is { } h && h.Index >= 0 ? h.Index : GeoConfrontanteCard.NearestStretch(state, group, picked.Point);
        var offset = GeoConfrontanteCard.SetStretch(ed, ins, hit, Cmd.Undo);
        // A non-null result is an error message, and the confirmation is skipped.
        if (offset != null) { WriteLine(offset); return; }
        WriteLine($"✓ {group.Name} — confrontante {GeoPerimeter.StretchText(state, group.Stretches[hit])}");
    }
    private async Task GeoStyleDialog(Document doc, EditorSession ed)
    {
        var active = GaW.Selection.Where(IsGeoCard).Cast<Insert>().ToList();
        // A freshly placed card that is not in the selection becomes the only target, and _newCard
        // is cleared so this happens once.
        if (_newCard is Insert nc && IsGeoCard(nc) && !active.Contains(nc))
            active = [nc];
        _newCard = null;
        var state = active.Count > 0 ? GeoConfrontanteCard.StateOf(doc, GeoConfrontanteCard.Read(active[0])) : null;
        // With no target card, or no state found from it, the state is read from the perimeter
        // without a polyline.
        state ??= GeoPerimeter.Read(doc, (Polyline?)null);
        if (state == null) { WriteLine(Cmd.GeoEditNone); return; }

        var styleId = GeoCardStyles.Resolve(state, active.Count > 0 ? GeoConfrontanteCard.Read(active[0]).Style : null).Id;
        var dlg = new CardStyleWindow(GeoCardStyles.Available(state), styleId, CardStylePreview(doc), BlockChoices(doc),
                true, active.Count > 0, PickCardBlockFileAsync);
        var ok = CardStyleDialog == null ? await dlg.ShowDialog<bool>(this) : await CardStyleDialog(dlg);
        // Focus returns to GBO even when the dialog is cancelled.
        GBO.Focus();
        if (!ok) return;
        RememberCardStyles(dlg, null);
        var selected = dlg.Selected;
        // Choosing all cards passes null, so SetStyle applies the style to every card instead of
        // just the active list.
        var confs2 = dlg.AllCards ? null : active;
        var err = GeoConfrontanteCard.SetStyle(ed, selected, confs2, dlg.DrawingDefault, Cmd.Undo,
            t => ApplyCardStyleDefaults(doc, selected, t));
        if (err != null) { WriteLine(err); return; }
        WriteLine($"{(confs2 != null ? $"{confs2.Count} cards ▤" : "todos os cards ▤")} — estilo {selected.Name}{(dlg.DrawingDefault ? " (padrão do desenho)" : "")}");
    }
    public async Task<(string StyleId, IReadOnlyList<GeoCardStyle> Styles)?> EditCardStyles(
        Window owner, string styleId, IReadOnlyList<GeoCardStyle> userStyles)
    {
        var prior = GeoCardStyles.User;
        // userStyles stands in as GeoCardStyles.User while the dialog runs, so Available lists
        // them; the finally block restores the prior value after a cancel or an exception.
        GeoCardStyles.User = userStyles;
        try
        {
            var dlg = new CardStyleWindow(GeoCardStyles.Available((GeoState?)null), styleId, CardStylePreview(_document),
                    BlockChoices(_document), false, false, PickCardBlockFileAsync);
            var ok = CardStyleDialog == null ? await dlg.ShowDialog<bool>(owner) : await CardStyleDialog(dlg);
            if (!ok) return null;
            // The result keeps the user styles the dialog still retains, then appends the ones it
            // created.
            var styles = userStyles.Where(s => KeepsUserStyle(dlg, s)).ToList();
            styles.AddRange(dlg.CardStyles.Where(s => IsNewUserStyle(dlg, s)));
            return (dlg.Selected.Id, styles);
        }
        finally
        {
            GeoCardStyles.User = prior;
        }
    }
}
