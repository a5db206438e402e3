/*
 * Loads saved drafting options into the live `_drafting` object, builds the status-bar menus for
 * object snap, grid, snap type and one-pick snap overrides, and writes drafting changes back to
 * the user settings file. Edits made through `ChangeDraftingSettings` run with
 * `_draftingSaveSuppressed` set and end in a single `SaveDraftingSettings` call. `_gridSnapKeys`
 * holds a snapshot of the five grid and snap values from the last load or save, so a document's
 * own grid and snap, loaded by `LoadDocumentGridSnap`, are written back only if the user changes
 * them afterwards. The rest handles drafting keys, default dialogs, the window title, new drawings
 * and closing with a prompt for unsaved work.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Remote;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering.Settings;
using JalteTia.Editor;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.IO;
using Res = JalteTia.App.Commands.Res;

 namespace JalteTia.App;

/// <summary>Main CAD host window: menus, editor, command line, Assistant dock, sheets.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>Highlights the edge that starts at <paramref name="edge"/> of a geo outline.</summary>
    private void HighlightGeoEdge(GeoState state, int edge)
    {
        // The modulo wraps the last edge back to vertex 0: with 4 vertices, edge 3 runs from
        // vertex 3 to vertex 0 because (3 + 1) % 4 = 0. The edge index must lie between 0 and
        // count - 1.
        int count = state.Vertices.Count;
        IReadOnlyList<Vector3d> edgePoints = [state.Vertices[edge].Position, state.Vertices[(edge + 1) % count].Position];
        FitView(edgePoints);
    }

    /// <summary>Object snap menu.</summary>
    public ContextMenu? OsnapMenu
    {
        // The setter is private, so only this class replaces the menu; `LoadDraftingSettings`
        // assigns it.
        get => _osnapMenu;
        private set => _osnapMenu = value;
    }

    /// <summary>Temporary-override snap menu.</summary>
    public ContextMenu? TemporarySnapMenu
    {
        get => _temporarySnapMenu;
        private set => _temporarySnapMenu = value;
    }

    /// <summary>
    /// Copies the dynamic-input display and tooltip options from a saved section.
    /// `LoadDraftingSettings` calls it in the middle of its restore.
    /// </summary>
    private void ApplyDynamicInputSettings(JalteTiaSettings.DraftingSection section)
    {
        _drafting.DynPrompt = section.DynPrompt;
        _drafting.DynInfoTips = section.DynInfoTips;
        _drafting.DynPiVis = section.DynPiVis;
        _drafting.DynDiVis = section.DynDiVis;
        _drafting.DynDiGrip = section.DynDiGrip;
        _drafting.DynToolTips = section.DynToolTips;
        _drafting.TooltipSize = section.TooltipSize;
        _drafting.TooltipTransparency = section.TooltipTransparency;
    }

    /// <summary>Restores the saved drafting settings and wires the status-bar snap menus.</summary>
    private void LoadDraftingSettings()
    {
        // With no saved section, `_drafting` keeps its current values, but the snapshot, menus and
        // handlers below are still set up.
        JalteTiaSettings.DraftingSection? saved = _settings.Drafting;
        if (saved != null)
        {
            _drafting.OsMode = saved.OsMode;
            _drafting.AutoSnap = saved.AutoSnap;
            // A zero or negative saved polar angle falls back to `fwT`, so a non-positive angle
            // never reaches `_drafting`.
            _drafting.PolarAngle = saved.PolarAngle > 0 ? saved.PolarAngle : fwT;
            _drafting.PolarMode = saved.PolarMode;
            _drafting.PolarAdditionalAngles = saved.PolarAdditionalAngles;
            // Out-of-range saved values are pulled back in: an aperture of 0 becomes 1, and a
            // `DynMode` of 5 becomes 3.
            _drafting.Aperture = Math.Clamp(saved.Aperture, 1, fZq);
            _drafting.DynMode = Math.Clamp(saved.DynMode, -3, 3);
            _drafting.DynPiCoords = saved.DynPiCoords;
            _drafting.DynPiFormat = saved.DynPiFormat;
            ApplyDynamicInputSettings(saved);
            _drafting.GridMode = saved.GridMode;
            _drafting.SnapMode = saved.SnapMode;
            _drafting.GridUnit = saved.GridUnit;
            _drafting.SnapUnit = saved.SnapUnit;
            _drafting.GridMajor = saved.GridMajor;
            _drafting.SnapType = saved.SnapType;
            // A negative saved polar distance is stored as 0.
            _drafting.PolarDistance = Math.Max(0, saved.PolarDistance);
            _drafting.SnapGridLegacy = saved.SnapGridLegacy;
        }

        // The snapshot is taken after the restore, so the first save compares against the values
        // just loaded.
        _gridSnapKeys = GridSnapKeys(_drafting);
        // The menu must exist before `RefreshOsnapMenu`, which returns early while `OsnapMenu` is
        // null.
        OsnapMenu = BuildOsnapMenu();
        RefreshOsnapMenu();
        // The handler is attached only after the saved values are applied, so
        // `OnDraftingSettingsChanged` does not see the assignments above.
        _drafting.Changed += OnDraftingSettingsChanged;
        GAR.ContextMenu = OsnapMenu;
        GAm.ContextMenu = BuildGridMenu();
        GAN.ContextMenu = BuildSnapMenu();
        UpdateStatusToggles();
        SyncViewToggles();
        TemporarySnapMenu = BuildTemporarySnapMenu();
        GaW.TemporarySnapMenuRequested += OnSnapMenuRequested;
        _editorUi.DraftingSettingsDialog = ShowDraftingSettingsAsync;
    }

    /// <summary>Loads a document's grid and snap into the drafting settings without writing them back.</summary>
    private void LoadDocumentGridSnap(Document document)
    {
        GridSnapSettings gridSnap = document.Settings.GridSnap;
        // A document whose grid and snap did not come from its file is seeded from
        // `DraftingSettings` defaults, overlaid with the user's saved grid and snap values. It is
        // then marked `FromFile`, so loading the same document again skips the seeding.
        if (!gridSnap.FromFile)
        {
            DraftingSettings defaults = new DraftingSettings();
            JalteTiaSettings.DraftingSection? saved = _settings.Drafting;
            if (saved != null)
            {
                defaults.GridMode = saved.GridMode;
                defaults.SnapMode = saved.SnapMode;
                defaults.GridUnit = saved.GridUnit;
                defaults.SnapUnit = saved.SnapUnit;
                defaults.GridMajor = saved.GridMajor;
            }

            defaults.StoreGridSnap(gridSnap);
            gridSnap.FromFile = true;
        }

        // The previous suppression value is restored rather than cleared, so a call nested inside
        // `ChangeDraftingSettings` keeps the outer suppression. The `finally` block resets both
        // flags even if `LoadGridSnap` throws.
        bool wasSuppressed = _draftingSaveSuppressed;
        _draftingSaveSuppressed = true;
        _loadingDrafting = true;
        try
        {
            _drafting.LoadGridSnap(gridSnap);
        }
        finally
        {
            _draftingSaveSuppressed = wasSuppressed;
            _loadingDrafting = false;
        }

        // Refreshing the snapshot makes the document's grid and snap count as unchanged, so the
        // next save keeps the user's previously saved values for these five keys.
        _gridSnapKeys = GridSnapKeys(_drafting);
    }

    private static (bool, bool, double, double, int) GridSnapKeys(DraftingSettings d)
    {
        // The tuple order is `GridMode`, `SnapMode`, `GridUnit`, `SnapUnit`, `GridMajor`;
        // `SaveDraftingSettings` compares them as `Item1` to `Item5`.
        return (d.GridMode, d.SnapMode, d.GridUnit, d.SnapUnit, d.GridMajor);
    }

    /// <summary>Writes the drafting settings back; grid and snap keys only when they changed here.</summary>
    private void SaveDraftingSettings()
    {
        // If loading the settings failed, nothing is written and `_gridSnapKeys` is not advanced.
        if (_settings.LoadError != null)
        {
            return;
        }

        (bool, bool, double, double, int) current = GridSnapKeys(_drafting);
        // With no saved section yet, unchanged grid keys take the values of a fresh section.
        JalteTiaSettings.DraftingSection previous = _settings.Drafting ?? new JalteTiaSettings.DraftingSection();
        // Each grid or snap key is taken from `_drafting` only when it differs from the snapshot.
        // For example, if a document sets `GridUnit` to 10 while the saved value is 5 and the user
        // then changes only `SnapMode`, `GridUnit` stays 5 and the new `SnapMode` is written.
        // `ToList` gives the section its own list of additional angles.
        JalteTiaSettings.DraftingSection section = new JalteTiaSettings.DraftingSection
        {
            OsMode = _drafting.OsMode,
            AutoSnap = _drafting.AutoSnap,
            PolarAngle = _drafting.PolarAngle,
            PolarMode = _drafting.PolarMode,
            PolarAdditionalAngles = _drafting.PolarAdditionalAngles.ToList(),
            Aperture = _drafting.Aperture,
            DynMode = _drafting.DynMode,
            DynPiCoords = _drafting.DynPiCoords,
            DynPiFormat = _drafting.DynPiFormat,
            DynPrompt = _drafting.DynPrompt,
            DynInfoTips = _drafting.DynInfoTips,
            DynPiVis = _drafting.DynPiVis,
            DynDiVis = _drafting.DynDiVis,
            DynDiGrip = _drafting.DynDiGrip,
            DynToolTips = _drafting.DynToolTips,
            TooltipSize = _drafting.TooltipSize,
            TooltipTransparency = _drafting.TooltipTransparency,
            GridMode = current.Item1 != _gridSnapKeys.Item1 ? current.Item1 : previous.GridMode,
            SnapMode = current.Item2 != _gridSnapKeys.Item2 ? current.Item2 : previous.SnapMode,
            GridUnit = current.Item3 != _gridSnapKeys.Item3 ? current.Item3 : previous.GridUnit,
            SnapUnit = current.Item4 != _gridSnapKeys.Item4 ? current.Item4 : previous.SnapUnit,
            GridMajor = current.Item5 != _gridSnapKeys.Item5 ? current.Item5 : previous.GridMajor,
            SnapType = _drafting.SnapType,
            PolarDistance = _drafting.PolarDistance,
            SnapGridLegacy = _drafting.SnapGridLegacy,
        };
        // The snapshot is advanced before the write is attempted.
        _gridSnapKeys = current;
        try
        {
            // Only a successful write replaces `_settings.Drafting` and re-arms the one-time error
            // message.
            JalteTiaSettings.SaveSection(_settings.WritablePath, "", section);
            _settings.Drafting = section;
            _draftingSaveErrorReported = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught; any other exception propagates. Each
            // failure is logged, but it is reported on the command line only once until a save
            // succeeds.
            AppLog.Error("" + _settings.WritablePath, ex);
            if (!_draftingSaveErrorReported)
            {
                WriteLine("" + _settings.WritablePath + "" + ex.Message);
                _draftingSaveErrorReported = true;
            }
        }
    }

    /// <summary>Applies a drafting change without write-back in between, then saves once.</summary>
    private void ChangeDraftingSettings(Action change)
    {
        // If `change` throws, the flag is still cleared, but the exception skips the save.
        _draftingSaveSuppressed = true;
        try
        {
            change();
        }
        finally
        {
            _draftingSaveSuppressed = false;
        }

        SaveDraftingSettings();
    }

    private ContextMenu BuildOsnapMenu()
    {
        // Adds one checkbox item per catalog mode; its `Tag` holds the mode, which
        // `RefreshOsnapMenu` reads back. `StaysOpenOnClick` lets several modes be toggled in one
        // opening of the menu.
        ContextMenu menu = new ContextMenu { Name = "" };
        foreach (OsnapCatalog.Entry entry in OsnapCatalog.Modes)
        {
            MenuItem item = new MenuItem
            {
                Name = "" + entry.Keyword,
                Header = entry.Label,
                Icon = CreateOsnapIcon(entry),
                Tag = entry.Mode,
                ToggleType = MenuItemToggleType.CheckBox,
                StaysOpenOnClick = true,
            };
            item.Click += (_, _) => ToggleOsnapMode(entry.Mode);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        MenuItem settings = new MenuItem { Name = "", Header = "" };
        // The task is discarded; this item opens the settings dialog on the Object Snap tab.
        settings.Click += (_, _) => _ = ShowDraftingSettingsAsync(DraftingSettingsTab.ObjectSnap);
        menu.Items.Add(settings);
        return menu;
    }

    /// <summary>Keeps the OSNAP menu's checks in lockstep with the selected snap modes.</summary>
    private void RefreshOsnapMenu()
    {
        // The menu is null until `LoadDraftingSettings` builds it.
        if (OsnapMenu == null)
        {
            return;
        }

        // `OfType` skips separators, and the `Tag` test skips the settings item, whose `Tag` is
        // not a mode.
        foreach (MenuItem item in OsnapMenu.Items.OfType<MenuItem>())
        {
            if (item.Tag is OsnapModes mode)
            {
                // An item is checked when any bit of its mode is set in `SelectedOsnapModes`.
                item.IsChecked = (_drafting.SelectedOsnapModes & mode) != 0;
            }
        }
    }

    public void ToggleOsnapMode(OsnapModes mode)
    {
        // The new state is the opposite of the current one: a mode with no selected bits is turned
        // on, otherwise it is turned off. The change goes through `ChangeDraftingSettings`, so it
        // is saved once.
        bool on = (_drafting.SelectedOsnapModes & mode) == 0;
        ChangeDraftingSettings(() => _drafting.SetOsnapMode(mode, on));
    }

    private ContextMenu BuildGridMenu()
    {
        // The grid menu has a single item, which opens the Snap and Grid tab.
        MenuItem settings = new MenuItem { Name = "", Header = "" };
        settings.Click += (_, _) => _ = ShowDraftingSettingsAsync(DraftingSettingsTab.SnapAndGrid);
        ContextMenu menu = new ContextMenu { Name = "" };
        menu.Items.Add(settings);
        return menu;
    }

    private ContextMenu BuildSnapMenu()
    {
        MenuItem polarSnap = new MenuItem { Name = "", Header = "", ToggleType = MenuItemToggleType.Radio };
        MenuItem gridSnap = new MenuItem { Name = "", Header = "", ToggleType = MenuItemToggleType.Radio };
        MenuItem settings = new MenuItem { Name = "", Header = "" };
        // The two radio items write `SnapType` 1 and 0 through `ChangeDraftingSettings`, so each
        // click causes one save.
        polarSnap.Click += (_, _) => ChangeDraftingSettings(() => _drafting.SnapType = 1);
        gridSnap.Click += (_, _) => ChangeDraftingSettings(() => _drafting.SnapType = 0);
        settings.Click += (_, _) => _ = ShowDraftingSettingsAsync(DraftingSettingsTab.SnapAndGrid);
        ContextMenu menu = new ContextMenu { Name = "" };
        menu.Items.Add(polarSnap);
        menu.Items.Add(gridSnap);
        menu.Items.Add(new Separator());
        menu.Items.Add(settings);
        // The checks are set on every opening from the current `SnapType`, so they follow changes
        // made elsewhere.
        menu.Opening += (_, _) =>
        {
            polarSnap.IsChecked = _drafting.SnapType == 1;
            gridSnap.IsChecked = _drafting.SnapType == 0;
        };
        return menu;
    }

    private void OnOsnapButtonClick(object? sender, RoutedEventArgs e)
    {
        // The null-forgiving operator relies on `LoadDraftingSettings` having built the menu.
        OsnapMenu!.Open(GAR);
    }

    internal static Controls.Icon CreateOsnapIcon(OsnapCatalog.Entry entry)
    {
        // The icon kind comes from the keyword lower-cased with the invariant culture, so it does
        // not vary with the user's locale.
        return new Controls.Icon { Kind = "" + entry.Keyword.ToLowerInvariant(), Width = fzd, Height = fzd };
    }

    private ContextMenu BuildTemporarySnapMenu()
    {
        // Lists fixed override items, then one item per catalog mode, then one more override; each
        // item submits its keyword to the running command.
        ContextMenu menu = new ContextMenu { Name = "" };

        // The local function captures `menu`, so every item it creates lands in this menu.
        void AddOverride(string name, string header, string keyword, Controls.Icon? icon)
        {
            MenuItem item = new MenuItem { Name = name, Header = header, Icon = icon };
            item.Click += (_, _) => SubmitSnapOverride(keyword);
            menu.Items.Add(item);
        }

        AddOverride("", "", "", null);
        AddOverride("", "", "", null);
        AddOverride("", "", "", null);
        menu.Items.Add(new Separator());
        foreach (OsnapCatalog.Entry entry in OsnapCatalog.Modes)
        {
            AddOverride("" + entry.Keyword, entry.Label, "" + entry.Keyword, CreateOsnapIcon(entry));
        }

        menu.Items.Add(new Separator());
        AddOverride("", "", "", null);
        menu.Items.Add(new Separator());
        MenuItem settings = new MenuItem { Name = "", Header = "" };
        // This item closes the menu itself before opening the dialog on the Object Snap tab.
        settings.Click += (sender, e) =>
        {
            menu.Close();
            _ = ShowDraftingSettingsAsync(DraftingSettingsTab.ObjectSnap);
        };
        menu.Items.Add(settings);
        return menu;
    }

    /// <summary>Sends a one-pick snap override to the running command.</summary>
    private void SubmitSnapOverride(string keyword)
    {
        // With no command running, a message is written and nothing is submitted.
        if (!_processor.IsCommandActive)
        {
            WriteLine("");
            return;
        }

        _processor.Submit(keyword);
        // Focus moves back to `GBO` after the keyword is submitted.
        GBO.Focus();
    }

    private void ToggleObjectTracking()
    {
        // Changes `_drafting` directly, not through `ChangeDraftingSettings`, then writes one of
        // two messages depending on the new state.
        _drafting.ObjectTrackingOn = !_drafting.ObjectTrackingOn;
        WriteLine(_drafting.ObjectTrackingOn ? "" : "");
    }

    private void OnObjectTrackingClick(object? sender, RoutedEventArgs e)
    {
        ToggleObjectTracking();
    }

    /// <summary>Drafting keys: Tab, Shift+Space, Ctrl+W, Escape and F11.</summary>
    private bool HandleDraftingKey(KeyEventArgs e)
    {
        // Returns true only when the key was consumed; false lets the caller keep handling it.
        switch (e.Key)
        {
            case Key.Tab:
                // Tab with any modifier breaks out and returns false.
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    if (string.IsNullOrEmpty(GBO.Text))
                    {
                        // With empty input, `CycleSnap` is tried first and `TabAction` only if it
                        // declined. If both decline, the key falls through to `TabDynamicField`.
                        if (GaW.CycleSnap() || GaW.TabAction())
                        {
                            e.Handled = true;
                            return true;
                        }
                    }

                    if (GaW.TabDynamicField(GBO.Text))
                    {
                        // Once a dynamic field has taken the typed text, the input is cleared.
                        SetInputText(string.Empty, false);
                        e.Handled = true;
                        return true;
                    }

                    return false;
                }

                break;
            case Key.Space:
                // Shift+Space cycles picks only while the input is empty.
                if (e.KeyModifiers == KeyModifiers.Shift && string.IsNullOrEmpty(GBO.Text) && GaW.CyclePick())
                {
                    e.Handled = true;
                    return true;
                }

                break;
            case Key.W:
                if (e.KeyModifiers == KeyModifiers.Control)
                {
                    e.Handled = true;
                    // Ctrl+W sets selection cycling to 2 when it is 0, and to 0 for any other
                    // value; for example, 1 becomes 0.
                    PutSelectionCycling(GetSelectionCycling() == 0 ? 2 : 0);
                    return true;
                }

                break;
            case Key.Escape:
                // Escape is consumed only when a selection cycle was actually dismissed.
                if (DismissSelectionCycle())
                {
                    e.Handled = true;
                    return true;
                }

                break;
            case Key.F11:
                // F11 is always consumed, whatever the modifiers.
                e.Handled = true;
                ToggleObjectTracking();
                return true;
        }

        return false;
    }

    /// <summary>The host's save dialog.</summary>
    public Func<string, CadSaveFormat, Task<(string Path, CadSaveFormat Format)?>>? SaveFilePicker
    {
        get => _saveFilePicker;
        set => _saveFilePicker = value;
    }

    public Func<string, Task<SaveChangesAnswer>>? ConfirmSaveChanges
    {
        get => _confirmSaveChanges;
        set => _confirmSaveChanges = value;
    }

    public Func<string, Task<VersionChangeAnswer>>? ConfirmVersionChange
    {
        get => _confirmVersionChange;
        set => _confirmVersionChange = value;
    }

    /// <summary>
    /// Falls back to a resource string when no drawing is active.
    /// </summary>
    private string DrawingName => _activeDrawing?.Name ?? Res.UIPicker.aCl;

    /// <summary>
    /// The attribute tells nullable analysis that the three dialog properties are non-null after
    /// this call.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveFilePicker), nameof(ConfirmSaveChanges), nameof(ConfirmVersionChange))]
    private void WireDefaultDialogs()
    {
        SaveFilePicker = PickSaveFormatAsync;
        ConfirmSaveChanges = AskSaveChangesAsync;
        ConfirmVersionChange = AskVersionChangeAsync;
        // The import wizard opens as a modal dialog owned by this window.
        ImportPointsDialog = wizard => wizard.ShowDialog<Dialogs.PointImportPlan>(this);
    }

    /// <summary>Keeps the title on the open drawing's name.</summary>
    private void UpdateTitle()
    {
        // A null document counts as unmodified, so no suffix is added.
        Title = Res.UI.FormatString(Res.UI.aCG, DrawingName, (_document?.IsModified ?? false) ? Res.UI.aiW : string.Empty);
        UpdateTitleText();
    }

    private void OnDocumentModifiedChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the update is posted. The sender is
        // checked inside the posted action because `_document` may have changed before it runs;
        // events from other documents are ignored.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (sender == _document)
                {
                    UpdateTitle();
                }
            });
            return;
        }

        if (sender == _document)
        {
            UpdateTitle();
        }
    }

    private static bool SamePath(string left, string right)
    {
        // Both paths are made absolute before comparing, so relative forms of the same file match;
        // the comparison ignores case. `GetFullPath` throws on invalid paths.
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Default-named convenience wrapper for <see cref="NewDrawingAsync(string)"/>.</summary>
    public Task NewDrawingAsync() => NewDrawingAsync(Res.UI.aCg);

    public Task NewDrawingAsync(string template)
    {
        // The template document gets a display list built before it is added as a drawing tab.
        Document fresh = DrawingTemplates.Create(template);
        AddDrawing(fresh, DisplayListBuilderFor(false).Build(fresh, null));
        WriteLine($"Created {template} drawing: {DrawingName}.");
        SyncStartPage();
        return Task.CompletedTask;
    }

    /// <summary>The bundled sample drawing.</summary>
    public static string SampleDrawingPath =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "samples", "electrical-single-line.dxf");

    /// <summary>
    /// The sample drawing is opened through the template path, not by a plain open.
    /// </summary>
    public Task OpenSampleDrawingAsync() => NewFromTemplateAsync(SampleDrawingPath, "");

    internal void CloseWithoutPrompt()
    {
        // Each tab is released before the flag is set; `OnClosing` then skips every prompt.
        foreach (DrawingTab tab in _drawings)
        {
            ReleaseDrawing(tab);
        }
        _closeWithoutPrompt = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        AppLog.Info(Res.UI.FormatString(Res.UI.aCJ, e.CloseReason, e.IsProgrammatic ? Res.UI.aCj : string.Empty));
        // A connected remote bridge also counts as a reason to ask before closing.
        bool remoteConnected = _remoteBridge?.Status is { State: RemoteBridgeState.Connected };
        // `&&` binds tighter than `||`: the window closes directly when the flag is set, or when
        // no tab is modified and no remote bridge is connected.
        if (_closeWithoutPrompt || !_drawings.Any(static tab => tab.IsModified) && !remoteConnected)
        {
            StopTimersAndHooks();
            return;
        }

        // Closing is cancelled, and the confirmation is posted so that it runs after this event
        // handler returns.
        e.Cancel = true;
        Dispatcher.UIThread.Post(ConfirmAndClose);
    }
}
