using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// <c>SURFWATER</c> — pick a surface, run its water study (pits and flow paths on the surface's
/// grid) and draw the result into the drawing, as the terrain viewer's "to drawing" button does.
/// </summary>
public sealed class WaterToDrawingCommand : EditorCommand
{
    public override string Name => "SURFWATER";
    public override string LocalName => "SURFWATER";
    public override string Description => "Pick a surface and draw its pits and main flow paths.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, TerrainText.PickSurface);
        if (surface == null)
            return;

        var model = TerrainPick.Model(s, surface);
        if (model == null)
            return;

        // The study runs off the surface's grid as long work; no flood is drawn, only the still study.
        var analysis = await s.WorkAsync("Water study…", _ => WaterAnalysis.Compute(WaterGrid.From(model)), true);
        using var tr = s.StartTransaction(Name);
        var drawn = TerrainWaterDrawing.Draw(s, tr, analysis, null, surface.Name);
        tr.Commit();
        s.WriteLine($"{drawn.Depressions} pits, {drawn.Paths} flow paths.");
    }
}
