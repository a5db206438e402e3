using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

// The sheet plan of the options: what GeoSheet.cs's PlanSheet sizes, tried over the formats,
// orientations and scales the options leave open.
public static partial class GeoSheet
{
    /// <summary>
    /// Plans the sheet of the glebas asked (the included ones otherwise): the drawing with its
    /// surroundings, each gleba's table and the stamp, on the format and orientation asked — or,
    /// left automatic, the smallest format that takes the drawing — at the scale asked, or the
    /// finest of the list that fits. When nothing fits, the largest format at the coarsest scale is
    /// planned with <see cref="GeoSheetPlan.Overflow"/> set. The site blocks, the details and the
    /// label density are planned on the chosen sheet.
    /// </summary>
    public static GeoSheetPlan Plan(EditorSession s, GeoSheetOptions o)
    {
        Document d = s.Document;
        List<GeoGleba> glebas = SelectGlebas(GeoGlebas.All(d), o.Glebas, AreaOnly(d) || o.Area is not null);
        List<Vector3d> points = [.. glebas.SelectMany(static g => g.State.Vertices.Select(static v => v.Position))];
        Rect2d drawing;
        if (o.Area is { } area) drawing = area;
        else if (points.Count > 0)
        {
            var box = new Rect2d(points.Min(static p => p.X), points.Min(static p => p.Y), points.Max(static p => p.X), points.Max(static p => p.Y));
            // The surroundings are shown round the perimeter, as far as SurroundingsFactor of its larger side.
            double margin = Math.Max(box.Width, box.Height) * SurroundingsFactor;
            drawing = new Rect2d(box.MinX - margin, box.MinY - margin, box.MaxX + margin, box.MaxY + margin);
        }
        else throw new InvalidOperationException("O documento não tem glebas.");

        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        List<TableSpec> tables = [];
        if (o.Tables)
            foreach (GeoGleba g in glebas)
            {
                GeoTableModel model = (o.TableModel is { } id ? GeoTableModels.Find(id, g.State) : null) ?? GeoTableModels.Resolve(g.State);
                tables.Add(new TableSpec(g.State.Settings.Id, g.Name, GeoAnalyticTable.Dimension(s, g, model), model.MaxRows));
            }

        GeoStampModel? chosen = GeoPerimeter.Read(d)?.Settings.StampModel;
        GeoStampModel drawn = GeoStampModels.Resolve(chosen);
        GeoStampModel stamp = ResolveStamp(d, o.StampModel, drawn) ?? drawn;
        GeoBlockOptions blocks = o.Blocks ?? GeoSheetBlocks.Options(d);
        bool viewFit = !NoBlocksEnabled(blocks);

        IReadOnlyList<AbntSheet> formats = o.AutoFormat ? AutoFormats() : [ResolveSheet(o)];
        bool[] orientations = o.Landscape is { } landscape ? [landscape] : [true, false];
        List<int> scales = o.Scale > 0 ? [o.Scale] : [.. Scales.Order()];
        GeoSheetPlan? Try(AbntSheet format, bool landscape, int scale, bool overflow)
        {
            GeoStampModel model = GeoStamp.Sized(d, GeoStampModels.ForSheet(stamp, format.Name, chosen));
            return PlanSheet(format, landscape, scale, drawing, metersPerUnit, tables, model, viewFit, !landscape, overflow);
        }

        GeoSheetPlan? plan = null;
        foreach (AbntSheet format in formats)
        {
            foreach (int scale in scales)
            {
                foreach (bool l in orientations)
                    if ((plan = Try(format, l, scale, false)) is not null) break;
                if (plan is not null) break;
            }
            if (plan is not null) break;
        }
        if (plan is null)
        {
            AbntSheet largest = formats[^1];
            plan = Try(largest, orientations[0], scales[^1], true)!;
            plan = plan with
            {
                Overflow = true,
                Larger = LargerFormat(largest),
                Warnings = [.. plan.Warnings, $"folha {largest.Name} pequena para o desenho a 1:{ProjectScale.Format(scales[^1])}."],
            };
        }

        plan = plan with { Options = o, BlockOptions = blocks };
        var (sheetBlocks, sheets, notes) = GeoSheetBlocks.PlanSheetBlocks(s, plan, blocks, glebas);
        plan = plan with { Blocks = sheetBlocks, Sheets = Math.Max(plan.Sheets, sheets), Notes = notes };
        if (o.Details is { Count: > 0 } specs)
        {
            var (details, excluded) = GeoSheetDetails.Place(plan, specs, glebas, metersPerUnit);
            plan = plan with
            {
                Details = details,
                Warnings = excluded.Count == 0 ? plan.Warnings : [.. plan.Warnings, "sem espaço na folha para o detalhe " + JoinWithConjunction(excluded) + "."],
            };
        }
        return glebas.Count > 0 ? plan with { Density = GeoSheetDensities.Evaluate(s, glebas, plan.Scale) } : plan;
    }

    /// <summary>What the plan's stamp still lacks in the drawing's context, before the sheet is built.</summary>
    public static List<GeoStampMissing> StampMissing(Document document, GeoSheetPlan plan) =>
        GeoStamp.Missing(plan.SheetStamp, GeoStamp.Context(document, plan.Scale, 1, plan.Sheets));
}
