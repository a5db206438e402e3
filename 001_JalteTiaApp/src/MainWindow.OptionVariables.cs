using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Plotting;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Drafting;
using JalteTia.Geo;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;
using JalteTia.Rendering.Settings;
using WorkItem = JalteTia.Core.Work.WorkItem;

namespace JalteTia.App;

/// <summary>Main application window (MDI-style: one window, many document tabs).</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>ICadHost — the quiet snap, kept in the drafting state.</summary>
    private void PutSnapLegacy(int value) => _drafting.SnapGridLegacy = value == 1;

    /// <summary>ICadHost — the preview the canvas actually uses.</summary>
    private int GetSelectionPreview() => GaW.SelectionPreview;

    /// <summary>ICadHost — the transient/active selection preview.</summary>
    private void PutSelectionPreview(int value) => SetSelectionPreview(value);

    /// <summary>ICadHost — the UCS icon the canvas actually uses.</summary>
    private int GetUcsIcon() => GaW.UcsIcon;

    /// <summary>ICadHost — the drawn UCS icon.</summary>
    private void PutUcsIcon(int value) => SetUcsIcon(value);

    /// <summary>ICadHost — the select-similar mode (the editor's, else the remembered one).</summary>
    private int GetSelectSimilarMode() => _editor?.SelectSimilarMode ?? _selectSimilarMode;

    /// <summary>ICadHost — set the select-similar mode now and for the next document.</summary>
    private void PutSelectSimilarMode(int value)
    {
        // Stored before the session check so a value set while no editor is open still applies
        // when the next document's editor is created.
        _selectSimilarMode = value;
        if (_editor is { } session) session.SelectSimilarMode = value;
    }

    private void OnPanelChanged(object? sender, EventArgs e) => ReloadVisiblePanels();

    private void OnPanelClosed(object? sender, EventArgs e) => ReloadVisiblePanels();

    /// <summary>
    /// The reference, plot and point documents all resolve to the same active document field, _document.
    /// </summary>
    private Document GetReferenceDocument() => _document;

    /// <summary>
    /// Command text goes through the same entry point as typed commands.
    /// </summary>
    private void RunCommandText(string command) => RunCommand(command);

    private void ReloadReference(ExternalReference reference) => SetReferenceLoaded(reference, true, true);

    /// <summary>
    /// Passes true for the second argument only when the reference's status is empty, so a refresh
    /// reloads a reference already in a normal state and leaves one with any set status as it is.
    /// Reload, by contrast, always passes true for both arguments.
    /// </summary>
    private void RefreshReference(ExternalReference reference) => SetReferenceLoaded(reference, reference.Status == "", false);

    private void DetachReference(ExternalReference reference) => UnloadExternalReference(reference);

    private Task<PlotRequest> ShowPageSetupDialog(string name, PageSetup setup, PlotDialogContext context)
        => new PageSetupWindow(name, setup, context).ShowDialog<PlotRequest>(this);

    private Task<string> ShowPlotStyleTableDialog(PlotStyleTable table, string name)
        => new PlotStyleTableWindow(table, name, SavePlotStyleTable).ShowDialog<string>(this);

    /// <summary>
    /// Used both as the dialog's save callback and directly, so both paths save the same way.
    /// </summary>
    private void SavePlotStyleTable(PlotStyleTable table, string name) => PlotStyles.Save(table, name);

    /// <summary>
    /// An empty command string is handed to RunCommand, which decides what the default action
    /// is.
    /// </summary>
    private void RunDefaultCommand() => RunCommand("");

    private Document GetPlotDocument() => _document;

    private EditorSession GetPlotEditor() => _editor;

    /// <summary>
    /// Wraps the single entity in an array so one focus path serves both single and multiple
    /// entities.
    /// </summary>
    private void FocusEntity(Entity entity) => FocusEntities(new[] { entity });

    private void OnPerimeterWindowClosed(object? sender, EventArgs e)
    {
        // Unhooks the static survey event so the closed perimeter window no longer keeps this
        // handler alive.
        GeoPerimeter.SurveyEdited -= OnSurveyEdited;
    }

    private void OnPointCodesWindowClosed(object? sender, EventArgs e)
    {
        // Same pattern for the point-code table's static Changed event.
        PointCodeTable.Changed -= OnPointCodeTableChanged;
    }

    private Document GetPointDocument() => _document;

    private EditorSession GetPointEditor() => _editor;

    private void FocusPointEntity(Entity entity) => FocusEntities(new[] { entity });

    /// <summary>
    /// Clearing the field lets the next request open a new point table instead of reusing the
    /// closed one.
    /// </summary>
    private void OnPointTableClosed(object? sender, EventArgs e) => _pointTable = null;

    /// <summary>
    /// Format ids are compared without regard to case, so "DWG" and "dwg" match the stored
    /// preference.
    /// </summary>
    private bool IsPreferredSaveFormat(CadSaveFormat format)
        => string.Equals(format.Id, _options.SaveFormat, StringComparison.OrdinalIgnoreCase);

    private void StoreDialogSections(Dictionary<string, bool> sections)
    {
        // The dictionary is stored as given, not copied, and the options section is written at
        // once so the dialog layout survives a restart.
        _options.DialogSections = sections;
        SaveOptions();
    }

    private void StoreDialogState(Dictionary<string, string> state)
    {
        // Same handling as the section flags: the state is kept by reference and saved right away.
        _options.DialogState = state;
        SaveOptions();
    }

    /// <summary>
    /// A renderer is created per call for the current document, so a document switch is picked up
    /// without caching.
    /// </summary>
    private Bitmap RenderGeoStamp(GeoStampModel model) => PreviewRenderer(_document).Invoke(model);

    private GeoStampPreview PreviewGeoStamp(GeoStampModel model, IReadOnlyDictionary<string, string> fields, (AbntSheet, bool) sheet)
        => LayoutPreviewFor(_document).Invoke(model, fields, sheet);

    /// <summary>
    /// Numeric settings are stored as given. No range checking happens here.
    /// </summary>
    private int GetCursorSize() => _options.CursorSize; private void PutCursorSize(int value) => UpdateOptions(s => s.CursorSize = value);
    private int GetPickBox() => _options.PickBox; private void PutPickBox(int value) => UpdateOptions(s => s.PickBox = value);
    private int GetGripSize() => _options.GripSize; private void PutGripSize(int value) => UpdateOptions(s => s.GripSize = value);

    /// <summary>GRIPS On/Off (1/0).</summary>
    private int GetGripsOn() => _options.Grips ? 1 : 0; private void PutGripsOn(int value) => UpdateOptions(s => s.Grips = value == 1);

    // The grip colors (normal / hover / selected).
    private int GetGripColor() => _options.GripColor; private void PutGripColor(int value) => UpdateOptions(s => s.GripColor = value);
    private int GetGripHover() => _options.GripHover; private void PutGripHover(int value) => UpdateOptions(s => s.GripHover = value);
    private int GetGripHot() => _options.GripHot; private void PutGripHot(int value) => UpdateOptions(s => s.GripHot = value);

    /// <summary>GRIPOBJLIMIT — the largest selection that still shows grips.</summary>
    private int GetGripObjLimit() => _options.GripObjLimit; private void PutGripObjLimit(int value) => UpdateOptions(s => s.GripObjLimit = value);

    /// <summary>PICKFIRST On/Off (1/0).</summary>
    private int GetPickFirst() => _options.PickFirst ? 1 : 0; private void PutPickFirst(int value) => UpdateOptions(s => s.PickFirst = value == 1);

    // COMMANDPREVIEW On/Off (1/0).
    private int GetCommandPreview() => _options.CommandPreview ? 1 : 0; private void PutCommandPreview(int value) => UpdateOptions(s => s.CommandPreview = value == 1);

    /// <summary>PICKADD (0/1/2).</summary>
    private int GetPickAdd() => _options.PickAdd; private void PutPickAdd(int value) => UpdateOptions(s => s.PickAdd = value);
    // PICKAUTO.
    private int GetPickAuto() => _options.PickAuto; private void PutPickAuto(int value) => UpdateOptions(s => s.PickAuto = value);
    // PICKDRAG.
    private int GetPickDrag() => _options.PickDrag; private void PutPickDrag(int value) => UpdateOptions(s => s.PickDrag = value);

    // LAYLOCKFADECTL — the locked-layer fade.
    private int GetLayLockFadeCtl() => _options.LayLockFadeCtl; private void PutLayLockFadeCtl(int value) => UpdateOptions(s => s.LayLockFadeCtl = value);

    /// <summary>SELECTIONPREVIEWLIMIT — the largest selection the hover highlight probes.</summary>
    private int GetSelectionPreviewLimit() => _options.SelectionPreviewLimit; private void PutSelectionPreviewLimit(int value) => UpdateOptions(s => s.SelectionPreviewLimit = value);

    /// <summary>SELECTCYCLING (0/1/2).</summary>
    private int GetSelectionCycling() => _options.SelectionCycling; private void PutSelectionCycling(int value) => UpdateOptions(s => s.SelectionCycling = value);

    // LISTINGINTEXTWINDOW — the command palette renders a listing result as a text window.
    private int GetListingTextWindow() => _options.ListingInTextWindow ? 1 : 0; private void PutListingTextWindow(int value) => UpdateOptions(s => s.ListingInTextWindow = value == 1);

    // Viewport rollover highlight.
    private int GetUmbrellaHoverGlow() => _options.UmbrellaHoverGlow ? 1 : 0;
    /// <summary>
    /// Every Put in this block goes through SetRenderSetting, so changes are applied and persisted
    /// in one place. Any value other than 1 turns a flag off, so 2 or -1 count as off.
    /// </summary>
    private void PutUmbrellaHoverGlow(int value) => UpdateOptions(s => s.UmbrellaHoverGlow = value == 1);

    private int GetUmbrellaAreaPreview() => _options.UmbrellaAreaPreview ? 1 : 0;
    private void PutUmbrellaAreaPreview(int value) => UpdateOptions(s => s.UmbrellaAreaPreview = value == 1);

    private int GetUnfilteredImages() => _options.UnfilteredImages ? 1 : 0;
    private void PutUnfilteredImages(int value) => UpdateOptions(s => s.UnfilteredImages = value == 1);

    private int GetUmbrellaGrid() => _options.UmbrellaGrid ? 1 : 0;
    private void PutUmbrellaGrid(int value) => UpdateOptions(s => s.UmbrellaGrid = value == 1);

    private int GetUmbrellaSnapTip() => _options.UmbrellaSnapTip ? 1 : 0;
    private void PutUmbrellaSnapTip(int value) => UpdateOptions(s => s.UmbrellaSnapTip = value == 1);

    // ROLLOVERTIPS — show property tips on hover.
    private int GetRolloverTips() => _options.RolloverTips ? 1 : 0; private void PutRolloverTips(int value) => UpdateOptions(s => s.RolloverTips = value == 1);

    // SHORTCUTMENU — the right-click menu.
    private int GetShortcutMenu() => _options.ShortcutMenu; private void PutShortcutMenu(int value) => UpdateOptions(s => s.ShortcutMenu = value);

    // SHORTCUTMENUDURATION — how long the right button is held before the menu pops.
    private int GetShortcutMenuDuration() => _options.ShortcutMenuDuration; private void PutShortcutMenuDuration(int value) => UpdateOptions(s => s.ShortcutMenuDuration = value);

    // AUTOSNAPSIZE — the marker's on-screen size.
    private int GetAutoSnapSize() => _options.AutoSnapSize; private void PutAutoSnapSize(int value) => UpdateOptions(s => s.AutoSnapSize = value);

    // APBOX On/Off (1/0) — the AutoSnap aperture box.
    private int GetApBox() => _options.ApBox ? 1 : 0; private void PutApBox(int value) => UpdateOptions(s => s.ApBox = value == 1);

    // TRACKPATH (0/1/2) — polar/object tracking-vector display.
    private int GetTrackPath() => _options.TrackPath; private void PutTrackPath(int value) => UpdateOptions(s => s.TrackPath = value);

    // CREATEBACKUP On/Off — write a .bak on save.
    private int GetCreateBackup() => _options.CreateBackup ? 1 : 0;
    /// <summary>
    /// Treated like the display flags: only 1 enables backups.
    /// </summary>
    private void PutCreateBackup(int value) => UpdateOptions(s => s.CreateBackup = value == 1);

    // INSUNITSSOURCE / INSUNITSTARGET — insert scale unit defaults.
    private int GetInsUnitsSource() => _options.InsUnitsSource;
    /// <summary>
    /// Unit codes are passed through unchecked, and source and target are stored independently.
    /// </summary>
    private void PutInsUnitsSource(int value) => UpdateOptions(s => s.InsUnitsSource = value);

    private int GetInsUnitsTarget() => _options.InsUnitsTarget;
    private void PutInsUnitsTarget(int value) => UpdateOptions(s => s.InsUnitsTarget = value);

    // OSNAPCOORD (0/1/2) — may snapped points override typed coordinates.
    private int GetOsnapCoord() => _options.OsnapCoord; private void PutOsnapCoord(int value) => UpdateOptions(s => s.OsnapCoord = value);

    // VIEWRES — curved entity display resolution.
    private int GetViewRes() => _options.ViewRes; private void PutViewRes(int value) => UpdateOptions(s => s.ViewRes = value);

    // NAVBARDISPLAY On/Off.
    private int GetNavBar() => _options.NavBar ? 1 : 0; private void PutNavBar(int value) => UpdateOptions(s => s.NavBar = value == 1);

    // LAYOUTTABS On/Off — the per-document layout tabs.
    private int GetLayoutTabs() => _options.LayoutTabs ? 1 : 0; private void PutLayoutTabs(int value) => UpdateOptions(s => s.LayoutTabs = value == 1);

    /// <summary>SELECTIONAREA On/Off (1/0).</summary>
    private int GetSelectionArea() => _options.SelectionArea ? 1 : 0; private void PutSelectionArea(int value) => UpdateOptions(s => s.SelectionArea = value == 1);

    // SELECTIONAREAOPACITY (rubber-band fill alpha).
    private int GetSelectionAreaOpacity() => _options.SelectionAreaOpacity; private void PutSelectionAreaOpacity(int value) => UpdateOptions(s => s.SelectionAreaOpacity = value);

    /// <summary>FADECTL as SET.</summary>
    private int Get3dFadePercent() => ReadEffectLevel(VisualEffects.FormForKey(VisualEffects.FadeKey), DefaultFadePercent);
    /// <summary>FADECTL set.</summary>
    private void Put3dFadePercent(int value) => UpdateOptions(s => s.FadeCtl = value);

    /// <summary>EDGEFADECTL as SET.</summary>
    private int Get3dEdgeFadePercent() => ReadEffectLevel(VisualEffects.FormForKey(VisualEffects.EdgeFadeKey), 100);
    /// <summary>EDGEFADECTL set.</summary>
    private void Put3dEdgeFadePercent(int value) => UpdateOptions(s => s.EdgeFadeCtl = value);

    /// <summary>
    /// Help is tied to the most recently opened options window, or to none if no options window is
    /// open.
    /// </summary>
    private Task ShowOptionsHelp() => ShowHelpAsync(OwnedWindows.OfType<OptionsWindow>().LastOrDefault());

    private void InvokeOptionsHelp() => OptionsHelp.Invoke();

    private string? GetUserMapsKeyTail()
    {
        // Read into a local once, so the null check and the tail both use the same value.
        var key = UserMapsKey;
        if (key == null) return null;
        // Only a tail of the key is returned for display. The full key is never handed out from
        // here.
        return ApiKeyProtector.Tail(key);
    }

    private void OnClosedStopWorkTracking(object? sender, EventArgs e)
    {
        // Unhooks the static long-work events first, so a closed window is no longer reachable
        // from them and gets no late Started or Finished calls while the timer and overlay are
        // being torn down.
        LongWork.Started -= OnWorkStarted;
        LongWork.Finished -= OnWorkFinished;
        // Both are null-conditional because the timer and the overlay may never have been created,
        // for example when the overlay was skipped off Windows.
        _workTimer?.Stop();
        _busyOverlay?.Dispose();
    }

    private void OnOpenedCreateBusyOverlay(object? sender, EventArgs e)
    {
        // The overlay is built at most once, only when busy work is not shown inline, and only on
        // Windows. It also needs a real native window handle, so a window without one keeps _busyOverlay
        // null and work tracking skips the overlay.
        if (_busyOverlay == null && !BusyInline && OperatingSystem.IsWindows())
        {
            var handle = TryGetPlatformHandle();
            if (handle != null && handle.Handle != IntPtr.Zero)
                _busyOverlay = new BusyOverlay(action => Dispatcher.UIThread.Post(action), null);
        }
    }

    private bool IsBusyInline() => BusyInline;

    private string? GetBusyStatusText()
    {
        // Text is shown only while fYP is above zero. At zero or below the status is null, so
        // nothing is displayed.
        if (fYP <= 0) return null;
        // An empty title is used when there is no current work, so the result is never null while
        // work is counted.
        return "" + (CurrentWork?.Title ?? "") + "";
    }

    private void OnWorkTimerTick(object? sender, EventArgs e) => MeasureUiGap();

    private void OnClosedReleaseModels(object? sender, EventArgs e)
    {
        // The static event is unhooked before the per-tab release, so no model-change notification
        // reaches this window while its documents' models are being freed.
        DocModels.PackagedModelChanged -= OnPackagedModelChanged;
        foreach (var tab in _drawings)
            ReleaseDocumentModels(tab.Document);
    }

    private Task OpenProjectSetup() => ShowProjectSetupAsync();

    private void OnFlushTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped before flushing, so each tick does one flush. Pending work is
        // flushed before the open tabs are.
        _autoSaveTimer.Stop();
        FlushPending();
        foreach (var tab in _drawings)
            FlushTab(tab);
    }

    private Task ShowPublishDialog(PublishList list, PublishDialogContext context)
        => new PublishWindow(list, context).ShowDialog(this);

    private IReadOnlyList<string> GetPublishPageSetups(PublishEntry entry)
    {
        // A null cache is passed, so every call loads the drawing afresh rather than reusing a
        // document loaded earlier. A drawing that fails to load yields an empty list, not null.
        var document = LoadPublishDrawing(entry.Drawing, (Dictionary<string, Document>?)null);
        return document?.PageSetups.Select(p => p.Name).ToList() ?? new List<string>();
    }
}
