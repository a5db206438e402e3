/*
 * Holds the controls and state of a 3D terrain viewer window, covering the side panel, a main and
 * an after terrain view, overlays, and the drainage, comparison, rain and water state. ApplyLook
 * gathers the panel values into one TerrainLook and hands it to both views and to the overlays
 * that track vertical exaggeration. Keyboard input goes through OnViewKeyDown, which tries undo,
 * route removal, navigation and tool keys before the single-letter view shortcuts. ReadAt and
 * ShowPick turn a picked point into the position and slope text kept in pickText. ShowStudy
 * computes a drainage study from a water scene's analysis and turns it into per-cell depth and
 * class arrays. Those arrays are shared by the main water scene and, when present, the after
 * scene.
 */
using System;
using System.Collections.Generic;
using JalteTia.Assistant.Engineering.Terrain;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;
using SkiaSharp;

namespace JalteTia.App.Dialogs;

/// <summary>
/// A 3D view of the terrain: pick a point, exaggerate the relief, study the drainage.
/// </summary>
public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    readonly TerrainGlView view;
    readonly ViewCube cube;
    readonly TextBlock pickLabel;
    readonly TextBlock statsLabel;
    readonly TextBlock hintLabel;
    readonly ComboBox styleCombo;
    readonly NumberField contourIntervalField;
    readonly Slider exaggerationSlider;
    readonly Slider sunAzimuthSlider;
    readonly Slider sunAltitudeSlider;
    readonly ComboBox basemapCombo;
    readonly Border panel;
    readonly Border statusBar;
    readonly TextBlock sourceLabel;
    readonly TextBlock basemapLabel;
    readonly TextBlock noteLabel;
    /// <summary>
    /// Asynchronous source of a drape image for a given 3D bounding box; overlaySource below has
    /// the same shape.
    /// </summary>
    readonly Func<BoundingBox3d, Task<DrapeImage>> drapeSource;
    readonly Func<BoundingBox3d, Task<DrapeImage>> overlaySource;
    readonly ISurfaceModel surface;
    readonly TerrainHeightfield field;
    readonly SectionHeader header;
    readonly BoundingBox3d bounds;
    string pickText;
    readonly int majorEvery;
    readonly StackPanel studyPanel;
    readonly TextBlock studySummary;
    CancellationTokenSource studyCancel;
    readonly ProgressBar studyProgress;
    readonly TextBlock studyStatus;
    readonly TextBlock routeStatus;
    readonly StackPanel routePanel;
    readonly Ellipse statusDot;
    readonly Grid comparisonGrid;
    readonly Control legendHost;
    readonly StackPanel comparisonPanel;
    readonly ComboBox routeCombo;
    readonly Grid beforeGrid;
    readonly TextBlock beforeLabel;
    readonly Grid afterGrid;
    readonly TextBlock afterLabel;
    readonly TextBlock[,] beforeCells;
    readonly TextBlock[,] afterCells;
    CancellationTokenSource compareCancel;
    List<DitchShape> ditches;
    bool ditchesDirty;
    double? exactExcavation;
    string ditchText;
    readonly ComboBox ditchShapeCombo;
    readonly ComboBox ditchSideCombo;
    readonly NumberField ditchWidthField;
    readonly NumberField ditchDepthField;
    readonly NumberField ditchSlopeField;
    readonly NumberField ditchOffsetField;
    bool editingRoute;
    readonly DrainageEvaluationCache evaluationCache;
    RouteEdit routeEdit;
    bool routesDirty;
    HashSet<int> selectedRoutes;
    bool studyBusy;
    bool compareBusy;
    string studyNote;
    readonly TextBlock routeLabel;
    readonly ComboBox compareLayoutCombo;
    readonly TextBlock scenarioLabel;
    readonly ComboBox returnPeriodCombo;
    readonly DrainageOverlay drainageOverlay;
    readonly TerrainGlView afterView;
    readonly Border curtainHandle;
    readonly TextBlock afterTitle;
    readonly TextBlock beforeTitle;
    DrainageStudy? study;
    DrainageContext drainageContext;
    WaterScene? afterWater;
    DrainageRoute liveRoute;
    IReadOnlyList<DrainageNetworkRoute> networkRoutes;
    bool cameraSyncing;
    double curtainFraction;
    bool fillingTable;

    /// <summary>
    /// ShowStudy hands only the first 40 shown accumulation items to the drainage overlay; the rest
    /// still count in the summary.
    /// </summary>
    public const int MarkedOnView = 40;

    DrainageLink drainage;
    DrainageComparison comparison;
    float[] studyDepths;
    byte[] studyClasses;
    string afterKey;
    bool comparingViews;
    Task afterReady;
    double afterSeconds;
    double numbersSeconds;

    public const double LiveBudget = 4e+08;

    double comparisonBudget;
    Task numbersReady;
    string numbersText;
    readonly DrainageComparison.BeforeRain beforeRain;
    DrainageNetwork network;

    public const int PreviewIntervals = 320;

    double previewMs;
    int previews;

    public const int PanelRefreshMs = 100;

    readonly Stopwatch panelClock;

    const int ListLimit = 48;

    public const double SpinDegreesPerSecond = 8;

    readonly SceneOverlay sceneOverlay;
    readonly ProfileChart profileChart;
    readonly StackPanel layerPanel;
    readonly HashSet<string> layersOn;
    readonly List<(double, double, double)> measurePoints;
    IReadOnlyList<SceneLayer> layers;
    DispatcherTimer spinTimer;
    DateTime lastTick;
    SectionHeader layerHeader;

    /// <summary>
    /// Help text listing the mouse and key bindings; the F, I, P, T, N, S, L and O keys it names
    /// are the shortcuts handled in OnViewKeyDown.
    /// </summary>
    public const string MouseHelp = "Botão esquerdo: girar em volta do ponto clicado.\nBotão do meio: arrastar a vista.\nRoda: aproximar e afastar no cursor.\nClique: Norte, Este, Cota e declividade do ponto.\nSetas: girar; + e −: aproximar e afastar.\nF enquadra, I volta ao início, P perspectiva ou ortogonal.\nT de cima, N, S, L e O as vistas dos lados.\nM medir, R perfil, G giro automático.\nF11 tela cheia; Esc sai da ferramenta ou da tela cheia.";

    int sceneTriangles;
    string activeTool;
    string measureResult;
    bool recording;

    /// <summary>
    /// With VideoFps below, a recording at these settings comes to 20 × 30 = 600 frames.
    /// </summary>
    public const int VideoSeconds = 20;
    public const int VideoFps = 30;

    readonly Slider waterLevelSlider;
    readonly NumberField rainDepthField;
    readonly TextBlock rainLabel;
    readonly TextBlock rainStatus;
    readonly NumberField rainDurationField;
    readonly NumberField rainIntensityField;
    readonly NumberField infiltrationField;
    readonly ComboBox rainPresetCombo;
    readonly ProgressBar rainProgress;
    readonly TextBlock waterLabel;
    readonly WaterMarkers waterMarkers;
    readonly Border waterBorder;
    readonly TextBlock waterStatus;
    WaterScene? waterScene;
    Task<WaterScene> waterTask;
    bool waterDirty;
    bool levelSyncing;
    CancellationTokenSource waterCancel;
    Func<WaterAnalysis, float[], string, Task> waterExport;

    public TerrainGlView View => view;

    public ViewCube Cube => cube;

    public TerrainHeightfield Field => this.field;

    public int MajorEvery => majorEvery;

    public string PickText => pickText;

    /// <summary>Whether the side panel is showing.</summary>
    public bool PanelVisible => panel.IsVisible;

    /// <summary>
    /// Starts from the view's current look and changes it through `with` copies, so any property
    /// not set here keeps its value.
    /// </summary>
    void ApplyLook()
    {
        // Study shading needs the toggle on and both a water scene and a computed study; if either
        // is missing the toggle alone does nothing.
        bool showStudy = studyToggle.IsChecked == true && waterScene != null && study != null;
        TerrainLook look = view.Look with { Exaggeration = exaggerationSlider.Value, SunAzimuth = sunAzimuthSlider.Value, SunAltitude = sunAltitudeSlider.Value };
        // A contour interval of 0 is what the look receives when contours are switched off.
        look = look with { ContourInterval = contoursToggle.IsChecked == true ? contourIntervalField.Value : 0d };
        look = look with { ContourMajorEvery = MajorEvery };
        look = look with { SkyAndFog = skyToggle.IsChecked == true };
        // A null water level turns the flat water plane off.
        look = look with { WaterLevel = waterLevelToggle.IsChecked == true ? waterLevelSlider.Value : null };
        // Rain water is drawn when the rain scene holds rain, or when the study is shown, because
        // the study depths are displayed as still water.
        look = look with { ShowRainWater = RainScene?.Rain != null || showStudy };
        look = look with { ShowWaterPaths = waterPathsToggle.IsChecked == true && waterScene != null };
        look = look with { ShowStudy = showStudy };
        view.SetLook(look);
        view.WaterAnimating = (waterPathsToggle.IsChecked == true && waterScene != null) || (RainScene?.Running ?? false);
        if (afterView.IsVisible)
        {
            // The after view shares the look but drops study shading and draping, and takes rain
            // water from its own afterWater scene.
            afterView.SetLook(look with { ShowStudy = false, ShowRainWater = afterWater?.Rain != null, Draped = false });
            afterView.WaterAnimating = view.WaterAnimating || (afterWater?.Running ?? false);
        }
        // All three overlays get the same exaggeration as the terrain. The scene overlay is also
        // invalidated so it redraws at once.
        waterMarkers.Exaggeration = exaggerationSlider.Value;
        drainageOverlay.Exaggeration = exaggerationSlider.Value;
        sceneOverlay.Exaggeration = exaggerationSlider.Value;
        sceneOverlay.InvalidateVisual();
        contourIntervalField.IsEnabled = contoursToggle.IsChecked == true;
    }

    /// <summary>
    /// Checks run in a fixed order: undo or redo, route deletion, navigation and tool keys, then
    /// view shortcuts. Anything unmatched is left unhandled.
    /// </summary>
    void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys already handled, or typed into a text box, slider or combo box, are ignored so
        // editing a value never moves the camera.
        if (e.Handled || e.Source is TextBox or Slider or ComboBox or ComboBoxItem) return;
        // Ctrl+Z and Ctrl+Y both call UndoDitchesAsync, with true for Y. They work only when
        // Drainage has an Undo, and a null Drainage is also skipped.
        if (e.KeyModifiers == KeyModifiers.Control && (e.Key == Key.Z || e.Key == Key.Y) && Drainage?.Undo != null)
        {
            UndoDitchesAsync(e.Key == Key.Y);
            e.Handled = true;
            return;
        }
        // Delete removes the route selected in the overlay, but only while the study toggle is on;
        // a SelectedRoute of 0 means none is selected.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete && studyToggle.IsChecked == true && drainageOverlay.SelectedRoute != 0)
        {
            RemoveRouteAsync(drainageOverlay.SelectedRoute);
            e.Handled = true;
            return;
        }
        // Navigation is tried before tool keys, and because of the short-circuit a key used by the
        // view never reaches the tool handler. Both apply only with no modifiers.
        if (e.KeyModifiers == KeyModifiers.None && (view.Navigate(e.Key) || HandleToolKey(e.Key)))
        {
            e.Handled = true;
            return;
        }
        // These shortcuts fire whatever modifiers are held. The cube directions are (0,0,1) for
        // the top, ±y for N and S, and ±x for L and O.
        switch (e.Key)
        {
            case Key.F:
                view.Fit();
                break;
            case Key.Home:
            case Key.I:
                view.Home();
                break;
            case Key.P:
                perspectiveToggle.IsChecked = !perspectiveToggle.IsChecked.GetValueOrDefault();
                break;
            case Key.T:
                cube.Choose(0, 0, 1);
                break;
            case Key.N:
                cube.Choose(0, 1, 0);
                break;
            case Key.S:
                cube.Choose(0, -1, 0);
                break;
            case Key.L:
                cube.Choose(1, 0, 0);
                break;
            case Key.O:
                cube.Choose(-1, 0, 0);
                break;
            default:
                // Unlisted keys return without setting Handled, so they can reach other handlers.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Picks the terrain under a point in view coordinates and reports it exactly as a click would.
    /// </summary>
    public void ReadAt(Point p)
    {
        ShowPick(view.PickTerrain(p));
    }

    void ShowPick(TerrainHit? hit)
    {
        // An active tool such as measuring or profiling may consume the pick, and then the label
        // is left unchanged.
        if (HandleToolPick(hit)) return;
        if (hit == null)
        {
            pickText = cpk.iqh.Cty();
        }
        else
        {
            // SlopeAt can return null, in which case only the position is shown.
            SlopeInfo? slope = surface.SlopeAt(hit.East, hit.North);
            string position = cpk.iqh.CtZ() + hit.North.ToString(cpk.iqh.apE(), ViewCulture)
                + cpk.iqh.Ctz() + hit.East.ToString(cpk.iqh.apE(), ViewCulture)
                + cpk.iqh.CUA() + hit.Elevation.ToString(cpk.iqh.apE(), ViewCulture);
            string slopeText = string.Empty;
            if (slope is { } s)
            {
                slopeText = cpk.iqh.CUa() + s.Percent.ToString(cpk.iqh.aJa(), ViewCulture)
                    + cpk.iqh.CUB() + s.Degrees.ToString(cpk.iqh.aJa(), ViewCulture)
                    + cpk.iqh.CUb()
                    + (s.Slope > 1e-9 ? cpk.iqh.CUC() + TerrainPick.Direction(s.DownhillDirection) : string.Empty);
            }
            pickText = position + slopeText;
        }
        pickLabel.Text = pickText;
    }

    /// <summary>
    /// Shows the triangle count, an extra marker while stats.Pending is above zero, and the last
    /// frame time. The tooltip shows the rendering device.
    /// </summary>
    void UpdateStats()
    {
        TerrainFrameStats stats = view.Stats;
        statsLabel.Text = stats.Triangles.ToString(cpk.iqh.Fq(), ViewCulture)
            + cpk.iqh.CUc()
            + (stats.Pending > 0 ? cpk.iqh.CUD() : string.Empty)
            + cpk.iqh.CUd()
            + view.LastFrameMs.ToString(cpk.iqh.BK(), ViewCulture)
            + cpk.iqh.ai();
        ToolTip.SetTip(statsLabel, view.Device);
    }

    internal static Control IconLabel(string icon, string text)
    {
        // Lays out a 16×16 icon and then the text in a row with 6 px spacing.
        StackPanel ret = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        ret.Children.Add(new Icon { Kind = icon, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
        ret.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return ret;
    }

    /// <summary>
    /// Stamps a text on the bottom-right corner of a PNG and returns it re-encoded as PNG. A blank
    /// or whitespace text returns the same array untouched.
    /// </summary>
    public static byte[]? AddAttribution(byte[] png, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return png;
        using var bmp = SKBitmap.Decode(png);
        using var canvas = new SKCanvas(bmp);
        // Font size grows with the image but never drops below 14: a 1080 px tall image gives 1080
        // / 70 ≈ 15.4, while a 700 px image gives 14.
        using var font = new SKFont(SKTypeface.Default, Math.Max(14, bmp.Height / 70f));
        using var back = new SKPaint { Color = new SKColor(255, 255, 255, 190) };
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // This paint is used only to measure the text width with the font's typeface and size.
        using var tick = new SKPaint { Typeface = font.Typeface, TextSize = font.Size };
        float w = tick.MeasureText(text), height = font.Size * 1.7f;
        // The semi-transparent white box is the text width plus 16 px wide and 1.7 font sizes
        // tall, flush with the right and bottom edges. The text sits 8 px in from the right, with
        // its baseline 0.3 box heights above the bottom.
        canvas.DrawRect(bmp.Width - w - 16, bmp.Height - height, w + 16, height, back);
        canvas.DrawText(text, bmp.Width - w - 8, bmp.Height - height * 0.3f, font, ink);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 95);
        return data.ToArray();
    }

    public DrainageLink Drainage { get => drainage; set => drainage = value; }

    public DrainageStudy? Study => study;

    public DrainageOverlay DrainageMarks => drainageOverlay;

    public TerrainGlView AfterView => afterView;

    /// <summary>Whether the before-after switch is on.</summary>
    public bool Comparing => compareToggle.IsChecked == true;

    public DrainageRoute LiveRoute => liveRoute;

    public DrainageComparison Comparison { get => comparison; private set => comparison = value; }

    /// <summary>
    /// Needs Drainage to be set, since its context is read first. The study is computed from the
    /// water analysis and the context settings, and is then remembered for the surface.
    /// </summary>
    void ShowStudy(WaterScene water)
    {
        drainageContext = Drainage.Read();
        studyNote = Fingerprint(drainageContext);
        study = DrainageStudy.Compute(water.Analysis, drainageContext.Settings.Study, drainageContext.Hydrography, drainageContext.Settings.Decisions);
        TerrainDrainage.Remember(surface, study);
        List<AccumulationItem> shown = study.Shown.ToList();
        WaterGrid grid = water.Grid;
        float[] depths = new float[grid.Z.Length];
        byte[] classes = new byte[grid.Z.Length];
        var classOf = new Dictionary<int, byte>();
        foreach (AccumulationItem item in shown)
            classOf[item.Id] = item.Class == AccumulationClass.Ponding ? (byte)1 : item.Drain ? (byte)3 : (byte)2;
        int[] depressionOf = water.Analysis.DepressionOf;
        for (int i = 0; i < depths.Length; i++)
        {
            // Only cells whose depression id is positive and belongs to a shown item get water.
            // Cells in hidden depressions keep depth 0 and class 0.
            if (depressionOf[i] > 0 && classOf.TryGetValue(depressionOf[i], out byte itemClass))
            {
                // Depth is the filled level minus the ground, clamped at zero. For example, Filled
                // 12.4 over Z 12.1 gives 0.3, while a filled level below the ground gives 0.
                depths[i] = Math.Max(water.Analysis.Filled[i] - grid.Z[i], 0f);
                classes[i] = itemClass;
            }
        }
        studyDepths = depths;
        studyClasses = classes;
        ShowStudyWater(water);
        // The after scene receives the same arrays, so both views show identical study water.
        if (afterWater != null) ShowStudyWater(afterWater);
        drainageOverlay.Items = new EquatableList<AccumulationItem>(shown.Where((item, index) => index < MarkedOnView).ToList());
        showNote(BuildNotes(drainageContext, null));
        // The ditch water rebuild runs on its own; AfterReady keeps its task for anything that
        // must wait on it.
        AfterReady = RebuildDitchWaterAsync();
        // Before-after comparison is offered only when the context has at least one route.
        compareToggle.IsEnabled = drainageContext.Routes.Count > 0;
        paintTable(shown);
        int containment = shown.Count(item => item.Class == AccumulationClass.Ponding);
        // The summary reports, in order, the shown count, the ponding items, the remaining shown
        // items, and the items left out, computed as All minus Shown.
        studySummary.Text = shown.Count.ToString(ViewCulture)
            + cpk.iqh.CUR() + containment.ToString(ViewCulture)
            + cpk.iqh.CUr() + (shown.Count - containment).ToString(ViewCulture)
            + cpk.iqh.CUS() + (study.All.Count - shown.Count).ToString(ViewCulture)
            + cpk.iqh.CUs();
    }

    /// <summary>
    /// Swaps in the shared class array and raises ClassVersion each time, then shows the study
    /// depths as still water.
    /// </summary>
    void ShowStudyWater(WaterScene water)
    {
        water.Layer.Classes = studyClasses;
        water.Layer.ClassVersion++;
        water.ShowStill(studyDepths);
    }

    public Task AfterReady { get => afterReady; private set => afterReady = value; }

    public double AfterSeconds { get => afterSeconds; private set => afterSeconds = value; }

    public double NumbersSeconds { get => numbersSeconds; private set => numbersSeconds = value; }
}
