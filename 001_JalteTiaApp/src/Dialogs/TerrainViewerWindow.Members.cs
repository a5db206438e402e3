using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.App.Dialogs;

/// <summary>The window's switches and the other members its parts share.</summary>
public sealed partial class TerrainViewerWindow
{
    readonly ToggleButton studyToggle = new();
    readonly ToggleButton contoursToggle = new();
    readonly ToggleButton skyToggle = new();
    readonly ToggleButton waterLevelToggle = new();
    readonly ToggleButton waterPathsToggle = new();
    readonly ToggleButton perspectiveToggle = new();
    readonly ToggleButton compareToggle = new();
    readonly ToggleButton inertiaToggle = new();
    readonly NumberField waterLevelField;
    readonly ToggleButton pitsCheck = new();
    readonly Button rainButton = new();
    readonly Button clearRainButton = new();
    readonly TextBlock pitsSummary = new();
    readonly ToggleButton topViewToggle = new();
    readonly ToggleButton measureToggle = new();
    readonly ToggleButton profileToggle = new();
    readonly ToggleButton spinToggle = new();
    readonly ToggleButton perspectiveToolToggle = new();
    readonly ToggleButton inertiaToolToggle = new();
    readonly Button generateButton = new();
    readonly Button retargetButton = new();
    readonly Button sketchButton = new();
    readonly Button undoButton = new();
    readonly Button undoAllButton = new();
    readonly Border routeBar = new();
    readonly Button legendButton = new();
    readonly ToggleButton liveToggle = new();
    readonly ToggleButton ditchCheck = new();
    readonly TextBlock ditchNote = new();
    bool rainOnDitches;
    bool undoing;
    readonly Button ToDrawingButton = new();
    readonly Button VideoButton = new();
    readonly Button _cancelButton = new();
    readonly ComboBox _pngSizeBox = new();
    CancellationTokenSource? _videoCts;
    readonly ToggleButton _gpuViewToggle = new();
    bool _gpuRainActive;
    readonly Border _glBorder = new();
    readonly Button _studyExportButton = new();
    readonly Button _studyDrawButton = new();
    readonly ToggleButton _overviewTab = new();
    readonly ToggleButton _flowTab = new();
    readonly ToggleButton _overlayToggle = new();
    readonly ToggleButton _overlayMenuToggle = new();
    readonly ToggleButton _markersToggle = new();
    readonly ToggleButton _markersMenuToggle = new();
    Mp4Writer? _recordSession;
    CancellationToken _recordToken;
    int _recordCursor;

    /// <summary>The tab tools' names (text getters that return their names).</summary>
    static string ToolOverview => nameof(ToolOverview);
    static string ToolFlow => nameof(ToolFlow);

    /// <summary>The label of the drain check box and its tip (text getters that return their names).</summary>
    static string DrainText => nameof(DrainText);
    static string DrainageDeterminedTooltip => nameof(DrainageDeterminedTooltip);

    /// <summary>A muted label with its tip.</summary>
    static Control SoftText(string text, string tip)
    {
        TextBlock label = new() { Text = text, Opacity = 0.75, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(label, tip);
        return label;
    }

    /// <summary>Hands the computed routes to the drainage overlay, which draws them over the view.</summary>
    void drawOverlay(IReadOnlyList<DrainageNetworkRoute> routes)
        => drainageOverlay.Routes = routes.Select(r => new OverlayRoute(r.Number, r.Route.Points)).ToList();

    /// <summary>The ditch meshes of the routes, written relative to the field's centre and base
    /// as the view draws them, with at most the given number of intervals per route.</summary>
    DitchMesh DitchMeshes(IEnumerable<DrainageNetworkRoute> routes, int intervals)
        => DitchMesh.Build([.. routes.Select(r => new DitchMeshRoute { Route = r.Route, State = r.Route.StateAt })],
            surface.ElevationAt, (field.CenterX, field.CenterY, field.BaseZ), intervals);

    /// <summary>The water scene over the base grid with the ditches burnt in, and how far each
    /// cell was lowered (the depth the scene takes off before it shows its water).</summary>
    static (WaterScene Scene, float[] Drop) BuildDitchWater(WaterScene baseScene, IReadOnlyList<DitchShape> shapes)
    {
        WaterGrid grid = baseScene.Grid;
        var carver = new DitchCarver(shapes);
        float[] z = new float[grid.Z.Length];
        float[] drop = new float[grid.Z.Length];
        for (int i = 0; i < z.Length; i++)
        {
            z[i] = grid.Z[i];
            // Cells off the surface stay NaN and are not lowered.
            if (!grid.IsValid(i)) continue;
            (double x, double y) = grid.Center(i);
            z[i] = (float)Math.Min(grid.Z[i], carver.DitchZ(x, y));
            drop[i] = grid.Z[i] - z[i];
        }
        return (WaterScene.From(new WaterGrid(grid.Columns, grid.Rows, grid.Cell, grid.MinX, grid.MinY, z)), drop);
    }

    /// <summary>The drawing's routes evaluated as one network, with the edited plans in place of
    /// their stored ones (a later plan with the same number replaces the earlier).</summary>
    IReadOnlyList<DrainageNetworkRoute> SolveNetwork(DrainageContext context, IReadOnlyDictionary<int, DrainagePlanRoute> edits)
        => DrainageNetworkEvaluator.Evaluate(surface,
            [.. context.Routes.Select(TerrainDrainage.PlanOf), .. edits.Values], study, evaluationCache);

    /// <summary>Routes that have a line to carve: at least two points.</summary>
    static bool IsDitchRoute(DrainageNetworkRoute route) => route.Route.Points.Count >= 2;

    /// <summary>Solves the drawing's network (with the edited plans in place), shows its routes
    /// and gives back the line that sums them up.</summary>
    string BuildNotes(DrainageContext context, IReadOnlyDictionary<int, DrainagePlanRoute>? edits)
    {
        showRoutes(SolveNetwork(context, edits ?? new Dictionary<int, DrainagePlanRoute>()));
        return NetworkSummary();
    }

    /// <summary>The first preview of a drag: the routes it moves leave the fixed ditch mesh and
    /// are drawn as moving ones.</summary>
    void BeginLiveEdit() => RefreshDitches();

    /// <summary>The new scene takes the study colouring the views show.</summary>
    void AttachToView(WaterScene scene)
    {
        if (study != null && studyDepths != null && studyToggle.IsChecked == true)
            ShowStudyWater(scene);
    }

    /// <summary>After the drawing's routes changed under the scene: reads them again, solves the
    /// network and rebuilds the ditch water.</summary>
    void ResetDitches(WaterScene scene)
    {
        if (studyToggle.IsChecked == true)
        {
            ShowStudy(scene);
            return;
        }
        if (Drainage == null) return;
        drainageContext = Drainage.Read();
        showNote(BuildNotes(drainageContext, null));
        AfterReady = RebuildDitchWaterAsync();
    }

    /// <summary>Shows a route's figures in the status line (none clears it).</summary>
    void ShowRoute(DrainageRoute? route)
    {
        liveRoute = route;
        showNote(route == null ? string.Empty : RouteSummary(route));
    }

    /// <summary>Erases the route with this number from the drawing, then solves the rest again.</summary>
    async Task RemoveRouteAsync(int number)
    {
        if (Drainage is not { } link || drainageContext?.Routes.FirstOrDefault(r => r.Data.Number == number) is not { } route) return;
        await ApplyEditAsync(link, (_, tr) => tr.Erase(route.Polyline), UiText.RouteUndo());
        drainageOverlay.SelectRoute(0);
        if (waterScene is { } scene) ShowStudy(scene);
    }

    /// <summary>Moves the selected route's end (side 0 its head, else its tail) to the picked point.</summary>
    async Task RetargetAsync(double x, double y, int side)
    {
        if (networkRoutes.FirstOrDefault(IsSelectedRoute) is not { } route) return;
        List<(double X, double Y)> points = [.. route.Plan.Points];
        if (points.Count < 2) return;
        points[side == 0 ? 0 : points.Count - 1] = (x, y);
        await ApplyRouteEditAsync(new RouteEdit(default, route.Number, points, route.Joins));
    }

    /// <summary>Reads the drawing again and rebuilds the study.</summary>
    async Task RebuildAsync()
    {
        if (await EnsureWaterSceneAsync() is { } scene && Drainage != null) ShowStudy(scene);
    }

    /// <summary>Draws the ditch water again from the current routes.</summary>
    Task RedrawAsync() => AfterReady = RebuildDitchWaterAsync();

    /// <summary>The water switches the last window left (kept for this session).</summary>
    static (double? Level, bool Flow, bool Ponding)? savedWater;

    /// <summary>Keeps the water switches for the next window, which restores them when it opens.</summary>
    void PersistSettings()
        => savedWater = (waterLevelToggle.IsChecked == true ? waterLevelSlider.Value : null, waterPathsToggle.IsChecked == true, pitsCheck.IsChecked == true);

    /// <summary>A posted window operation: the tool it names.</summary>
    void ApplyUiOp(string op) => SetTool(op);

    /// <summary>The decisions written into the surface's drainage settings.</summary>
    static void ApplyDecisions(EditorSession s, Transaction tr, DrainageLink drainage, IReadOnlyList<AccumulationDecision> decisions)
    {
        if (TerrainSurfaces.Find(s.Document, drainage.Surface) is not { } surface) return;
        TerrainDrainage.SaveSettings(s, tr, surface, TerrainDrainage.Settings(s.Document, drainage.Surface) with { Decisions = decisions });
    }

    /// <summary>The edited route written back into its polyline: its plan at the evaluated bottoms,
    /// its joins and figures in its record.</summary>
    void ApplyRoute(EditorSession s, Transaction tr, DrainageLink drainage, RouteEdit edit)
    {
        DrainageContext context = drainage.Read();
        if (context.Routes.FirstOrDefault(r => r.Data.Number == edit.Number) is not { } entity || PlanWithEdit(context, edit) is not { } plan) return;
        if (SolveNetwork(context, new Dictionary<int, DrainagePlanRoute> { [edit.Number] = plan }).FirstOrDefault(r => r.Number == edit.Number) is not { } done) return;
        DrainageRoute route = done.Route;
        tr.Modify(entity.Polyline, s.Document.ModelSpace);
        entity.Polyline.Vertices.Clear();
        for (int i = 0; i < route.Points.Count; i++)
            entity.Polyline.Vertices.Add(new PolylineVertex(new Vector3d(route.Points[i].X, route.Points[i].Y, route.Bottoms[i])));
        entity.Polyline.SetAppData(TerrainDrainage.RouteRecord, (entity.Data with
        {
            Joins = plan.Joins, Destination = plan.Destination, Length = route.Length, MinSlope = route.MinBottomSlope,
            MaxDepth = route.MaxDepth, Excavation = route.Excavation, Flow = done.Flow, FlowReason = done.FlowReason,
            Plan = [.. plan.Points.SelectMany(p => new[] { p.X, p.Y })],
        }).ToJson());
    }

    /// <summary>The generated network laid into the drawing in place of the generated routes.</summary>
    void ApplyNetwork(EditorSession s, Transaction tr, DrainageLink drainage, DrainageNetwork network)
    {
        if (study == null || drainageContext == null) return;
        TerrainDrainage.AddNetwork(s, tr, drainage.Surface, study, new DrainageNetworkResult(network.Routes, network.Warnings),
            drainageContext.Settings.Ditch, TerrainDrainage.NetworkReplace.Generated);
    }

    /// <summary>Routes the study's drained accumulations around the blocked places.</summary>
    DrainageNetwork ComputeNetwork(DrainageStudy study, DitchOptions ditch, IProgress<string> progress, CancellationToken token)
    {
        DrainageNetworkResult result = DrainageNetworkBuilder.Build(study, ditch, surface, drainageContext?.Blocked, null, token);
        return new DrainageNetwork { Routes = result.Routes, Warnings = result.Warnings };
    }

    /// <summary>The exact excavation of the ditches and the storm run before and after them.</summary>
    (VolumeResult Volume, DrainageComparison Comparison) CompareDrainage(ISurfaceModel model, List<DitchShape> ditches,
        List<int> outlets, RainSettings rain, double afterSeconds, double budget, IProgress<double> progress, CancellationToken token)
    {
        var carver = new DitchCarver(ditches);
        VolumeResult volume = DitchVolume.Excavation(model, carver, token);
        DrainageComparison comparison = DrainageComparison.Run(study!, carver, rain, outlets, afterSeconds, token, budget,
            progress.Report, remembered: beforeRain);
        return (volume, comparison);
    }

    /// <summary>Runs the queued UI work (between recorded frames).</summary>
    static void PumpUi() => Dispatcher.UIThread.RunJobs();

    void OnVideoProgress(double fraction) => rainProgress.Value = fraction;

    /// <summary>The buttons that need water, a drawing link or video.</summary>
    void UpdateCommandStates()
    {
        ToDrawingButton.IsEnabled = WaterToDrawing != null && waterScene != null;
        VideoButton.IsEnabled = Mp4Writer.IsAvailable && waterScene != null;
    }

    private async void OnToDrawingClick(object? sender, RoutedEventArgs e) => await SendWaterToDrawingAsync();

    /// <summary>Switches the before-after comparison on or off (on needs the study, which is
    /// switched on first), and waits for its water.</summary>
    public async Task SetCompareAsync(bool on)
    {
        if (on && (study == null || studyToggle.IsChecked != true)) await SetStudyAsync(true);
        compareToggle.IsChecked = on;
        await AfterReady;
    }

    void UpdateLegend() => setLegendOpen(legendHost.IsVisible);

    void UpdateStudyControls() => RefreshDitchTab();

    /// <summary>Asks both views for a frame now (before a recorded frame is captured).</summary>
    void RenderNow()
    {
        view.Redraw();
        if (afterView.IsVisible) afterView.Redraw();
    }
}
