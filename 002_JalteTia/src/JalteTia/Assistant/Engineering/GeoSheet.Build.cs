using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using Localization;

namespace JalteTia.Assistant.Engineering;

// The sheets written from a plan: the layouts, their frames and records, the stamps, the view onto
// the drawing, and then the tables, the site blocks and the details the plan holds.
public static partial class GeoSheet
{
    /// <summary>The layer of the sheet viewports (not plotted).</summary>
    private const string ViewportLayer = "UMB-GEO-PRANCHA-VIEWPORT";

    /// <summary>
    /// Writes the plan into the drawing: one layout per sheet (the sheet layouts already there are
    /// reused in their order, those past the last sheet deleted), each with its page setup, its
    /// frame carrying the sheet's record and its stamp, the first with the viewport onto the
    /// drawing; then the tables, the site blocks and the details. Positions moved by hand are kept
    /// unless <paramref name="rearrange"/>.
    /// </summary>
    public static GeoSheetResult Build(EditorSession s, Transaction tr, GeoSheetPlan plan, bool rearrange)
    {
        Document d = s.Document;
        List<GeoSheetPage> pages = Pages(d);
        int previous = Chosen(d)?.Scale ?? 0;
        Dictionary<(int Page, string Key), Vector3d> manual = rearrange ? [] : CollectManualPositions(d, pages);
        List<GeoGleba> glebas = SelectGlebas(GeoGlebas.All(d), plan.Options.Glebas, AreaOnly(d) || plan.Options.Area is not null);
        Layer frameLayer = EnsureLayer(d, tr, StringTable.aAJ(), 7, true);
        Layer viewportLayer = EnsureLayer(d, tr, ViewportLayer, 7, false);
        TextStyle style = GeoTextStyles.Style(d, tr, GeoTextKind.Quadro);
        var (width, height) = plan.Format.Size(plan.Landscape);
        var layouts = new List<Layout>();
        var records = new List<JsonObject>();
        PaperViewport? main = null;
        for (int n = 1; n <= plan.Sheets; n++)
        {
            Layout layout;
            if (n <= pages.Count)
            {
                layout = pages[n - 1].Layout;
                RemoveSheetExtras(tr, layout);
                if (StampOf(layout) is { } old) tr.Erase([old], layout.Block);
            }
            else layout = LayoutEdits.Create(tr, d, NextLayoutName(d, n));
            PageSetup before = layout.Page, setup = CreatePageSetup(plan.Format, plan.Landscape, plan.Options.Monochrome);
            layout.Page = setup;
            tr.Record(() => layout.Page = before, () => layout.Page = setup, false);
            ApplyLayoutLimits(tr, layout, new Vector3d(width, height, 0));
            ResetPaperSpaceLineTypeScale(tr, layout);
            layouts.Add(layout);
            JsonObject record = PlanToJson(plan, n, null);
            record[RecordPage] = n;
            records.Add(record);
            if (n == 1)
            {
                Rect2d view = plan.Viewport;
                main = new PaperViewport(viewportLayer, new Vector3d((view.MinX + view.MaxX) / 2, (view.MinY + view.MaxY) / 2, 0), view.Width, view.Height)
                {
                    Id = layout.NextViewportId(),
                    Scale = plan.PaperPerUnit,
                    ModelCenter = plan.ModelCenter,
                    DisplayLocked = true,
                };
                main.FrozenLayers.AddRange(CollectLayers(d, plan.Scale));
                TagEntity(main, tr, layout.Block);
            }
            // The stamp takes the scale, this sheet's number and the count of sheets; the sheets
            // after the first are the tables' own.
            PlaceSheetStamp(s, tr, layout.Block, frameLayer, style, plan.SheetStamp, plan.Frame, plan.Scale, n, plan.Sheets, glebas,
                plan.BlockOptions, n == 1 ? null : DrawingTables);
            if (plan.Options.GridReference)
                DrawGridReference(s, tr, layout.Block, frameLayer, style, GeoSheetSchemes.Grid(plan.Format.Name, width, height, plan.Frame));
        }
        foreach (GeoSheetPage extra in pages.Skip(plan.Sheets))
            LayoutEdits.Delete(tr, d, extra.Layout);

        if (plan.Tables.Count > 0) PlaceTables(s, tr, plan, layouts, pages, manual, records);
        GeoSheetBlocks.WriteSheetBlocks(s, tr, plan, layouts, manual, records, glebas);
        if (main is not null) GeoSheetDetails.Draw(s, tr, plan, layouts[0], main, frameLayer, viewportLayer);

        // The frames go in last, when the records hold everything the tables and blocks wrote.
        for (int i = 0; i < layouts.Count; i++)
        {
            Polyline frame = BuildFrameOutline(frameLayer, plan.Frame, 50);
            frame.SetAppData(RecordKey, records[i].ToJsonString());
            TagEntity(frame, tr, layouts[i].Block);
        }
        return new GeoSheetResult([.. layouts.Select(static l => l.Name)], plan, previous);
    }
}
