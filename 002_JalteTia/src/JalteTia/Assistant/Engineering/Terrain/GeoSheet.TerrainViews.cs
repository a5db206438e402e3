using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheet
{
    /// <summary>
    /// Lays one tile of a terrain view (profile or sections) on a sheet of its own, after the delivery's pages:
    /// the sheet given is reused (emptied) or a new one is made; it gets the delivery's frame, a locked viewport
    /// onto the tile (the whole view when there is no tile) at the view's sheet scale, and the stamp titled for
    /// the view. The frame carries the view record (the view's hex, the sheet number and the tile's order) that
    /// <see cref="Terrain.TerrainSheet.ViewPages"/> reads back.
    /// </summary>
    internal static Layout A(EditorSession s, Transaction tr, Layout? layout, Insert insert, string title, string hex,
        int number, int last, int scale, Rect2d? tile, int order)
    {
        var d = s.Document;
        var (_, _, frame, model, area) = ReadSheetSetup(d);
        if (layout is null)
        {
            string name = title + "_" + number;
            layout = LayoutEdits.Create(tr, d, d.FindLayout(name) is not null ? LayoutEdits.CopyName(d, name) : name);
        }
        else if (layout.Block.Entities.ToList() is { Count: > 0 } old)
            tr.Erase(old, layout.Block);
        var block = layout.Block;
        var style = GeoTextStyles.Style(d, tr, GeoTextKind.Quadro);
        var layer = EnsureLayer(d, tr, StringTable.aAJ(), 7, true);

        var border = new Polyline(layer) { IsClosed = true, LineWeight = new LineWeight(50) };
        foreach (var (x, y) in new[] { (frame.MinX, frame.MinY), (frame.MaxX, frame.MinY), (frame.MaxX, frame.MaxY), (frame.MinX, frame.MaxY) })
            border.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
        border.SetAppData(StringTable.BPq(), new JsonObject
        {
            [StringTable.BPR()] = hex,
            [StringTable.aCm()] = number,
            [StringTable.GetString1047()] = order,
        }.ToJsonString());
        tr.Add(border, block);

        // The viewport fills the sheet's useful area and looks at the tile, or at the whole view block.
        var region = tile ?? Rect2d.FromBox(d.ComputeExtents([insert]));
        var viewport = new PaperViewport(layer, new Vector3d((area.MinX + area.MaxX) / 2, (area.MinY + area.MaxY) / 2, 0), area.MaxX - area.MinX, area.MaxY - area.MinY)
        {
            Id = layout.NextViewportId(),
            Scale = 1000 * PaperUnits.MetersPerUnit(d) / Math.Max(scale, 1),
            ModelCenter = new Vector3d((region.MinX + region.MaxX) / 2, (region.MinY + region.MaxY) / 2, 0),
            DisplayLocked = true,
        };
        tr.Add(viewport, block);

        PlaceSheetStamp(s, tr, block, layer, style, model, frame, number, last, number - 1, GeoGlebas.All(d), GeoSheetBlocks.Options(d), title);
        return layout;
    }
}
