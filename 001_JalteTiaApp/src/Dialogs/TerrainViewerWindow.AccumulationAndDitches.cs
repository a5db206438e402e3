/*
 * Fills the accumulation comparison table and its plain-text copy, loads the ditch editor from the
 * current ditch options, flies the camera to a route and sends ditch meshes to the 3D views.
 * RefreshDitchTab updates the buttons, then calls RefreshDitchCalculator and RefreshAccumulation.
 * All of these read the shared networkRoutes list and drainageOverlay.SelectedRoute. The
 * comparingViews flag decides whether the main view or afterView gets the ditches, and the
 * selectedRoutes field affects both the accumulation mode and the clearing of moving ditches.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    /// <summary>Fills the accumulation table for the whole network or the
    /// selected route: route figures, the design rain and the comparison of
    /// volume, area and arrival time.</summary>
    private void RefreshAccumulation()
    {
        // The table is hidden and the text cleared when there are no routes or the study toggle is
        // not checked; IsChecked != true also treats an unset (null) state as off.
        if (networkRoutes.Count == 0 || studyToggle.IsChecked != true)
        {
            comparisonPanel.IsVisible = false;
            NumbersText = string.Empty;
            return;
        }
        comparisonPanel.IsVisible = true;
        // Comparison figures are used only when ditchText equals afterKey and selectedRoutes is
        // null; otherwise comparison stays null and the after cells are blanked further down.
        var compareMode = ditchText == afterKey && selectedRoutes == null;
        var comparison = compareMode ? Comparison : null;
        var selected = networkRoutes.FirstOrDefault(r => r.Number == drainageOverlay.SelectedRoute);
        // Any routeCombo index other than 1 means the whole network. Index 1 means the selected
        // route only, and if no route has that number both grids are hidden and only a message is
        // shown.
        var whole = routeCombo.SelectedIndex != 1;
        if (!whole && selected == null)
        {
            beforeGrid.IsVisible = beforeLabel.IsVisible = afterGrid.IsVisible = false;
            afterLabel.IsVisible = true;
            afterLabel.Text = cpk.iqh.CuK();
            NumbersText = cpk.iqh.Cuk();
            return;
        }

        IReadOnlyList<DrainageNetworkRoute> routes = whole ? networkRoutes : [selected];
        var subject = whole ? cpk.iqh.CsR() : selected.Name;
        // The exactExcavation override applies only to the whole network in compare mode;
        // otherwise per-route excavations are summed, so routes of 120 and 80 give 200.
        double? overridden = whole && compareMode ? exactExcavation : null;
        var overrideNote = overridden.HasValue ? string.Empty : whole ? cpk.iqh.Cul() : cpk.iqh.CuL();
        beforeGrid.IsVisible = true;
        beforeCells[0, 0].Text = routes.Sum(r => r.Route.Length).ToString(cpk.iqh.aJa(), ViewCulture) + cpk.iqh.RX();
        // The depth takes the maximum rather than the sum: the deepest cut of the routes shown.
        beforeCells[1, 0].Text = routes.Max(r => r.Route.MaxDepth).ToString(cpk.iqh.Re(), ViewCulture) + cpk.iqh.RX();
        beforeCells[2, 0].Text = (overridden ?? routes.Sum(r => r.Route.Excavation)).ToString(cpk.iqh.aJa(), ViewCulture) + cpk.iqh.Cuj();
        beforeCells[2, 1].Text = overrideNote;
        ToolTip.SetTip(beforeCells[2, 0], overridden.HasValue ? cpk.iqh.CuN() : whole ? cpk.iqh.Cum() : cpk.iqh.CuM());
        // The header is built from the before cells' texts, so it must come after those cells are
        // set.
        var header = subject + cpk.iqh.Cun() + beforeCells[0, 0].Text + cpk.iqh.CuO() + beforeCells[1, 0].Text
                     + cpk.iqh.Cuo() + beforeCells[2, 0].Text + cpk.iqh.BM()
                     + (overridden.HasValue ? cpk.iqh.CuQ() : whole ? cpk.iqh.Cup() : cpk.iqh.CuP());

        // The comparison items are the drained accumulations: a route that drains none (id 0) is
        // skipped and duplicates are dropped, so an accumulation is never counted twice.
        var numbers = routes.Select(r => r.AccumulationId).Where(n => n != 0).Distinct().ToList();
        // Rain comes from the comparison when there is one, so the label matches the rain that
        // comparison was simulated with.
        var rain = comparison?.Settings ?? RainSettings;
        beforeLabel.IsVisible = afterGrid.IsVisible = numbers.Count > 0;
        afterLabel.IsVisible = numbers.Count == 0;
        if (numbers.Count == 0)
        {
            afterLabel.Text = whole ? cpk.iqh.CuR() : cpk.iqh.Cuq();
            NumbersText = header + Environment.NewLine + afterLabel.Text;
            return;
        }

        // Duration is stored in seconds and shown in minutes, so 1800 s appears as 30.
        beforeLabel.Text = cpk.iqh.Cur() + rain.RainMm.ToString(cpk.iqh.Fq(), ViewCulture) + cpk.iqh.CuS()
                   + (rain.DurationSeconds / 60d).ToString(cpk.iqh.Fq(), ViewCulture) + cpk.iqh.Cus();
        var items = comparison != null
            ? comparison.Items.Where(i => numbers.Contains(i.Id)).ToList()
            : null;
        // If fewer comparison items match than there are drained accumulation ids, every after
        // cell gets the same placeholder text instead of partial sums.
        if (comparison == null || items == null || items.Count < numbers.Count)
        {
            foreach (var cell in afterCells)
                cell.Text = cpk.iqh.Fw();
            NumbersText = header + Environment.NewLine + beforeLabel.Text + cpk.iqh.CuT();
            return;
        }

        // Emptying times that never came fall back to how long the simulation ran past the end of
        // the rain, so an unreached route shows that span rather than a blank.
        var unreached = comparison.Simulated - comparison.Settings.DurationSeconds;
        // A null time is replaced by unreached before formatting, so 5400 s shows as 1:30:00.
        string Time(double? seconds) => TimeSpan.FromSeconds(seconds ?? unreached).ToString(@"h\:mm\:ss", ViewCulture);

        // Volumes and areas are totals over the matched items, while the two emptying times are
        // each reduced to one value by MaxOrNull.
        var volumeBefore = items.Sum(i => i.VolumeBefore);
        var volumeAfter = items.Sum(i => i.VolumeAfter);
        var areaBefore = items.Sum(i => i.AreaBefore);
        var areaAfter = items.Sum(i => i.AreaAfter);
        var timeBefore = MaxOrNull(items.Select(i => i.EmptyBefore));
        var timeAfter = MaxOrNull(items.Select(i => i.EmptyAfter));
        afterCells[0, 0].Text = TableVolume(volumeBefore);
        afterCells[0, 1].Text = TableVolume(volumeAfter);
        afterCells[0, 2].Text = Signed(volumeAfter - volumeBefore, TableVolume);
        afterCells[1, 0].Text = TableArea(areaBefore);
        afterCells[1, 1].Text = TableArea(areaAfter);
        afterCells[1, 2].Text = Signed(areaAfter - areaBefore, TableArea);
        afterCells[2, 0].Text = Time(timeBefore);
        afterCells[2, 1].Text = Time(timeAfter);
        // With both times present, a difference under 30 s counts as no change. Otherwise the text
        // depends on whether the after time is earlier or later, followed by the gap, which is
        // floored at 60 s. For example, 3600 before and 3645 after gives a 45 s gap, which is
        // shown as 0:01:00. When only one side has a time, a fixed text is chosen for that side.
        afterCells[2, 2].Text = timeBefore.HasValue && timeAfter.HasValue
            ? Math.Abs(timeAfter.Value - timeBefore.Value) < 30d
                ? cpk.iqh.Cut()
                : (timeAfter.Value < timeBefore.Value ? cpk.iqh.agn() : cpk.iqh.lV())
                  + Time(Math.Max(Math.Abs(timeAfter.Value - timeBefore.Value), 60d))
            : timeAfter.HasValue ? cpk.iqh.CuU()
            : timeBefore.HasValue ? cpk.iqh.Cuu()
            : cpk.iqh.Gk();
        // The change cell gets a tooltip only when exactly one side reached an emptying time.
        ToolTip.SetTip(afterCells[2, 2],
            !timeBefore.HasValue && timeAfter.HasValue ? cpk.iqh.CuV()
            : timeBefore.HasValue && !timeAfter.HasValue ? cpk.iqh.Cuv()
            : null);
        // A time cell gets a tooltip only when its own time is missing; it shows unreached in
        // hours, so 5400 s gives 1.5.
        ToolTip.SetTip(afterCells[2, 0], timeBefore.HasValue
            ? null
            : cpk.iqh.CuW() + (unreached / 3600d).ToString(cpk.iqh.BQT(), ViewCulture) + cpk.iqh.Cuw());
        ToolTip.SetTip(afterCells[2, 1], timeAfter.HasValue
            ? null
            : cpk.iqh.CuW() + (unreached / 3600d).ToString(cpk.iqh.BQT(), ViewCulture) + cpk.iqh.Cuw());

        // The plain-text copy reads the cell texts just set, so it must stay after them.
        NumbersText = string.Concat(
            header, Environment.NewLine, beforeLabel.Text, cpk.iqh.CuX(),
            $"{cpk.iqh.Cux()}{afterCells[0, 0].Text}{cpk.iqh.RV()}{afterCells[0, 1].Text}{cpk.iqh.fe()}{afterCells[0, 2].Text}{cpk.iqh.mk()}",
            $"{cpk.iqh.CuY()}{afterCells[1, 0].Text}{cpk.iqh.RV()}{afterCells[1, 1].Text}{cpk.iqh.fe()}{afterCells[1, 2].Text}{cpk.iqh.mk()}",
            $"{cpk.iqh.Cuy()}{afterCells[2, 0].Text}{cpk.iqh.RV()}{afterCells[2, 1].Text}{cpk.iqh.fe()}{afterCells[2, 2].Text}{cpk.iqh.Mu()}");
    }

    /// <summary>
    /// With shape index 1, the selected route's own plan options are used. In any other case, or
    /// when no route is selected, the drainage context's ditch settings are used, and the result is
    /// null when there is no context.
    /// </summary>
    private DitchOptions DitchSpec()
    {
        if (ditchShapeCombo.SelectedIndex == 1)
        {
            var route = networkRoutes.FirstOrDefault(r => r.Number == drainageOverlay.SelectedRoute);
            if (route != null)
                return route.Plan.Options;
        }
        return drainageContext?.Settings.Ditch;
    }

    /// <summary>Loads the ditch editor with the current design spec.</summary>
    private void RefreshDitchCalculator()
    {
        // A null spec falls back to default options so the fields always get values.
        var spec = DitchSpec() ?? new DitchOptions();
        // editingRoute stays true only while the fields below are assigned.
        editingRoute = true;
        var trench = spec.Kind == DitchKind.Trench;
        ditchSideCombo.SelectedIndex = trench ? 1 : 0;
        ditchWidthField.Value = trench ? spec.TrenchWidth : spec.BaseWidth;
        ditchDepthField.Value = spec.SideSlope;
        ditchDepthField.IsEnabled = !trench;
        // MinSlope is shown as a percentage, so 0.005 appears as 0.5.
        ditchSlopeField.Value = spec.MinSlope * 100d;
        ditchOffsetField.Value = spec.MaxDepth;
        editingRoute = false;
    }

    /// <summary>Selects the route on the ditch tab and flies the camera to
    /// its problem station.</summary>
    public void GoToRoute(int number)
    {
        var route = networkRoutes.FirstOrDefault(r => r.Number == number);
        var samples = route?.Route?.Samples;
        // A route with fewer than two samples is ignored entirely: it is not selected and the
        // camera does not move.
        if (samples == null || samples.Count < 2)
            return;
        drainageOverlay.SelectRoute(number);
        RefreshDitchTab();
        var sample = DrainageRouter.SampleAt(route.Route.Samples, route.ProblemStation);
        // The target is placed relative to the field centre, and its height above BaseZ is scaled
        // by the exaggeration slider so it matches the drawn terrain.
        var target = new Vec3(sample.X - field.CenterX, sample.Y - field.CenterY, (sample.Ground - field.BaseZ) * exaggerationSlider.Value);
        // The distance is 1.5 times the route length with a floor of 40, but it never exceeds the
        // current distance. A 100 m route gives 150, and a camera already at 120 stays at 120.
        var distance = Math.Min(view.Camera.Distance, Math.Max(route.Route.Length * 1.5, 40d));
        view.SetCamera(view.Camera with { Target = target, Distance = distance }, true);
        pickLabel.Text = $"{route.Name}{cpk.iqh.RV()}{route.JoinsText}{cpk.iqh.aG()}{DrainageRouteCommand.FlowText(route.Flow).ToLower(ViewCulture)}{cpk.iqh.nA()}{route.FlowReason}";
    }

    private TerrainGlView DitchView
    {
        get
        {
            if (!comparingViews)
                return view;
            return afterView;
        }
    }

    /// <summary>Refills the ditch meshes of both 3D views.</summary>
    private void RefreshDitches()
    {
        // Only unplanned routes are meshed. The mesh goes to afterView when the views are compared
        // and to the main view otherwise; the other view gets null.
        var mesh = DitchMeshes(networkRoutes.Where(IsUnplannedRoute), 1200);
        view.SetDitches(comparingViews ? null : mesh);
        afterView.SetDitches(comparingViews ? mesh : null);
        // Moving ditches are cleared only when selectedRoutes is null.
        if (selectedRoutes == null)
        {
            view.SetMovingDitches(null);
            afterView.SetMovingDitches(null);
        }
        PushDitchWater();
    }

    /// <summary>The route itself, every route flowing into it (transitively)
    /// and the chain of routes it joins downstream.</summary>
    private HashSet<int> ConnectedRoutes(int number)
    {
        // The upstream part rescans all routes and adds any route that joins a route already in
        // the set, until a full pass adds nothing. For number 2, a route 3 joining 2 and a route 5
        // joining 3 give {2, 3, 5}.
        var connected = new HashSet<int> { number };
        var grown = true;
        while (grown)
        {
            grown = false;
            foreach (var route in networkRoutes)
            {
                if (route.Joins != 0 && connected.Contains(route.Joins) && connected.Add(route.Number))
                    grown = true;
            }
        }

        // The downstream walk follows Joins until it reaches 0 or a number already in the set,
        // which also ends the walk on a loop.
        var joins = networkRoutes.FirstOrDefault(r => r.Number == number)?.Joins ?? 0;
        while (joins != 0 && connected.Add(joins))
            joins = networkRoutes.FirstOrDefault(r => r.Number == joins)?.Joins ?? 0;
        return connected;
    }

    private void RefreshDitchTab()
    {
        var editable = networkRoutes.Any(IsSelectedRoute);
        retargetButton.IsEnabled = sketchButton.IsEnabled = editable && Drainage != null;
        undoButton.IsEnabled = undoAllButton.IsEnabled = Drainage?.Undo != null;
        foreach (var button in routePanel.Children.OfType<Button>())
        {
            // The button whose int Tag equals the selected route is bold; all other buttons are
            // normal weight.
            button.FontWeight = button.Tag is int number && number == drainageOverlay.SelectedRoute
                ? FontWeight.Bold
                : FontWeight.Normal;
        }
        RefreshDitchCalculator();
        RefreshAccumulation();
    }
}
