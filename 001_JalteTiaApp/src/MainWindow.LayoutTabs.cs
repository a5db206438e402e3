/*
 * Manages the main window's layout tab strip, along with several window-level services that share
 * this partial class. Layout edits go through TryRun, which opens one named transaction on the
 * document, runs the body, commits, and refuses when another transaction is already open. Tab
 * actions, the page setup manager and RunInDocument all use it. License results drive the banner,
 * the badge and the log, and a per-document record decides whether saving needs a fresh Export
 * check. The live drawing is created on first use with a 250 ms timer, subdivision panel refreshes
 * are coalesced on the dispatcher, and the compass is inserted above the drawing view with a scale
 * derived from a size setting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Lots;
using JalteTia.Licensing;
using JalteTia.Rendering;
using JalteTia.Rendering.Live;
using JalteTia.Rendering.Settings;
using JalteTia.Rendering.Text;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>Shows or hides the layout tab bar through the persisted options.</summary>
    public void SetLayoutTabsVisible(bool visible) => UpdateOptions(o => o.LayoutTabs = visible);

    /// <summary>Cancels the running command and applies <paramref name="action"/> to the
    /// active document inside one transaction.</summary>
    private bool RunInDocument(Action<Document> action)
    {
        // The running command is cancelled before the document is read. If a transaction is still
        // open afterwards, TryRun refuses and this returns false, as it also does when no document
        // is active.
        _processor.Cancel();
        var doc = _document;
        return doc != null && TryRun(doc, LayoutTabTexts.LayoutTab_Command, _ => action(doc));
    }

    /// <summary>Runs <paramref name="body"/> in a new transaction named <paramref name="name"/>;
    /// refuses when the document already has an open transaction.</summary>
    private static bool TryRun(Document doc, string name, Action<Transaction> body)
    {
        // Nested transactions are not started: a caller arriving while one is open gets false, and
        // body is never run.
        if (doc.ActiveTransaction != null)
        {
            return false;
        }
        // The using declaration disposes the transaction when the method ends. If body throws,
        // Commit is skipped and the exception propagates, leaving the transaction to its Dispose.
        using var tr = doc.StartTransaction(name);
        body(tr);
        tr.Commit();
        return true;
    }

    /// <summary>Creates the page setup manager for <paramref name="layout"/>.</summary>
    public PageSetupManagerWindow PageSetupManager(Document doc, Layout layout) =>
        new PageSetupManagerWindow(doc, layout, _options.LayoutPageSetupOnNew,
            body => TryRun(doc, LayoutTabTexts.PageSetup_Command, body))
        {
            Context = CreatePlotDialogContext(doc, layout, false),
        };

    /// <summary>Applies the layout tab bar option and the layout decoration options to
    /// the current view.</summary>
    private void ApplyLayoutTabsVisibility()
    {
        // All four parts of the tab bar follow the single LayoutTabs option, and they are only
        // touched once the named controls exist.
        var s = _options;
        if (LayoutTabs != null)
        {
            LayoutTabs.IsVisible = s.LayoutTabs;
            LayoutBar.IsVisible = s.LayoutTabs;
            LayoutTabStrip.IsVisible = s.LayoutTabs;
            LayoutBarRight.IsVisible = s.LayoutTabs;
        }
        // Decoration options apply only while the view shows a layout frame. The scene is
        // invalidated so that paper, shadow and printable-area changes are redrawn without waiting
        // for another edit.
        var lay = GaW.Layout;
        if (lay != null)
        {
            ApplyLayoutDecorationVisibility(lay);
            GaW.InvalidateScene();
        }
    }

    /// <summary>Applies the layout decoration visibility options to a frame.</summary>
    private void ApplyLayoutDecorationVisibility(LayoutFrame lay)
    {
        // Each flag is copied straight from the options, so calling this again after an option
        // change is enough to bring a frame up to date.
        lay.ShowPrintableArea = _options.LayoutPrintableArea;
        lay.ShowPaperBackground = _options.LayoutPaperBackground;
        lay.ShowPaperShadow = _options.LayoutPaperShadow;
    }

    /// <summary>Remembers <paramref name="restore"/> as the previous layout when it
    /// differs from the current one — no-op otherwise.</summary>
    private void TryRestorePreferred(Layout? restore, Layout? current)
    {
        // Only _previousLayout is written. A null restore, or one equal to current, leaves the
        // remembered layout unchanged. The layout tab menu reads this field as its paste source.
        if (restore != null && restore != current)
            _previousLayout = restore;
    }

    /// <summary>Builds a layout's tab: marks selected layouts, double-click renames;
    /// right-click opens the layout context menu.</summary>
    private void WireLayoutTab(ToggleButton t, Layout lay)
    {
        // Selection styling is applied once, when the tab is built, so later changes to
        // _selectedLayouts show only after the tabs are rebuilt.
        if (_selectedLayouts.Contains(lay))
            t.Classes.Add(LayoutTabTexts.LayoutTab_Selected_Class);
        t.ContextMenu = LayoutTabMenu(t, lay);
        t.DoubleTapped += (_, _) => BeginRenameTab(t, lay);
        // Right-click activates the layout too, so the menu acts on the highlighted tab.
        t.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // The handler is registered with Tunnel routing, so it runs before the tab's own
            // pointer handling. Only the right button activates here; left clicks are left to the
            // toggle button.
            var pt = e.GetCurrentPoint(t);
            if (pt.Properties.IsRightButtonPressed) ActivateLayout(lay, raiseTab: false);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Right-click menu for a layout tab.</summary>
    private ContextMenu LayoutTabMenu(ToggleButton t, Layout lay)
    {
        // The menu is built per tab, and its enabled states are computed now, not when it opens.
        // The remembered previous layout becomes the paste source only while it still belongs to
        // the active document and is not the layout on screen. For example, with _previousLayout =
        // A and the view on B, Paste is enabled with A; with the view on A it is disabled.
        var active = _document;
        Layout? layClip = _previousLayout;
        Layout? pasteLay = layClip != null && active?.Layouts.Contains(layClip) == true
                           && layClip != GaW.Layout?.Layout
            ? layClip : null;
        // True only when this tab is one of at least two selected layouts. Delete receives the
        // negation, so it is turned off for a multi-selection that includes this layout.
        bool multiSelected = _selectedLayouts.Contains(lay) && _selectedLayouts.Count > 1;
        var menu = new ContextMenu();

        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Setup, () => _ = ShowPageSetupAsync(lay)));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Rename, () => BeginRenameTab(t, lay)));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Plot, () => _ = ShowPlotAsync(lay)));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Delete, () => DeleteLayout(lay), !multiSelected));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Activate, () =>
        {
            ActivateLayout(lay);
            // Activation is followed by the page-setup-on-create flow for the same layout. Both
            // returned tasks are discarded, so the click handler does not wait for them.
            _ = ShowPageSetupOnCreateAsync(lay);
        }));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_SelectAll, SelectAllLayoutTabs));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Paste, () => PasteLayout(pasteLay), pasteLay != null));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Copy, () => CopyLayout(lay)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_WipeOut, () => WipeOutLayout(lay)));
        var niItem = CreateMenuItem(LayoutTabTexts.Geo_Tab_Ni_Name, () => _ = GeoNiAsync(lay));
        niItem.Name = LayoutTabTexts.Geo_Tab_Ni_Menu_Name;
        // Visibility is set at build time and again on every Opening. A layout that becomes, or
        // stops being, a sheet after the menu was built therefore shows the right state.
        niItem.IsVisible = GeoSheet.IsSheet(lay);
        menu.Items.Add(niItem);
        menu.Opening += (_, e) => niItem.IsVisible = GeoSheet.IsSheet(lay);
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.FileTab_Export_Pdf,        () => _ = ExportLayoutPdfAsync(lay)));
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.FileTab_Export_Dxf,        () => _ = ExportLayoutDxfAsync(lay)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(LayoutTabTexts.LayoutTab_Export_Jpeg, () => _ = ExportLayoutJpegAsync(lay)));
        return menu;
    }

    /// <summary>Renomeia a aba de layout in place — o <paramref name="tab"/> escolhido vira
    /// um <see cref="TextBox"/> na mesma posição, com o texto selecionado (Enter confirma,
    /// Escape/perda de foco cancela). O duplo clique abre por aqui.</summary>
    public void BeginRenameTab(ToggleButton tab, Layout layout)
    {
        // The index is looked up before the swap because the editor takes exactly the tab's slot
        // in LayoutTabStrip.Children, which keeps the tab order.
        int index = LayoutTabStrip.Children.IndexOf(tab);
        if (index < 0) return;     // não é (mais) uma aba de layout

        // The editor starts with the layout's current name and is at least 80 units wide.
        var editor = new TextBox { Name = LayoutTabTexts.LayoutTab_Edit_Name, Classes = { LayoutTabTexts.LayoutTabEditor_Class }, Text = layout.Name,
            MinWidth = 80 };
        // The committed flag stops the LostFocus handler from rebuilding the tabs after Enter has
        // already handed the text to CommitRename.
        bool committed = false;
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { committed = true; CommitRename(editor, layout); e.Handled = true; }
            else if (e.Key == Key.Escape) e.Handled = true;     // cancela no LostFocus
        };
        // Cancelado (Escape/perda de foco): a reconstrução refaz a aba.
        editor.LostFocus += (_, _) => { if (!committed) RefreshLayoutTabs(); };
        LayoutTabStrip.Children[index] = editor;
        // Focus is requested only after the editor is in the strip; because the whole text is then
        // selected, typing replaces the old name.
        editor.Focus();
        editor.SelectAll();
    }

    /// <summary>
    /// These three fields are static, so their values are shared by every MainWindow instance in
    /// the process. They are set through the internal properties below.
    /// </summary>
    private static ILicenseSession? _session;
    private static LicensingEnvironment? _environment;
    private static SkiaTextEngine? _preparedTextEngine;

    /// <summary>Shared license session.</summary>
    internal static ILicenseSession? LicenseSession
    {
        get { return _session; }
        set { _session = value; }
    }

    /// <summary>Licensing environment wiring resolved at startup.</summary>
    internal static LicensingEnvironment? LicenseEnvironment
    {
        get { return _environment; }
        set { _environment = value; }
    }

    /// <summary>Text engine prepared while the splash/login runs; the main window takes it over.</summary>
    internal static SkiaTextEngine? PreparedTextEngine
    {
        get { return _preparedTextEngine; }
        set { _preparedTextEngine = value; }
    }

    /// <summary>Last evaluated license state, or null when the session failed to initialize.</summary>
    internal ValidationResult? LicenseStatus { get { return _licenseStatus; } }

    /// <summary>
    /// Hands the prepared engine over once: the static slot is cleared, so a second call returns
    /// null.
    /// </summary>
    private static SkiaTextEngine? TakePreparedTextEngine()
    {
        var p = PreparedTextEngine;
        PreparedTextEngine = null;
        return p;
    }

    /// <summary>All view-state changes after a revalidation: banner, status text, the
    /// offline grace warning and the block/unblock log entries.</summary>
    internal void ApplyLicenseResult(ValidationResult? result)
    {
        // A null result changes nothing, so the previous status, banner and badge all stay as they
        // are.
        if (result is null)
        {
            return;
        }
        // Both flags are false before the first result. An initial blocked result therefore still
        // logs the block warning, and it shows the generic status text rather than the
        // session-blocked one.
        bool wasBlocked = _licenseStatus is not null && !_licenseStatus.IsReleased;
        bool wasAllowed = _licenseStatus is not null && _licenseStatus.IsReleased;
        _licenseStatus = result;
        // The banner is visible whenever the result is not released.
        LicenseStatusBanner!.IsVisible = !result.IsReleased;
        // Grace and expiry kinds have their own texts. Any other kind shows Banner_SessionBlocked
        // only when the previous result was released (for example, released followed by blocked on
        // revalidation), and Banner_Status otherwise. The text is set even for a released result,
        // but the banner is hidden then.
        LicenseStatusText!.Text = result.Kind switch
        {
            ValidationKind.GracePerpetual => LayoutTabTexts.Banner_GracePerpetual,
            ValidationKind.GraceSubscription => LayoutTabTexts.Banner_GraceSubscription,
            ValidationKind.AppExpired => LayoutTabTexts.Banner_TrialExpired,
            _ => wasAllowed ? LayoutTabTexts.Banner_SessionBlocked : LayoutTabTexts.Banner_Status,
        };
        LicenseGate.Forget();
        // The badge shows only for a released, offline result that carries an expiry; its text and
        // tooltip are both built from that ValidUntil value.
        bool showWarning = result is { IsReleased: true, Offline: true, ValidUntil: not null };
        LicenseWarningBadge!.IsVisible = showWarning;
        if (showWarning)
        {
            LicenseWarningBadge!.Text = LicenseTexts.Badge(result.ValidUntil!.Value);
            ToolTip.SetTip(LicenseWarningBadge!, LicenseTexts.Tooltip(result.ValidUntil!.Value));
        }
        // Logging happens only on transitions. Blocked followed by blocked, released followed by
        // released, or a first released result writes nothing.
        if (!wasBlocked && !result.IsReleased)
        {
            AppLog.Warn($"license session blocked after offline revalidation: {result.Kind}");
        }
        else if (wasBlocked && result.IsReleased)
        {
            AppLog.Info("license session unblocked after revalidation");
        }
        RefreshAccountButton();
        UpdateTitleText();
    }

    private void JoinOpenedDoc(Document doc)
    {
        // The document is recorded only if Export is allowed at the moment it is opened.
        // EnsureWritable later lets recorded documents save without a new check.
        if (LicenseGate.Check(LicenseArea.Export).Allowed)
        {
            _licensedDocs.AddOrUpdate(doc, doc);
        }
    }

    /// <summary>Checks the licence gate for <paramref name="area"/>; logs and reports on the
    /// command line when the action is refused.</summary>
    internal bool CheckLicense(LicenseArea area, string what)
    {
        // On refusal, the reason goes to the log with the outcome code in parentheses and to the
        // command line through outcome.Message(what). For example, what = "Save blocked: plan.dxf"
        // logs that text followed by the code.
        var outcome = LicenseGate.Check(area);
        if (outcome.Allowed)
        {
            return true;
        }
        AppLog.Info(what + " (" + outcome.Code + ")");
        WriteLine(outcome.Message(what));
        return false;
    }

    /// <summary>Checks that a document may be saved under the current licence.</summary>
    private bool EnsureWritable(Document doc, string fileName, bool asNewDocument)
    {
        // New documents and documents recorded by JoinOpenedDoc pass directly. Any other document
        // needs the Export area, and only the file name, not the full path, appears in the
        // message.
        if (asNewDocument || _licensedDocs.TryGetValue(doc, out _))
        {
            return true;
        }
        return CheckLicense(LicenseArea.Export, "Save blocked: " + System.IO.Path.GetFileName(fileName));
    }

    /// <summary>Shows the About dialog with licence info and the version/environment block.</summary>
    public Task AboutAsync()
    {
        ValidationResult? current = _licenseStatus;
        // Before the first ApplyLicenseResult the window holds no status, so the session's last
        // result is shown instead. Both can be null, in which case the dialog receives null.
        if (current is null && LicenseSession is not null)
        {
            current = LicenseSession.Last;
        }
        return new AboutWindow(current).ShowDialog(this);
    }

    /// <summary>
    /// Plain settable state for the live drawing. LiveModeOverride is static, and when set it wins
    /// over the AssistantLive option in CurrentLiveMode.
    /// </summary>
    private Func<double>? _liveClock;
    private bool _liveManualFrames;
    private static LiveMode? _liveModeOverride;

    internal Func<double>? LiveClock
    {
        get { return _liveClock; }
        set { _liveClock = value; }
    }

    internal bool LiveManualFrames
    {
        get { return _liveManualFrames; }
        set { _liveManualFrames = value; }
    }

    internal static LiveMode? LiveModeOverride
    {
        get { return _liveModeOverride; }
        set { _liveModeOverride = value; }
    }

    /// <summary>
    /// The override takes precedence; otherwise the stored AssistantLive text is parsed on every
    /// read, so an option change takes effect at the next ApplyLiveMode.
    /// </summary>
    private LiveMode CurrentLiveMode => LiveModeOverride ?? LiveSettings.Parse(_options.AssistantLive);

    /// <summary>Live drawing on the view, created on first use.</summary>
    internal LiveDrawing Live => _liveDrawing ??= CreateLiveDrawing();

    private LiveDrawing CreateLiveDrawing()
    {
        // The drawing is built with the view, the builder and the callbacks, and its initial mode
        // comes from CurrentLiveMode. The timer closure captures this local rather than reading
        // _liveDrawing.
        LiveDrawing? drawing = null;
        drawing = new LiveDrawing(GaW, LiveBuilder, OnLiveRendered, LiveTime, PostLive)
        {
            Mode = CurrentLiveMode,
        };
        drawing.StateChanged += UpdateLiveNotice;
        // The timer is created together with the drawing by the lazy Live getter. It ticks every
        // 250 ms on the UI dispatcher and always passes the same drawing instance.
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _liveTimer.Tick += (_, _) => OnLiveTimerTick(drawing);
        _liveTimer.Start();
        return drawing;
    }

    /// <summary>
    /// Reading Live creates the live drawing and starts its timer if they do not exist yet.
    /// </summary>
    internal void ApplyLiveMode() => Live.Mode = CurrentLiveMode;

    /// <summary>
    /// A missing live drawing counts as no notice.
    /// </summary>
    private void UpdateLiveNotice() => LiveNotice.IsVisible = _liveDrawing?.NoticeVisible == true;

    private void LiveNoticeDismiss_Click(object? sender, RoutedEventArgs e)
    {
        // Calls FlushAll(true) only on a live drawing that already exists, then returns keyboard
        // focus to the drawing view.
        _liveDrawing?.FlushAll(true);
        GaW.Focus();
    }

    internal DisplayList BuildLiveDisplayList() =>
        DisplayListBuilderFor(false).Build(_document, GaW.DisplayList?.Space);

    /// <summary>
    /// Returns false when no live drawing has been created, without creating one, unlike Live.
    /// </summary>
    internal bool FlushLive() => _liveDrawing?.FlushAll(true) ?? false;

    /// <summary>The docked subdivision panel while its dock is visible.</summary>
    internal LoteamentoPanel? LoteamentoPanel =>
        Docking.IsVisible(cpk.iqh.au()) ? _loteamentoPanel : null;

    private void RegisterLoteamentoCommands() => LoteamentoCommands.EnsureRegistered();

    /// <summary>
    /// The panel receives a getter rather than a document, so each read sees whichever document is
    /// active at that moment.
    /// </summary>
    private LoteamentoPanel CreateLoteamentoPanel() => new(() => _document)
    {
        Run = RunCommand,
    };

    public void ShowLoteamento(bool show)
    {
        // Showing the dock refreshes an existing panel immediately; hiding leaves the panel
        // untouched.
        Docking.SetVisible(cpk.iqh.au(), show);
        if (show)
        {
            _loteamentoPanel?.Refresh();
        }
    }

    internal void QueueLoteamentoRefresh()
    {
        // Requests coalesce: while a refresh is queued, or while the panel is missing or its dock
        // hidden, further calls return at once. The flag is cleared inside the posted action
        // before the refresh, so a call made during the refresh queues another one. The refresh
        // runs at Background priority, after pending higher-priority UI work.
        if (_loteRefreshQueued || _loteamentoPanel is null || !Docking.IsVisible(cpk.iqh.au()))
        {
            return;
        }
        _loteRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _loteRefreshQueued = false;
            _loteamentoPanel?.Refresh();
        }, DispatcherPriority.Background);
    }

    private bool TryLoteamentoCommand(string id)
    {
        // Handles exactly these two ids and returns true. Any other id returns false so the caller
        // can try other handlers.
        if (id == LayoutTabTexts.Command_ToggleLoteamento)
        {
            ShowLoteamento(!Docking.IsVisible(cpk.iqh.au()));
            return true;
        }
        if (id == LayoutTabTexts.Tab_Documents_Command)
        {
            ShowDocuments(true);
            return true;
        }
        return false;
    }

    private RibbonTabDef LoteamentoRibbonTab()
    {
        // Builds the subdivision ribbon tab from six panels, each copied with KeepLabels set to
        // true. The last panel leaves its first item group empty and puts a five-item sheet flyout
        // plus the panel toggle in its second group. The toggle uses the same id that
        // TryLoteamentoCommand handles.
        return new RibbonTabDef(LayoutTabTexts.Panel_Loteamento_Id, LayoutTabTexts.Tab_Loteamento_Header, new[]
        {
            Panel(LayoutTabTexts.Panel_LotFilter_Header,
                new RibbonItem[] { Item(LayoutTabTexts.Icon_LotFilter, LayoutTabTexts.Cmd_LotFilter, LayoutTabTexts.Button_LotFilter_Label, LayoutTabTexts.Button_LotFilter_Tooltip) },
                Array.Empty<RibbonItem>(), null) with { KeepLabels = true },
            Panel(LayoutTabTexts.Panel_LotEdit_Header,
                new RibbonItem[]
                {
                    Item(LayoutTabTexts.Icon_LotRename, LayoutTabTexts.Cmd_LotRename, LayoutTabTexts.Button_LotRename_Label, LayoutTabTexts.Button_LotRename_Tooltip),
                    Item(LayoutTabTexts.Icon_LotConfigure, LayoutTabTexts.Cmd_LotConfigure, LayoutTabTexts.Button_LotConfigure_Label, LayoutTabTexts.Button_LotConfigure_Tooltip)
                },
                Array.Empty<RibbonItem>(), null) with { KeepLabels = true },
            Panel(LayoutTabTexts.Panel_LotCheck_Header,
                new RibbonItem[] { Item(LayoutTabTexts.Icon_LotAverages, LayoutTabTexts.Cmd_LotAverages, LayoutTabTexts.Button_LotAverages_Label, LayoutTabTexts.Button_LotAverages_Tooltip) },
                new RibbonItem[] { Item(LayoutTabTexts.Icon_LotCheckGeometry, LayoutTabTexts.Cmd_LotCheckGeometry, LayoutTabTexts.Button_LotCheckGeometry_Label, LayoutTabTexts.Button_LotCheckGeometry_Tooltip) },
                null) with { KeepLabels = true },
            Panel(LayoutTabTexts.Panel_LotPlan_Header,
                new RibbonItem[] { Item(LayoutTabTexts.Icon_LotPlan, LayoutTabTexts.Cmd_LotPlan, LayoutTabTexts.Button_LotPlan_Label, LayoutTabTexts.Button_LotPlan_Tooltip) },
                new RibbonItem[]
                {
                    Item(LayoutTabTexts.Icon_LotExport, LayoutTabTexts.Cmd_LotExport, LayoutTabTexts.Button_LotExport_Label, LayoutTabTexts.Button_LotExport_Tooltip),
                    Item(LayoutTabTexts.Icon_LotSummary, LayoutTabTexts.Cmd_LotSummary, LayoutTabTexts.Button_LotSummary_Label, LayoutTabTexts.Button_LotSummary_Tooltip)
                },
                null) with { KeepLabels = true },
            Panel(LayoutTabTexts.Panel_LotData_Header,
                new RibbonItem[] { Item(LayoutTabTexts.Icon_LotData, LayoutTabTexts.Cmd_LotData, LayoutTabTexts.Button_LotData_Label, LayoutTabTexts.Button_LotData_Tooltip) },
                Array.Empty<RibbonItem>(), null) with { KeepLabels = true },
            Panel(LayoutTabTexts.Panel_Sheets_Header, Array.Empty<RibbonItem>(), new RibbonItem[]
            {
                Flyout(LayoutTabTexts.SheetFlyout_Label, LayoutTabTexts.SheetFlyout_Tooltip, new RibbonItem[]
                {
                    Item(LayoutTabTexts.Icon_LotFilter, LayoutTabTexts.SheetFlyout_Item1_Command, LayoutTabTexts.SheetFlyout_Item1_Label, LayoutTabTexts.SheetFlyout_Item1_Tooltip),
                    Item(LayoutTabTexts.Icon_LayoutNew, LayoutTabTexts.Cmd_LayoutNew, LayoutTabTexts.Button_LayoutNew_Label, LayoutTabTexts.Button_LayoutNew_Tooltip),
                    Item(LayoutTabTexts.Icon_SheetFlyout_Item3, LayoutTabTexts.SheetFlyout_Item3_Command, LayoutTabTexts.SheetFlyout_Item3_Label, LayoutTabTexts.SheetFlyout_Item3_Tooltip),
                    Item(LayoutTabTexts.Icon_LotRename, LayoutTabTexts.SheetFlyout_Item4_Command, LayoutTabTexts.SheetFlyout_Item4_Label, LayoutTabTexts.SheetFlyout_Item4_Tooltip),
                    Item(LayoutTabTexts.Icon_SheetFlyout_Item5, LayoutTabTexts.SheetFlyout_Item5_Command, LayoutTabTexts.SheetFlyout_Item5_Label, LayoutTabTexts.SheetFlyout_Item5_Tooltip)
                }),
                Item(LayoutTabTexts.Icon_LoteamentoToggle, LayoutTabTexts.Command_ToggleLoteamento, LayoutTabTexts.Toggle_LoteamentoPanel_Label, LayoutTabTexts.Toggle_LoteamentoPanel_Tooltip)
            }, null) with { KeepLabels = true }
        }, false);
    }

    internal LotsPanelWindow? LotsPanel => _lotsPanel;

    /// <summary>"List of lots" command: opens (or closes, when already open) the
    /// independent lots window.</summary>
    public void ShowLotsPanel(bool? visible = null)
    {
        // With visible null the call toggles, closing an open window or opening a new one. With
        // false it closes any open window. With true it reloads and activates an open window, or
        // creates one. For example, ShowLotsPanel() with a window open calls Close and returns.
        if (visible is { } v ? !v : _lotsPanel is not null)
        {
            _lotsPanel?.Close();
            return;
        }
        if (_lotsPanel is { } panel)
        {
            panel.Reload();
            panel.Activate();
            return;
        }
        // The window reads the active document through a getter and zooms to entities through
        // ZoomToEntities.
        _lotsPanel = new LotsPanelWindow(() => _document, entity => ZoomToEntities(entity));
        _lotsPanel.Closed += (sender, _) =>
        {
            // Only the current window clears the field, so a window that closes late cannot
            // discard a newer one.
            if (ReferenceEquals(sender, _lotsPanel))
                _lotsPanel = null;
        };
        _lotsPanel.Show(this);
    }

    private void HookActiveCommandChanged() => _processor.ActiveCommandChanged += OnActiveCommandChanged;

    /// <summary>Regenerates the stale lot labels of the active document in one transaction
    /// and reports how many were updated.</summary>
    internal void UpdateLotLabels()
    {
        Document? doc = _document;
        var session = _editor;
        // Returns before any transaction is started when there is no document, no editor session
        // or no stale label.
        if (doc == null || session == null || !LotLabeling.HasStale(doc)) return;
        using var tr = doc.StartTransaction(JournalTypes.UpdateLotLabels);
        // Labels are regenerated with the session's text measurer inside this transaction. The
        // command line is written only when at least one label was updated.
        IReadOnlyList<LotLabelResult> updated = LotLabeling.Update(doc, tr, session.TextMeasurer, null, true);
        tr.Commit();
        if (updated.Count > 0) WriteLine($"{updated.Count} labels dos lotes atualizados.");
    }

    public Func<GeoSheetProposalsWindow, Task<bool>>? GeoSheetProposalsDialog { get; set; }

    public NavigationCompass Compass => _compass;

    /// <summary>Places the compass and the navigation bar above the drawing view and
    /// wires the compass events.</summary>
    private void WireCompass()
    {
        // The compass goes right after the drawing view, and the navigation bar right after the
        // compass. In an Avalonia panel, later children with equal ZIndex render on top, so both
        // overlay the drawing. The index is re-read for the second insert because the first insert
        // shifts positions.
        ViewportHost.Children.Insert(ViewportHost.Children.IndexOf(GaW) + 1, _compass);
        ViewportHost.Children.Insert(ViewportHost.Children.IndexOf(_compass) + 1, NavigationBar);
        _compass.TwistRequested += ApplyViewTwist;
        _compass.HomeRequested += GoHome;
        _compass.FaceClicked += OnCompassFaceClicked;
        _compass.CoordinateMenuRequested += ShowCoordinateMenu;
        _compass.ContextMenu = CompassContextMenu();
        // View size changes feed the compass scale, and UpdateCompassScale also runs once now so
        // the initial size is applied.
        GaW.SizeChanged += OnViewSizeChanged;
        UpdateCompassScale();
    }

    /// <summary>The view-compass variables; part of <see cref="RegisterViewVariables"/>.</summary>
    private void RegisterCompassViewVariables(SystemVariables variables)
    {
        // Each integer variable is registered with its range and a getter/setter pair, in order
        // 0–3, 0–3, 0–4, 0–100 and 0–1. The sixth variable is read-only and has only a getter.
        variables.Register(SystemVariable.Integer(LayoutTabTexts.ViewVariable1_Name, LayoutTabTexts.ViewVariable1_Description, 0, 3, GetViewVariable1, SetViewVariable1));
        variables.Register(SystemVariable.Integer(LayoutTabTexts.ViewVariable2_Name, LayoutTabTexts.ViewVariable2_Description, 0, 3, GetViewVariable2, SetViewVariable2));
        variables.Register(SystemVariable.Integer(LayoutTabTexts.ViewVariable3_Name, LayoutTabTexts.ViewVariable3_Description, 0, 4, GetViewVariable3, SetViewVariable3));
        variables.Register(SystemVariable.Integer(LayoutTabTexts.ViewVariable4_Name, LayoutTabTexts.ViewVariable4_Description, 0, 100, GetViewVariable4, SetViewVariable4));
        variables.Register(SystemVariable.Integer(LayoutTabTexts.ViewVariable5_Name, LayoutTabTexts.ViewVariable5_Description, 0, 1, GetViewVariable5, SetViewVariable5));
        variables.Register(SystemVariable.ReadOnly(LayoutTabTexts.ViewVariable6_Name, LayoutTabTexts.ViewVariable6_Description, GetViewVariable6));
    }

    /// <summary>Radians → degrees.</summary>
    private static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;

    /// <summary>Compass scale for a size setting; size 3 follows the view's smaller side.</summary>
    public static double CompassScale(int size, double width, double height)
    {
        // Sizes 0 to 2 use fixed factors. Size 3 divides the smaller side by 700 and clamps the
        // result to 0.6–1.25: 1400×900 gives 900/700 ≈ 1.29, clamped to 1.25, and 350×600 gives
        // 0.5, raised to 0.6. Any other size, negatives included, gives 0.65.
        return size switch
        {
            0 => 0.8,
            1 => 1.0,
            2 => 1.25,
            3 => Math.Clamp(Math.Min(width, height) / 700.0, 0.6, 1.25),
            _ => 0.65,
        };
    }
}
