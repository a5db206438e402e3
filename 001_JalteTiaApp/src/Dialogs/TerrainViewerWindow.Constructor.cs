/*
 * Builds the terrain viewer and wires it up, then defines two handlers that the wiring uses. The
 * constructor first seeds the state from the surface model: the bounding box, the heightfield that
 * both GL views share, and empty texts, lists and completed tasks. It then creates the views, the
 * overlays and the side-panel controls, stacks them into a scene grid and a docked layout, and
 * subscribes the handlers. The Opened handler finishes the setup: it shows the drainage header,
 * applies the look, loads the drape and restores any saved water. LoadDrapeAsync chooses which
 * drape to lay over the relief from the two combos. OnCompareToggled shows or hides the second
 * view and refreshes everything that depends on comparison mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Dialogs;

/// <summary>The window's construction: the two GL views with their overlays, the side panel
/// (view, water, layers, drainage) and the status bar, wired to the parts' handlers.</summary>
public sealed partial class TerrainViewerWindow
{
    /// <summary>Opens the viewer on <paramref name="surface"/> (named <paramref name="name"/>, drawn by
    /// <paramref name="insert"/>); the drape sources give the map and the imagery laid over the relief
    /// (the imagery one may be missing).</summary>
    public TerrainViewerWindow(string name, ISurfaceModel surface, JalteTia.Core.Entities.Insert insert,
        Func<BoundingBox3d, Task<DrapeImage>> drapeSource, Func<BoundingBox3d, Task<DrapeImage>>? overlaySource)
    {
        Name = nameof(TerrainViewerWindow);
        Title = name;
        Width = 1280;
        Height = 820;
        AllowMaximize = true;
        this.surface = surface;
        this.drapeSource = drapeSource;
        // The field may still hold null despite the null-forgiving operator. The basemap combo and
        // LoadDrapeAsync both test the source for null before offering or using imagery.
        this.overlaySource = overlaySource!;
        SurfaceStatistics stats = surface.Statistics;
        // The box spans the surface's minimum and maximum X, Y and Z. LoadDrapeAsync requests
        // drape images for this extent and places them over its X/Y corners.
        bounds = new BoundingBox3d(new Vector3d(stats.MinX, stats.MinY, stats.MinZ), new Vector3d(stats.MaxX, stats.MaxY, stats.MaxZ));
        // The heightfield is built once here and handed to both views and to the scene overlay's
        // origin, so the before and after views always draw the same relief.
        field = TerrainHeightfield.From(surface);
        majorEvery = 5;
        pickText = string.Empty;
        activeTool = string.Empty;
        measureResult = string.Empty;
        ditchText = string.Empty;
        afterKey = string.Empty;
        numbersText = string.Empty;
        studyNote = string.Empty;
        networkRoutes = [];
        layers = [];
        ditches = [];
        // Starting these as already-completed tasks means anything that awaits them before real
        // work is scheduled returns at once instead of waiting.
        afterReady = numbersReady = Task.CompletedTask;
        comparisonBudget = LiveBudget;
        // The before/after curtain starts at half the scene width.
        curtainFraction = 0.5;
        evaluationCache = new DrainageEvaluationCache();
        beforeRain = new DrainageComparison.BeforeRain();
        panelClock = new System.Diagnostics.Stopwatch();
        layersOn = [];
        measurePoints = [];

        // The views and what is drawn over them.
        view = new TerrainGlView { Focusable = true };
        view.SetField(field);
        // The second view stays hidden until the compare toggle turns it on in OnCompareToggled.
        afterView = new TerrainGlView { IsVisible = false };
        afterView.SetField(field);
        cube = new ViewCube { Width = 110, Height = 110, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 8, 0) };
        // Both overlays map world points to screen points through ProjectPoint. The scene overlay
        // also samples ground height from the surface and takes the heightfield's centre and base
        // Z as its origin.
        drainageOverlay = new DrainageOverlay { Project = ProjectPoint };
        sceneOverlay = new SceneOverlay { Project = ProjectPoint, Ground = surface.ElevationAt, Origin = (field.CenterX, field.CenterY, field.BaseZ) };
        waterMarkers = new WaterMarkers();
        profileChart = new ProfileChart { Height = 160, IsVisible = false, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 8, 8) };
        curtainHandle = new Border { Width = 6, HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.White, Cursor = new Cursor(StandardCursorType.SizeWestEast), IsVisible = false };
        beforeTitle = new TextBlock { Text = UiStrings.BeforeTitle, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        afterTitle = new TextBlock { Text = UiStrings.AfterTitle, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 44, 130, 0) };
        waterStatus = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        waterBorder = new Border { IsVisible = false, Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 8) };

        // The side panel's controls.
        pickLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        statsLabel = new TextBlock { Opacity = 0.75 };
        hintLabel = new TextBlock { Text = MouseHelp, FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        noteLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        sourceLabel = new TextBlock { Text = name, Opacity = 0.75 };
        basemapLabel = new TextBlock { Opacity = 0.75, FontSize = 11 };
        styleCombo = new ComboBox { ItemsSource = new[] { UiStrings.StyleRelief, UiStrings.StyleDraped }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Imagery is listed only when an imagery source was given, so index 1 exists only in that
        // case. With no imagery source the combo holds just the map entry and stays at index 0.
        basemapCombo = new ComboBox { ItemsSource = overlaySource == null ? new[] { UiStrings.BasemapMap } : new[] { UiStrings.BasemapMap, UiStrings.BasemapImagery }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The contour interval starts at 5 and can be set between 0.1 and 1000.
        contourIntervalField = new NumberField(nameof(contourIntervalField), 0.1, 1000, 0.5, 2, string.Empty, 100) { Value = 5 };
        exaggerationSlider = new Slider { Minimum = 1, Maximum = 10, Value = 1 };
        sunAzimuthSlider = new Slider { Minimum = 0, Maximum = 360, Value = 315 };
        sunAltitudeSlider = new Slider { Minimum = 5, Maximum = 90, Value = 45 };
        waterLevelSlider = new Slider();
        waterLevelField = new NumberField(nameof(waterLevelField), -100000, 100000, 0.1, 2, string.Empty, 100);
        rainDepthField = new NumberField(nameof(rainDepthField), 0, 1000, 5, 1, string.Empty, 100);
        rainDurationField = new NumberField(nameof(rainDurationField), 1, 10000, 10, 0, string.Empty, 100);
        rainIntensityField = new NumberField(nameof(rainIntensityField), 0, 1000, 5, 1, string.Empty, 100);
        infiltrationField = new NumberField(nameof(infiltrationField), 0, 1000, 1, 1, string.Empty, 100);
        // The rain speed preset starts on the second entry of RainSpeeds.
        rainPresetCombo = new ComboBox { ItemsSource = RainSpeeds.Select(s => s.Label).ToArray(), SelectedIndex = 1 };
        rainProgress = new ProgressBar { Minimum = 0, Maximum = 1 };
        rainLabel = new TextBlock();
        rainStatus = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        waterLabel = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        layerPanel = new StackPanel { Spacing = 2 };
        studyPanel = new StackPanel { Spacing = 2 };
        studySummary = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        studyProgress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false };
        studyStatus = new TextBlock { FontSize = 11, IsVisible = false };
        routeStatus = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        routePanel = new StackPanel { Spacing = 1 };
        routeLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        statusDot = new Ellipse { Width = 10, Height = 10, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        scenarioLabel = new TextBlock { FontSize = 11 };
        returnPeriodCombo = new ComboBox();
        compareLayoutCombo = new ComboBox { ItemsSource = new[] { UiStrings.CompareSideBySide, UiStrings.CompareCurtain }, SelectedIndex = 0 };
        routeCombo = new ComboBox { ItemsSource = new[] { UiStrings.WholeNetwork, UiStrings.ChosenRoute }, SelectedIndex = 0 };
        ditchShapeCombo = new ComboBox { ItemsSource = new[] { UiStrings.SharedDitch, UiStrings.RouteDitch }, SelectedIndex = 0 };
        ditchSideCombo = new ComboBox { ItemsSource = new[] { UiStrings.Trapezoid, UiStrings.Trench }, SelectedIndex = 0 };
        ditchWidthField = new NumberField(nameof(ditchWidthField), 0, 100, 0.1, 2, string.Empty, 100);
        ditchDepthField = new NumberField(nameof(ditchDepthField), 0, 10, 0.1, 2, string.Empty, 100);
        ditchSlopeField = new NumberField(nameof(ditchSlopeField), 0, 100, 0.1, 2, string.Empty, 100);
        ditchOffsetField = new NumberField(nameof(ditchOffsetField), 0, 100, 0.1, 2, string.Empty, 100);
        beforeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        afterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        comparisonGrid = new Grid();
        beforeLabel = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        afterLabel = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        // The cell arrays have as many columns as their grids have Auto columns: two for the
        // before table and three for the after table, each with three rows.
        beforeCells = new TextBlock[3, 2];
        afterCells = new TextBlock[3, 3];
        comparisonPanel = new StackPanel { Spacing = 4, IsVisible = false };
        legendHost = legend();
        _pngSizeBox.ItemsSource = PngSizes.Select(s => s.Label).ToArray();
        _pngSizeBox.SelectedIndex = 0;

        // The scene: both views in one grid (side by side or one over the other behind the curtain).
        Grid scene = new() { Background = Brushes.Black };
        // Grid children without a set z-index are drawn in the order they are added. The two views
        // therefore sit at the bottom, the overlays, titles, toolbar and cube sit above them, and
        // the profile chart is drawn last, on top.
        scene.Children.Add(view);
        scene.Children.Add(afterView);
        scene.Children.Add(drainageOverlay);
        scene.Children.Add(sceneOverlay);
        scene.Children.Add(waterMarkers);
        scene.Children.Add(curtainHandle);
        scene.Children.Add(beforeTitle);
        scene.Children.Add(afterTitle);
        scene.Children.Add(BuildViewToolbar());
        scene.Children.Add(cube);
        scene.Children.Add(waterBorder);
        scene.Children.Add(profileChart);
        // These overlays are given a two-column span so they cover both view columns whenever the
        // scene grid has two. The two views themselves get no span here.
        foreach (Control c in new Control[] { drainageOverlay, sceneOverlay, waterMarkers, curtainHandle, beforeTitle, afterTitle, cube, waterBorder, profileChart })
            Grid.SetColumnSpan(c, 2);

        FieldGrid look = new(2, false, 0);
        look.Add(UiStrings.StyleLabel, styleCombo);
        look.Add(UiStrings.BasemapLabel, basemapCombo);
        look.AddFull(basemapLabel);
        // The exaggeration slider is paired with a number field that has the same 1 to 10 range,
        // so the value can be dragged or typed.
        look.Add(UiStrings.ExaggerationLabel, SliderWithField(exaggerationSlider, new NumberField(nameof(exaggerationSlider), 1, 10, 0.5, 1, string.Empty, 70)), null, null, true);
        look.Add(UiStrings.SunAzimuthLabel, sunAzimuthSlider, null, null, true);
        look.Add(UiStrings.SunAltitudeLabel, sunAltitudeSlider, null, null, true);
        contoursToggle.Content = UiStrings.ContoursLabel;
        contoursToggle.IsChecked = true;
        look.Add(UiStrings.ContourIntervalLabel, contourIntervalField);
        look.AddFull(contoursToggle);
        skyToggle.Content = UiStrings.SkyLabel;
        skyToggle.IsChecked = true;
        perspectiveToggle.Content = UiStrings.PerspectiveLabel;
        perspectiveToggle.IsChecked = true;
        inertiaToggle.Content = UiStrings.InertiaLabel;
        // The inertia toggle starts from the view's own current setting rather than from a fixed
        // default.
        inertiaToggle.IsChecked = view.Inertia;
        look.AddFull(new WrapPanel { Children = { skyToggle, perspectiveToggle, inertiaToggle } });
        look.AddFull(pickLabel);

        studyToggle.Content = UiStrings.StudyLabel;
        compareToggle.Content = UiStrings.CompareLabel;
        // Comparison and route generation start disabled, so neither can run before the drainage
        // study has something to show.
        compareToggle.IsEnabled = false;
        liveToggle.Content = UiStrings.LiveLabel;
        ditchCheck.Content = UiStrings.DitchesLabel;
        ditchCheck.IsChecked = true;
        generateButton.Content = UiStrings.GenerateLabel;
        generateButton.IsEnabled = false;
        _cancelButton.Content = UiStrings.CancelLabel;
        _cancelButton.IsVisible = false;
        retargetButton.Content = UiStrings.RetargetLabel;
        sketchButton.Content = UiStrings.SketchLabel;
        undoButton.Content = UiStrings.UndoLabel;
        undoAllButton.Content = UiStrings.UndoAllLabel;
        FieldGrid ditchGrid = new(2, false, 0);
        ditchGrid.Add(UiStrings.DitchPlanLabel, ditchShapeCombo);
        ditchGrid.Add(UiStrings.DitchKindLabel, ditchSideCombo);
        ditchGrid.Add(UiStrings.DitchWidthLabel, ditchWidthField);
        ditchGrid.Add(UiStrings.DitchSideSlopeLabel, ditchDepthField);
        ditchGrid.Add(UiStrings.DitchMinSlopeLabel, ditchSlopeField);
        ditchGrid.Add(UiStrings.DitchMaxDepthLabel, ditchOffsetField);
        buildTables();
        routeBar.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { statusDot, routeLabel } };
        // The route bar, with its status dot and label, stays hidden until a route state needs to
        // be shown.
        routeBar.IsVisible = false;
        StackPanel drainagePanel = new()
        {
            Spacing = 6,
            Children =
            {
                new WrapPanel { Children = { studyToggle, compareToggle, compareLayoutCombo, liveToggle } },
                studyProgress, studyStatus, studySummary, studyPanel,
                new WrapPanel { Children = { generateButton, _cancelButton, sketchButton, retargetButton, undoButton, undoAllButton } },
                routeBar, routePanel, ditchCheck, ditchNote, ditchGrid, comparisonPanel, scenarioLabel, routeStatus,
                legendButton, legendHost,
            },
        };

        ToDrawingButton.Content = UiStrings.ToDrawingLabel;
        ToDrawingButton.IsEnabled = false;
        VideoButton.Content = IconLabel(string.Empty, UiStrings.VideoLabel);
        VideoButton.IsEnabled = false;
        rainButton.Content = UiStrings.RainLabel;
        clearRainButton.Content = UiStrings.ClearRainLabel;
        clearRainButton.IsEnabled = false;
        waterLevelToggle.Content = UiStrings.WaterLevelLabel;
        pitsCheck.Content = UiStrings.PitsLabel;
        waterPathsToggle.Content = UiStrings.WaterPathsLabel;
        Control water = BuildWaterPanel();

        Button exportButton = new() { Content = UiStrings.ExportImageLabel };
        exportButton.Click += OnExportClick;
        FieldGrid export = new(2, false, 0);
        export.Add(UiStrings.ImageSizeLabel, _pngSizeBox);
        export.AddFull(exportButton);

        // The layer and drainage sections start hidden. The Opened handler calls
        // OnShowDrainageHeader before anything else.
        layerHeader = new SectionHeader(UiStrings.TerrainViewerSection, nameof(layerPanel), UiStrings.LayersSection, null, layerPanel) { IsVisible = false };
        header = new SectionHeader(UiStrings.TerrainViewerSection, nameof(drainagePanel), UiStrings.DrainageSection, null, drainagePanel) { IsVisible = false };
        panel = new Border
        {
            Width = 340,
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new SectionHeader(UiStrings.TerrainViewerSection, nameof(look), UiStrings.ViewSection, null, look),
                        new SectionHeader(UiStrings.TerrainViewerSection, nameof(water), UiStrings.WaterSection, null, water),
                        layerHeader,
                        header,
                        new SectionHeader(UiStrings.TerrainViewerSection, nameof(export), UiStrings.ExportSection, null, export, false),
                        new SectionHeader(UiStrings.TerrainViewerSection, nameof(hintLabel), UiStrings.HelpSection, null, hintLabel, false),
                    },
                },
            },
        };
        statusBar = new Border
        {
            Padding = new Thickness(8, 3),
            Child = new DockPanel { Children = { sourceLabel, new TextBlock { Width = 16 }, noteLabel, statsLabel } },
        };
        DockPanel.SetDock(sourceLabel, Dock.Left);
        DockPanel.SetDock(statsLabel, Dock.Right);
        // DockPanel gives space to children in the order they are listed. The status bar is first,
        // so it takes the full width at the bottom; the 340-wide panel then takes the right side
        // above it, and the scene, as the last child, fills what remains.
        DockPanel.SetDock(statusBar, Dock.Bottom);
        DockPanel.SetDock(panel, Dock.Right);
        Content = new DockPanel { Children = { statusBar, panel, scene } };

        // Wiring: the views, the cube, the look's controls, the drainage tools.
        view.Picked += ShowPick;
        view.FrameDrawn += UpdateStats;
        // Camera changes on the main view run three handlers in subscription order: the main
        // camera handler, then the view cube sync, then the scene overlay sync.
        view.CameraChanged += OnMainCameraChanged;
        view.CameraChanged += SyncViewCube;
        view.CameraChanged += SyncSceneOverlay;
        afterView.CameraChanged += OnSecondCameraChanged;
        cube.ViewChosen += view.GoTo;
        cube.HomeChosen += GoHome;
        cube.AzimuthDragged += SetAzimuth;
        exaggerationSlider.ValueChanged += OnRangeChanged;
        sunAzimuthSlider.ValueChanged += OnSecondRangeChanged;
        sunAltitudeSlider.ValueChanged += OnThirdRangeChanged;
        contoursToggle.Click += OnOptionClick;
        skyToggle.Click += OnOtherOptionClick;
        contourIntervalField.ValueChanged += OnOptionValue;
        perspectiveToggle.Click += OnPerspectiveClick;
        inertiaToggle.Click += OnInertiaClick;
        // OnViewSelectionChanged is subscribed before the drape reload, so it runs first when the
        // style changes. The lambda handlers are async void: nothing awaits them, and each await
        // resumes later on the UI thread.
        styleCombo.SelectionChanged += OnViewSelectionChanged;
        styleCombo.SelectionChanged += async (_, _) => await LoadDrapeAsync();
        basemapCombo.SelectionChanged += async (_, _) => await LoadDrapeAsync();
        compareLayoutCombo.SelectionChanged += (_, _) => ApplyCompareLayout();
        ditchShapeCombo.SelectionChanged += (_, _) => RefreshDitchCalculator();
        // The study toggle passes its new state, treating an unset value as off.
        studyToggle.IsCheckedChanged += async (_, _) => await SetStudyAsync(studyToggle.IsChecked == true);
        compareToggle.IsCheckedChanged += (_, _) => OnCompareToggled();
        ditchCheck.IsCheckedChanged += DitchSettingChanged;
        waterPathsToggle.IsCheckedChanged += (_, _) => PersistSettings();
        pitsCheck.IsCheckedChanged += (_, _) => PersistSettings();
        generateButton.Click += async (_, _) => await GenerateRoutesAsync();
        _cancelButton.Click += OnCancelClick;
        sketchButton.Click += OnSketchClick;
        retargetButton.Click += OnRetargetClick;
        undoButton.Click += Undo;
        undoAllButton.Click += DoubleUndo;
        initLegendToggle();
        curtainHandle.PointerPressed += OnCurtainPressed;
        curtainHandle.PointerMoved += OnCurtainMoved;
        KeyDown += OnViewKeyDown;
        Closed += OnWindowClosed;
        // Keyboard focus goes to the main view before the drape is awaited, so the view takes keys
        // while the drape is still loading. Saved water is restored only after the drape has
        // loaded, and only when a saved state exists.
        Opened += async (_, _) =>
        {
            OnShowDrainageHeader(this, EventArgs.Empty);
            ApplyLook();
            view.Focus();
            await LoadDrapeAsync();
            if (savedWater is { } saved) await RestoreWaterAsync(saved.Level, saved.Flow, saved.Ponding);
        };
    }

    /// <summary>Lays the chosen drape (the map, or the imagery when offered) over the relief, or
    /// takes it off when the plain relief is chosen.</summary>
    async Task LoadDrapeAsync()
    {
        // Any style other than the draped entry (index 1) removes the drape and clears the
        // attribution text.
        if (styleCombo.SelectedIndex != 1)
        {
            view.SetLook(view.Look with { Draped = false });
            basemapLabel.Text = string.Empty;
            return;
        }
        // Imagery is used only when it is selected and an imagery source exists; otherwise the map
        // source is used. For example, with no imagery source the combo can only be at index 0, so
        // drapeSource is always chosen.
        Func<BoundingBox3d, Task<DrapeImage>>? source = basemapCombo.SelectedIndex == 1 && overlaySource != null ? overlaySource : drapeSource;
        DrapeImage? image = await source(bounds);
        // A null image returns without touching the look or the attribution, so whatever drape was
        // showing before stays in place.
        if (image == null) return;
        // The RGBA image is stretched over the surface's X/Y extent, from the box's minimum corner
        // to its maximum corner.
        view.SetImage(image.Rgba, image.Width, image.Height, bounds.Min.X, bounds.Min.Y, bounds.Max.X, bounds.Max.Y);
        view.SetLook(view.Look with { Draped = true });
        basemapLabel.Text = image.Attribution;
    }

    /// <summary>The before-after switch: the second view shows the ditched water beside the first
    /// (or behind the curtain), with the same camera.</summary>
    void OnCompareToggled()
    {
        // One flag drives the second view and both titles, so they appear and disappear together.
        comparingViews = compareToggle.IsChecked == true;
        afterView.IsVisible = beforeTitle.IsVisible = afterTitle.IsVisible = comparingViews;
        // The camera is copied only when comparison is turned on, so the second view starts from
        // the same viewpoint as the first.
        if (comparingViews) afterView.SetCamera(view.Camera, false);
        // The layout is applied before the water, ditches and look are refreshed, so those steps
        // see the views already placed for the new mode.
        ApplyCompareLayout();
        showWater();
        RefreshDitches();
        SyncCompareWater();
        ApplyLook();
    }
}
