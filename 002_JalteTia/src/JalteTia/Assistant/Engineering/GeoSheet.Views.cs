using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using Localization;

namespace JalteTia.Assistant.Engineering;

// The sheets of the terrain profile views, numbered after the delivery's own pages.
public static partial class GeoSheet
{
    /// <summary>
    /// The sheet of one tile of a profile view (the whole view when <paramref name="tile"/> is
    /// null): the delivery's format, frame and stamp, a border carrying the view record (its
    /// <paramref name="scale"/> key, the sheet number and the tile's <paramref name="order"/>) and a
    /// viewport onto the tile at the view's <paramref name="sheetScale"/>, titled
    /// <paramref name="title"/> and numbered <paramref name="number"/> of <paramref name="last"/>.
    /// A layout given is cleared and reused; otherwise one is created.
    /// </summary>
    public static Layout A(EditorSession s, Transaction tr, Layout? layout, Insert insert, string title, string scale, int number, int last,
        int sheetScale, Rect2d? tile, int order)
    {
        Document d = s.Document;
        var (sheet, landscape, frame, model, area) = ReadSheetSetup(d);
        if (layout is null) layout = LayoutEdits.Create(tr, d, NextLayoutName(d, number));
        else if (layout.Block.Entities.Count > 0) tr.Erase([.. layout.Block.Entities], layout.Block);
        Layout page = layout;
        PageSetup before = page.Page, setup = CreatePageSetup(sheet, landscape, false);
        page.Page = setup;
        tr.Record(() => page.Page = before, () => page.Page = setup, false);
        var (width, height) = sheet.Size(landscape);
        ApplyLayoutLimits(tr, page, new Vector3d(width, height, 0));
        ResetPaperSpaceLineTypeScale(tr, page);

        Layer frameLayer = EnsureLayer(d, tr, StringTable.aAJ(), 7, true);
        Polyline border = BuildFrameOutline(frameLayer, frame, 50);
        border.SetAppData(StringTable.BPq(), new JsonObject
        {
            [StringTable.BPR()] = scale,
            [StringTable.aCm()] = number,
            [StringTable.GetString1047()] = order,
        }.ToJsonString());
        tr.Add(border, page.Block);

        BoundingBox3d extents = d.ComputeExtents([insert], new GeometryContext(d, s.TextMeasurer));
        Rect2d region = tile ?? new Rect2d(extents.Min.X, extents.Min.Y, extents.Max.X, extents.Max.Y);
        var view = new PaperViewport(EnsureLayer(d, tr, ViewportLayer, 7, false),
            new Vector3d((area.MinX + area.MaxX) / 2, (area.MinY + area.MaxY) / 2, 0), area.Width, area.Height)
        {
            Id = page.NextViewportId(),
            Scale = 1000 * PaperUnits.MetersPerUnit(d) / sheetScale,
            ModelCenter = new Vector3d((region.MinX + region.MaxX) / 2, (region.MinY + region.MaxY) / 2, 0),
            DisplayLocked = true,
        };
        tr.Add(view, page.Block);

        List<GeoGleba> glebas = SelectGlebas(GeoGlebas.All(d), Current(d)?.Glebas, AreaOnly(d));
        PlaceSheetStamp(s, tr, page.Block, frameLayer, GeoTextStyles.Style(d, tr, GeoTextKind.Quadro), model, frame, sheetScale, number, last,
            glebas, GeoSheetBlocks.Options(d), title);
        return page;
    }
}
