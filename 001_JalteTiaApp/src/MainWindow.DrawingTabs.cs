/*
 * Runs the window's drawing tabs, several status-bar popup menus, clean-screen mode, the start
 * page, the recent-files list and the terrain surfaces panel. Each open document is a DrawingTab,
 * and only the active one is attached to the viewport. The others are parked with their display
 * list, view snapshot and layout, so ParkActiveDrawing has to run before ShowDrawing swaps another
 * tab in. After each change, RebuildDrawingTabs regenerates the tab strip from _drawings, and
 * SyncStartPage switches the drawing controls off while the start page is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow
{
    private void OnCommandManager(object? sender, RoutedEventArgs e)
    {
        UpdateStatusToggles();
        RunCommand("commandmanager");
    }

    private void OnLayerPalette(object? sender, RoutedEventArgs e) => Gar.ContextMenu?.Open(Gar);
    private void OnVisibilityMenu(object? sender, RoutedEventArgs e) => OsnapMenu?.Open(OsnapButton);
    /// <summary>
    /// The saving menu is built lazily on first open and reused afterwards through _savingMenu.
    /// </summary>
    private void OnOrthoMenu(object? sender, RoutedEventArgs e) => SavingMenu().Open(SavingButton);

    /// <summary>
    /// Both snap and save-depth menus are built once and cached. The Opening handlers then re-sync
    /// their checks from current state on every open.
    /// </summary>
    // OsnapMenu and BuildOsnapMenu: one copy, in MainWindow.DraftingSettings.cs (the OSNAP modes of OsnapCatalog, kept checked by RefreshOsnapMenu).

    private ContextMenu SavingMenu() => _savingMenu ??= BuildSavingMenu();

    /// <summary>
    /// Builds one checkbox item per save depth 0 to 2, with the depth stored in Tag. The Opening
    /// handler re-checks the item whose Tag equals the document's SaveDepth, and the menu is also
    /// attached to SavingButton as its context menu.
    /// </summary>
    private ContextMenu BuildSavingMenu()
    {
        var menu = new ContextMenu { Name = "SavingMenu" };
        var depths = new (int Level, string Label)[]
        {
            (0, UiText.SaveDepthLabel0),
            (1, UiText.SaveDepthLabel1),
            (2, UiText.SaveDepthLabel2)
        };
        foreach (var (level, label) in depths)
        {
            var item = new MenuItem { Name = "Save_" + level, Header = label, ToggleType = MenuItemToggleType.CheckBox, Tag = level };
            item.Click += (_, _) => SetSaveDepth(level);
            menu.Items.Add(item);
        }
        menu.Opening += (_, _) =>
        {
            // With no document, depth 0 is shown as checked.
            int level = _document?.Settings.SaveDepth ?? 0;
            foreach (var item in menu.Items.OfType<MenuItem>())
                item.IsChecked = (int)item.Tag! == level;
        };
        SavingButton.ContextMenu = menu;
        return menu;
    }

    /// <summary>
    /// Unlike the saving menu, this menu is rebuilt on every open, so its checks and enabled state
    /// match the document at that moment. With no document, units 2 is checked and every unit item
    /// is disabled, but the two command items after the separator stay usable.
    /// </summary>
    private ContextMenu UnitsMenu()
    {
        var menu = new ContextMenu { Name = UiText.UnitsMenuName };
        int current = _document?.Settings.LinearUnits ?? 2;
        foreach (var (units, label) in _unitOptions)
        {
            var item = new MenuItem
            {
                Name = UiText.UnitsItemPrefix + units,
                Header = label,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = units == current,
                IsEnabled = _document != null
            };
            item.Click += (_, _) => SetLinearUnits(units);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(UiText.UnitsCommandHeader, UiText.UnitsCommand, null, null));
        menu.Items.Add(MenuItem(UiText.UnitsDialogHeader, UiText.UnitsDialogCommand, null, null));
        return menu;
    }

    private void OnUnitsMenu(object? sender, RoutedEventArgs e) => UnitsMenu().Open(UnitsButton);

    /// <summary>
    /// Asking for the current state only refreshes the toggles. Turning the mode on records the
    /// visibility of GAc, GAd and ToolSets plus the Docking layout in _cleanScreenState and then
    /// hides them. Turning it off restores from that snapshot.
    /// </summary>
    public void SetCleanScreen(bool on)
    {
        if (on == IsCleanScreen)
        {
            UpdateStatusToggles();
            return;
        }
        if (on)
        {
            _cleanScreenState = new CleanScreenState(GAc.IsVisible, GAd.IsVisible, ToolSets.IsVisible, Docking.Layout);
            GAc.IsVisible = false;
            GAd.IsVisible = false;
            ToolSets.IsVisible = false;
            // Matching panels are copied to a list first, so Docking.Panels is not being
            // enumerated while Docking.Hide runs.
            foreach (var panel in Docking.Panels.Where(HiddenInCleanScreen).ToList())
                Docking.Hide(panel.Id);
            WriteLine(UiText.CleanScreenOn);
        }
        else
        {
            var state = _cleanScreenState;
            // Without a snapshot nothing is restored and no message is written, though the toggles
            // are still refreshed below.
            if (state != null)
            {
                _cleanScreenState = null;
                GAc.IsVisible = state.Menu;
                GAd.IsVisible = state.Ribbon;
                ToolSets.IsVisible = state.ToolSets;
                Docking.Apply(state.Layout);
                WriteLine(UiText.CleanScreenOff);
            }
        }
        UpdateStatusToggles();
    }

    private void OnCleanScreen(object? sender, RoutedEventArgs e) => SetCleanScreen(!IsCleanScreen);

    /// <summary>
    /// Acts as a toggle. If the document has isolation-hidden entities, it runs the unisolate
    /// command and returns. Otherwise it clears the button's check and pops up a menu offering the
    /// isolate and hide commands.
    /// </summary>
    private void OnIsolateMenu(object? sender, RoutedEventArgs e)
    {
        var document = _document;
        if (document != null)
        {
            var hidden = document.IsolationHidden;
            if (hidden != null && hidden.Count > 0)
            {
                RunCommand(UiText.UnisolateCommand);
                RefreshStatusBarToggles();
                return;
            }
        }
        IsolateButton.IsChecked = false;
        var menu = new ContextMenu { Name = UiText.IsolateMenuName };
        menu.Items.Add(MenuItem(UiText.IsolateHeader, UiText.IsolateCommand, null, UiText.IsolateIcon));
        menu.Items.Add(MenuItem(UiText.HideHeader, UiText.HideCommand, null, UiText.HideIcon));
        menu.Open(IsolateButton);
    }

    private void OnIsometricSnap(object? sender, RoutedEventArgs e)
    {
        _drafting.IsometricSnap = !_drafting.IsometricSnap;
        WriteLine(_drafting.IsometricSnap ? UiText.IsoSnapOn : UiText.IsoSnapOff);
        UpdateStatusToggles();
    }

    public IReadOnlyList<DrawingTab> Drawings => _drawings;

    public DrawingTab? ActiveDrawing => _activeDrawing;

    public bool IsStartPageVisible => StartPage.IsVisible;

    /// <summary>
    /// Parks the current drawing before the new tab is created. Saved files get number 0, and each
    /// untitled drawing takes the next counter value: with the counter at 1, the drawing gets 1 and
    /// the counter becomes 2.
    /// </summary>
    private void AddDrawing(Document document, DisplayList list)
    {
        ParkActiveDrawing();
        PrepareDocument(document);
        int number = document.FilePath != null ? 0 : _untitledCounter++;
        var tab = new DrawingTab(document, number);
        _drawings.Add(tab);
        ShowDrawing(tab, list, null);
        if (list.EmbedLimitReached)
            WriteLine(UiText.EmbedLimitReached);
    }

    private void OpenDrawing(Document document, DisplayList list)
    {
        var active = _activeDrawing;
        // An active tab counts as pristine only when it has no path, no modifications and an empty
        // model space, so a blank startup drawing is replaced by the opened file.
        var pristine = active != null
                       && active.Document.FilePath == null
                       && !active.Document.IsModified
                       && active.Document.ModelSpace.Entities.Count == 0
            ? active
            : null;
        AddDrawing(document, list);
        if (pristine != null)
        {
            // The pristine tab is removed only after AddDrawing has parked it. Its parked display
            // list therefore belongs to the tab and is disposed here.
            _drawings.Remove(pristine);
            ReleaseDrawing(pristine);
            pristine.ParkedList?.Dispose();
            pristine.ParkedList = null;
            RebuildDrawingTabs();
        }
        RefreshWorkspace();
        Defer(AfterDrawingOpened);
        GaW.PrepareSceneMesh();
    }

    private DrawingTab? FindDrawing(string path)
    {
        // Paths match case-insensitively. Untitled tabs, whose FilePath is null, never match a
        // non-null path.
        return _drawings.FirstOrDefault(tab => string.Equals(tab.Document.FilePath, path, StringComparison.OrdinalIgnoreCase));
    }

    public void ActivateDrawing(DrawingTab tab)
    {
        // Re-activating the current tab only leaves the start page.
        if (tab == _activeDrawing)
        {
            ShowStartPage(false);
            return;
        }
        // Any running command is cancelled before the document it works on is detached by parking.
        _processor.Cancel();
        ParkActiveDrawing();
        var list = tab.ParkedList;
        // The tab's reference is cleared because the viewport now holds the list, and
        // DisposeParkedLists must not dispose a list that is still in use.
        tab.ParkedList = null;
        ShowDrawing(tab, list, tab.ParkedView);
    }

    public void ActivateDrawing(int index)
    {
        ActivateDrawing(_drawings[index]);
    }

    public void CycleDrawings(int step)
    {
        if (_drawings.Count == 0)
            return;
        // With no active tab, a forward step starts from -1 so it lands on index 0, and a backward
        // step starts from 0 so it wraps to the last tab.
        int current = _activeDrawing == null ? (step > 0 ? -1 : 0) : _drawings.IndexOf(_activeDrawing);
        // The double modulo keeps the index non-negative. For 3 tabs at index 0 with step -1: (0 -
        // 1) % 3 = -1, then (-1 + 3) % 3 = 2, the last tab.
        ActivateDrawing(((current + step) % _drawings.Count + _drawings.Count) % _drawings.Count);
    }

    /// <summary>
    /// A null view is passed for new drawings. _activeDrawing is set first so that
    /// RebuildDrawingTabs and the status refresh see the new tab as active.
    /// </summary>
    private void ShowDrawing(DrawingTab tab, DisplayList? list, (double, double, double)? view)
    {
        _activeDrawing = tab;
        GaW.ModelTwist = tab.Document.Settings.GridSnap.ViewTwist;
        GaW.SwapDisplayList(list, view);
        AttachDocument(tab.Document);
        UpdateTitle();
        ShowStartPage(false);
        RebuildDrawingTabs();
        RefreshStatusBarToggles();
        ReloadVisiblePanels();
    }

    /// <summary>
    /// Does nothing when no drawing is active. SwapDisplayList(null, null) takes the current list
    /// out of the viewport, and the tab keeps it until it is activated again.
    /// </summary>
    private void ParkActiveDrawing()
    {
        var tab = _activeDrawing;
        if (tab == null)
            return;
        ParkLayout(tab);
        tab.ParkedView = GaW.Viewport.Snapshot();
        tab.ParkedList = GaW.SwapDisplayList(null, null);
        DetachDocument();
        _activeDrawing = null;
    }

    /// <summary>
    /// Only parked lists are disposed here, because the active drawing's list sits in the viewport
    /// and its tab's ParkedList is null.
    /// </summary>
    private void DisposeParkedLists()
    {
        foreach (var tab in _drawings)
        {
            tab.ParkedList?.Dispose();
            tab.ParkedList = null;
        }
    }

    public void ShowStartPage(bool visible)
    {
        if (visible)
            RefreshRecentFiles();
        // The start page stays visible whenever no drawing is active, even when false is
        // requested. Recent files are refreshed only when it is being shown.
        StartPage.IsVisible = visible || _activeDrawing == null;
        SyncStartPage();
        RebuildDrawingTabs();
    }

    private Control[] StartPageHidden => new Control[] { ViewportHost, NavigationBar, CommandBar, StatusBar, ViewTabs, LayoutTabs };

    /// <summary>
    /// While the start page is visible, the dock manager is suppressed, the drawing controls and
    /// the palette window are hidden. On leaving, the palette is shown again only if it is not
    /// already visible.
    /// </summary>
    private void SyncStartPage()
    {
        bool onStartPage = StartPage.IsVisible;
        if (_dockManager != null)
            _dockManager.Suppressed = onStartPage;
        foreach (var control in StartPageHidden)
            control.IsVisible = !onStartPage;
        var palette = _paletteWindow;
        if (palette != null)
        {
            if (onStartPage)
            {
                palette.Hide();
                return;
            }
            if (!palette.IsVisible)
                palette.Show(this);
        }
    }

    /// <summary>
    /// Returns false only when the start page is up and there is no drawing to go back to.
    /// </summary>
    private bool LeaveStartPage()
    {
        if (!StartPage.IsVisible)
            return true;
        if (_activeDrawing == null)
            return false;
        ShowStartPage(false);
        return true;
    }

    /// <summary>
    /// Document menus are updated even when the tab strip does not exist. The first entry is always
    /// the start page, with a null tab. Exactly one entry is marked active: the start page while it
    /// is visible, otherwise the active drawing.
    /// </summary>
    private void RebuildDrawingTabs()
    {
        UpdateDocumentMenus();
        if (DrawingTabStrip == null)
            return;
        DrawingTabStrip.Children.Clear();
        DrawingTabStrip.Children.Add(BuildDrawingTab(UiText.StartPageLabel, null, StartPage.IsVisible));
        foreach (var tab in _drawings)
        {
            // Modified documents get the marker appended, so a tab changes label as the document's
            // IsModified changes.
            string label = tab.Name + (tab.Document.IsModified ? UiText.ModifiedMarker : string.Empty);
            DrawingTabStrip.Children.Add(BuildDrawingTab(label, tab, !StartPage.IsVisible && tab == _activeDrawing));
        }
    }

    /// <summary>
    /// Only project paths recognised by CadSaveFormat get a badge. Only drawing tabs get a close
    /// button; the start-page entry gets a right margin instead. Tag holds the tab, or null for the
    /// start page.
    /// </summary>
    private Border BuildDrawingTab(string label, DrawingTab? tab, bool active)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        string? path = tab?.Document.FilePath;
        if (path != null && CadSaveFormat.IsProjectPath(path))
        {
            var badge = new BrandIcon
            {
                Name = UiText.ProjectBadgeName,
                Kind = UiText.ProjectBadgeKind,
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 4, 0)
            };
            ToolTip.SetTip(badge, UiText.ProjectBadgeTip);
            content.Children.Add(badge);
        }
        content.Children.Add(new TextBlock { Text = label });
        if (tab != null)
        {
            var close = new Button();
            close.Classes.Add(UiText.TabCloseClass);
            close.Classes.Add(UiText.FlatButtonClass);
            close.Content = new JalteTia.App.Controls.Icon { Kind = UiText.CloseIconKind };
            ToolTip.SetTip(close, UiText.CloseTabTip);
            // The close task is started and not awaited, so the click handler returns right away.
            close.Click += (_, _) => _ = CloseDrawingAsync(tab);
            content.Children.Add(close);
        }
        else
        {
            content.Margin = new Thickness(0, 0, 6, 0);
        }
        var border = new Border();
        border.Classes.Add(UiText.TabClass);
        border.Child = content;
        border.Tag = tab;
        if (active)
            border.Classes.Add(UiText.ActiveTabClass);
        // The tooltip shows the file path, falling back to the label for untitled drawings and the
        // start page.
        ToolTip.SetTip(border, tab?.Document.FilePath ?? label);
        // The pointer handler belongs to a DrawingTabClosure carrying this window, the tab and the
        // border it was built for.
        border.PointerPressed += new DrawingTabClosure { Host = this, Tab = tab, Header = border }.OnHeaderPointerPressed;
        return border;
    }

    /// <summary>
    /// The menu is built fresh on each open, and its checks follow the same rule as the tab strip.
    /// </summary>
    private void OnDrawingsMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var start = new MenuItem
        {
            Header = UiText.StartPageLabel,
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = StartPage.IsVisible
        };
        start.Click += OnShowStartPage;
        menu.Items.Add(start);
        menu.Items.Add(new Separator());
        foreach (var tab in _drawings)
        {
            var item = new MenuItem
            {
                Header = tab.Name,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = !StartPage.IsVisible && tab == _activeDrawing
            };
            item.Click += (_, _) => ActivateDrawing(tab);
            menu.Items.Add(item);
        }
        menu.Open(DrawingsButton);
    }

    /// <summary>
    /// Stored history can hold up to MaxRecentFiles entries, but only the first RecentFilesLimit
    /// are exposed.
    /// </summary>
    public IReadOnlyList<string> RecentFiles => [.. (_settings.RecentFiles ?? new List<string>()).Take(RecentFilesLimit)];

    /// <summary>
    /// An option of 0 gives 1, and anything above MaxRecentFiles is cut to MaxRecentFiles.
    /// </summary>
    private int RecentFilesLimit => Math.Clamp(_options.RecentFiles, 1, MaxRecentFiles);

    /// <summary>
    /// The full path moves to the front, and case-insensitive duplicates are dropped. With [A, B,
    /// C], adding b gives [b, A, C], capped at MaxRecentFiles. When the settings had a load error,
    /// the list changes only in memory, and the return skips both the write and the deferred
    /// refresh.
    /// </summary>
    private void AddRecentFile(string path)
    {
        string full = Path.GetFullPath(path);
        var recent = (_settings.RecentFiles ?? new List<string>())
            .Where(p => !string.Equals(p, full, StringComparison.OrdinalIgnoreCase))
            .Prepend(full)
            .Take(MaxRecentFiles)
            .ToList();
        _settings.RecentFiles = recent;
        if (_settings.LoadError != null)
            return;
        try
        {
            JalteTiaSettings.SaveSection(_settings.WritablePath, UiText.RecentFilesSection, recent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Warn(UiText.RecentFilesSaveFailed + _settings.WritablePath + UiText.LogSeparator + ex.Message);
        }
        Defer(RefreshRecentFiles);
    }

    /// <summary>
    /// Returns null while the panel's dock entry is hidden, so callers such as
    /// ScheduleSurfacesRefresh skip work for an unseen panel.
    /// </summary>
    internal SurfacesPanel? SurfacesPanel => Docking.IsVisible(cpk.iqh.aV()) ? _surfacesPanel : null;

    private void WireSurfaces()
    {
        TerrainSurfaces.EnsureReactor();
        _editorUi.FormDialog = ShowFormAsync;
        GaW.SelectionChanged += OnSelectionChanged;
        _processor.ActiveCommandChanged += OnActiveCommandChanged;
    }

    internal FormWindow? OpenForm { get; private set; }

    internal Func<FormWindow, System.Threading.Tasks.Task<FormValues>>? FormDialogOverride { get; set; }

    private SurfacesPanel CreateSurfacesPanel()
    {
        return new SurfacesPanel(CurrentDocument)
        {
            Run = SubmitCommandText,
            Act = OnSurfaceRowStation,
            RunSequence = RunCommandSequence
        };
    }

    public void ShowSurfaces(bool show)
    {
        Docking.SetVisible(cpk.iqh.aV(), show);
        if (show)
            _surfacesPanel?.Refresh();
    }

    /// <summary>
    /// Nothing is posted while the panel is hidden or while _surfacesRefreshPending is set, so
    /// repeated calls before RefreshSurfacesDeferred runs post one refresh at Background priority.
    /// </summary>
    private void ScheduleSurfacesRefresh()
    {
        if (_surfacesRefreshPending || SurfacesPanel == null)
            return;
        _surfacesRefreshPending = true;
        Dispatcher.UIThread.Post(RefreshSurfacesDeferred, DispatcherPriority.Background);
    }

    /// <summary>
    /// All or nothing: an empty selection, or one holding any non-surface, yields an empty list.
    /// For example, two surfaces and a line give an empty list.
    /// </summary>
    internal List<Insert> SelectedSurfaces()
    {
        var selection = GaW.Selection;
        if (selection.Count <= 0 || !selection.All(TerrainSurfaces.IsSurface))
            return new List<Insert>();
        return selection.OfType<Insert>().ToList();
    }

    private void UpdateSurfaceContext()
    {
        // The surface context tab appears only when no command is running and the selection
        // consists only of surfaces.
        GAd.SetContextual(UiText.SurfaceContextTab, !_processor.IsCommandActive && SelectedSurfaces().Count > 0, true);
    }

    /// <summary>
    /// The first action decides the path, so an empty list throws. Select and edit are handled
    /// directly. Any other action cancels a running command, selects the surface and submits the
    /// whole action list as one sequence, then focuses the command line.
    /// </summary>
    internal void ActOnSurface(TerrainSurface surface, IReadOnlyList<string> actions)
    {
        string action = actions[0];
        if (action == UiText.SurfaceSelectAction)
        {
            GaW.SetSelection([surface.Insert]);
            return;
        }
        if (action == UiText.SurfaceEditAction)
        {
            EditEntities(new Entity[] { surface.Insert });
            return;
        }
        if (_processor.IsCommandActive)
            _processor.Cancel();
        GaW.SetSelection([surface.Insert]);
        _processor.SubmitSequence(actions);
        CommandLine.Focus();
    }

    internal IReadOnlyList<TerrainViewerWindow> TerrainWindows => _terrainWindows;

    /// <summary>
    /// Returns true when the command was handled here, including edit with no surfaces selected,
    /// which does nothing. Edit opens only the first selected surface. False leaves the command to
    /// the caller.
    /// </summary>
    private bool TryRunSurfaceCommand(string command)
    {
        if (command == UiText.ToggleSurfacesCommand)
        {
            ShowSurfaces(!Docking.IsVisible(cpk.iqh.aV()));
            return true;
        }
        if (command == UiText.SurfaceEditAction)
        {
            var surfaces = SelectedSurfaces();
            if (surfaces != null && surfaces.Count >= 1)
            {
                var first = surfaces[0];
                EditEntities(new Entity[] { first });
            }
            return true;
        }
        return false;
    }
}
