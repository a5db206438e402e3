/*
 * Implements an editor command that freezes, thaws or resyncs layers per paper-space viewport on
 * the active layout, and can list the layers frozen in a picked viewport. RunAsync loops on a main
 * keyword prompt and hands each choice to a helper. ModifyLayersAsync asks for layer names, then
 * for which viewports to change, and applies the edit in one transaction. Layer names are matched
 * by MatchLayers, which turns comma-separated wildcard patterns into anchored regular expressions.
 */
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

public sealed class VpLayerCommand : EditorCommand
{
    static readonly KeywordList MainKeywords
        = KeywordList.Parse(Lang.VpLayerKwMain, Lang.VpLayerKwMainLong);
    static readonly KeywordList CountKeywords
        = KeywordList.Parse(Lang.VpLayerKwViewports, Lang.VpLayerKwViewportsLong);

    public const string MainPrompt =
        "Insira uma opção [?/Cor/Tipolinha/ESPlinha/TRansparência/" +
        "CONgelar/DESCongelar/Redefinir/reMover Sobreposições/Novocongel/VisVPpd]:";
    public const string FreezePrompt =
        "Insira os nomes das camadas para congelar ou <especificar camadas ao selecionar objetos>:";
    public const string ThawPrompt = "Digitar nome(s) de camada(s) a descongelar:";
    public const string ResetPrompt = "Digitar nome(s) de camada(s) a redefinir:";
    public const string ViewportsPrompt =
        "Especificar viewport(s) [Todas/Selecionar/Atual/eXceto atual] <Atual>:";
    public const string PickViewport = "Selecionar uma viewport:";

    public override string Name        => Lang.VpLayerName;
    public override string LocalName   => Lang.VpLayerName;
    public override string Description => Lang.VpLayerDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        var layout = doc.ActiveLayout;
        if (layout is null) { s.WriteLine(Lang.VpLayerNoViewport); return; }

        // Repeats until the main prompt yields no keyword, or until a layer edit reports
        // cancellation by returning false.
        while (true)
        {
            var main = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Lang.VpLayerPromptMain,
                Keywords = MainKeywords,
                AllowNone = true
            });
            if (main.Status != PromptStatus.Keyword) return;

            switch (main.Keyword)
            {
                case Lang.VpLayerKwQuestion: await ReportLayersAsync(s, layout); continue;
                case Lang.VpLayerKwFreeze:
                case Lang.VpLayerKwThaw:
                case Lang.VpLayerKwNewViewportsFrozen:
                    if (!await ModifyLayersAsync(s, layout, main.Keyword)) return;
                    continue;
                // Any keyword without a handler prints a message and asks again rather than ending
                // the command.
                default: s.WriteLine(Lang.VpLayerUnknownOption); continue;
            }
        }
    }

    /// <summary>
    /// Prints the selected viewport's frozen layers, sorted by name ignoring case; prints nothing
    /// if the point hits no viewport or that viewport has no frozen layers.
    /// </summary>
    static async Task ReportLayersAsync(EditorSession s, Layout layout)
    {
        await LayoutSpace.InPaperAsync(s, async _ =>
        {
            var sel = await s.GetPointAsync(new PointPrompt { Message = Lang.VpLayerPickViewport });
            if (!sel.IsOk) return;
            var vp = LayoutSpace.ViewportAt(layout, sel.Point);
            if (vp is null || vp.FrozenLayers.Count == 0) return;
            s.WriteLine(Lang.VpLayerInViewport);
            foreach (var l in vp.FrozenLayers.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
                s.WriteLine("  " + l.Name);
        });
    }

    /// <summary>
    /// Returns false when the user cancels, which ends the command; true (even when nothing
    /// matched) sends the caller back to the main prompt.
    /// </summary>
    static async Task<bool> ModifyLayersAsync(EditorSession s, Layout layout, string verb)
    {
        var doc = s.Document;
        // Any verb other than freeze or thaw, such as the new-viewports option, gets the reset
        // prompt.
        string prompt = verb == Lang.VpLayerKwFreeze ? FreezePrompt
                      : verb == Lang.VpLayerKwThaw   ? ThawPrompt
                      : ResetPrompt;
        var names = await s.GetStringAsync(prompt);
        if (names.IsCancel) return false;
        var layers = MatchLayers(doc, names.Text);
        if (layers.Count == 0) return true;

        var count = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = ViewportsPrompt,
            Keywords = CountKeywords,
            Default = Lang.VpLayerKincommon,
            AllowNone = true
        });
        if (count.IsCancel) return false;

        List<PaperViewport> targets;
        // Pressing Enter with no keyword is treated the same as choosing the default
        // current-viewport option.
        switch (count.Status == PromptStatus.None ? Lang.VpLayerKincommon : count.Keyword)
        {
            case Lang.VpLayerKwAll:
                targets = layout.Viewports.ToList(); break;
            case Lang.VpLayerKwExceptCurrent:
                targets = layout.Viewports.Where(v => v != doc.ActiveViewport).ToList(); break;
            // Applies only when there is an active viewport; otherwise this choice falls to the
            // default branch and the user selects viewports.
            case Lang.VpLayerKincommon when doc.ActiveViewport is { } active:
                targets = new() { active }; break;
            default:
                List<Entity>? picked = null;
                await LayoutSpace.InPaperAsync(s, async layout =>
                {
                    var outcome = await ObjectSelector.SelectAsync(s,
                        new SelectionOptions { UsePickFirst = false });
                    picked = outcome.Entities;
                });
                // picked stays null when no entity list comes back from the selection, and that
                // ends the command.
                if (picked is null) return false;
                targets = LayoutSpace.Viewports(s, picked);
                break;
        }
        if (targets.Count == 0) return true;

        // All viewports are changed inside one transaction; Commit runs only after every viewport
        // and layer has been processed.
        using var t = s.StartTransaction(Lang.VpLayerName);
        foreach (var vp in targets)
        {
            // The viewport is passed to the transaction before its frozen set changes.
            t.Modify(vp, layout.Block);
            foreach (var layer in layers)
            {
                bool currentlyFrozen = vp.FrozenLayers.Contains(layer);
                // Freeze and thaw only act when the state would change, so a layer is never added
                // twice or removed when absent.
                if (verb == Lang.VpLayerKwFreeze && !currentlyFrozen)
                    vp.FrozenLayers.Add(layer);
                else if (verb == Lang.VpLayerKwThaw && currentlyFrozen)
                    vp.FrozenLayers.Remove(layer);
                else if (verb == Lang.VpLayerKwNewViewportsFrozen)
                {
                    // Makes the viewport match each layer's new-viewport default. For example, a
                    // layer with FrozenInNewViewports true that is not frozen here gets added, and
                    // one with it false that is frozen here gets removed.
                    if (layer.FrozenInNewViewports && !currentlyFrozen) vp.FrozenLayers.Add(layer);
                    else if (!layer.FrozenInNewViewports && currentlyFrozen) vp.FrozenLayers.Remove(layer);
                }
            }
        }
        t.Commit();
        return true;
    }

    /// <summary>AutoCAD-style wildcard match: '*' and '?' wildcards, comma-separated, case-insensitive.</summary>
    public static List<Layer> MatchLayers(Document doc, string names)
    {
        // Empty pieces are dropped and spaces trimmed, so "A*, ,B" gives two patterns; an empty
        // input gives no patterns and matches no layers.
        var patterns = names.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return doc.Layers
            .Where(l => patterns.Any(p => WildcardMatch(p, l.Name)))
            .ToList();
    }

    /// <summary>
    /// The pattern is escaped first, then the escaped * and ? become .* and ., all anchored. For
    /// example, "Wall?" becomes ^Wall.$, which matches "wall1" but not "Wall12".
    /// </summary>
    static bool WildcardMatch(string pattern, string name)
        => Regex.IsMatch(name, "^" + Regex.Escape(pattern)
                                       .Replace(@"\*", ".*")
                                       .Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
