/*
 * Drives the window's view navigation: it applies stored display options to the nav cube
 * (_compass) and the navigation bar, and sets the view twist either in model space or on the
 * active paper-space viewport. It also stores and restores a Home pose for each document in
 * _homeViews. The same code builds the nav cube, coordinate-history and canvas right-click menus,
 * registers the view system variables, and keeps the GAt and GaA toggles in step with GaW. Shared
 * state is _options, _document and the GaW canvas. ApplyNavCubeOptions ends by calling
 * UpdateNavCubeVisibility, and GoHome reuses SetViewTwist with final set to false so it can choose
 * its own zoom afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

/// <summary>
/// Main window — hosts the canvas and the command line.
/// </summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Apply the persisted display options to the nav cube: size, opacity,
    /// compass, snap, screen location and — last — visibility.
    /// </summary>
    private void ApplyNavCubeOptions()
    {
        var options = _options;
        var compass = _compass;
        // The stored size is clamped to 0..4 (for example, 7 becomes 4) and combined with the
        // current canvas bounds, so the cube scale follows the canvas size at the time of the
        // call.
        var size = Math.Clamp(options.NavCubeSize, 0, 4);
        compass.Scale = CompassScale(size, GaW.Bounds.Width, GaW.Bounds.Height);
        // Opacity is stored as a percentage and converted to a 0..1 fraction: 40 gives 0.4, and
        // 150 is clamped to 100 and gives 1.0.
        _compass.InactiveOpacity = Math.Clamp(options.NavCubeOpacity, 0, 100) / 100.0;
        _compass.ShowCompass = options.NavCubeCompass;
        _compass.SnapOnDrag = options.NavCubeSnapDrag;
        // Location codes after clamping are 0 top-right, 1 top-left, 2 bottom-left and 3
        // bottom-right; the two alignment lines below decode this same mapping.
        var location = Math.Clamp(options.NavCubeLocation, 0, 3);
        // Codes 0 and 3 sit on the right, and codes 1 and 2 sit on the left.
        _compass.HorizontalAlignment = (location == 0 || location == 3) ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // Codes 0 and 1 are top rows, and codes 2 and 3 are bottom rows.
        _compass.VerticalAlignment = (location <= 1) ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        // The horizontal 8-unit inset always goes on the side the cube is aligned to, so the cube
        // keeps clear of the nearest window edge. Code 0 is handled by the default arm.
        _compass.Margin = location switch
        {
            1 => new Thickness(8, fXX, 0, 0),    // Top-Left
            2 => new Thickness(8, 0, 0, fwT),    // Bottom-Left
            3 => new Thickness(0, 0, 8, fwT),    // Bottom-Right
            _ => new Thickness(0, 8, 8, 0),      // Top-Right
        };
        // Visibility comes last because it depends on the display level, the open document and the
        // layout state, not on the layout values set above.
        UpdateNavCubeVisibility();
    }

    private void UpdateNavCubeVisibility()
    {
        var compass = _compass;
        // The cube shows only when NavCubeDisplay is 2 or more and a document is open. It also
        // needs model space (Layout null) or a paper-space layout that has an active viewport; a
        // layout with Active null hides it.
        compass.IsVisible = _options.NavCubeDisplay >= 2 && _document != null
            && !(GaW.Layout is { Active: null });
        // Every visibility refresh also copies the canvas twist into the compass, so the cube
        // never shows a stale angle after a layout switch.
        _compass.Twist = GaW.Viewport.Twist;
        // The navigation bar needs both the NavBar option and an open document.
        NavigationBar.IsVisible = _options.NavBar && _document != null;
    }

    /// <summary>
    /// The bar is built on first access and cached in _navigationBar. It starts hidden until
    /// UpdateNavCubeVisibility turns it on.
    /// </summary>
    public Border NavigationBar => _navigationBar ??= BuildNavigationBar();

    private Border BuildNavigationBar()
    {
        // The back button gets tighter padding and a 10x10 icon. The cast assumes
        // CreateOverlayButton sets an Icon as the content, and it throws if the content is
        // anything else.
        var backButton = CreateOverlayButton("nav.back", "FT", "nav.back.hint", NavigateBack);
        backButton.Padding = new Thickness(3);
        ((JalteTia.App.Controls.Icon)backButton.Content!).Width = ((JalteTia.App.Controls.Icon)backButton.Content!).Height = 10;
        var bar = new Border
        {
            Name = "NavigationBar",
            Classes = { "canvas-band" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            IsVisible = false,
        };
        var border = bar;
        // Buttons stack in the order back, forward, pan, zoom, extents, with a spacing of 2.
        var buttons = new StackPanel { Spacing = 2 };
        buttons.Children.Add(backButton);
        buttons.Children.Add(CreateOverlayButton("nav.forward", "FV", "nav.forward.hint", NavigateForward));
        buttons.Children.Add(CreateOverlayButton("nav.pan", "FP", "nav.pan.hint", RunPan));
        buttons.Children.Add(CreateOverlayButton("nav.zoom", "FQ", "nav.zoom.hint", RunZoom));
        buttons.Children.Add(CreateOverlayButton("nav.extents", "FR", "nav.extents.hint", ZoomToExtents));
        border.Child = buttons;
        return bar;
    }

    /// <summary>
    /// Twist the whole view (e.g. from the navcube compass drag). In paper
    /// space the twist goes to the active viewport; without an active
    /// viewport paper space stays untwisted. Zoom Extents refits the rotated
    /// view when <paramref name="final"/> is set and the cube option asks for it.
    /// </summary>
    public void SetViewTwist(double radians, bool final = true)
    {
        var document = _document;
        // Leaves the view untouched with no document, or in paper space with no active viewport.
        // This is the same condition that hides the cube.
        if (document == null || GaW.Layout is { Active: null }) return;
        // Normalize maps the angle into [0, τ), so every later consumer sees one canonical value.
        var twist = Normalize(radians);
        var fframe = GaW.Layout;
        if (fframe != null && fframe.Active is { } factive)
        {
            // The twist lives on the active viewport, which keeps its model centre.
            var fcenter = factive.ModelCenter;
            factive.TwistAngle = twist;
            factive.ModelCenter = fcenter;
            // Tells the document that the viewport entity changed.
            document.TouchEntity(factive);
            // _derivingViewport is raised while the canvas is rebuilt from the viewport. The
            // finally block clears it even if Derive or Restore throws.
            _derivingViewport = true;
            try
            {
                // The canvas view is derived from the layout viewport and the active viewport. The
                // twist is set on GaW.Viewport before the derived snapshot is restored into it.
                var fderived = LayoutFrame.Derive(LayoutViewport(fframe), factive);
                GaW.Viewport.Twist = twist;
                GaW.Viewport.Restore(fderived.Snapshot());
            }
            finally
            {
                _derivingViewport = false;
            }
        }
        else
        {
            // In model space the twist is written in three places: the document's GridSnap
            // settings, GaW.ModelTwist and the live viewport.
            document.Settings.GridSnap.ViewTwist = twist;
            GaW.ModelTwist = twist;
            GaW.Viewport.SetTwist(twist);
        }
        // Both branches end with the compass showing the normalized twist.
        _compass.Twist = twist;
        // Zoom Extents runs only on a final twist with the option on. GoHome passes final: false
        // so it can restore its own centre and scale.
        if (final && _options.NavCubeZoomExtents) GaW.ZoomExtents(animate: true);
        GaW.InvalidateOverlay();
    }

    public static double Normalize(double radians)
    {
        const double full = Math.Tau;
        // The remainder keeps the sign of the input, so negatives are shifted up by one full turn.
        // For example, -π/2 gives -π/2 + τ ≈ 4.712, and exactly τ gives 0.
        var angle = radians % full;
        if (angle < 0) angle += full;
        // Results within 1e-12 of 0 or τ snap to 0, so τ − 1e-13 and 1e-13 both return 0. A NaN
        // input fails both tests and is returned unchanged.
        return (angle < 1e-12 || full - angle < 1e-12) ? 0 : angle;
    }

    /// <summary>
    /// Home: restore this document's Home pose (twist, centre and scale) in
    /// model space, else turn the cube north and zoom to extents.
    /// </summary>
    public void GoHome()
    {
        var document = _document;
        if (document == null) return;
        // A stored Home is used only when one exists with a View and the canvas is in model space
        // (Layout null). Otherwise the north-and-extents fallback runs.
        if (_homeViews.TryGetValue(document, out var home)
            && home.View is { } view
            && GaW.Layout == null)
        {
            // Twist comes first, without Zoom Extents, because setting the twist moves the
            // viewport. The Restore after it makes the saved centre and scale win.
            SetViewTwist(view.Twist, final: false);
            GaW.Viewport.Restore((view.Cx, view.Cy, view.Scale));
        }
        else
        {
            // The fallback sets the twist to the negative of the compass NorthAngle. For example,
            // a NorthAngle of 0.3 gives -0.3, which Normalize turns into τ − 0.3 ≈ 5.983. Zoom
            // Extents then follows.
            SetViewTwist(-_compass.NorthAngle, final: false);
            GaW.ZoomExtents(animate: true);
        }
    }

    /// <summary>
    /// Remember the current pose (twist + screen position) as this document's
    /// Home view, restored by GoHome.
    /// </summary>
    public void SetHomeView()
    {
        var document = _document;
        if (document == null) return;
        // Paper space records nothing, which matches GoHome restoring a Home only in model space.
        if (GaW.Layout != null) return;
        var (centerX, centerY, scale) = GaW.Viewport.Snapshot();
        // The document's entry is created if missing and its View overwritten, so each document
        // keeps only its latest Home pose.
        _homeViews.GetOrCreateValue(document).View =
            new HomeView(centerX, centerY, scale, GaW.Viewport.Twist);
    }

    /// <summary>Right-click menu for the nav cube.</summary>
    private Avalonia.Controls.ContextMenu BuildNavCubeMenu()
    {
        // A fresh menu is built on every call. Separators split it into zoom items, view-angle
        // items and azimuth.
        var zoomIn = new Avalonia.Controls.MenuItem { Name = "CubeZoomIn", Header = "nav.zoomIn" };
        zoomIn.Click += OnCubeZoomIn;
        var zoomOut = new Avalonia.Controls.MenuItem { Name = "CubeZoomOut", Header = "nav.zoomOut" };
        zoomOut.Click += OnCubeZoomOut;

        var fFovToggle = new Avalonia.Controls.MenuItem
        {
            Name = "CubeFovToggle",
            Header = "nav.fov.planView",
            Icon = new Avalonia.Controls.TextBlock { Text = "▲" },
        };

        // The elevation entry is always disabled, and its hint is shown as a tooltip.
        var fElevation = new Avalonia.Controls.MenuItem { Header = "nav.elevation", IsEnabled = false };
        Avalonia.Controls.ToolTip.SetTip(fElevation, "nav.elevation.hint");

        var azimuth = new Avalonia.Controls.MenuItem { Name = "CubeAzimuth", Header = "nav.azimuth" };
        azimuth.Click += OnCubeAzimuth;
        return new Avalonia.Controls.ContextMenu
        {
            Items =
            {
                zoomIn,
                zoomOut,
                new Avalonia.Controls.Separator(),
                fFovToggle,
                fElevation,
                new Avalonia.Controls.Separator(),
                azimuth,
            },
        };
    }

    /// <summary>Shows the coordinate history context menu at the clicked coordinate field.</summary>
    private void ShowCoordinateMenu(Control anchor)
    {
        // Each call builds a new menu in which only "previous" is enabled; the empty and "next"
        // entries are disabled.
        var previous = new Avalonia.Controls.MenuItem { Name = "CoordZoomOut", Header = "coord.history.prev", Icon = new Avalonia.Controls.TextBlock { Text = "▲" } };
        var empty = new Avalonia.Controls.MenuItem { Header = "coord.history.empty", IsEnabled = false };
        var next = new Avalonia.Controls.MenuItem { Name = "CoordZoomIn", Header = "coord.history.next", IsEnabled = false };
        Avalonia.Controls.ToolTip.SetTip(next, "coord.history.next.hint");
        var menu = new Avalonia.Controls.ContextMenu { Name = "CoordHistoryMenu" };
        menu.Items.Add(previous);
        menu.Items.Add(new Avalonia.Controls.Separator());
        menu.Items.Add(empty);
        menu.Items.Add(next);
        // The menu is stored before it opens, so CoordinateMenu returns the instance currently
        // shown.
        _coordinateMenu = menu;
        menu.Open(anchor);
    }

    /// <summary>The context menu last opened for the coordinate readout.</summary>
    public Avalonia.Controls.ContextMenu CoordinateMenu => _coordinateMenu;

    /// <summary>Provides the Navigation Compass settings dialog.</summary>
    public System.Func<JalteTia.App.Dialogs.NavigationCompassSettings, Avalonia.Controls.Window>? NavigationCompassSettingsDialog
    {
        get => _navigationCompassSettingsDialog;
        set => _navigationCompassSettingsDialog = value;
    }

    /// <summary>The centre of the current view.</summary>
    public Vector3d ViewCenter => new Vector3d(GaW.Viewport.CenterX, GaW.Viewport.CenterY, 0);

    /// <summary>The canvas right-click menu, filled by BuildCanvasMenu.</summary>
    public Avalonia.Controls.ContextMenu CanvasMenu => _canvasMenu;

    /// <summary>
    /// Provides the Options dialog: receives the current settings, returns
    /// the edited copy.
    /// </summary>
    public System.Func<JalteTia.App.Dialogs.OptionsState, System.Threading.Tasks.Task<JalteTia.App.Dialogs.OptionsState>>? OptionsDialog
    {
        get => _optionsDialog;
        set => _optionsDialog = value;
    }

    private void SyncViewToggles()
    {
        // GAt is checked for any nonzero SelectionPreview, and GaA reflects only bit 0 of UcsIcon.
        GAt.IsChecked = GaW.SelectionPreview != 0;
        GaA.IsChecked = (GaW.UcsIcon & 1) != 0;
    }

    /// <summary>
    /// Shared and option variables are registered first, then VIEWVAR01..15, then the compass ones.
    /// The Integer bounds passed are 0..1 for 01, 02, 07, 09 and 12; 1..100 for 05; 0..15 for 06;
    /// 0..2 for 10; 0..3 for 13 and 14; and 0..255 for 15. Entries 03 and 04 are PositiveReal, and
    /// 08 and 11 are Real with no bounds passed.
    /// </summary>
    private void RegisterViewVariables(SystemVariables variables)
    {
        Register(variables);
        RegisterOptionVariables(variables);
        variables.Register(SystemVariable.Integer("VIEWVAR01", "View variable 1", 0, 1, GetNavBar, PutNavBar));
        variables.Register(SystemVariable.Integer("VIEWVAR02", "View variable 2", 0, 1, GetRolloverTips, PutRolloverTips));
        variables.Register(SystemVariable.PositiveReal("VIEWVAR03", "View variable 3", GetGridUnit, SetGridUnit));
        variables.Register(SystemVariable.PositiveReal("VIEWVAR04", "View variable 4", GetSnapUnit, SetSnapUnit));
        variables.Register(SystemVariable.Integer("VIEWVAR05", "View variable 5", 1, 100, GetZoomFactor, SetZoomFactor));
        variables.Register(SystemVariable.Integer("VIEWVAR06", "View variable 6", 0, 15, GetUcsIcon, PutUcsIcon));
        variables.Register(SystemVariable.Integer("VIEWVAR07", "View variable 7", 0, 1, GetLineSmoothing, SetLineSmoothing));
        variables.Register(SystemVariable.Real("VIEWVAR08", "View variable 8", GetPointDisplaySize, SetPointDisplaySize));
        variables.Register(SystemVariable.Integer("VIEWVAR09", "View variable 9", 0, 1, GetShowLineWeights, SetShowLineWeights));
        variables.Register(SystemVariable.Integer("VIEWVAR10", "View variable 10", 0, 2, GetImageFrame, SetImageFrame));
        variables.Register(SystemVariable.Real("VIEWVAR11", "View variable 11", GetThickness, SetThickness));
        variables.Register(SystemVariable.Integer("VIEWVAR12", "View variable 12", 0, 1, GetSelectionArea, PutSelectionArea));
        variables.Register(SystemVariable.Integer("VIEWVAR13", "View variable 13", 0, 3, GetSelectionPreview, PutSelectionPreview));
        variables.Register(SystemVariable.Integer("VIEWVAR14", "View variable 14", 0, 3, GetTrackPath, PutTrackPath));
        variables.Register(SystemVariable.Integer("VIEWVAR15", "View variable 15", 0, 255, GetGripColor, PutGripColor));
        RegisterCompassViewVariables(variables);
    }

    private void SetSelectionPreview(int value)
    {
        // The canvas is updated first, then the toggle buttons are synced from it, then the
        // display settings are persisted.
        GaW.SelectionPreview = value;
        SyncViewToggles();
        PersistDisplay();
    }

    private void SetUcsIcon(int value)
    {
        // Same order as SetSelectionPreview: canvas, then toggles, then persistence.
        GaW.UcsIcon = value;
        SyncViewToggles();
        PersistDisplay();
    }

    private void OnSelectionPreviewToggle(object sender, RoutedEventArgs e)
    {
        // Any nonzero level (1 to 3) switches preview off, and off switches to level 3. For
        // example, 2 becomes 0 and 0 becomes 3.
        SetSelectionPreview(GaW.SelectionPreview != 0 ? 0 : 3);
        // The message reads the value back after it was set, so it reports the resulting state.
        WriteLine(GaW.SelectionPreview != 0 ? "Selection preview: on" : "Selection preview: off");
    }

    private void OnUcsIconToggle(object sender, RoutedEventArgs e)
    {
        // XOR flips only bit 0 and keeps the other flag bits, so 3 becomes 2 and 2 becomes 3.
        SetUcsIcon(GaW.UcsIcon ^ 1);
    }

    private void OnTextFontClick(object sender, RoutedEventArgs e)
    {
        RunCommand("text.font");
    }

    /// <summary>
    /// Rebuilds the canvas right-click menu: last and recent commands,
    /// clipboard, isolation, mode toggles, selection tools and navigation.
    /// </summary>
    public void BuildCanvasMenu()
    {
        // The existing menu is emptied and refilled on every call, so enabled states always match
        // the current selection, clipboard and isolation.
        var fkitems = CanvasMenu.Items;
        fkitems.Clear();
        var flast = _processor.LastCommand;
        if (flast != null)
        {
            // The header appends the last command name to the key after stripping leading '_', '.'
            // and '\'' and upper-casing it. For example, "_.line" becomes "LINE".
            var fhead = MenuItem("canvas.lastCommand"
                    + flast.TrimStart('_', '.', '\'').ToUpperInvariant(),
                () => Execute(flast), null, null);
            fhead.Name = "CanvasRepeatLast";
            fkitems.Add(fhead);
        }
        var fHistory = new Avalonia.Controls.MenuItem
        {
            Name = "RecentCadCommands",
            Header = "canvas.recentCommands",
        };
        // Each recent command becomes an item that executes that command name.
        foreach (var i in _processor.RecentCommands)
        {
            var ffname = i;
            fHistory.Items.Add(MenuItem(ffname, () => Execute(ffname), null, null));
        }
        // The recent-commands submenu is disabled when the processor has no recent commands.
        fHistory.IsEnabled = fHistory.Items.Count > 0;
        fkitems.Add(fHistory);
        fkitems.Add(new Avalonia.Controls.Separator());
        // Selection and clipboard state are read once here and reused by every enable check below.
        var fHasSelection = GaW.Selection.Count > 0;
        var fHasClip = !JalteTia.Editor.Commands.CadClipboard.IsEmpty;
        var fClipboard = new Avalonia.Controls.MenuItem
        {
            Name = "CanvasClipboard", Header = "canvas.clipboard",
            Icon = new JalteTia.App.Controls.Icon { Kind = "asset.canvas-clipboard" },
            Items = {
                WithEnabled(MenuItem("menu.clip.cut", "clip.cut", null,
                    "modifyobject.cut.16"), fHasSelection),
                WithEnabled(MenuItem("menu.clip.copy", "clip.copy", null,
                    "modifyobject.copyselection.16"), fHasSelection),
                WithEnabled(MenuItem("menu.clip.copybase", "clip.copyBase", null,
                    "modifyobject.copydisplaydxf.16"), fHasSelection),
                WithEnabled(MenuItem("menu.clip.paste", "clip.paste", null,
                    "modifyobject.paste.16"), fHasClip),
                WithEnabled(MenuItem("canvas.clip.pasteOriginal", "clip.pasteOriginal", null,
                    "modifyobject.pasteoriginal.16"), fHasClip),
                WithEnabled(MenuItem("canvas.clip.pasteToBlock",
                    "clip.pasteToBlock", null, "asset.canvas-clipboard"), fHasClip && _document != null && !JalteTia.Editor.Commands.CadClipboard.CameFrom(_document)),
            }
        };
        fkitems.Add(fClipboard);
        // Per-document isolation: hide the selection, isolate it, or restore.
        var fIsolate = new Avalonia.Controls.MenuItem
        {
            Name = "CanvasIsolation", Header = "canvas.isolate",
            Icon = new JalteTia.App.Controls.Icon { Kind = "asset.canvas-isolate" },
            Items =
            {
                WithEnabled(MenuItem("canvas.isolate.objects", "isolate.objects", null, "asset.canvas-isolate"), fHasSelection),
                WithEnabled(MenuItem("canvas.isolate.others", "isolate.others", null, "asset.canvas-isolate-others"), fHasSelection),
                WithEnabled(MenuItem("canvas.isolate.restore", "isolate.restore", null, "asset.canvas-unisolate"),
                    (_document?.IsolationHidden?.Count ?? 0) > 0),
            },
        };
        fkitems.Add(fIsolate);
        fkitems.Add(new Avalonia.Controls.Separator());
        // These helpers append context-specific items straight into the list, and the order of
        // these calls is the order they appear in the menu.
        this.AddTableMenuItems(fkitems);
        this.AddPlacedBlockItems(fkitems);
        this.AddDivisionItems(fkitems);
        this.AddGeoPerimeterItems(fkitems);
        this.AddReurbLotItems(fkitems);
        this.AddTerrainItems(fkitems);
        this.AddPointItems(fkitems);
        // Quick tools, the Put submenu, deselect and properties appear only while something is
        // selected.
        if (fHasSelection)
        {
            fkitems.Add(MenuItem("canvas.selection.quickProperties", "view.quickProperties", null,
                "asset.quick-properties"));
            fkitems.Add(new Avalonia.Controls.Separator());
            fkitems.Add(MenuItem("canvas.selection.quickCalc", "quickcalc",
                "tool.quickCalc", "asset.quickcalc"));
            fkitems.Add(MenuItem("canvas.hatch", "asset.hatch", null, "asset.hatch.16"));
            fkitems.Add(MenuItem("canvas.selection.tool1", "selection.tool1", null, "canvas.clip.copy.tooltip"));
            fkitems.Add(MenuItem("canvas.selection.tool2", "selection.tool2", null, "asset.selection-tool2"));
            fkitems.Add(MenuItem("canvas.selection.tool3", "selection.tool3", null, "asset.selection-tool3"));
            var fPut = new Avalonia.Controls.MenuItem
            {
                Name = "CanvasPut", Header = "canvas.put",
                Icon = new JalteTia.App.Controls.Icon { Kind = "asset.put" },
            };
            // Both Put entries call AddSelectionTo, and the flag chooses the target: true for
            // elevation intelligence, false for the asset manager.
            fPut.Items.Add(MenuItem("canvas.addToElevationIntelligence", () => AddSelectionTo(true), null, null));
            fPut.Items.Add(MenuItem("canvas.addToAssetManager", () => AddSelectionTo(false), null, null));
            fPut.Items.Add(MenuItem("canvas.put.item3", () => RunCommand("put.item3"), null, null));
            fPut.Items.Add(MenuItem("canvas.put.item4", () => RunCommand("put.item4"), null, null));
            fkitems.Add(fPut);
            fkitems.Add(new Avalonia.Controls.Separator());
            // Deselect calls GaW.ClearSelection directly rather than going through a command.
            var fDeselect = MenuItem("canvas.selection.deselect", GaW.ClearSelection, null, null);
            fDeselect.Name = "CanvasDeselectClear";
            fkitems.Add(fDeselect);
            fkitems.Add(MenuItem("canvas.selection.properties", "properties.palette",
                null, "data.properties"));
            fkitems.Add(new Avalonia.Controls.Separator());
        }
        // The items from here on are always present, whatever the selection.
        fkitems.Add(MenuItem("menu.clip.pastePrevious", "paste.previous",
            "edit.pastePrevious.hint", "edit.pastePrevious"));
        fkitems.Add(MenuItem("canvas.calcCost", "asset.cost",
            "tool.calculateCost.hint", "tool.calculateCost"));
        fkitems.Add(new Avalonia.Controls.Separator());
        fkitems.Add(MenuItem("canvas.assetLibrary", "asset.library",
            null, "FV"));
        var fNavigate = new Avalonia.Controls.MenuItem
        {
            Header = "canvas.navigate",
            Icon = new JalteTia.App.Controls.Icon { Kind = "FQ" },
        };
        fNavigate.Items.Add(MenuItem("canvas.navigate.pan", () => RunPan(), null, "FP"));
        fNavigate.Items.Add(MenuItem("canvas.navigate.zoom", () => RunZoom(), null, "FQ"));
        fNavigate.Items.Add(MenuItem("canvas.navigate.extents", () => ZoomToExtents(), null, "FR"));
        fkitems.Add(fNavigate);
        fkitems.Add(new Avalonia.Controls.Separator());
        fkitems.Add(MenuItem("canvas.textFont", "text.font", null, "asset.text-font"));
        fkitems.Add(MenuItem("canvas.assetBlockMgr", "asset.blockmgr",
            null, "tool.assetBlockMgr"));
        // Copy-quote follows the text and block tools and appears only with a selection.
        if (fHasSelection)
        {
            fkitems.Add(MenuItem("canvas.clip.copyQuote", "clip.copyQuote",
                "clip.copyQuote.hint", "asset.quote"));
        }
        // Plot output is always the final item.
        fkitems.Add(MenuItem("canvas.clip.plotOutput", "plot.output", null, "asset.plot"));
    }
}
