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
        if (gbF.Count == 0 || gaz.IsChecked != true)
        {
            gBJ.IsVisible = false;
            NumbersText = string.Empty;
            return;
        }
        gBJ.IsVisible = true;
        // Comparison results are used only when the shown state is the compared one and nothing is
        // moving; otherwise the tables fall back to the current rain settings.
        var compareMode = gBP == gbJ && gBu == null;
        var comparison = compareMode ? Comparison : null;
        var selected = gbF.FirstOrDefault(r => r.Number == gba.SelectedRoute);
        var whole = gBj.SelectedIndex != 1;
        // The per-route view with no route selected hides the figures and shows only a hint, so
        // the sums below never run on an empty list.
        if (!whole && selected == null)
        {
            gBK.IsVisible = gBk.IsVisible = gBL.IsVisible = false;
            gBl.IsVisible = true;
            gBl.Text = cpk.iqh.CuK();
            NumbersText = cpk.iqh.Cuk();
            return;
        }

        IReadOnlyList<DrainageNetworkRoute> routes = whole ? gbF : [selected];
        var subject = whole ? cpk.iqh.CsR() : selected.Name;
        // The stored override replaces the summed storage only for the whole network in compare
        // mode; a single route always shows its own sum.
        double? overridden = whole && compareMode ? gBo : null;
        var overrideNote = overridden.HasValue ? string.Empty : whole ? cpk.iqh.Cul() : cpk.iqh.CuL();
        gBK.IsVisible = true;
        gBM[0, 0].Text = routes.Sum(r => r.Incoming).ToString(cpk.iqh.aJa(), gaL) + cpk.iqh.RX();
        // Outgoing takes the maximum rather than the sum, since routes in a chain carry the same
        // water onward and adding them would count it more than once.
        gBM[1, 0].Text = routes.Max(r => r.Outgoing).ToString(cpk.iqh.Re(), gaL) + cpk.iqh.RX();
        gBM[2, 0].Text = (overridden ?? routes.Sum(r => r.Storage)).ToString(cpk.iqh.aJa(), gaL) + cpk.iqh.Cuj();
        gBM[2, 1].Text = overrideNote;
        ToolTip.SetTip(gBM[2, 0], overridden.HasValue ? cpk.iqh.CuN() : whole ? cpk.iqh.Cum() : cpk.iqh.CuM());
        var header = subject + cpk.iqh.Cun() + gBM[0, 0].Text + cpk.iqh.CuO() + gBM[1, 0].Text
                     + cpk.iqh.Cuo() + gBM[2, 0].Text + cpk.iqh.BM()
                     + (overridden.HasValue ? cpk.iqh.CuQ() : whole ? cpk.iqh.Cup() : cpk.iqh.CuP());

        // Route number 0 is skipped and duplicates are dropped, so a route is never counted twice
        // when matching comparison items.
        var numbers = routes.Select(r => r.Number).Where(n => n != 0).Distinct().ToList();
        var rain = comparison?.Settings ?? RainSettings;
        gBk.IsVisible = gBL.IsVisible = numbers.Count > 0;
        gBl.IsVisible = numbers.Count == 0;
        if (numbers.Count == 0)
        {
            gBl.Text = whole ? cpk.iqh.CuR() : cpk.iqh.Cuq();
            NumbersText = header + Environment.NewLine + gBl.Text;
            return;
        }

        gBk.Text = cpk.iqh.Cur() + rain.RainMm.ToString(cpk.iqh.Fq(), gaL) + cpk.iqh.CuS()
                   + (rain.DurationSeconds / 60d).ToString(cpk.iqh.Fq(), gaL) + cpk.iqh.Cus();
        var items = comparison != null
            ? comparison.Items.Where(i => numbers.Contains(i.RouteNumber)).ToList()
            : null;
        // A missing comparison, or one lacking any route being shown, blanks every cell instead of
        // summing a partial set that would understate the totals.
        if (comparison == null || items == null || items.Count < numbers.Count)
        {
            foreach (var cell in gBm)
                cell.Text = cpk.iqh.Fw();
            NumbersText = header + Environment.NewLine + gBk.Text + cpk.iqh.CuT();
            return;
        }

        // Arrival times that never came fall back to how long the simulation ran past the end of
        // the rain, so an unreached route shows that span rather than a blank.
        var unreached = comparison.Simulated - comparison.Settings.DurationSeconds;
        string Time(double? seconds) => TimeSpan.FromSeconds(seconds ?? unreached).ToString(@"h\:mm\:ss", gaL);

        var volumeBefore = items.Sum(i => i.Volume);
        var volumeAfter = items.Sum(i => i.PlannedVolume);
        var areaBefore = items.Sum(i => i.Area);
        var areaAfter = items.Sum(i => i.PlannedArea);
        var timeBefore = A(items.Select(i => i.ArrivalSeconds));
        var timeAfter = A(items.Select(i => i.PlannedArrivalSeconds));
        gBm[0, 0].Text = TableVolume(volumeBefore);
        gBm[0, 1].Text = TableVolume(volumeAfter);
        gBm[0, 2].Text = A(volumeAfter - volumeBefore, TableVolume);
        gBm[1, 0].Text = TableArea(areaBefore);
        gBm[1, 1].Text = TableArea(areaAfter);
        gBm[1, 2].Text = A(areaAfter - areaBefore, TableArea);
        gBm[2, 0].Text = Time(timeBefore);
        gBm[2, 1].Text = Time(timeAfter);
        // Differences under 30 seconds count as unchanged; a real change is shown as at least one
        // minute, so a 40 second gain reads as 0:01:00.
        gBm[2, 2].Text = timeBefore.HasValue && timeAfter.HasValue
            ? Math.Abs(timeAfter.Value - timeBefore.Value) < 30d
                ? cpk.iqh.Cut()
                : (timeAfter.Value < timeBefore.Value ? cpk.iqh.agn() : cpk.iqh.lV())
                  + Time(Math.Max(Math.Abs(timeAfter.Value - timeBefore.Value), 60d))
            : timeAfter.HasValue ? cpk.iqh.CuU()
            : timeBefore.HasValue ? cpk.iqh.Cuu()
            : cpk.iqh.Gk();
        ToolTip.SetTip(gBm[2, 2],
            !timeBefore.HasValue && timeAfter.HasValue ? cpk.iqh.CuV()
            : timeBefore.HasValue && !timeAfter.HasValue ? cpk.iqh.Cuv()
            : null);
        ToolTip.SetTip(gBm[2, 0], timeBefore.HasValue
            ? null
            : cpk.iqh.CuW() + (unreached / 3600d).ToString(cpk.iqh.BQT(), gaL) + cpk.iqh.Cuw());
        ToolTip.SetTip(gBm[2, 1], timeAfter.HasValue
            ? null
            : cpk.iqh.CuW() + (unreached / 3600d).ToString(cpk.iqh.BQT(), gaL) + cpk.iqh.Cuw());

        NumbersText = string.Concat(
            header, Environment.NewLine, gBk.Text, cpk.iqh.CuX(),
            $"{cpk.iqh.Cux()}{gBm[0, 0].Text}{cpk.iqh.RV()}{gBm[0, 1].Text}{cpk.iqh.fe()}{gBm[0, 2].Text}{cpk.iqh.mk()}",
            $"{cpk.iqh.CuY()}{gBm[1, 0].Text}{cpk.iqh.RV()}{gBm[1, 1].Text}{cpk.iqh.fe()}{gBm[1, 2].Text}{cpk.iqh.mk()}",
            $"{cpk.iqh.Cuy()}{gBm[2, 0].Text}{cpk.iqh.RV()}{gBm[2, 1].Text}{cpk.iqh.fe()}{gBm[2, 2].Text}{cpk.iqh.Mu()}");
    }

    private DitchOptions DitchSpec()
    {
        // With the second option chosen, the selected route's own plan wins; with no route found,
        // the shared settings are used.
        if (gBp.SelectedIndex == 1)
        {
            var route = gbF.FirstOrDefault(r => r.Number == gba.SelectedRoute);
            if (route != null)
                return route.Plan.Options;
        }
        return gbd?.Settings.Ditch;
    }

    /// <summary>Loads the ditch editor with the current design spec.</summary>
    private void RefreshDitchCalculator()
    {
        var spec = DitchSpec() ?? new DitchOptions();
        // The flag stays raised while the editor controls are set from the spec, and is lowered
        // only after the last one.
        gBs = true;
        var trench = spec.Kind == DitchKind.Trench;
        gBQ.SelectedIndex = trench ? 1 : 0;
        gBq.Value = trench ? spec.TrenchWidth : spec.BaseWidth;
        gBR.Value = spec.SideSlope;
        // The side slope is disabled for trenches; a trench uses its own width instead of the base
        // width.
        gBR.IsEnabled = !trench;
        // The minimum slope is stored as a fraction and edited as a percentage, so 0.005 shows as
        // 0.5.
        gBr.Value = spec.MinSlope * 100d;
        gBS.Value = spec.MaxDepth;
        gBs = false;
    }

    /// <summary>Selects the route on the ditch tab and flies the camera to
    /// its problem station.</summary>
    public void GoToRoute(int number)
    {
        var route = gbF.FirstOrDefault(r => r.Number == number);
        var samples = route?.Route?.Samples;
        // Routes with fewer than two samples have no line to place the camera on, so nothing is
        // selected either.
        if (samples == null || samples.Count < 2)
            return;
        gba.SelectRoute(number);
        RefreshDitchTab();
        var sample = DrainageRouter.SampleAt(route.Route.Samples, route.ProblemStation);
        // The target is moved to the view's centred frame, and its height is scaled by the same
        // exaggeration factor as the terrain.
        var target = new Vec3(sample.X - gaX.CenterX, sample.Y - gaX.CenterY, (sample.Ground - gaX.BaseZ) * gap.Value);
        // The camera only ever moves closer. The distance is 1.5 times the route length but at
        // least 40, so a 100 long route gives 150 unless the camera is already nearer.
        var distance = Math.Min(gal.Camera.Distance, Math.Max(route.Route.Length * 1.5, 40d));
        gal.SetCamera(gal.Camera with { Target = target, Distance = distance }, true);
        gam.Text = $"{route.Name}{cpk.iqh.RV()}{route.JoinsText}{cpk.iqh.aG()}{DrainageRouteCommand.FlowText(route.Flow).ToLower(gaL)}{cpk.iqh.nA()}{route.FlowReason}";
    }

    private TerrainGlView DitchView
    {
        get
        {
            if (!gbj)
                return gal;
            return gbB;
        }
    }

    /// <summary>Refills the ditch meshes of both 3D views.</summary>
    private void RefreshDitches()
    {
        var mesh = A(gbF.Where(a), 1200);
        // Only the active view gets the mesh; the other is cleared so the ditches are never drawn
        // in both.
        gal.SetDitches(gbj ? null : mesh);
        gbB.SetDitches(gbj ? mesh : null);
        if (gBu == null)
        {
            gal.SetMovingDitches(null);
            gbB.SetMovingDitches(null);
        }
        Q();
    }

    /// <summary>The route itself, every route flowing into it (transitively)
    /// and the chain of routes it joins downstream.</summary>
    private HashSet<int> ConnectedRoutes(int number)
    {
        var connected = new HashSet<int> { number };
        var grown = true;
        // This repeats until a pass adds nothing, so inflows of any depth are found whatever order
        // the routes are listed in.
        while (grown)
        {
            grown = false;
            foreach (var route in gbF)
            {
                if (route.Joins != 0 && connected.Contains(route.Joins) && connected.Add(route.Number))
                    grown = true;
            }
        }

        var joins = gbF.FirstOrDefault(r => r.Number == number)?.Joins ?? 0;
        // A failed Add ends the walk, so a loop of joins cannot spin forever.
        while (joins != 0 && connected.Add(joins))
            joins = gbF.FirstOrDefault(r => r.Number == joins)?.Joins ?? 0;
        return connected;
    }

    private void RefreshDitchTab()
    {
        var editable = gbF.Any(B);
        gBE.IsEnabled = gBe.IsEnabled = editable && Drainage != null;
        gBD.IsEnabled = gBd.IsEnabled = Drainage?.Undo != null;
        foreach (var button in gBg.Children.OfType<Button>())
        {
            button.FontWeight = button.Tag is int number && number == gba.SelectedRoute
                ? FontWeight.Bold
                : FontWeight.Normal;
        }
        RefreshDitchCalculator();
        RefreshAccumulation();
    }
}
