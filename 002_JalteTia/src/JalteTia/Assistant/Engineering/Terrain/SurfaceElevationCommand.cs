using JalteTia.Core.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor.Commands;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// <b>TERRAINHOEHE</b> — query the surface height (and slope) at a point.
///
/// <para>For a <see cref="TinModel"/> the heights of the corners of the triangle
/// that holds the point are reported as well.</para>
/// </summary>
public sealed class SurfaceElevationCommand : EditorCommand
{
    public override string Name => "TERRAINHOEHE";
    public override string LocalName => "TERRAINHOEHE";
    public override IReadOnlyList<string> Aliases => new[] { "THOEHE" };
    public override string Description =>
        "Reports the height of a terrain surface at a point, and its slope there.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, "Gelände wählen:");
        if (surface is null)
            return;

        var model = TerrainPick.Model(s, surface);
        if (model is null)
            return;

        // The loop answers one point per pick until the prompt is left with ESC or no point, so
        // several heights can be queried against the same model.
        while (true)
        {
            var picked = await s.GetPointAsync(new PointPrompt { Message = "Abfrage-Punkt [ESC zum Beenden]:", AllowNone = true });
            if (!picked.IsOk)
                break;

            // A NaN height marks a point outside the surface; the prompt then continues rather
            // than ending the command.
            var z = model.ElevationAt(picked.Point.X, picked.Point.Y);
            if (double.IsNaN(z))
            {
                s.WriteLine("Außerhalb des Geländes — dort ist keine Höhe bestimmbar.");
                continue;
            }

            var report = $"Höhe {TerrainPick.FormatNumber(z, 3)}";
            var slope = model.SlopeAt(picked.Point.X, picked.Point.Y);
            // A slope is reported only when the model returns one, so a height may be printed
            // alone.
            if (slope is { } info)
            {
                report +=
                    $"    Gefälle {TerrainPick.FormatNumber(info.Percent, 2)} % ({TerrainPick.FormatNumber(info.Degrees, 2)}°)" +
                    (info.Slope > 1e-9 ? $", nach {TerrainPick.Direction(info.DownhillDirection)} fallend" : ", eben");
            }

            // A TIN knows the triangle it answered from, so its three corner heights are
            // worth quoting; a grid has no such per-point answer.
            if (model is TinModel tin)
            {
                var triangle = tin.TriangleAt(picked.Point.X, picked.Point.Y);
                // A negative triangle index means no triangle holds the point, and the corner
                // heights are then left out.
                if (triangle >= 0)
                {
                    report +=
                        $"  (Dreieck {TerrainPick.FormatNumber(tin.Vertex(triangle, 0).Z, 3)} / {TerrainPick.FormatNumber(tin.Vertex(triangle, 1).Z, 3)} / {TerrainPick.FormatNumber(tin.Vertex(triangle, 2).Z, 3)})"
                        .Replace('.', ',');
                }
            }

            s.WriteLine(report);
        }
    }
}
