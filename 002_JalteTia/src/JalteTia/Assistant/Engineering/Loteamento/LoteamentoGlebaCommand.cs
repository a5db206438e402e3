/*
 * Lets the user pick a polyline as the gleba, then repeatedly pick other objects as exclusion
 * zones, sending each one to the gleba tool as its own call until the user stops. Each exclusion
 * gets a name and a width: the defaults when no form UI is available, or values from a popup when
 * one is. A counter of successful tool runs selects the follow-up prompt and the closing summary.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>COMANDO LOTEAMENTO_GLEBA: define a gleba escolhendo uma polilinha.
/// Depois marca zonas de exclusão, uma por seleção, com nome e largura
/// (Enter para parar).</summary>
public sealed class LoteamentoGlebaCommand : EditorCommand
{
    public override string Name => StringTable.GetString747();
    public override string LocalName => StringTable.GetString747();
    public override string Description => StringTable.GlebaCommandDescription();

    public override async Task RunAsync(EditorSession session)
    {
        // Defesa em profundidade: cálculos geométricos em metros.
        if (!await DrawingUnitsCheck.EnsureMetersAsync(session).ConfigureAwait(true))
            return;

        // Stops with no message if no polyline is picked; the handle is kept as an invariant
        // string because each tool call below refers to the gleba by it.
        var gleba = await LoteamentoCommands.PickLotPolylineAsync(session, LocalName).ConfigureAwait(true);
        if (gleba is null)
            return;
        string glebaHandle = JsonExtensions.ToInvariantString(gleba.Handle);
        session.Ui.WriteLine(StringTable.GlebaDefined());

        // Counts only exclusions the tool accepted, so a failed run keeps showing the first-time
        // prompt.
        int exclusions = 0;
        while (true)
        {
            var pick = await ObjectSelector.PickOneAsync(
                session, LoteamentoCommands.lineFilter,
                exclusions == 0 ? StringTable.ExclusionPrompt() : StringTable.ExclusionPromptAgain(), false)
                .ConfigureAwait(true);
            // Picking the gleba itself ends the loop just like Enter or Esc, so the gleba can
            // never be sent as its own exclusion.
            if (pick is not { } p || p.Item1 is not { } exc || ReferenceEquals(exc, gleba))
                break; // Enter / Esc / seleção inválida

            string nome = StringTable.ExclusionDefaultName();
            // Default width used in text mode; with the form it is replaced by whatever the form
            // returns.
            double largura = 30.0;
            // Com UI: popup para nome + largura. Por texto: defaults.
            if (LoteamentoForms.Available(session))
            {
                var v = await session.Ui.ShowFormAsync(LoteamentoForms.ExclusionZone())
                    .ConfigureAwait(true);
                if (v is null)
                    continue; // cancelou este popup — segue o laço de seleção
                nome = v.Text(StringTable.NameField());
                largura = LoteamentoForms.ZoneWidth(v);
            }
            // Each call sends an array holding exactly one zone, so N accepted selections produce
            // N separate tool runs rather than one batch.
            var site = new JsonArray(new JsonObject
            {
                [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(exc.Handle),
                [StringTable.NameField()] = nome,
                [StringTable.GetString232()] = largura,
            });
            // An exclusion is counted only when the tool run reports success; a failure still
            // returns to the selection prompt.
            if (await LoteamentoCommands.RunToolAsync(session, StringTable.GlebaToolName(),
                new JsonObject
                {
                    [StringTable.GetString1031()] = glebaHandle,
                    [StringTable.ExclusionsField()] = site,
                }, LocalName).ConfigureAwait(true))
            {
                exclusions++;
            }
        }

        // With 3 accepted zones this prints "3" followed by the suffix text; with none it prints
        // the dedicated no-exclusions message.
        session.Ui.WriteLine(exclusions > 0
            ? $"{exclusions}{StringTable.ExclusionSummarySuffix()}"
            : StringTable.ExclusionSummaryNone());
    }
}
