/*
 * Opens the lot confrontants dialog in one of two modes, after checking that the UI can show it.
 * The starting polylines come from the pick-first selection, or from an interactive pick on the
 * gleba layer when nothing is preselected and labeled lots exist. If the stored gleba exists and
 * nothing was chosen, or the choice is that gleba, the dialog opens in gleba mode. Otherwise it
 * opens in lot mode on a single handle.
 */
#nullable enable
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// <c>LOTEAMENTO-CONFRONTANTS</c> — abre a janela de confrontantes dos
/// lotes: sobre a gleba gerida ou, na falta dela, a partir do lote
/// pré-selecionado ou já rotulado.
/// </summary>
public sealed class LoteamentoConfrontantsCommand : EditorCommand
{
    public const string Origin = "loteamento";

    /// <summary>
    /// Only polylines on the gleba layer pass the filter, with the layer name compared ignoring
    /// case. The third delegate builds an entry's text from a localized prefix plus the layer name.
    /// </summary>
    private static readonly PickFilter GlebaFilter = PickFilters.Regions(
        StringTable.GLEBA_FILTER(),
        d => d is Polyline p
             && string.Equals(p.Layer.Name, StringTable.GLEBA_LAYER(), System.StringComparison.OrdinalIgnoreCase),
        d => StringTable.LOTEAMENTO_CONF_ARG() + d.Layer.Name);

    /// <inheritdoc />
    public override string Name => StringTable.GetString760();

    /// <inheritdoc />
    public override string LocalName => StringTable.GetString760();

    /// <inheritdoc />
    public override string Description => StringTable.LOTEAMENTO_CONFRONTANTS_DESC();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // Without the dialog there is nothing to open, so the command stops after printing the
        // requirement.
        if (!s.Ui.HasReurbConfrontantsDialog)
        {
            s.Ui.WriteLine(StringTable.LOTEAMENTO_CONF_NEEDED_UI());
            return;
        }

        // Gleba-primeiro: a pré-selecção ou, havendo lotes rotulados, a gleba
        // escolhida na planta.
        var prior = s.Ui.TakePickFirstSelection().OfType<Polyline>().ToList();
        var gleba = LoteamentoStore.Gleba(s.Document);
        if (prior.Count == 0 && LotLabeling.Labeled(s.Document).Any())
        {
            // Prompts only when there is no preselection but labeled lots exist; with no labeled
            // lots an empty selection falls straight to gleba mode or the no-gleba message.
            var pick = await ObjectSelector.PickOrEnterAsync(s, GlebaFilter,
                StringTable.LOTEAMENTO_CONF_GLEBA_PROMPT()).ConfigureAwait(true);
            if (pick is null)
            {
                // A null pick means the prompt was abandoned, so nothing opens.
                return;
            }
            if (pick.Value.Item1 is Polyline gp)
            {
                prior.Add(gp);
            }
        }
        // The gleba counts as chosen when it is the same instance or has the same handle, since a
        // re-read entity may be a different object.
        if (gleba is not null && (prior.Count == 0
            || prior.Any(p => ReferenceEquals(p, gleba) || p.Handle == gleba.Handle)))
        {
            // Null with true opens on the whole gleba rather than on one lot.
            var open = await s.Ui.ShowReurbConfrontantsAsync(null, true).ConfigureAwait(true);
            if (open)
            {
                s.Ui.WriteLine(StringTable.LOTEAMENTO_CONF_OPENED());
            }
            return;
        }
        // Handle 0 stands for no hint here; only the first preselected polyline is used.
        var hint = prior.Select(p => p.Handle).FirstOrDefault();
        // On an empty sequence FirstOrDefault yields a default tuple whose Item1 is null, so the
        // pattern fails and the hint stays 0.
        if (hint == 0 && LotLabeling.Labeled(s.Document).FirstOrDefault().Item1 is { } labeledLot)
        {
            hint = labeledLot.Handle;
        }
        if (hint == 0)
        {
            s.Ui.WriteLine(StringTable.LOTEAMENTO_CONF_NO_GLEBA());
            return;
        }
        var opened = await s.Ui.ShowReurbConfrontantsAsync(hint, false).ConfigureAwait(true);
        if (opened)
        {
            s.Ui.WriteLine(StringTable.LOTEAMENTO_CONF_OPENED_LOT());
        }
    }
}
