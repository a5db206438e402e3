/*
 * Runs the gleba cover-sheet command for the CAD main window. It first checks the license, an open
 * document that is not editing a block, at least one imported gleba and, for every mode except
 * Create, an existing sheet. It then dispatches on the mode string. View modes change the sheet
 * view and refresh the scene, the properties panel and Gar. Stamp, rewrite, reload, refresh and
 * edit modes hand off to helpers. Any other mode opens GeoSheetWindow, asks for an option,
 * prepares the situation map, builds the sheet behind a busy indicator and reports the result.
 */
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Licensing;

namespace JalteTia.App;

/// <summary>Janela principal do cliente CAD: renderização, barras e linha de comando integrada.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Create and Info have no case of their own, so they reach the default branch along with any
    /// unknown mode.
    /// </summary>
    private async Task CmCapaGlebaAsync(string mode)
    {
        if (!CheckLicense(LicenseArea.GeoGlebas, "Glebas (camadas georreferenciadas)")) return;
        // Both doc and view must be non-null; if either is missing, the command prints one message
        // and stops.
        if (_document is not { } doc || _editor is not { } view) { WriteLine("Nenhum documento ativo."); return; }
        if (doc.EditingBlock is not null) { WriteLine("Conclua a edição do bloco antes de processar glebas."); return; }
        var glebas = GeoGlebas.All(doc);
        if (glebas.Count == 0) { WriteLine("Importe os dados com `capa <coords> [meta]` (ETAPA 3 da capa) antes das glebas."); return; }
        // Folha atual (se existir) alimenta o diálogo com os valores já gravados.
        var sheet = GeoSheet.Current(doc);
        // Only Create may run without a sheet; for example, Lock with no sheet prints this message
        // and returns.
        if (mode != GeoSheetCommands.Create && sheet is null) { WriteLine("A capa técnica não foi criada — execute `capa <coords> [meta]` antes das glebas."); return; }

        switch (mode)
        {
            case GeoSheetCommands.Lock:
            case GeoSheetCommands.Unlock:
            case GeoSheetCommands.Center:
            case GeoSheetCommands.Fit:
                GeoPerimeter.EnsureReactor();
                // Center and Fit print the messages their helpers return. Lock and Unlock share
                // SetViewLocked and pass true only for Lock.
                WriteLine(mode switch
                {
                    GeoSheetCommands.Center => GeoSheet.CenterView(view),
                    GeoSheetCommands.Fit => GeoSheet.FitView(view),
                    _ => GeoSheet.SetViewLocked(view, mode == GeoSheetCommands.Lock),
                });
                var cur = GaW.Layout;
                // When the layout's active viewport is not among the entities of that layout's
                // block, the window enters paper space; with no layout the null-conditional skips
                // this.
                if (cur?.Active is { } v && !cur.Layout.Block.Entities.Contains(v))
                    EnterPaperSpace();
                GaW.InvalidateScene();
                RefreshPropertiesPanel();
                Gar.Reload();
                break;

            case GeoSheetCommands.Dissolve:
                Dissolve("camadas Solitárias");
                break;

            case GeoSheetCommands.Stamps:
            case GeoSheetCommands.StampsAll:
                await GenerateStampsAsync(doc, view, glebas);
                break;

            case GeoSheetCommands.RebuildStamp:
                await RebuildStampAsync(doc, view);
                break;

            case GeoSheetCommands.Rewrite:
                await RewriteSheetTextAsync(doc, view, null);
                break;

            case GeoSheetCommands.RewritePart:
                await RewriteSheetTextAsync(doc, view, GeoSheetCommands.PartArgument);
                break;

            case GeoSheetCommands.Replace:
                await ReplaceStampsAsync(doc, view, false);
                break;

            case GeoSheetCommands.Reset:
                await ReplaceStampsAsync(doc, view, true);
                break;

            case GeoSheetCommands.View:
                await UpdateSheetViewAsync(view);
                break;

            case GeoSheetCommands.Reload:
                await ReloadSheetAsync(view);
                break;

            case GeoSheetCommands.Refresh:
                // The count of refreshed stamps is printed between the prefix and the suffix.
                int carimbos = GeoSheet.RefreshStamps(view);
                WriteLine($"{GeoSheetMessages.StampsRefreshedPrefix}{carimbos}{GeoSheetMessages.StampsRefreshedSuffix}");
                break;

            case GeoSheetCommands.Edit:
                await EditSheetAsync(doc, view);
                break;

            default:
                var stampModel = GeoPerimeter.Read(doc)?.Settings.StampModel;
                // With no sheet, the defaults use the default title, situation blocks that depend
                // on whether a Google Maps key is set, and the document's limit-mark setting.
                var defaults = sheet ?? new GeoSheetOptions(GeoSheetMessages.DefaultTitle)
                {
                    Blocks = new GeoBlockOptions().WithSituationDefaults(_options.GeoSituation, GoogleMapsKey is not null),
                    LimitMarks = GeoPerimeter.LimitMarksOn(doc),
                };
                // Modelo vigente: o diálogo abre exatamente com ele.
                defaults = defaults with { StampModel = defaults.StampModel ?? GeoSheet.StampModelOf(doc)?.Id ?? stampModel?.Id ?? GeoStampModels.UserDefault };

                // The vertex lists match the gleba names passed next, so each gleba gets one list
                // in the same order.
                var polygons = glebas.Select(gleba => gleba.Polyline.GetVerticesWcs().ToList()).ToList();
                var dialog = new GeoSheetWindow(defaults, options => GeoSheet.Plan(view, options),
                    GeoSheet.Scales,
                    glebas.Select(gleba => gleba.Name).ToList(),
                    polygons, edit: sheet is not null,
                    stampModels: WithCustomModels(doc, stampModel));
                if (mode == GeoSheetCommands.Info) dialog.ShowInfo();
                // A GeoSheetDialog opener, when set, replaces the modal ShowDialog owned by this
                // window.
                var accepted = GeoSheetDialog is { } opener ? await opener(dialog) : await dialog.ShowDialog<bool>(this);
                GBO.Focus();
                // If the dialog is rejected or has no plan, the command ends without changing the
                // document.
                if (!accepted || dialog.Plan is not { } plan) return; // cancelado

                // A null option from the prompt also cancels, before any map request is made.
                if (await PromptSheetOptionAsync(doc) is not { } option) return;

                // Imagem de satélite (Google Maps) da situação: o pedido ao
                // Google Maps só ocorre quando há uma chave configurada.
                GeoPerimeter.EnsureReactor();
                (plan, var mapNote) = await GeoSituationMap.PrepareAsync(doc, plan,
                    GoogleMapsKey is { } key ? GoogleMapsClientFactory(key) : null);
                // BuildGeoSheet fills this list, and it is printed after the summary.
                var warnings = new List<string>();
                var busy = ShowBusy(GeoSheetMessages.Generating, false);
                GeoSheetResult result;
                try
                {
                    // An InvalidOperationException prints its message and ends the command; the
                    // finally block closes the busy indicator whether the build succeeds or fails.
                    result = await RunBusyAsync(busy, new WorkProgress(GeoSheetMessages.GeneratingStep, 0, 0), BusyCancellation(),
                        () => BuildGeoSheet(view, plan, warnings, option));
                }
                catch (InvalidOperationException e) { WriteLine(e.Message); return; }
                finally { CloseBusy(busy); }

                // Only the first layout in the result is shown, and only if the document finds it.
                if (doc.FindLayout(result.Layouts[0]) is { } layout) ShowLayout(layout);
                // Notes and warnings are appended only when present; notes ["a","b"] add
                // separator+"a"+separator+"b".
                WriteLine($"{GeoSheetMessages.SummaryPrefix}{plan.Summary}{GeoSheetMessages.LayoutsPrefix}{string.Join(GeoSheetMessages.ListSeparator, result.Layouts)}{GeoSheetMessages.SummarySuffix}" +
                          (plan.Notes.Count > 0 ? GeoSheetMessages.NoteSeparator + string.Join(GeoSheetMessages.NoteSeparator, plan.Notes) : "") +
                          (plan.Warnings.Count > 0 ? GeoSheetMessages.NoteSeparator + string.Join(GeoSheetMessages.NoteSeparator, plan.Warnings) : ""));
                if (warnings.Count > 0) WriteLine(FormatWarnings(warnings));
                if (result.LeadersRemoved > 0) WriteLine(LabelLeaders.CleanedText(result.LeadersRemoved));
                if (mapNote is not null) WriteLine(mapNote);
                // Gar is reloaded after generation, as in the view branch.
                Gar.Reload();
                break;
        }
    }
}
