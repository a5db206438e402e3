using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

// The helper classes of the sheet planner (GeoSheet.cs).
public static partial class GeoSheet
{
    /// <summary>The planner's lambdas, held once.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        public string FormatLabel(int scale) => scale.ToString(CultureInfo.InvariantCulture);
        public string GetStampModelName(GeoStampModel model) => model.Name;

        /// <summary>The most rows a table takes in one part: all of them, or its own limit.</summary>
        public int GetTemplateRowLimit(TableSpec t) => t.MaxRows > 0 ? Math.Min(t.MaxRows, t.Size.Rows) : t.Size.Rows;
        public int GetTemplateRowCount(TableSpec t) => GetTemplateRowLimit(t);

        public string GetSpecNeedId(PartPlacement p) => p.Need.Id;
        public double GetSpecWidth(PartPlacement p) => p.Width;
        public double GetSpecHeight(PartPlacement p) => p.Height;

        /// <summary>Each part of a packed row with the row it sits in.</summary>
        public IEnumerable<(string Id, object Row)> BuildLabelPairs((double Height, List<(PartPlacement Option, double X)> Blocks) row) =>
            row.Blocks.Select(b => (b.Option.Need.Id, (object)row.Blocks));
        public string GetGroupTotal((string Id, object Row) pair) => pair.Id;

        /// <summary>The parts of one table are kept together in one row.</summary>
        public bool GetPlacedGroupKey(IGrouping<string, (string Id, object Row)> group) => group.Count() == 1;
    }

    /// <summary>The formats at least as wide (in landscape) as the narrowest one offered.</summary>
    private sealed class FormatContext
    {
        public double MinWidth;
        public bool IsWideEnough(AbntSheet sheet) => sheet.Size(true).Item1 >= MinWidth - 1e-6;
    }

    /// <summary>Where the drawing may go on the sheet and how big (mm) it comes out.</summary>
    private struct SheetBounds
    {
        public Rect2d ViewBounds;
        public double ViewScaleX, ViewScaleY;
    }

    /// <summary>The drawing's rectangle beside the packed tables, as <see cref="ComputeSheetRect(PlanResult, Rect2d, double, double)"/> places it.</summary>
    private static Rect2d ComputeSheetRect(PlanResult plan, ref SheetBounds bounds) =>
        ComputeSheetRect(plan, bounds.ViewBounds, bounds.ViewScaleX, bounds.ViewScaleY);

    /// <summary>The frame the tables are packed into.</summary>
    private sealed class PackingState
    {
        public Rect2d Frame;

        /// <summary>The rows a table's parts take when it spills onto extra sheets.</summary>
        public int RowsFor(TableSpec t) => t.MaxRows > 0 ? t.MaxRows : MinRows;
    }

    /// <summary>Stacks packed rows down from <see cref="Top"/>, each part at its own X.</summary>
    private sealed class RowPlacement
    {
        public double Top;

        public IEnumerable<GeoSheetTable> StackTables((double Height, List<(PartPlacement Option, double X)> Blocks) row)
        {
            var top = Top;
            Top -= row.Height + GapMm;
            return row.Blocks.Select(b => BuildTable(b.Option, 1, new Rect2d(b.X, top - b.Option.Height, b.X + b.Option.Width, top))).ToList();
        }
    }

    /// <summary>Cuts one table into parts of at most <see cref="RowsPerPart"/> rows.</summary>
    private sealed class PartLayoutFactory
    {
        public TableSpec Spec = null!;
        public int RowsPerPart;
        public List<GeoAnalyticTable.Part> Parts = [];

        public PartPlacement CreatePartLayout(GeoAnalyticTable.Part part) =>
            new(Spec, part, Parts.Count, part.Count, Spec.Size.Width, Spec.Size.Height(part.Count), Spec.Size.Title);
    }
}
