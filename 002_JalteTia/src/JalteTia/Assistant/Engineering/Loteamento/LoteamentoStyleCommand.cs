/*
 * Runs the lot styling step. It stops with a message when the drawing has no labeled lot, then
 * reads the current style from the drawing. With dialogs available and enabled, it opens the style
 * dialog preloaded with that style; otherwise it asks for a preset keyword. Either choice is
 * wrapped in a JSON argument object and applied through ApplyLotStyle inside a single undo group.
 */
namespace JalteTia.Assistant.Engineering.Loteamento;

using System.Linq;
using System.Text.Json.Nodes;
using global::Localization;
using global::Subdivision2;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Work;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

/// <summary>Ajusta a formatação dos lotes pela ferramenta de estilo do loteamento.</summary>
public sealed class LoteamentoStyleCommand : EditorCommand
{
    public override string Name => "LOTSTYLE";
    public override string LocalName => "LOTSTYLE";
    public override string Description => "Ajusta a formatação dos lotes do loteamento pelo assistente";

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // Only the first labeled lot is checked, to tell whether any lot exists at all.
        var (poly, _) = LotLabeling.Labeled(doc).FirstOrDefault();
        if (poly is null)
        {
            s.Ui.WriteLine("Nenhum lote criado aqui ainda — rode LOTEAR primeiro, depois LOTMAP.");
            return;
        }
        // With no style stored in the drawing, the default style is used as the starting point.
        var current = PolylineTools.ReadStyleFromBlock(doc) ?? LoteamentoStyle.Default;
        // Com diálogo visual, abrimos ele já com o estilo atual carregado.
        if (s.Ui.HasLotStyleDialog && s.UseDialogs)
        {
            var styleJson = current.ToJson().ToJsonString();
            var args = await s.Ui.ShowLotStyleDialogAsync(styleJson, LotLabeling.Labeled(doc).Count()).ConfigureAwait(true);
            // A cancelled dialog, or a reply that is not a JSON object, leaves the style
            // unchanged.
            if (args is null || JsonNode.Parse(args) is not JsonObject merged) { s.Ui.WriteLine("Sem mudanças no estilo dos lotes."); return; }
            var styleArgs = new JsonObject { ["style"] = merged };
            await LoteamentoCommands.RunInUndoGroup(s, LocalName, () => ApplyLotStyle(s, styleArgs));
            return;
        }
        // The shown keywords are the preset values with the first letter capitalized, so a value
        // "abc" is shown as "Abc"; the raw values are what get matched.
        var opts = KeywordList.Parse(
            string.Join('/', LoteamentoStyle.Presets.Select(p => char.ToUpperInvariant(p.Value[0]) + p.Value[1..])),
            string.Join('/', LoteamentoStyle.Presets.Select(p => p.Value)));
        var kw = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = $"Estilo dos lotes [{opts.Display}] (atual: {current.Preset}): ",
            Keywords = opts,
        });
        // Cancelling, or giving an empty keyword, exits without changing anything.
        if (kw.IsCancel || string.IsNullOrEmpty(kw.Keyword)) return;
        var args2 = new JsonObject { ["preset"] = kw.Keyword };
        // Aplica pela ferramenta de estilo, com progresso e num único desfazer.
        await LoteamentoCommands.RunInUndoGroup(s, LocalName,
            () => ApplyLotStyle(s, args2));
    }

    private async Task<bool> ApplyLotStyle(EditorSession s, JsonObject args)
    {
        // The long-work scope stays open until the tool call finishes, then it is disposed.
        using (LongWork.Begin(StringTable.StringAt17445(), false))
            return await LoteamentoCommands.RunToolAsync(s, StringTable.GetString756(), args, LocalName);
    }
}
