/*
 * Picks a terrain surface and accepts only the surface-model kind, then reads a point file. In one
 * transaction it appends the points to the insert's embedded points, packs them in a background
 * work step and stores them back. It then regenerates the triangulation and commits. The report is
 * printed only when the rebuild yields a model.
 */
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
/// <b>TERRAINPUNKTE</b> — pick a terrain surface, pick a point file, and add the
/// points to the surface's embedded points so the triangulation is recomputed
/// through them.
/// </summary>
public sealed class AddSurfacePointFileCommand : EditorCommand
{
    public override string Name => "TERRAINPUNKTE";
    public override string LocalName => "TERRAINPUNKTE";
    public override string Description =>
        "Reads a point file and triangulates the surface with its points.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, "Gelände wählen:");
        // A null pick ends the command silently; only a terrain of the wrong kind gets a message.
        if (surface is null || surface.Definition.Kind != TerrainKind.SurfaceModel)
        {
            if (surface is not null)
                s.WriteLine("Nur ein Geländemodell kann mit Punkten berechnet werden.");
            return;
        }

        var points = await TerrainFileInput.ReadPointFileAsync(s);
        if (points is null)
            return;

        using var t = s.StartTransaction("Terrainpunkte");

        // The insert is marked as modified in the transaction before its embedded data is
        // replaced.
        t.Modify(surface.Insert, s.Document.ModelSpace);

        var packed = await s.WorkAsync(
            "Terrainpunkte berechnen …",
            _ =>
            {
                // The existing embedded points come first and the file's points are appended;
                // duplicates are not filtered here.
                var all = TerrainSurfaces.Embedded(surface.Insert);
                all.AddRange(points);
                return TerrainSurfaces.PackedSource.Pack(all);
            });
        TerrainSurfaces.SetEmbedded(surface.Insert, packed);

        // The regeneration runs inside the still-open transaction, which is committed only after
        // it returns.
        var build = await TerrainSurfaces.RegenerateAsync(s, t, surface.Insert, "Terrainpunkte regelarm triangulieren …");

        t.Commit();

        if (build.Model is not null)
            TerrainPick.Report(s, surface, build.Model);
    }
}
