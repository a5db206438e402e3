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
/// <b>TERRAINSTATISTIK</b> — a first look at a terrain surface.
/// </summary>
public sealed class SurfaceStatisticsCommand : EditorCommand
{
    public override string Name => "TERRAINSTATISTIK";
    public override string LocalName => "TERRAINSTATISTIK";
    public override string Description =>
        "Shows the elevation range, slope and aspect of a terrain surface.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, "Gelände wählen:");
        if (surface is null)
            return;

        // The model is requested with statistics, which the report needs for its range, slope and
        // aspect figures.
        var model = TerrainPick.Model(s, surface, statistics: true);
        if (model is null)
            return;

        // The report is printed before the warnings, so the figures appear even when they describe
        // a stale surface.
        TerrainPick.Report(s, surface, model);

        // A stale surface still shows its last statistics; the warning names TERRAINBERECHNEN as
        // the way to bring them up to date.
        if (surface.Definition.OutOfDate)
            s.WriteLine("Das Gelände ist nicht mehr aktuell — zur Ansicht TERRAINBERECHNEN aufrufen.");
        // Each pending edit counts once; with zero edits no line is written.
        if (surface.Definition.Edits.Count > 0)
            s.WriteLine($"{surface.Definition.Edits.Count} Geländebearbeitung(en) wirken noch nicht im Oberflächenmodell.");
    }
}
