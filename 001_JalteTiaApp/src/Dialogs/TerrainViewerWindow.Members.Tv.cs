using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Dialogs;

/// <summary>The window's switches and the other members its parts read that no part declares.</summary>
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
}
