/*
 * Connects the main window's UI events and settings accessors to the drafting, geo, layer, layout,
 * lot and navigation-cube features. Most getters read from _options, _drafting, GaW or the open
 * _document, and many turn booleans into 0/1 integers for option controls. The matching setters
 * write back, then either persist through UpdateOptions, PersistDisplay or SaveOptions, or trigger
 * a repaint through GaW. Geo and lot refreshes use pending flags, which the due-callbacks clear
 * before they reload. Observation-point actions run as internal commands on _processor: each
 * awaits a vertex pick and then brackets its document edits in an undo group.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Commands;
using JalteTia.App.Docking;
using JalteTia.App.Services;
using JalteTia.Editor.Input;
using JalteTia.Core.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.IO;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Drafting;
using JalteTia.Geo;
using JalteTia.Rendering.Settings;
using JalteTia.Assistant.Engineering;
using JalteTia.IO.Dxf;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Order matters on close: the grid and snap state is stored only while a document is still
    /// open and the _loadingDrafting flag is clear, and the drafting settings are saved only when _draftingSaveSuppressed is clear.
    /// </summary>
    private void OnWindowClosed(object sender, EventArgs e)
    {
        // Dialog placements and the dock layout are saved on every close, whether or not a
        // document is open.
        SaveDialogPlacements();
        SaveDockLayout();
        // The field is read once into a local, so the null check and the later use see the same
        // document.
        Document? document = _document;
        if (document != null && !_loadingDrafting)
        {
            _drafting.StoreGridSnap(document.Settings.GridSnap);
        }

        if (!_draftingSaveSuppressed)
        {
            SaveDraftingSettings();
        }
    }

    private void OnSnapMenuRequested(object sender, EventArgs e) => TemporarySnapMenu.Open(GaW);

    
    private void OnCoordinatesSettingsClick(object sender, RoutedEventArgs e) => ShowDraftingSettingsAsync(DraftingSettingsTab.Coordinates);

    
    private void OnSelectionSettingsClick(object sender, RoutedEventArgs e) => ShowDraftingSettingsAsync(DraftingSettingsTab.Selection);

    private Control? FindNamedControl(string name)
    {
        return this.FindControl<Control>(name);
    }

    /// <summary>
    /// Returns null when GoogleMapsKey is null, so callers must handle a missing client. Otherwise
    /// the factory is called again on each call with the current key.
    /// </summary>
    private GoogleMapsClient? CreateGoogleMapsClient()
    {
        string? key = GoogleMapsKey;
        return key != null ? GoogleMapsClientFactory!(key) : null;
    }

    private string? GetGeoLatitudeText()
    {
        // With no document or no Geo settings the value is null, and GetValueOrDefault formats 0
        // instead of an empty string. The invariant culture keeps '.' as the decimal separator in
        // any locale.
        double? latitude = _document?.Settings.Geo?.Latitude;
        return latitude.GetValueOrDefault().ToString(cpk.iqh.vY(), CultureInfo.InvariantCulture);
    }

    private string? ConvertLatitudeText(string text)
    {
        // The longitude converter shares SetGeoCoordinateText and differs only in passing false
        // here.
        return SetGeoCoordinateText(text, true);
    }

    private string? GetGeoLongitudeText()
    {
        double? longitude = _document?.Settings.Geo?.Longitude;
        return longitude.GetValueOrDefault().ToString(cpk.iqh.vY(), CultureInfo.InvariantCulture);
    }

    private string? ConvertLongitudeText(string text)
    {
        return SetGeoCoordinateText(text, false);
    }

    private int GetGeoLatLongFormat()
    {
        return _options.GeoLatLongFormat;
    }

    private void SetGeoLatLongFormat(int value)
    {
        // The lambda captures value and is handed to UpdateOptions, which applies it to the
        // options section.
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.GeoLatLongFormat = value;
        });
    }

    private int GetGeoMarkerVisible()
    {
        // A missing document reads as off (0).
        return ((_document?.Settings.GeoMarkerVisible ?? false) ? 1 : 0);
    }

    private void SetGeoMarkerVisible(int value)
    {
        // With no open document the value is dropped and nothing is redrawn. Only 1 turns the
        // marker on; any other integer turns it off.
        if (_document != null)
        {
            _document.Settings.GeoMarkerVisible = value == 1;
            GaW.InvalidateScene();
        }
    }

    private void OnGeoMapUpdated(object sender, EventArgs e)
    {
        // A map update invalidates the scene, while the overlay handlers below only invalidate the
        // visual.
        GaW.InvalidateScene();
    }

    private void OnGeoOverlayChanged(object sender, EventArgs e)
    {
        GaW.InvalidateVisual();
    }

    private void OnGeoOverlaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        GaW.InvalidateVisual();
    }

    private void OnGeoPanelClosed(object sender, EventArgs e)
    {
        SaveDockLayout();
    }

    private int GetGeoMapModeIndex()
    {
        // The index is the MapKind value cast to int, so option positions must follow the enum's
        // order. The setter casts back without a range check.
        return (int)GeoMapMode;
    }

    private void SetGeoMapModeIndex(int value)
    {
        SetGeoMapMode((MapKind)value);
    }

    private void OnGeoRedrawDue()
    {
        // The pending flag is cleared before redrawing, so a request made while UpdateGeoMap runs
        // finds it clear.
        _geoRedrawPending = false;
        UpdateGeoMap();
    }

    private bool IsTileUnused(KeyValuePair<TileKey, GeoTile> entry)
    {
        // A tile counts as unused when its LastUsed stamp is not the current geoEpoch, for example
        // a tile last stamped in an earlier epoch.
        return entry.Value.LastUsed != geoEpoch;
    }

    private Document? GetGeoDocument()
    {
        return _document;
    }

    private void PickObservationPoint(GeoPanelAction action)
    {
        _processor.RunInternal(cpk.iqh.JR(), async delegate
        {
            (Document, SurveyVertexPick)? valueTuple = await PickSurveyVertexAsync("Defina o vértice do Ponto de Observação");
            // If the pick yields nothing, the document is left unchanged and the panel is reloaded
            // through the UI-thread dispatcher.
            if (!valueTuple.HasValue)
            {
                Dispatcher.UIThread.Post(() => _geoPanel?.Reload());
                return;
            }
            (Document, SurveyVertexPick) tuple = (valueTuple ?? valueTuple.Value);
            Document item = tuple.Item1;
            SurveyVertexPick item2 = tuple.Item2;
            // The action is tagged with the picked document's layer name before the command
            // executes, so the command sees it.
            action.LayerName = item.Layers[cpk.iqh.pk()]!.Name;
            // The command, the OPTracking append and the OPOverride reset all fall between
            // StartUndoGroup and FlushUndoGroup.
            item.StartUndoGroup();
            new ChangeObservationPointCommand(item, action).Execute();
            item.Settings.OPTracking.Add(item2.Point);
            item.Settings.OPOverride = null;
            item.FlushUndoGroup();
            // The panel refresh is scheduled rather than run inline.
            ScheduleGeoPanelRefresh();
        });
    }

    private void GoToObservationPoint(string name)
    {
        _processor.RunInternal(cpk.iqh.jb(), async delegate
        {
            // An unknown name only writes a message to the output. No pick is requested and the
            // document is not changed.
            if (!_document!.TryGet(name, out _))
            {
                WriteLine(cpk.iqh.jc() + name + cpk.iqh.jd());
            }
            else
            {
                // A null pick becomes an OperationCanceledException, which ends the delegate
                // before any undo group is opened.
                var (_, vertexPick) = await PickSurveyVertexAsync(cpk.iqh.je() + name + cpk.iqh.jf()) ?? throw new OperationCanceledException();
                _document.StartUndoGroup();
                new GoToObservationPointCommand(_document, name, vertexPick.Point).Execute();
                _document.FlushUndoGroup();
                ScheduleGeoPanelRefresh();
                // Clearing _runningCommand here means the next command-state change will not count this
                // command as finished.
                _runningCommand = null;
                // Both coordinates use the same format and the invariant culture, so the echoed
                // text does not depend on the locale.
                WriteLine(cpk.iqh.jh() + vertexPick.Point.X.ToString(cpk.iqh.jg(), CultureInfo.InvariantCulture) + cpk.iqh.ji() + vertexPick.Point.Y.ToString(cpk.iqh.jg(), CultureInfo.InvariantCulture) + cpk.iqh.jj());
            }
        });
    }

    private void ReloadGeoPanelsIfVisible()
    {
        // The flag is cleared first, so a new reload can be scheduled even when both panels are
        // skipped below.
        _geoPanelsReloadPending = false;
        GeoPanel? geoPanel = _geoPanel;
        // The geo panel reloads only if it exists, is not drawing, and its dock is visible. A null
        // _dockManager counts as not visible.
        if (geoPanel != null && !geoPanel.IsDrawing && (_dockManager?.IsVisible(cpk.iqh.aR()) ?? false))
        {
            _geoPanel.Reload();
        }

        SigefTablePanel? sigefTablePanel = _sigefTablePanel;
        // The SIGEF table follows the same rule, except it is skipped while IsEditing is true.
        if (sigefTablePanel != null && !sigefTablePanel.IsEditing && (_dockManager?.IsVisible(cpk.iqh.ar()) ?? false))
        {
            _sigefTablePanel.Reload();
        }
    }

    private void OnActiveGlebaChanged(Document? document)
    {
        // Changes for any document other than the open one are ignored. The reload is posted to
        // the UI dispatcher instead of running inline.
        if (document == _document)
        {
            Dispatcher.UIThread.Post(ReloadGlebaPanels);
        }
    }

    private void ReloadGlebaPanels()
    {
        // Unlike ReloadGeoPanelsIfVisible, this reloads the geo panel whatever its dock visibility
        // or drawing state. Only the SIGEF table is still skipped while editing.
        _geoPanel?.Reload();
        var panel = _sigefTablePanel;
        if (panel != null && !panel.IsEditing)
        {
            panel.Reload();
        }
    }

    private void OnGeoPanelUnloaded(object sender, EventArgs e)
    {
        // Detaching the handler stops OnActiveGlebaChanged from posting reloads after the panel
        // unloads.
        GeoGlebas.ActiveChanged -= OnActiveGlebaChanged;
    }

    private void OnSetActiveGlebaClick(object sender, EventArgs e)
    {
        if (_document != null)
        {
            // Only the first selected entity is considered. If it is not a Polyline, or nothing is
            // selected, no gleba is activated.
            Entity? selected = GaW.Selection.FirstOrDefault();
            Polyline? polyline = selected as Polyline;
            if (polyline != null)
            {
                GeoGlebas.SetActive(_document, polyline);
            }
        }
    }

    private bool IsSelectedMarker(GeoPlacedBlock block)
    {
        // A block counts as selected only when the selection holds its Insert by reference; an
        // equal but distinct entity does not match.
        return block.Data.Kind == GeoBlockKind.Marker && GaW.Selection.Any(entity => ReferenceEquals(entity, block.Insert));
    }

    private MenuItem CreateCommandMenuItem(string name, string header, string? command, string? gesture)
    {
        // The lambda captures command and asserts it non-null, so it is only resolved when the
        // item is clicked.
        MenuItem menuItem = MenuCommand(header, () => this.RunCommand(command!), null, gesture);
        menuItem.Name = name;
        return menuItem;
    }

    private MenuItem CreateAlternateCommandMenuItem(string name, string header, string? command, string? gesture)
    {
        MenuItem menuItem = MenuCommand(header, () => this.RunCommand(command!), null, gesture);
        menuItem.Name = name;
        return menuItem;
    }

    private void RunMenuCommand()
    {
        this.RunCommand(cpk.iqh.Vt());
    }

    private void OnRendererInitialized(object sender, EventArgs e)
    {
        string prefix = cpk.iqh.ByN();
        string renderer = GaW.ActiveRenderer;
        string reason = GaW.GpuUnavailableReason;
        // The GPU-unavailable reason is added to the log line only when GaW reports one; otherwise
        // a fixed suffix is used.
        AppLog.Info(prefix + renderer + ((reason != null) ? (cpk.iqh.Byn() + reason + cpk.iqh.lH()) : cpk.iqh.Md()));
        // Once the renderer is ready, the start page and the status-bar toggles are brought in
        // line with it.
        SyncStartPage();
        RefreshStatusBarToggles();
    }

    private int GetLineSmoothing()
    {
        return GaW.LineSmoothing ? 1 : 0;
    }

    private void SetLineSmoothing(int value)
    {
        // Only 1 enables smoothing. The new display state is persisted right after it is applied.
        GaW.LineSmoothing = value == 1;
        PersistDisplay();
    }

    private int GetViewTransitions()
    {
        return GaW.ViewTransitions;
    }

    private void SetViewTransitions(int value)
    {
        GaW.ViewTransitions = value;
        PersistDisplay();
    }

    private int GetViewTransitionMs()
    {
        return GaW.ViewTransitionMs;
    }

    private void SetViewTransitionMs(int value)
    {
        GaW.ViewTransitionMs = value;
        PersistDisplay();
    }

    private int GetThemeIndex()
    {
        // Light maps to 1; any other variant, including Dark or Default, maps to 0.
        return (base.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? 1 : 0);
    }

    private void SetThemeIndex(int value)
    {
        // 1 selects one theme name and every other value selects the other, so out-of-range
        // indexes never fail.
        SetTheme((value == 1) ? cpk.iqh.gj() : cpk.iqh.gm());
    }

    private void OnViewChanged(object sender, EventArgs e)
    {
        SyncViewToggles();
    }

    private void OnGripsChanged(object sender, EventArgs e)
    {
        UpdateGripHover();
    }

    private void OnGripClicked(object sender, GripClickedEventArgs e)
    {
        UpdateGripHover();
    }

    private void OnSelectionChanged(object sender, EventArgs e)
    {
        RefreshContextualTabs();
    }

    internal static Button CreateToolbarButton(string name, string iconKind, string toolTip, Action action)
    {
        Button button = new Button();
        button.Name = name;
        // The added style class marks the button as a toolbar button; the icon and tooltip come
        // from the arguments.
        button.Classes.Add(cpk.iqh.ByO());
        button.Content = new Icon { Kind = iconKind };
        ToolTip.SetTip(button, toolTip);
        button.Click += (_, _) => action();
        return button;
    }

    internal static Control CreateIconWithTip(string iconKind, string toolTip)
    {
        Icon icon = new Icon();
        icon.Kind = iconKind;
        ToolTip.SetTip(icon, toolTip);
        return icon;
    }

    private void OpenLayerPanel()
    {
        ShowLayerPanel(true);
    }

    private void RunLayerCommand()
    {
        this.RunCommand(cpk.iqh.BAk());
    }

    private void SetShowLayerList(bool value)
    {
        _options.ShowLayerList = value;
        // The option is saved at once, not deferred until the window closes.
        SaveOptions();
    }

    private Document? GetLayerDocument()
    {
        return _document;
    }

    private bool IsDarkBackground()
    {
        return GaW.Options.IsDarkBackground;
    }

    private void OnLayerManagerClosed(object sender, EventArgs e)
    {
        _layerManager = null;
    }

    private void OnLayerPanelChanged(object sender, EventArgs e)
    {
        RefreshLayerControls();
    }

    private void OnLayerPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SaveDockLayout();
    }

    private void OnOverlayPointerMoved(object sender, PointerEventArgs e)
    {
        // Both pointer handlers record the latest position relative to Gav, so it is current after
        // a move or a press.
        _lastPointerPosition = e.GetPosition(Gav);
    }

    private void OnOverlayPointerPressed(object sender, PointerPressedEventArgs e)
    {
        _lastPointerPosition = e.GetPosition(Gav);
    }

    private void OnShowModelClick(object sender, RoutedEventArgs e)
    {
        ShowLayout(null);
    }

    private void OnShowLayoutTabsClick(object sender, RoutedEventArgs e)
    {
        SetLayoutTabsVisible(visible: true);
    }

    internal static MenuItem CreateMenuItem(string header, Action action, bool isEnabled = true)
    {
        MenuItem menuItem = new MenuItem();
        menuItem.Header = header;
        menuItem.IsEnabled = isEnabled;
        menuItem.Click += (_, _) => action();
        return menuItem;
    }

    private Document? GetLayoutDocument()
    {
        return _document;
    }

    private void OpenLot(string name)
    {
        // D is called only when TryLoteamentoCommand returns false for this name.
        if (!TryLoteamentoCommand(name))
        {
            // Whichever path handled the name, the lot panel refresh below is still posted.
            SubmitCommandAndFocus(name);
        }

        // Background priority lets the refresh run after the dispatcher has handled pending
        // higher-priority work.
        Dispatcher.UIThread.Post(RefreshLoteamentoPanel, DispatcherPriority.Background);
    }

    private void RefreshLoteamentoPanel()
    {
        _loteamentoPanel?.Refresh();
    }

    private void OnLoteamentoRefreshDue()
    {
        // The flag is cleared before refreshing, matching the geo redraw callback.
        _loteamentoRefreshPending = false;
        _loteamentoPanel?.Refresh();
    }

    private Document? GetLotsDocument()
    {
        return _document;
    }

    private void ApplyToEntity(Entity entity)
    {
        // The single entity is wrapped in an array so it reuses the multi-entity highlight.
        HighlightAssistantEntities(new Entity[] { entity });
    }

    private void OnLotsPanelClosed(object sender, EventArgs e)
    {
        _lotsPanel = null;
    }

    private void OnCommandStateChanged(object sender, EventArgs e)
    {
        // A non-null active command is only remembered. The title and lots-panel work below runs
        // only when the processor reports no active command.
        string activeCommand = _processor.ActiveCommand;
        if (activeCommand != null)
        {
            _runningCommand = activeCommand;
            return;
        }

        string finishedCommand = _runningCommand;
        _runningCommand = null;
        // For example, if command "X" started and then ended, finishedCommand is "X" and the title
        // updates unless fxl contains "X". An idle notification with nothing remembered skips the
        // title update.
        if (finishedCommand != null && !fxl.Contains(finishedCommand))
        {
            UpdateTitle();
        }

        // The lots panel reloads on every idle notification, whether or not a command just
        // finished.
        _lotsPanel?.Reload();
    }

    private void ApplyViewTwist(double angle, bool animate)
    {
        SetViewTwist(angle, animate);
    }

    private void ZoomToExtents()
    {
        GaW.ZoomExtents(true);
    }

    private void OnNavigationSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateNavCubeVisibility();
    }

    private int GetNavCubeDisplay()
    {
        return _options.NavCubeDisplay;
    }

    private void SetNavCubeDisplay(int value)
    {
        // Each navigation-cube setter below changes one field inside UpdateOptions; its getter
        // reads the current _options value.
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.NavCubeDisplay = value;
        });
    }

    private int GetNavCubeLocation()
    {
        return _options.NavCubeLocation;
    }

    private void SetNavCubeLocation(int value)
    {
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.NavCubeLocation = value;
        });
    }

    private int GetNavCubeSize()
    {
        return _options.NavCubeSize;
    }

    private void SetNavCubeSize(int value)
    {
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.NavCubeSize = value;
        });
    }

    private int GetNavCubeOpacity()
    {
        return _options.NavCubeOpacity;
    }

    private void SetNavCubeOpacity(int value)
    {
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.NavCubeOpacity = value;
        });
    }

    private int GetNavCubeOrient()
    {
        return _options.NavCubeOrient;
    }

    private void SetNavCubeOrient(int value)
    {
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            options.NavCubeOrient = value;
        });
    }

    private string GetViewTwistText()
    {
        // Twist is held in radians and shown in degrees, for example π/2 is shown as 90.
        return RadiansToDegrees(GaW.Viewport.Twist).ToString(cpk.iqh.rQ(), CultureInfo.InvariantCulture);
    }

    internal static Button CreateOverlayButton(string name, string iconKind, string toolTip, Action action)
    {
        Button button = new Button();
        button.Name = name;
        button.Content = new Icon { Kind = iconKind };
        // A non-focusable overlay button does not take keyboard focus when clicked, and its
        // tooltip opens to the left.
        button.Focusable = false;
        ToolTip.SetTip(button, toolTip);
        ToolTip.SetPlacement(button, PlacementMode.Left);
        button.Click += (_, _) => action();
        return button;
    }

    private void ToggleGrips()
    {
        UpdateOptions(delegate (global::JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options)
        {
            // The flip reads the current value inside the mutator, so each call reverses whatever
            // state the options hold.
            options.ShowGrips = !options.ShowGrips;
        });
    }

    private void RunQuickCommand1()
    {
        this.RunCommand(cpk.iqh.BGN());
    }

    private void RunQuickCommand2()
    {
        this.RunCommand(cpk.iqh.aYq());
    }

    private void RunQuickCommand3()
    {
        this.RunCommand(cpk.iqh.aYP());
    }

    private void RunQuickCommand4()
    {
        this.RunCommand(cpk.iqh.aYr());
    }

    
    private void OnGoHomeClick(object sender, RoutedEventArgs e) => GoHome();

    
    private void OnSetHomeViewClick(object sender, RoutedEventArgs e) => SetHomeView();

    private Task<OptionsState> ShowOptionsDialogAsync(OptionsState state)
    {
        // The returned task completes when the modal dialog closes, with this window as owner, and
        // carries the dialog's result state.
        return new OptionsWindow(state, CreateOptionsHost()).ShowDialog<OptionsState>(this);
    }

    private void OnContextRequested(object sender, Avalonia.Point position)
    {
        OpenCanvasMenu();
    }

    private void OnRepeatLastCommand(object sender, EventArgs e)
    {
        // LastCommand is null until a command has run, in which case the repeat does nothing.
        string lastCommand = _processor.LastCommand;
        if (lastCommand != null)
        {
            this.RunCommand(lastCommand);
        }
    }

    private IReadOnlyDictionary<string, string> GetGeoProfile()
    {
        return _options.GeoProfile;
    }

    private int GetGridMode()
    {
        // The grid and snap accessors below write straight to _drafting without saving. The
        // drafting settings are saved when the window closes.
        return _drafting.GridMode ? 1 : 0;
    }

    private void SetGridMode(int value)
    {
        _drafting.GridMode = value == 1;
    }

    private int GetSnapMode()
    {
        return _drafting.SnapMode ? 1 : 0;
    }

    private void SetSnapMode(int value)
    {
        _drafting.SnapMode = value == 1;
    }

    private double GetGridUnit()
    {
        return _drafting.GridUnit;
    }

    private void SetGridUnit(double value)
    {
        _drafting.GridUnit = value;
    }

    private double GetSnapUnit()
    {
        return _drafting.SnapUnit;
    }

    private void SetSnapUnit(double value)
    {
        _drafting.SnapUnit = value;
    }

    private int GetGridMajor()
    {
        return _drafting.GridMajor;
    }

    private void SetGridMajor(int value)
    {
        _drafting.GridMajor = value;
    }

    private int GetGridDisplay()
    {
        return _drafting.GridDisplay;
    }

    private void SetGridDisplay(int value)
    {
        _drafting.GridDisplay = value;
    }

    private int GetSnapType()
    {
        return _drafting.SnapType;
    }

    private void SetSnapType(int value)
    {
        _drafting.SnapType = value;
    }

    private double GetPolarDistance()
    {
        return _drafting.PolarDistance;
    }

    private void SetPolarDistance(double value)
    {
        // Negative distances are clamped to zero, so -5 is stored as 0.
        _drafting.PolarDistance = Math.Max(0.0, value);
    }

    private int GetIsometricSnap()
    {
        return _drafting.IsometricSnap ? 1 : 0;
    }

    private void SetIsometricSnap(int value)
    {
        _drafting.IsometricSnap = value == 1;
    }

    private int GetIsoPlane()
    {
        return _drafting.IsoPlane;
    }

    private void SetIsoPlane(int value)
    {
        _drafting.IsoPlane = value;
    }

    private double GetSnapAngleDegrees()
    {
        // SnapAngle is kept in radians and shown in degrees, for example π/4 reads 45. The setter
        // applies the inverse conversion.
        return _drafting.SnapAngle * 180.0 / Math.PI;
    }

    private void SetSnapAngleDegrees(double value)
    {
        _drafting.SnapAngle = value * Math.PI / 180.0;
    }

    private int GetSnapGridLegacy()
    {
        return _drafting.SnapGridLegacy ? 1 : 0;
    }
}
