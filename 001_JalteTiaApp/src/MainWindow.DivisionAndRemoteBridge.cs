/*
 * Starts a parcel-division session, shows the analytic-table chooser in two forms, offers a
 * native-format copy after a drawing with project data is saved, and starts or stops the remote
 * bridge. Division start finds its target through a chain of fallbacks, builds a default
 * configuration for the tool, creates the session and loads the panel, then awaits
 * ResolveDivisionAsync. The chooser form that takes a caller's table list swaps
 * GeoTableModels.User for the dialog and restores it in a finally block. The remote bridge is
 * created once and reused, and its status and call events post indicator refreshes to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Mcp.Remote;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.IO;
using JalteTia.IO.Project;
using JalteTia.Licensing;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Opens a division session for the given tool over the active parcel, the selected plain polyline, the only candidate in the drawing, or one the user picks.</summary>
    private async Task StartDivisionAsync(DivisionTool tool)
    {
        // Taking _document into a local keeps one document for the whole method, across its awaits
        // and lambdas.
        Document? document = _document;
        if (document == null || _divisionPanel == null)
            return;
        ShowDivisionPanel(true);
        GeoGleba? activeLeaf = _selectedDivisionNode?.Leaf;
        // The active division node's leaf is matched back to a parcel of the document through its
        // polyline.
        GeoGleba? parcel = activeLeaf == null ? null : GeoGlebas.All(document).FirstOrDefault((GeoGleba b) => b.Polyline == activeLeaf.Polyline);
        // A plain polyline is looked at only when no parcel was found and exactly one selected
        // entity passes IsPlainCandidate.
        Polyline? plainPolyline = parcel == null && GaW.Selection is { Count: 1 } selection && selection[0] is Polyline gd && GeoDivision.IsPlainCandidate(document, gd) ? gd : null;
        if (parcel == null && plainPolyline == null)
        {
            // With no explicit target, a choice is made only when it is unambiguous. Exactly one
            // closed parcel and no plain candidate, or the reverse, is taken. One parcel plus one
            // plain candidate picks neither, so the user is asked to pick.
            List<GeoGleba> list = GeoGlebas.All(document).Where((GeoGleba b) => b.Polyline.IsClosed).ToList();
            // Take(2) is enough to tell zero, one or several candidates apart without scanning all
            // of model space.
            List<Entity> plainCandidates = document.ModelSpace.Entities.Where((Entity e) => GeoDivision.IsPlainCandidate(document, e)).Take(2).ToList();
            if (list.Count == 1 && plainCandidates.Count == 0)
                parcel = list[0];
            else if (list.Count == 0 && plainCandidates.Count == 1)
                plainPolyline = (Polyline)plainCandidates[0];
        }
        if (parcel == null && plainPolyline == null)
        {
            _divisionPanel.SetHint(DivisionCatDialogText.Ui.bM());
            Vector3d? picked = await PickDivisionPointAsync(DivisionCatDialogText.Ui.Prompt(), GeoPickFilters.Parcels(document), false);
            if (!picked.HasValue)
            {
                _divisionPanel.SetHint(DivisionCatDialogText.Ui.NothingPicked());
                return;
            }
            Vector3d point = picked.Value;
            // Closed parcels are tested first for containing the picked point, and PlainAt is
            // tried only when none contains it.
            parcel = GeoGlebas.All(document).Where((GeoGleba b) => b.Polyline.IsClosed).FirstOrDefault((GeoGleba b) => GeoGlebaRecords.Locate(point, b.Polyline));
            plainPolyline = parcel == null ? GeoDivision.PlainAt(document, point) : null;
            if (parcel == null && plainPolyline == null)
            {
                _divisionPanel.SetHint(DivisionCatDialogText.Ui.a());
                return;
            }
        }
        if (plainPolyline != null)
        {
            // The plain polyline is wrapped in a parcel by PlainGleba. A null result stops the
            // flow with a hint.
            parcel = GeoDivision.PlainGleba(document, plainPolyline, DivisionCatDialogText.Ui.N6());
            if (parcel == null)
            {
                _divisionPanel.SetHint(DivisionCatDialogText.Ui.aO());
                return;
            }
        }
        // Each tool gets its own defaults: Points starts from an empty array, Parts from 3 with a
        // nested object, and every other tool from 10 with the same nested object. All three set
        // the same key to false.
        JsonObject config = tool switch
        {
            DivisionTool.Points => new JsonObject
            {
                [DivisionCatDialogText.Ui.ag()] = new JsonArray(),
                [DivisionCatDialogText.Ui.se()] = false
            },
            DivisionTool.Parts => new JsonObject
            {
                [DivisionCatDialogText.Ui.n7()] = 3,
                [DivisionCatDialogText.Ui.C3()] = new JsonObject
                {
                    [DivisionCatDialogText.Ui.I2()] = DivisionCatDialogText.Ui.Vv()
                },
                [DivisionCatDialogText.Ui.se()] = false
            },
            _ => new JsonObject
            {
                [DivisionCatDialogText.Ui.JD()] = 10,
                [DivisionCatDialogText.Ui.C3()] = new JsonObject
                {
                    [DivisionCatDialogText.Ui.I2()] = DivisionCatDialogText.Ui.Vv()
                },
                [DivisionCatDialogText.Ui.se()] = false
            },
        };
        // The new session replaces any previous one. PlainSource keeps the original polyline when
        // the parcel was built from it.
        _divisionSession = new DivisionSession(document, parcel, config, null)
        {
            PlainSource = plainPolyline
        };
        // The last argument tells the panel whether the source is a plain polyline rather than a
        // document parcel.
        _divisionPanel.Load(tool, parcel, config, false, plainPolyline != null);
        _divisionPanel.ShowingBefore = false;
        _divisionPanel.SetHint(tool switch
        {
            DivisionTool.Points => DivisionCatDialogText.Ui.PointsHint(),
            DivisionTool.Parts => DivisionCatDialogText.Ui.PartsHint(),
            _ => DivisionCatDialogText.Ui.DefaultToolHint(),
        });
        // Only a real parcel is marked active in the document. A wrapped plain polyline is not.
        if (plainPolyline == null)
            GeoGlebas.SetActive(document, parcel.Polyline);
        // Resolution runs only after the session, panel and hint are all set, since it works on
        // them.
        await ResolveDivisionAsync();
    }

    /// <summary>Shows the analytic-table chooser for a document; a confirmed choice is applied, recorded as the user default and persisted.</summary>
    private async Task ChooseAnalyticTableAsync(Document document)
    {
        GeoGleba? firstParcel = GeoGlebas.All(document).FirstOrDefault();
        AnalyticTableWindow geoTableWindow = new AnalyticTableWindow(GeoTableModels.Available(null), GeoTableModels.UserDefault, ModelPreview(firstParcel), AnalyticTableWindow.Purpose.Options, null);
        ExportCadastroAsync(geoTableWindow);
        // A registered AnalyticTableDialog delegate replaces the modal window. Otherwise the
        // window is shown modally over this one.
        bool confirmed = await (AnalyticTableDialog?.Invoke(geoTableWindow) ?? geoTableWindow.ShowDialog<bool>(this));
        GBO.Focus();
        if (!confirmed)
            return;
        SaveEditedModels(geoTableWindow);
        GeoTableModels.UserDefault = geoTableWindow.Selected.Id;
        // The built-in table is stored in the options as null, and any other table by its id.
        _options.GeoTableModel = geoTableWindow.Selected.Id == MainWindowText.Ui.BuiltInTableId() ? null : geoTableWindow.Selected.Id;
        SaveOptions();
        WriteLine(CommandBarText.Ui.eI6() + geoTableWindow.Selected.Name + CommandBarText.Ui.eR());
    }

    /// <summary>Shows the analytic-table chooser over the given user tables and returns the chosen table's id with the resulting table list, or null when the user cancels.</summary>
    private async Task<(string Source, IReadOnlyList<GeoTableModel> Owner)?> PickAnalyticTableAsync(IReadOnlyList<GeoTableModel> userModels, string selectedId, Window owner)
    {
        // Swapping in the caller's tables makes Available list them. The finally block puts the
        // saved list back on cancel, on return and on exceptions.
        IReadOnlyList<GeoTableModel> savedModels = GeoTableModels.User;
        GeoTableModels.User = userModels;
        try
        {
            GeoGleba? firstParcel = _document == null ? null : GeoGlebas.All(_document).FirstOrDefault();
            AnalyticTableWindow geoTableWindow = new AnalyticTableWindow(GeoTableModels.Available(null), selectedId, ModelPreview(firstParcel), AnalyticTableWindow.Purpose.Options, null);
            ExportCadastroAsync(geoTableWindow);
            if (!await (AnalyticTableDialog?.Invoke(geoTableWindow) ?? geoTableWindow.ShowDialog<bool>(owner)))
                return null;
            // The result pairs the chosen id with the caller's list merged with any edits made in
            // the window.
            return (geoTableWindow.Selected.Id, MergeEditedModels(userModels, geoTableWindow));
        }
        finally
        {
            GeoTableModels.User = savedModels;
        }
    }

    /// <summary>Offers to save a native-format copy beside a drawing that holds project data, once per document.</summary>
    private async Task SuggestDalrodorCopyAsync(Document document, string path, CadSaveFormat format)
    {
        // Each condition returns before any prompt: project formats, the suggestion turned off,
        // _quietScope set, or no project data. The set add runs last, so a document is only marked as
        // offered once it truly qualifies, and any later save of it is skipped.
        if (format.IsProject || !_options.SuggestDalrodor || _quietScope != null || !DalrodorPackage.HasProjectData(document) || !_dalrodorSuggested.Add(document))
            return;
        // The copy sits beside the saved file with only the extension changed, so a path ending in
        // "site.dxf" keeps "site" and takes the native extension.
        string dalrodorPath = Path.ChangeExtension(path, MainWindowText.Ui.DalrodorExtension());
        if (!await ConfirmSuggestDalrodor.Invoke(dalrodorPath))
            return;
        try
        {
            CadFileWriter.SaveCopy(document, dalrodorPath, CadSaveFormat.Dalrodor);
            WriteLine(MainWindowText.Ui.DalrodorCopySaved() + dalrodorPath + MainWindowText.Ui.DalrodorCopyBeside() + Path.GetFileName(path) + MainWindowText.Ui.DalrodorCopyEnd());
        }
        catch (CadSaveException ex)
        {
            AppLog.Error(string.Concat(MainWindowText.Ui.DalrodorCopyFailed(), dalrodorPath), ex);
            WriteLine(ex.Message);
        }
    }

    /// <summary>Starts the remote bridge, creating it on first use with this workstation's identity.</summary>
    private async Task StartRemoteBridgeAsync()
    {
        // A running bridge is left as is, so repeated starts do nothing.
        if (_remoteBridge != null && _remoteBridge.IsRunning)
            return;
        var licenseSession = LicenseSession;
        // The computer id is computed once on a worker thread and cached for later starts.
        _computerId = _computerId ?? await Task.Run(ComputerIdentity.CurrentId);
        if (_remoteBridge == null)
        {
            // The token callback uses the license session captured above, not whatever
            // LicenseSession returns later.
            RemoteBridge bridge = new RemoteBridge(AssistantEngine,
                new RemoteBridgeOptions
                {
                    Endpoint = new Uri(MainWindowText.Ui.iNs()),
                    ComputerId = _computerId,
                    ComputerName = ComputerIdentity.CurrentName
                },
                (refresh, ct) => licenseSession.AccessTokenAsync(refresh, ct),
                GallebexBrowserConnector?.Invoke());
            // Bridge events may arrive off the UI thread, so indicator refreshes are posted to the
            // dispatcher.
            bridge.StatusChanged += status => Dispatcher.UIThread.Post(RefreshGallebexBrowserIndicator);
            bridge.Calls.Changed += () => Dispatcher.UIThread.Post(RefreshGallebexBrowserIndicator);
            bridge.Failed += e => AppLog.Error(MainWindowText.Ui.iNt(), e);
            _remoteBridge = bridge;
        }
        // Start runs for a newly built bridge and for an existing one that was stopped, which
        // keeps the handlers attached at creation.
        _remoteBridge.Start();
        Dispatcher.UIThread.Post(RefreshGallebexBrowserIndicator);
    }

    /// <summary>Stops the remote bridge, if there is one, and refreshes its status.</summary>
    private async Task StopRemoteBridgeAsync()
    {
        // The bridge is kept after stopping, so the next start reuses it and its handlers.
        if (_remoteBridge != null)
            await _remoteBridge.StopAsync();
        Dispatcher.UIThread.Post(RefreshGallebexBrowserIndicator);
    }
}
