/*
 * Imports the area map that a separate query window leaves as a pending request. RunAsync analyzes
 * the request's features against the document into a plan. When dialogs are available, it lets the
 * user confirm options, themes and a coordinate system. It rebuilds the plan when themes are
 * loaded or another system is chosen, then applies it and frames and selects the result. Run keeps
 * the document change inside one committed transaction, and Frame zooms to the outer rings of the
 * imported parts.
 */
using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo.Areas;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// <c>IMPORTAREAS</c> — importa o mapa de áreas que a janela "Consultar áreas" preparou.
/// A janela tem vida própria: pode ficar aberta enquanto se desenha, e ao clicar
/// <b>Importar</b> deixa o pedido nesta fila e chama <c>IMPORTAREAS</c>.
/// </summary>
public sealed class AreaImportCommand : EditorCommand
{
    /// <summary>Mensagem quando não há mapa pronto para importar.</summary>
    public const string NothingPending = "Nada para importar: escolha as áreas na janela Consultar áreas (CONSULTARAREAS) e clique em Importar para o desenho.";

    public override string Name => Commands.AreaImport;
    public override string LocalName => Commands.AreaImportLocal;
    public override string Description => AppStrings.CommandAreaImport;

    public override async Task RunAsync(EditorSession s)
    {
        AreaImportRequest? request = AreaImportPending.Take();
        // A missing request, or one whose feature list is null or empty, ends the command with a
        // message before any analysis or transaction.
        if (request?.Features is not { Count: > 0 })
        {
            s.Ui.WriteLine(NothingPending);
            return;
        }

        IReadOnlyList<AreaFeature> features = request.Features;
        AreaImportPlan plan = AreaImport.Analyze(s.Document, features);
        var options = new AreaImportOptions();
        // Themes are only used when the request carries a LoadThemes loader; without one the list
        // stays empty and the theme-loading branch below never runs.
        IReadOnlyCollection<string> themes = request.LoadThemes is null ? Array.Empty<string>() : request.Themes;

        int? epsg = null;
        if (s.UseDialogs && s.Ui.HasFormDialog)
        {
            FormValues? values = await s.Ui.ShowFormAsync(AreaImportForms.Confirm(plan, request.Themes, request.LoadThemes is not null));
            if (values is null)
            {
                s.Ui.WriteLine(AppStrings.CommandCancelledNothingImported);
                return;
            }

            options = AreaImportForms.Options(plan, values);
            themes = request.LoadThemes is null ? Array.Empty<string>() : AreaImportForms.Themes(values);
            // The typed code is accepted only if it parses as plain digits, differs from the
            // plan's own EPSG and is found by CoordinateSystems.Find. NumberStyles.None makes a
            // sign, space or separator fail the parse, which leaves the plan's system unchanged.
            if (plan.NeedsZone && int.TryParse(values.Text(AreaStrings.Coordinates), NumberStyles.None, CultureInfo.InvariantCulture, out int zone)
                && zone != plan.Epsg && CoordinateSystems.Find(zone) is not null)
            {
                epsg = zone;                       // o senhor escolheu outro sistema no diálogo
            }
        }

        // Only features whose layer Id equals AreaStrings.SigefLayerName go to theme loading;
        // features already in the document are dropped only when their key is in the options' skip
        // set.
        List<AreaFeature> selected = plan.Areas
            .Where(a => a.Layer.Id == AreaStrings.SigefLayerName && (!a.Existing || !options.Skip.Contains(a.Feature.Key)))
            .Select(a => a.Feature).ToList();
        if (themes.Count > 0 && selected.Count > 0 && request.LoadThemes is { } loadThemes)
        {
            s.Ui.WriteLine(AppStrings.AreaThemesLoading);
            (IReadOnlyList<AreaThemeFeature> themeFeatures, IReadOnlyList<string> themeNotes) = await AreaThemeImport.LoadAsync(selected, themes, loadThemes);
            // The plan is re-analyzed from the full feature list, not just the selected ones, and
            // passes epsg too, so a system chosen in the dialog is kept when themes are added.
            plan = AreaImport.Analyze(s.Document, features, epsg, themeFeatures, themeNotes);
        }
        else if (epsg is not null)                 // a consulta não roda no diálogo: o sistema entra já aqui
        {
            plan = AreaImport.Analyze(s.Document, features, epsg);
        }

        // The options from the dialog still apply to the rebuilt plan, because Analyze does not
        // receive them.
        AreaImportResult result = Run(s, plan, options);
        s.Ui.WriteLine(result.Summary + AppStrings.DecisionStatsSuffix);
        if (result.ScaleNote.Length > 0)
        {
            s.Ui.WriteLine(AppStrings.RasterImportTitle + result.ScaleNote);
        }

        if (plan.NeedsZone)
        {
            s.Ui.WriteLine(AppStrings.RasterImportTitle + plan.SystemNote);
        }

        Frame(s, result);
        if (result.Outlines.Count > 0)
        {
            s.Ui.SetSelection(result.Outlines);
        }
    }

    /// <summary>Importa o plano numa só transação (pode ser chamado sem interface).</summary>
    public static AreaImportResult Run(EditorSession s, AreaImportPlan plan, AreaImportOptions options)
    {
        using Transaction t = s.StartTransaction(Commands.AreaImportLocal);
        // Commit runs only after Apply returns; if Apply throws, the using block disposes the
        // transaction without committing.
        AreaImportResult result = AreaImport.Apply(s, t, plan, options);
        t.Commit();
        return result;
    }

    /// <summary>Enquadra o recém-importado na janela.</summary>
    public static void Frame(EditorSession s, AreaImportResult r)
    {
        List<Vector3d> pts = r.Imported.SelectMany(a => a.Parts).SelectMany(p => p.Outer).ToList();
        if (pts.Count == 0)
        {
            return;
        }

        // The margin is 8% of the larger side on the left, right and top, and 25% below. For
        // example, bounds of 0..100 by 0..40 give size 100, so the view spans (-8,-25) to
        // (108,48).
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y), maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
        double size = Math.Max(maxX - minX, maxY - minY);
        double m = size * 0.08;
        s.Ui.ZoomTo(minX - m, minY - size * 0.25, maxX + m, maxY + m);
    }
}
