using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using JalteTia.Assistant.Engineering;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.App;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Editor;
using JalteTia.IO;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // Geo stamp dialog: pick the cover to (re)draw, with preview, sheet and
    // project fields. A dismissed dialog may still carry a follow-up command;
    // on acceptance the header image changes go into the project data and
    // the stamp is changed.
    private async Task ChangeGeoStampAsync(Document document, EditorSession editor, string startSection)
    {
        GeoStampModel? current = GeoPerimeter.Read(document, null)?.Settings.StampModel;
        // The sheet's own model wins over the perimeter settings, and the user default is used
        // only when neither gives an id.
        string chosen = GeoSheet.StampModelOf(document)?.Id ?? current?.Id
            ?? GeoStampModels.UserDefault;
        var win = new JalteTia.App.Dialogs.GeoStampWindow(
            AvailableStampModels(document, current), chosen, PreviewRenderer(document),
            JalteTia.App.Dialogs.GeoStampWindow.Purpose.Change)
        { StartSection = startSection };
        var sheet = GeoSheet.ChosenSheet(document);
        if (sheet is { } s)
            win.Sheet = s;
        win.ImagePath = n => GeoSheetBlocks.ResolveImage(document, n);
        win.LayoutPreview = PreviewGeoStamp;
        win.CompanyBrand = owner => EditCompanyBrandAsync(owner);
        WireStampFilePickers(win);
        StyleDialog(win);

        // A dismissed dialog still runs its follow-up command, if any, and ends here without
        // touching the stamp; focus goes back to the drawing first.
        if (!(GeoStampDialog is not null
            ? await GeoStampDialog(win)
            : await win.ShowDialog<bool>(this)))
        {
            GaW.Focus();
            if (win.GoCommand == Strings.Str2101)
                await PropertyDataAsync(win.GoField);
            else if (!string.IsNullOrEmpty(win.GoCommand))
                RunCommand(win.GoCommand);
            return;
        }

        GaW.Focus();

        RecordStampModels(win);

        // The header image changes are project data.
        if (win.ImageChanges.Count > 0 && Editor is { } imgEd)
        {
            // The project data is cloned and the changes applied to the copy, so the document's
            // own settings change only through ApplyProjectData.
            var props = document.Settings.Project.Clone();
            foreach (var (key, value) in win.ImageChanges)
                props[key] = value;
            ApplyProjectData(document, imgEd, props);
        }

        var model = win.Selected;
        try
        {
            GeoPerimeter.EnsureReactor();
            var result = GeoSheet.ChangeStamp(editor, model.Id, win.DrawingDefault);
            WriteLine(
                "GEO: carimbo alterado para " + model.Name
                + Strings.Str2102
                + (win.DrawingDefault ? " Padrão do desenho definido." : string.Empty)
                + " — papel ajustado, "
                + result.Layouts.Count + " layout(s) agrupado(s).");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            WriteLine(ex.Message);
        }
    }

    // Changes the model of a placed analytic table. Returns the error
    // message, or null when the dialog was dismissed or the change was made.
    private async Task<string?> ChangeAnalyticTableAsync(Insert insert, Document document, EditorSession editor)
    {
        var table = GeoAnalyticTable.Read(insert);
        var gleba = GeoAnalyticTable.GlebaOf(GeoGlebas.All(document), table);
        var models = GeoTableModels.Available(gleba?.State);
        // The table's current model may be absent from the list for its state; it is added so the
        // dialog can still preselect it.
        if (models.All(m => m.Id != table.Model.Id))
            models.Add(table.Model);
        var win = new AnalyticTableWindow(models, table.Model.Id, ModelPreview(gleba!),
            AnalyticTableWindow.Purpose.Change, null);
        StyleDialog(win);

        bool accepted = AnalyticTableDialog is not null
            ? await AnalyticTableDialog(win)
            : await win.ShowDialog<bool>(this);
        // Focus returns to the drawing whether or not the dialog was accepted.
        GaW.Focus();
        if (!accepted)
            return null;

        SaveEditedModels(win);
        var model = win.Selected;
        // A non-null result is an error message and is returned without logging the change.
        var error = GeoAnalyticTable.SetModel(editor, model, new[] { insert },
            win.DrawingDefault, Strings.Str2103);
        if (error is not null)
            return error;
        WriteLine(Strings.Str2104 + model.Name + Strings.Str2102
            + (win.DrawingDefault ? Strings.Str2105 : Strings.Str2106));
        return null;
    }

    // Lock gate for project files: a file held by another session is logged
    // and the user decides how to go on; null means cancelled.
    private async Task<string?> EnsureProjectUnlockedAsync(string path)
    {
        // The holder is cleared on every call, so it is non-null afterwards only when this path is
        // found locked.
        _projectLockHolder = null;
        // Non-project paths and files that do not exist yet are not gated and take the same result
        // as an unlocked file.
        if (!CadSaveFormat.IsProjectPath(path)
            || !System.IO.File.Exists(path))
            return Strings.Str2107;
        var holder = JalteTia.IO.Project.DalrodorLock.Holder(path);
        if (holder is null)
            return Strings.Str2107;
        _projectLockHolder = holder;
        WriteLine(Strings.Str2102
            + System.IO.Path.GetFileName(path)
            + " já aberto por outra sessão: "
            + holder.Describe()
            + Strings.Str2106);
        // An unattended run cannot ask the user, so a locked project yields a message instead of a
        // prompt.
        if (_unattendedRun is not null)
            return "O projeto já está em uso; estampa pulada.";
        var decision = await ConfirmProjectLocked(path, holder);
        // Cancelling is logged and reported as null; any other choice is passed back to the
        // caller.
        if (decision == Strings.Str97)
        {
            WriteLine("Cancelado.");
            return null;
        }
        return decision;
    }

    // Stale sessions are logged and forgotten, their leftovers cleaned up in
    // the background; the recovery dialog opens when there is anything to
    // recover.
    private async Task ShowRecoveryDialogAsync(Func<SessionInfo, bool> isAlive)
    {
        // The last crash record is taken here, so a second call would not see the same crash.
        JsonObject? lastCrash = CrashGuard.TakeLastCrash();
        var (running, stale) = SessionMarker.Scan(Environment.ProcessId, isAlive);
        foreach (var session in stale)
        {
            AppLog.Warn(string.Create(CultureInfo.InvariantCulture,
                $"{Strings.Str2108}{session.ProcessId}{Strings.Str2109}{session.Version}{Strings.Str2110}{session.StartedUtc.ToLocalTime().ToString(Strings.Str2111, CultureInfo.InvariantCulture)}{Strings.Str2112}"));
            // Each stale session is forgotten before its cleanup is queued, and the cleanup gets
            // the moment it was forgotten.
            SessionMarker.Forget(session);
            var forgottenUtc = DateTime.UtcNow;
            BackgroundWork.Run(Strings.Str2113, () => CleanUpStaleSessionAsync(session, forgottenUtc));
        }

        // With no crash, no stale session and nothing else to recover, no dialog opens.
        var items = RecoveryItems(lastCrash, stale.Count > 0, running.Count > 0);
        if (items.Count == 0)
            return;

        string? crashNote = lastCrash is null
            ? null
            : Strings.Str2114
              + DateTime.Parse(lastCrash[Strings.Str2115]!.GetValue<string>(),
                  CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToString(Strings.Str2116)
              + Strings.Str2117
              + lastCrash[Strings.Str2118]?.GetValue<string>()
              + Strings.Str2119;

        var dialog = new RecoveryWindow(items, crashNote)
        {
            OpenItem = OpenRecoveryItemAsync,
            SaveItemAs = SaveRecoveryItemAsAsync,
            DiscardItem = DeleteRecoveryFile,
        };
        // The open dialog is kept so other code can reach it until its Closed handler runs.
        RecoveryDialog = dialog;
        dialog.Closed += OnRecoveryDialogClosed;
        await dialog.ShowDialog(this);
    }

    // Finishes pending work off the UI thread, then reports its state.
    private async Task<string> FlushPendingWorkAsync()
    {
        var pending = _pendingWork;
        if (pending is null)
            return PendingWorkStatus();
        // The flush runs on a pool thread so the UI stays responsive; the status is read
        // afterwards on the calling context.
        await Task.Run(() => pending.FlushAsync());
        return PendingWorkStatus();
    }

    // Closes the SIGEF browser window, if open, and deletes the site's
    // browser profile. The profile can stay locked a moment after the window
    // closes, hence the short wait.
    private async Task<string> ClearSigefProfileAsync()
    {
        if (_sigefBrowser is { } browser)
        {
            browser.Close();
            // A fixed 300 ms wait gives the closed browser time to release its profile files
            // before deletion.
            await System.Threading.Tasks.Task.Delay(300);
        }
        return await JalteTia.App.Services.Sigef.SigefBrowserProfile
             .DeleteAsync(JalteTia.App.Services.Sigef.SigefSite.Current.ProfileFolder)
            ? Strings.Str1
            : Strings.Str2;
    }

    // Closes every open drawing in turn, each after its own confirmation;
    // stops at the first one that stays open.
    public async Task CloseAllDrawingsAsync()
    {
        // The tab list is copied first because closing a drawing removes its tab; a refused close
        // ends the loop and leaves the rest open.
        foreach (var t in _drawings.ToList())
            if (!await CloseDrawingAsync(t))
                break;
    }
}
