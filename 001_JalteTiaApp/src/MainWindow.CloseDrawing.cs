/*
 * Three window commands that end or change work in progress: closing a drawing tab, closing the
 * open project, and editing branding. Each one asks the user first and stops when declined. When
 * CloseProjectQuestion or CompanyBrandQuestion is set, it is awaited instead of the modal dialog.
 * Project closing makes sure there is a saved file, then builds the document state and a close
 * plan before showing its window. Branding gathers company and project tag values, then converts
 * image values before applying them.
 */
using System.Xml;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Editor.Sheets;
using Avalonia.Controls;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // Closes a drawing tab, the active one when none is given. The work in it is
    // offered for saving first; the neighbouring tab takes its place, or the start
    // page when it was the last one.
    public async Task<bool> CloseDrawingAsync(DrawingTab? tab = null)
    {
        tab ??= _activeDrawing;
        if (tab is null)
            return false;

        // ConfirmDiscardChangesAsync takes no tab, so the tab is activated first and the prompt
        // concerns it.
        ActivateDrawing(tab);
        if (!await ConfirmDiscardChangesAsync())
            return false;

        // The index is read before removal so the tab that slides into that slot can be chosen
        // next.
        int index = _drawings.IndexOf(tab);
        _drawings.Remove(tab);
        ForgetTab(tab);
        ReleaseDocument(tab.Document);
        ShowLayout(null);
        // Swaps out the current display list and disposes whatever was returned.
        GaW.SwapDisplayList(null, null)?.Dispose();
        RebuildDrawingTabs();
        _activeDrawing = null;

        if (_drawings.Count > 0)
        {
            // Example: closing index 2 of three tabs leaves two, and Min(2, 1) picks the new last
            // tab. Closing index 0 picks the former second tab.
            DrawingTab next = _drawings[Math.Min(index, _drawings.Count - 1)];
            ShowDrawing(next, next.ParkedList, next.ParkedView);
            // The parked list has been handed to ShowDrawing, so the tab no longer keeps it.
            next.ParkedList = null;
        }
        else
        {
            ShowStartPage(true);
            RefreshLayerControls();
            ResetPropertyPanel();
            UpdateTitle();
            RefreshStatusBarToggles();
        }
        return true;
    }

    // Closes the open project through its checklist. A project that was never saved
    // is saved first, since the close plan works from the file on disk.
    public async Task CloseProjectAsync()
    {
        Document? project = _document;
        if (project is null)
        {
            WriteLine(cpk.iqh.UJ());
            return;
        }

        if (project.FilePath is null)
        {
            WriteLine(cpk.iqh.ceE());
            // Nothing is planned unless the quick save succeeds and gives the project a path.
            if (!await SaveAsync(SaveMode.Quick))
            {
                WriteLine(cpk.iqh.cee());
                return;
            }
        }

        var state = DocBuilder.Build(project, (DocState?)null, null);
        // The null-forgiving FilePath relies on the save above having set a path.
        var plan = ProjectClose.Plan(project, project.FilePath!, state, Packager);
        var closeWindow = new CloseProjectWindow(plan) { GoTo = GoToWarning };
        // The close work is handed to the window as a callback rather than run here.
        closeWindow.Run = () => RunProjectCloseAsync(project, state, plan);

        if (CloseProjectQuestion is { } question)
            await question(closeWindow);
        else
            await closeWindow.ShowDialog(this);

        if (closeWindow.Result is null)
        {
            // A null result means the window ended without a result. When the plan could close,
            // one message is written; otherwise its problems are joined.
            WriteLine(plan.CanClose ? cpk.iqh.cee() : string.Join(cpk.iqh.BM(), plan.Problems));
            return;
        }

        if (CadastroService.AutoSave)
            await SaveCadastroAsync(project, project.FilePath!);
    }

    // Edits the company branding, or the open project's own when the dialog is set
    // to it. Image tags are adopted into the profile or beside the project file.
    public async Task EditCompanyBrandAsync(Window? owner = null)
    {
        Document? project = _document;
        Dictionary<string, string> company = CompanyProfile.Tags.ToDictionary(tag => tag, CompanyProfile.ProfileValue, StringComparer.Ordinal);
        Dictionary<string, string>? projectBrand = null;
        if (project is not null)
            projectBrand = CompanyProfile.Tags.Where(tag => HasProjectBrand(project, tag)).ToDictionary(tag => tag, tag => ProjectBrand(project, tag), StringComparer.Ordinal);

        var brandWindow = new CompanyBrandWindow(company, projectBrand, BrandSlots.UsedTags(DrawingStampModels(project)))
        {
            // Opens in project mode only when the project already has at least one brand tag of
            // its own.
            Project = projectBrand is { Count: > 0 }
        };
        brandWindow.CropImage = (slot, path) => CropBrandImageAsync(brandWindow, slot, path);

        bool accepted = CompanyBrandQuestion is { } question
            ? await question(brandWindow)
            : await brandWindow.ShowDialog<bool>(owner ?? this);
        if (!accepted)
            return;

        IReadOnlyList<(string, string)> changes = brandWindow.Changes;
        // An empty change list also passes All. So restore-all with no changes, or with only
        // cleared values, resets to defaults.
        if (brandWindow.RestoreAll && changes.All(change => change.Item2.Length == 0))
        {
            RestoreCompanyDefaults();
            return;
        }
        if (changes.Count == 0)
        {
            WriteLine(cpk.iqh.ceF());
            return;
        }

        var adopted = new List<(string, string)>();
        foreach ((string tag, string value) in changes)
        {
            try
            {
                // Empty values and non-image tags pass through unchanged. Image values are adopted
                // into the profile, or in project mode rasterized and adopted beside the project
                // file.
                adopted.Add((tag, value.Length == 0 || !CompanyProfile.ImageTags.Contains(tag)
                    ? value
                    : brandWindow.Project
                        ? ProjectStamp.AdoptLogo(CompanyProfile.Rasterized(value), project?.FilePath, true)
                        : CompanyProfile.AdoptImage(value)));
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException or XmlException)
            {
                // The failing tag is reported and left out of adopted, so the remaining changes
                // still apply.
                WriteLine(cpk.iqh.cef() + value + cpk.iqh.Py() + ex.Message);
            }
        }

        ApplyCompanyTags(adopted, brandWindow.Project);
        WriteLine(cpk.iqh.ceG() + (brandWindow.Project ? cpk.iqh.ceH() : cpk.iqh.ceg()) + cpk.iqh.eR());
    }
}
