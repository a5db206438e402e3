/*
 * Picks a terrain surface, loads its model with warnings echoed and prints the standard report.
 * Two notes may follow, taken from the definition: one when it is flagged out of date, and one
 * giving the number of edits when there are any. A null pick or a null model ends the command
 * before any report is printed.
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

        var model = TerrainPick.Model(s, surface, echoWarnings: true);
        if (model is null)
            return;

        TerrainPick.Report(s, surface, model);

        // The two checks are independent, so both notes can appear together.
        if (surface.Definition.OutOfDate)
            s.WriteLine("Das Gelände ist nicht mehr aktuell — zur Ansicht TERRAINBERECHNEN aufrufen.");
        if (surface.Definition.Edits.Count > 0)
            s.WriteLine($"{surface.Definition.Edits.Count} Geländebearbeitung(en) wirken noch nicht im Oberflächenmodell.");
    }
}
