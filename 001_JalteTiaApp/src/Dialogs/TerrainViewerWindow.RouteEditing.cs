/*
 * Handles drainage route sketching and editing, network previews, and the before/after comparison
 * view in the terrain viewer window. A sketch is evaluated into a route, which may start from an
 * accumulation item's bottom. Edits are coalesced through QueuePreview into one render-priority
 * post. PreviewEdit solves the network with the edited plan substituted, then redraws the overlay
 * and the moving ditches, and refreshes the panel at most every 100 ms. The comparison code lays
 * out the second view side by side or as a clipped curtain, mirrors rain state onto it, and paints
 * labels into captured pixel buffers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    public DrainageNetwork LastNetwork
    {
        get => network;
        private set => network = value;
    }

    /// <summary>
    /// Reads networkRoutes, which PreviewEdit replaces with each solved network.
    /// </summary>
    public IReadOnlyList<DrainageNetworkRoute> Network => networkRoutes;

    /// <summary>
    /// Holds the duration of the most recent PreviewEdit pass, measured before the drag text and
    /// note are built.
    /// </summary>
    public double PreviewMs
    {
        get => previewMs;
        private set => previewMs = value;
    }

    /// <summary>
    /// Counts PreviewEdit passes that got past solving, including those whose edited route was
    /// missing from the result.
    /// </summary>
    public int Previews
    {
        get => previews;
        private set => previews = value;
    }

    /// <summary>
    /// Includes the drained volume only when it is positive and the rise count only when the route
    /// does not flow on ground. Warnings are appended only when requested and present.
    /// </summary>
    static string RouteSummary(DrainageRoute route, bool withWarnings = true)
    {
        string figures = string.Create(ViewCulture, $"{route.Length}{route.MinBottomSlope * 100d}{route.MaxDepth}{route.Excavation}");
        string drained = route.DrainedVolume > 0d ? TerrainWaterDrawing.Volume(route.DrainedVolume) : string.Empty;
        string flow = !route.FlowsOnGround ? string.Create(ViewCulture, $"{route.Rises.Count}") : "";
        return figures + drained + flow + (withWarnings && route.Warnings.Count > 0 ? string.Join("", route.Warnings) : string.Empty);
    }

    /// <summary>
    /// Any status other than Fail or Ok falls through to the final return.
    /// </summary>
    static string FlowLabel(DrainageFlowStatus status)
    {
        switch (status)
        {
            case DrainageFlowStatus.Fail:
                return "";
            case DrainageFlowStatus.Ok:
                return "";
        }

        return "";
    }

    /// <summary>
    /// Returns an empty string for an empty network. Ok routes count as flowing, Fail routes as
    /// blocked and all others as stranded, so the three counts sum to networkRoutes.Count.
    /// </summary>
    string NetworkSummary()
    {
        if (networkRoutes.Count == 0)
        {
            return string.Empty;
        }

        int flowing = networkRoutes.Count(r => r.Flow == DrainageFlowStatus.Ok);
        int blocked = networkRoutes.Count(r => r.Flow == DrainageFlowStatus.Fail);
        int stranded = networkRoutes.Count(r => r.Flow is not (DrainageFlowStatus.Ok or DrainageFlowStatus.Fail));
        string detail;
        // Only nonzero blocked or stranded counts contribute; null entries are filtered out before
        // joining.
        if (blocked + stranded != 0)
        {
            string?[] parts =
            {
                blocked <= 0 ? null : $"{blocked}",
                stranded <= 0 ? null : stranded != 1 ? $"{stranded}" : "",
            };
            detail = string.Join("", parts.Where(part => part is not null));
        }
        else
        {
            detail = networkRoutes.Count == 1 ? "" : "";
        }

        return $"{networkRoutes.Count}{(networkRoutes.Count == 1 ? "" : "")}{flowing}{(flowing == 1 ? "" : "")}{detail}";
    }

    /// <summary>
    /// The overlay is made visible before sketch mode starts, then focused so input reaches it.
    /// </summary>
    public void BeginSketch()
    {
        drainageOverlay.IsVisible = true;
        drainageOverlay.BeginSketch();
        drainageOverlay.Focus();
        showNote("");
    }

    void EvaluateSketch()
    {
        // Needs at least two sketch points and a context; otherwise liveRoute keeps its previous
        // value.
        if (drainageOverlay.Sketch.Count < 2 || drainageContext is not DrainageContext context)
        {
            return;
        }

        liveRoute = EvaluateRoute(drainageOverlay.Sketch, context.Settings.Ditch);
        showNote(RouteSummary(liveRoute, true));
    }

    /// <summary>
    /// Indexes points[0], so points must be non-empty, which EvaluateSketch guarantees.
    /// </summary>
    DrainageRoute EvaluateRoute(IReadOnlyList<(double, double)> points, DitchOptions ditch)
    {
        double? startBottom = null;
        if (this.study is DrainageStudy study)
        {
            int id = study.ItemAt(points[0].Item1, points[0].Item2);
            // When the first point lies on an accumulation item, the ditch starts MinDepth below
            // the item's bottom. For example, BottomZ 10.0 and MinDepth 0.5 give a start bottom of
            // 9.5.
            if (id > 0 && study.Find(id) is AccumulationItem item)
            {
                startBottom = item.BottomZ - ditch.MinDepth;
                DrainageRoute route = DrainageRouter.Evaluate(surface, points, ditch, startBottom, null);
                return route with
                {
                    DrainedVolume = DrainageRouter.DrainedVolume(study, item, route.Bottoms.Count > 0 ? route.Bottoms[0] : startBottom.Value),
                    AccumulationId = id,
                };
            }
        }

        // Without a matching item, the route is evaluated with no fixed start bottom.
        return DrainageRouter.Evaluate(surface, points, ditch, startBottom, null);
    }

    static DrainagePlanRoute? PlanWithEdit(DrainageContext context, RouteEdit edit)
    {
        // Uses the first route with the edit's number; an unknown number yields null, which makes
        // PreviewEdit do nothing.
        DrainageRouteEntity? entity = context.Routes.FirstOrDefault(r => r.Data.Number == edit.Number);
        if (entity is null)
        {
            return null;
        }

        DrainagePlanRoute plan = TerrainDrainage.PlanOf(entity) with { Points = edit.Plan, Joins = edit.Joins };
        // Destination is cleared only when the edit removes joins from a route that previously had
        // them.
        if (edit.Joins != 0 || entity.Data.Joins == 0)
        {
            return plan;
        }

        return plan with { Destination = "" };
    }

    /// <summary>
    /// Only the latest edit is kept. routesDirty keeps a single FlushRouteEdit post pending, so
    /// edits arriving before it runs just overwrite routeEdit.
    /// </summary>
    void QueuePreview(RouteEdit edit)
    {
        routeEdit = edit;
        if (routesDirty)
        {
            return;
        }

        routesDirty = true;
        Dispatcher.UIThread.Post(FlushRouteEdit, DispatcherPriority.Render);
    }

    public void PreviewEdit(RouteEdit edit)
    {
        if (drainageContext is not DrainageContext context || PlanWithEdit(context, edit) is not DrainagePlanRoute plan)
        {
            return;
        }

        Stopwatch watch = Stopwatch.StartNew();
        // The first preview of an edit captures the connected routes. It also cancels a running
        // comparison whose key no longer matches the ditch text, marking the ditches dirty.
        if (selectedRoutes is null)
        {
            selectedRoutes = ConnectedRoutes(edit.Number);
            CancellationTokenSource? running = compareCancel;
            if (running is not null && !running.IsCancellationRequested && ditchText != afterKey)
            {
                running.Cancel();
                ditchesDirty = true;
            }

            BeginLiveEdit();
        }

        // Only the edited route's plan is overridden; every other route is solved from its stored
        // plan.
        IReadOnlyList<DrainageNetworkRoute> routes = SolveNetwork(context, new Dictionary<int, DrainagePlanRoute> { [edit.Number] = plan });
        networkRoutes = routes;
        drawOverlay(routes);
        // Moving ditch meshes are built only for the routes captured in selectedRoutes.
        DitchView.SetMovingDitches(DitchMeshes(routes.Where(r => selectedRoutes.Contains(r.Number)), PreviewIntervals));
        // Throttles panel work: it refreshes on the first call and then only once 100 ms have
        // passed. Calls at 0, 40 and 120 ms refresh at 0 and 120.
        bool refresh = !panelClock.IsRunning || panelClock.ElapsedMilliseconds >= 100L;
        if (refresh)
        {
            RefreshDitchTab();
            panelClock.Restart();
        }

        PreviewMs = watch.Elapsed.TotalMilliseconds;
        Previews++;
        DrainageNetworkRoute? edited = routes.FirstOrDefault(r => r.Number == edit.Number);
        // If the solve dropped the edited route, liveRoute and the drag text stay as they were.
        if (edited is null)
        {
            return;
        }

        liveRoute = edited.Route;
        // Total excavation covers every route in the network, not only the selected ones.
        double totalExcavation = routes.Sum(r => r.Route.Excavation);
        drainageOverlay.DragText = string.Create(ViewCulture, $"{edited.Number}{edited.Route.Length}{edited.Route.MaxDepth}{edited.Route.Excavation}{totalExcavation}")
            + (edited.Route.Climbs ? "" : edited.Flow == DrainageFlowStatus.Ok ? "" : "");
        // The note is updated only on throttled refreshes, and the flow reason is appended only
        // for routes that do not flow.
        if (refresh)
        {
            showNote($"{FlowLabel(edited.Flow)}{edited.Name}{edited.JoinsText}"
                + RouteSummary(edited.Route, false)
                + (edited.Flow == DrainageFlowStatus.Ok ? string.Empty : edited.FlowReason));
        }
    }

    public void BeginRetarget()
    {
        // All returns true for an empty network, so pick mode is not entered when there are no
        // routes.
        if (networkRoutes.All(IsOtherRoute))
        {
            pickLabel.Text = "";
            return;
        }

        drainageOverlay.BeginPickTarget();
        drainageOverlay.Focus();
        pickLabel.Text = string.Create(ViewCulture, $"{drainageOverlay.SelectedRoute}");
    }

    public void DrawingChanged()
    {
        // Ignored while a comparison or study is busy, when live mode is off, or when there is no
        // water scene or drainage.
        if (compareBusy || studyBusy || liveToggle.IsChecked != true || waterScene is null || Drainage is null)
        {
            return;
        }

        // compareBusy is set before posting, so further changes are dropped until OnLevelSettled
        // runs at background priority.
        compareBusy = true;
        Dispatcher.UIThread.Post(OnLevelSettled, DispatcherPriority.Background);
    }

    /// <summary>
    /// Hashes the serialized settings, each route's data JSON and its vertex locations in order.
    /// HashCode is seeded per process, so results are comparable only within one run.
    /// </summary>
    static string Fingerprint(DrainageContext context)
    {
        HashCode hash = default;
        hash.Add(JsonSerializer.Serialize(context.Settings));
        foreach (DrainageRouteEntity route in context.Routes)
        {
            hash.Add(route.Data.ToJson());
            foreach (PolylineVertex vertex in route.Polyline.Vertices)
            {
                hash.Add(vertex.Location);
            }
        }

        return hash.ToHashCode().ToString(CultureInfo.InvariantCulture);
    }

    void ApplyCompareLayout()
    {
        if (view.Parent is not Grid grid)
        {
            return;
        }

        // Index 0 selects side-by-side columns; index 1 selects a curtain overlaid in the same
        // column.
        bool sideBySide = compareToggle.IsChecked == true && compareLayoutCombo.SelectedIndex == 0;
        bool curtain = compareToggle.IsChecked == true && compareLayoutCombo.SelectedIndex == 1;
        grid.ColumnDefinitions = sideBySide ? new ColumnDefinitions("*,*") : new ColumnDefinitions("*");
        Grid.SetColumn(afterView, sideBySide ? 1 : 0);
        curtainHandle.IsVisible = curtain;
        // Any curtain clip is cleared first so leaving curtain mode shows the whole after view.
        afterView.Clip = null;
        if (curtain)
        {
            SetCurtain(curtainFraction);
        }

        beforeTitle.Margin = new Thickness(0d, 44d, 10d, 0d);
    }

    public void SetCurtain(double fraction)
    {
        curtainFraction = Math.Clamp(fraction, 0d, 1d);
        // Falls back to the window width before afterView has been measured.
        double width = afterView.Bounds.Width > 0d ? afterView.Bounds.Width : Bounds.Width;
        double split = width * curtainFraction;
        // Keeps only the part right of the split. For width 800 and fraction 0.25, the split is
        // 200 and the clip spans x 200 to 800.
        afterView.Clip = new RectangleGeometry(new Rect(split, 0d, Math.Max(width - split, 0d), Math.Max(afterView.Bounds.Height, 1d)));
        curtainHandle.Margin = new Thickness(split - 3d, 0d, 0d, 0d);
    }

    void SyncCompareWater()
    {
        // Speed is always copied. No main rain clears the comparison, a running main starts or
        // resumes it, and a paused main pauses it.
        if (!comparingViews || afterWater is not WaterScene compare || waterScene is not WaterScene main)
        {
            return;
        }

        compare.Speed = main.Speed;
        if (main.Rain is null)
        {
            compare.ClearRain();
            return;
        }

        if (main.Running)
        {
            if (compare.Rain is null)
            {
                compare.StartRain(RainSettings);
                return;
            }

            compare.Resume();
            return;
        }

        compare.Pause();
    }

    /// <summary>
    /// Draws straight into the RGBA buffer, pinned so Skia can write to it with a row stride of
    /// width*4. The buffer must hold width*height*4 bytes, and ExtraLabels needs at least two
    /// entries.
    /// </summary>
    static unsafe void DrawCompareLabels(byte[] pixels, int width, int height, int split)
    {
        fixed (byte* data = pixels)
        {
            using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque), (nint)data, width * 4);
            SKCanvas canvas = surface.Canvas;
            using SKFont font = new(SKTypeface.Default, Math.Max(16f, height / 40f), 1f, 0f);
            using SKPaint backing = new() { Color = new SKColor(20, 28, 38, 205) };
            using SKPaint text = new() { Color = SKColors.White, IsAntialias = true };
            using SKPaint divider = new() { Color = SKColors.White, StrokeWidth = 2f };
            canvas.DrawLine(split, 0f, split, height, divider);
            for (int i = 0; i < 2; i++)
            {
                int left = i == 0 ? 12 : split + 12;
                canvas.DrawRoundRect(new SKRect(left - 6, 10f, left + font.Size * 4.2f, 14f + font.Size * 1.3f), 4f, 4f, backing);
                canvas.DrawText(ExtraLabels[i], left, 10f + font.Size, font, text);
            }
        }
    }

    IReadOnlyList<string> CaptureCaptionLines()
    {
        // Blank caption lines are dropped before one more line is appended.
        List<string> lines = WaterCaptionLines().Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        lines.Add("");
        return lines;
    }
}
