/*
 * Imports SIGEF land parcels into the open drawing, either from downloads already waiting in
 * SigefDownloads or from a single file the user picks or types. RunAsync reads the files, has
 * SigefParcelImport.Analyze build a plan, and asks the user what to import. It uses forms when
 * dialogs are available and keyword prompts otherwise. The answers become a SigefParcelOptions,
 * which Run applies inside one transaction. Report then prints the outcome, and ShowInView zooms
 * to the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;
using V = JalteTia.Core.Geometry.Vector3d;

namespace JalteTia.Assistant.Engineering.SigefParcels
{
    // SIGEF parcels (`SIGEF`).
    //
    // Takes the pending SIGEF downloads or a file picked here, lists the parcels
    // and imports the chosen ones. A single pending parcel that is already on the
    // drawing can be refreshed from the file or ignored.
    public sealed class SigefParcelsCommand : EditorCommand
    {
        public override string Name => "SIGEF";
        public override string? LocalName => "SIGEFPAREF";

        public override string Description =>
            "Load and import SIGEF parcels or empty profiles";

        /// <summary>
        /// Keyword lists for the prompt-only path. Decisions sets the import mode, Perimetro sets
        /// what happens to an existing perimeter, and Refresh is the yes/no choice for a single
        /// live parcel. Filling is not used by this command.
        /// </summary>
        private static readonly KeywordList Decisions = KeywordList.Parse(
            "Ignores existing,None,Import all,Ignore existing,Replace existing",
            "Nenhum,Tudo,Ignorar existentes,Substituir existentes");

        private static readonly KeywordList Perimetro = KeywordList.Parse(
            "Perímetro completo/Apenas parcelas/Não tocar no perímetro/Substituir perímetro",
            "Complete perimeter/Delimited parcels/Don't touch the perimeter/Replace perimeter");

        private static readonly KeywordList Filling = KeywordList.Parse(
            "Report,Fill attributes,Download",
            "Relatório,Preencher atributos,Baixar");

        private static readonly KeywordList Refresh = KeywordList.Parse(
            "Ignore existing/Replace existing");

        // With dialogs the choices go through forms; otherwise through prompts.
        public override async Task RunAsync(EditorSession s)
        {
            // When downloads are pending, they supply the files, the preselected parcel keys and
            // the live flag, and no file is asked for.
            var loaded = SigefDownloads.TakePending();
            // Forms need both the session preference and a form-capable UI. The file picker below
            // also requires HasFileDialog; otherwise the path is typed.
            var from = s.UseDialogs && s.Ui.HasFormDialog;
            IReadOnlySet<string>? selected = null;
            var live = false;
            IReadOnlyList<SigefParcelFile> files;
            if (loaded is { } pending)
            {
                files = pending.Files;
                selected = pending.Checked;
                live = pending.FromPage;
            }
            else
            {
                var picked = new List<SigefParcelFile>();
                if (from && s.Ui.HasFileDialog)
                {
                    var file = await s.Ui.PickFileAsync("SIGEF parcels",
                        "SIGEF parcels (*.zip;*.csv;*.kml;*.kmz;*.json;*.geojson;*.shp)|*.zip;*.csv;*.kml;*.kmz;*.json;*.geojson;*.shp|all files (*.*)|*.*",
                        new[] { "*.csv", "*.kml", "*.kmz", "*.zip", "*.geojson", "*.json", "*.shp", "all files" });
                    // An empty or dismissed pick ends the command with no message.
                    if (string.IsNullOrWhiteSpace(file)) return;
                    var parcel = await s.Ui.RunWorkAsync("Reading SIGEF parcels",
                        false, _ => SigefParcelFiles.Read(file));
                    // The file is registered as a file-sourced download before the plan is built
                    // from it.
                    SigefDownloads.Add(parcel, SigefDownloadSource.File);
                    picked.Add(parcel);
                }
                else
                {
                    var typed = await s.GetStringAsync(
                        "SIGEF file -- a zip, csv or kml from the ribbon's SIGEF tab:", true);
                    // The typed path is trimmed of whitespace and then of surrounding quotes, so
                    // "parcels.zip" in quotes becomes parcels.zip. A non-Ok prompt status yields
                    // null and ends the command.
                    var text = typed.Status == PromptStatus.Ok
                        ? typed.Text?.Trim().Trim('"')
                        : null;
                    if (string.IsNullOrWhiteSpace(text)) return;
                    var parcel = await s.Ui.RunWorkAsync("Reading SIGEF parcels",
                        false, _ => SigefParcelFiles.Read(text));
                    SigefDownloads.Add(parcel, SigefDownloadSource.File);
                    picked.Add(parcel);
                }
                files = picked;
            }

            // The plan is analysed against the current document, so it can flag parcels already
            // drawn, an existing perimeter and conflicts.
            var plan = SigefParcelImport.Analyze(s.Document, files);
            // When nothing is importable, each unreadable file is reported, with its header when
            // it has one. "nothing to import" is printed only if no file failed.
            if (plan.Parcels.Count == 0)
            {
                foreach (var bad in plan.Unread)
                    s.Ui.WriteLine(bad.FileName + ": " + bad.Problem
                                   + (bad.Header.Length > 0 ? " header: " + bad.Header : string.Empty));
                if (plan.Unread.Count == 0)
                    s.Ui.WriteLine("nothing to import");
                return;
            }

            SigefParcelOptions options;
            // The refresh shortcut applies only to a live handover of exactly one parcel that
            // already has an Existing value. That value becomes the import mode.
            if (live && plan.Parcels is { Count: 1 } single && single[0] is { } one
                && one.Existing is { } mode)
            {
                // A single parcel opened for refreshing asks simply: refresh or
                // ignore.
                bool replace;
                if (from)
                    replace = await s.Ui.ShowFormAsync(SigefParcelForms.Again(one)) is not null;
                else
                {
                    s.Ui.WriteLine("This parcel is already on the drawing");
                    // Only the "Replace existing" keyword refreshes; any other answer cancels.
                    replace = (await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = "Refresh it from this file or ignore it "
                                  + Refresh.Display + " <Null>",
                        Keywords = Refresh,
                        Default = "Ignore existing"
                    })).IsKeyword("Replace existing");
                }
                if (!replace)
                {
                    s.Ui.WriteLine("SIGEF cancelled");
                    return;
                }
                // The refresh always replaces the perimeter and limits the import to this parcel's
                // key, compared ordinally.
                options = new SigefParcelOptions
                { Mode = mode, Perimeter = SigefPerimeterAction.Replace,
                    Selected = new HashSet<string>(StringComparer.Ordinal) { one.Key } };
            }
            else if (from)
            {
                // A live handover with no perimeter drawn opens the form with the parcel as the
                // imóvel itself. All other cases open it with the parcels as confrontantes.
                var form = await s.Ui.ShowFormAsync(SigefParcelForms.Parcels(plan, selected,
                    live && !plan.HasPerimeter ? SigefParcelMode.Imovel : SigefParcelMode.Confrontante));
                if (form is null)
                {
                    s.Ui.WriteLine("SIGEF cancelled");
                    return;
                }
                options = SigefParcelForms.Options(plan, form);
                // The plan is rebuilt under another EPSG code only when it needs a zone and the
                // form's epsg text is plain digits. NumberStyles.None rejects signs and spaces.
                // The code must also differ from the plan's and be known to CoordinateSystems.
                // Options were already derived from the earlier plan.
                if (plan.NeedsZone
                    && int.TryParse(form.Text("epsg"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var chosen)
                    && chosen != plan.Epsg
                    && CoordinateSystems.Find(chosen) is not null)
                    plan = SigefParcelImport.Analyze(s.Document, files, chosen);
            }
            else
            {
                // Parcels are listed numbered from 1, for example "! 1> ..." for the first row.
                foreach (var line in plan.Parcels.Select((p, i) => $"! {i + 1}> {p.Row}"))
                    s.Ui.WriteLine(line);
                var answer = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = "Import the parcels? " + Decisions.Display + " <Null>",
                    Keywords = Decisions,
                    Default = "Ignore existing"
                });
                // Cancelling here ends the command without the "SIGEF cancelled" line the form
                // paths print.
                if (answer.IsCancel)
                    return;
                var perimeter = SigefPerimeterAction.Complete;
                // The perimeter question is asked only when "Ignore existing" was chosen and a
                // perimeter is already drawn. Otherwise the perimeter is completed.
                if (answer.IsKeyword("Ignore existing") && plan.HasPerimeter)
                {
                    var decided = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = "A perimeter is already drawn: " + Perimetro.Display + " <Null>",
                        Keywords = Perimetro,
                        Default = "Complete perimeter"
                    });
                    if (decided.IsCancel)
                        return;
                    // "Delimited parcels" and "Don't touch the perimeter" both keep the perimeter.
                    // "Replace perimeter" replaces it, and anything else completes it.
                    perimeter = decided.IsKeyword("Replace perimeter")
                        ? SigefPerimeterAction.Replace
                        : decided.IsKeyword("Delimited parcels") || decided.IsKeyword("Don't touch the perimeter")
                            ? SigefPerimeterAction.Keep
                            : SigefPerimeterAction.Complete;
                }
                // Only "Ignore existing" imports as the imóvel; every other answer imports the
                // parcels as confrontantes. Selected stays null when nothing was preselected,
                // which means all parcels.
                options = new SigefParcelOptions
                {
                    Mode = answer.IsKeyword("Ignore existing")
                        ? SigefParcelMode.Imovel
                        : SigefParcelMode.Confrontante,
                    Perimeter = perimeter,
                    Selected = selected
                };
            }

            // The changes are committed first, then reported, then brought into view.
            var result = Run(s, plan, options);
            Report(s, plan, result);
            ShowInView(s, plan, options, live);
            // A live handover also selects any created outlines and prints one line per imported
            // parcel.
            if (live)
            {
                if (result.Outlines.Count > 0)
                    s.Ui.SetSelection(result.Outlines);
                // A null Selected set means every parcel in the plan counts as chosen.
                foreach (var record in plan.Parcels.Where(p => options.Selected is null
                                                               || options.Selected.Contains(p.Key))
                             .Select(p => p.Parcel))
                    s.Ui.WriteLine(Imported(record));
            }
        }

        // One line describing an imported parcel: its name, vertex count and area.
        public static string Imported(SigefParcel p) =>
            $"{(p.Denominacao.Length > 0 ? p.Denominacao : p.Code[..Math.Min(8, p.Code.Length)])}: "
            + $"{SigefParcelImport.Count(p.Vertices.Count, "vertex", "vertices")}, "
            + $"{SigefParcelImport.Hectares(p.AreaHa)}";

        // Zooms to the chosen parcels and, unless live, the property outline,
        // with a margin around them (a wider one below when live).
        private static void ShowInView(EditorSession session, SigefParcelPlan plan,
            SigefParcelOptions options, bool live = false)
        {
            // This uses the same selection rule as RunAsync, so the view frames exactly the
            // parcels that were imported.
            var chosen = plan.Parcels.Where(p => options.Selected is null
                                                 || options.Selected.Contains(p.Key)).ToList();
            // The property outline's vertices join the frame only when not live, so a live view
            // frames the parcels alone.
            var frame = chosen.SelectMany(p => p.Positions).Concat(plan.Property.SelectMany(r => r) is var outline && !live
                    ? outline : Array.Empty<V>()).ToList();
            if (frame.Count == 0)
                return;

            var x0 = frame.Min(v => v.X);
            var x1 = frame.Max(v => v.X);
            var y0 = frame.Min(v => v.Y);
            var y1 = frame.Max(v => v.Y);
            // The margin is 8% of the larger extent. For a frame 1000 wide and 400 tall, pad is
            // 80; when live, the bottom margin is 250 instead.
            var pad = Math.Max(x1 - x0, y1 - y0) * 0.08;
            var verticalPad = live ? Math.Max(x1 - x0, y1 - y0) * 0.25 : pad;
            session.Ui.ZoomTo(x0 - pad, y0 - verticalPad, x1 + pad, y1 + pad);
        }

        // The import against one drawing is its own transaction.
        public static SigefParcelResult Run(EditorSession s, SigefParcelPlan plan,
            SigefParcelOptions options)
        {
            // Commit is reached only if Apply returns. If Apply throws, the transaction is
            // disposed without a commit.
            using var t = s.StartTransaction("SIGEFPAREF");
            var result = SigefParcelImport.Apply(s, t, plan, options);
            t.Commit();
            return result;
        }

        private static void Report(EditorSession s, SigefParcelPlan plan,
            SigefParcelResult result)
        {
            // The summary comes from the result, while conflicts and unreadable files come from
            // the plan.
            s.Ui.WriteLine(result.Summary);
            foreach (var conflict in plan.Conflicts)
                s.Ui.WriteLine("! " + conflict.Text + " was mapped by you");
            foreach (var bad in plan.Unread)
                s.Ui.WriteLine("! " + bad.FileName + ": " + bad.Problem);
        }
    }
}
