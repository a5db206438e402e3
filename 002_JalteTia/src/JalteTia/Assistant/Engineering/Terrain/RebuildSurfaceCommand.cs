using JalteTia.Core.CivilConstruction;
using JalteTia.Core.Civils;
using JalteTia.Core.CoordinateSystems;
using JalteTia.Core.Engineering;
using JalteTia.Core.Terrain;
using JalteTia.Core.BlockDefinitionHelpers;
using JalteTia.Core.CivilConstruction;
using JalteTia.Core.CivilConstructionHelpers;
using JalteTia.Core.Csf;
using JalteTia.Core.Databases.DxfGeometries;
using JalteTia.Core.Databases.DxfGeometryHelpers;
using JalteTia.Core.Databases.Sqlite;
using JalteTia.Core.Documents;
using JalteTia.Core.DumpEntityHelpers;
using JalteTia.Core.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Export;
using JalteTia.Core.Geometry;
using JalteTia.Core.Intersections;
using JalteTia.Core.IO;
using JalteTia.Core.ListHelpers;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Model.Queries;
using JalteTia.Core.Model.Transforms;
using JalteTia.Core.SelectionPaint;
using JalteTia.Core.StringHelpers;
using JalteTia.Core.Survey;
using JalteTia.Core.Survey.Roads.Packages;
using JalteTia.Core.Survey.Terrain;
using JalteTia.Core.Surveys.Roads;
using JalteTia.Core.Surveys.Roads.Packages;
using JalteTia.Core.Terrain;
using JalteTia.Core.TextHelpers;
using JalteTia.Core.Topology;
using JalteTia.Editor.Commands;
using JalteTia.Editor.CommandLine;
using JalteTia.Editor.Spatial;
using JalteTia.Editor;
using JalteTia.Rendering.Entities;
using static JalteTia.Core.SelectionPaint.SelectionPaintManager;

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

        if (TerrainPick.Model(s, surface, statistics: true) is { } model)
            TerrainPick.Report(s, surface, model);
    }
}
