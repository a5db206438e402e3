/*
 * Asks for a terrain surface, checks that it has drainage routes, asks for an insertion point,
 * then draws the route table inside one committed transaction and reports the route count.
 */
using System.Threading.Tasks;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Draws a table of the drainage routes of a picked terrain surface into model space at a picked point.
/// </summary>
public sealed class DrainageTableCommand : EditorCommand
{
    public override string Name => Localization.StringTable.DrainTableName();
    public override string LocalName => Localization.StringTable.DrainTableLocalName();
    public override string Description => Localization.StringTable.DrainTableDescription();
    public override async Task RunAsync(EditorSession s)
    {
        var surface = await DrainagePick.SurfaceAsync(s);
        if (surface == null) return;
        // A surface with no routes prints a message and stops before the point prompt, so an empty
        // table is never drawn.
        if (TerrainDrainage.Routes(s.Document, surface.Name).Count == 0) { s.WriteLine(Localization.StringTable.CachedString16392()); return; }
        var pick = await s.GetPointAsync(new PointPrompt { Message = Localization.StringTable.CachedString16393() });
        if (!pick.IsOk) return;
        using var tx = s.StartTransaction(Localization.StringTable.CachedString16394());
        // Z is forced to zero, so a pick at (10, 5, 3) places the table at (10, 5, 0).
        TerrainDrainage.DrawTable(s, tx, surface.Name, pick.Point with { Z = 0 });
        // If DrawTable throws, this commit is never reached.
        tx.Commit();
        // The route count is queried again here rather than reused from the earlier check.
        s.WriteLine(Localization.StringTable.CachedString16395() + surface.Name + Localization.StringTable.RouteCountSeparator() + TerrainDrainage.Routes(s.Document, surface.Name).Count + Localization.StringTable.CachedString16396());
    }
}
