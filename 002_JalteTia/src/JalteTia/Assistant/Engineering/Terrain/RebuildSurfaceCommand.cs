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
/// <b>TERRAINBERECHNEN</b> — rebuild a terrain surface in place.
///
/// <para>When the refreshed definition differs or is flagged as
/// <see cref="TerrainDefinition.OutOfDate"/>, the surface is updated with the new
/// definition; otherwise it is regenerated from its current one.</para>
/// </summary>
public sealed class RebuildSurfaceCommand : EditorCommand
{
    public override string Name => "TERRAINBERECHNEN";
    public override string LocalName => "TERRAINBERECHNEN";
    public override string Description =>
        "Rebuilds a terrain surface from its sources and returns what the build used.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, "Gelände wählen:");
        if (surface is null)
            return;

        // Anything held for this insert is forgotten before rebuilding, so the report after the
        // commit asks for a fresh model rather than the old one.
        TerrainSurfaces.Forget(surface.Insert);

        using var t = s.StartTransaction("Terrain rebuild");

        // A refreshed definition that is a different instance counts as changed; reference
        // equality is the test, not a value comparison.
        var definition = TerrainBreaklines.Refresh(s.Document, surface.Definition);

        // A changed or stale definition is written back with the out-of-date flag cleared;
        // otherwise the surface is regenerated from its current definition.
        if (definition.OutOfDate || !ReferenceEquals(definition, surface.Definition))
            await TerrainSurfaces.UpdateAsync(s, t, surface.Insert,
                definition with { OutOfDate = false },
                "Terrain neu berechnen …");
        else
            await TerrainSurfaces.RegenerateAsync(s, t, surface.Insert,
                "Terrain neu berechnen …");

        // The commit comes before the report, so the statistics describe the rebuilt surface.
        t.Commit();

        if (TerrainPick.Model(s, surface, echoWarnings: true) is { } model)
            TerrainPick.Report(s, surface, model);
    }
}
