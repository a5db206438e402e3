using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Editor.Lots;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The annex sheets' flow: items stacked down a column, the page numbers a key lands on,
/// and the sides that front a street.</summary>
public static partial class ReurbPlans
{
    /// <summary>The annex pages (numbered from <paramref name="firstAnnex"/>) that hold <paramref name="key"/>.</summary>
    private static string LabelFor(List<List<DrawItem>> parts, int firstAnnex, string key)
        => new LayoutState { Groups = parts, Offset = firstAnnex }.LabelFor(key);

    /// <summary>Stacks an item under the last one, starting a new sheet when it would run past the bottom.</summary>
    private static void AddItem(List<List<DrawItem>> rows, ref List<DrawItem> row, ref float cursorY, SKRect bounds,
        string key, float width, float height, Action<SKCanvas, SKRect> draw)
    {
        var flow = new FlowLayout { Rows = rows, CurrentRow = row, CursorY = cursorY, Bounds = bounds };
        flow.AddItem(key, width, height, draw);
        row = flow.CurrentRow;
        cursorY = flow.CursorY;
    }

    /// <summary>A side on a street whose edge the outline has.</summary>
    private static bool IsStreetWithEdge(UrbanSideInfo side, IReadOnlyList<LotEdge> edges)
        => new EdgeContext { Edges = edges }.IsStreetWithEdge(side);

    /// <summary>The detail plan of a tile in its item's rectangle.</summary>
    private static void DrawSymbol(SKCanvas canvas, SKRect rect, UrbanScene scene, PageTile detail)
        => new FlowLayout { Scene = scene, Symbol = detail }.DrawSymbol(canvas, rect);
}

public static partial class ReurbPlans
{
    /// <summary>The course measures along the edges one plan tile shows.</summary>
    private sealed class EdgeDimensioner
    {
        public SKCanvas Canvas = null!;
        public UrbanScene Scene = null!;
        public LotOutline Outline = null!;
        public List<int> EdgeIndexes = [];
        public PlanTransform Frame = null!;
        public List<SKRect> ExcludedAreas = [];
        public bool ShowDimensions;

        /// <summary>The two vertices of edge <paramref name="id"/>.</summary>
        internal IEnumerable<int> EdgeEnds(int id) => [id, (id + 1) % Outline.Count];

        internal void DrawEdges()
        {
            var courses = Scene.Memorial.Courses;
            foreach (var id in EdgeIndexes)
            {
                if (id < 0 || id >= Outline.Count) continue;
                string measure;
                if (id < courses.Count)
                {
                    var course = courses[id];
                    measure = course.IsArc
                        ? Localization.StringTable.Cfr() + ReurbMemorial.Meters(course.Radius) + Localization.StringTable.CfS() + ReurbMemorial.Meters(course.Development)
                        : ReurbMemorial.Meters(course.Distance) + Localization.StringTable.kA();
                }
                else measure = ReurbMemorial.Meters(Outline.Edge(id).Length * Scene.MetersPerUnit) + Localization.StringTable.kA();
                DrawEdgeLabel(Canvas, Outline.Edge(id), Outline, Frame, measure, ExcludedAreas);
            }
        }
    }

    /// <summary>The memorial's tables as titled blocks of one width.</summary>
    private sealed class MemorialTableBuilder
    {
        /// <summary>The tables' width.</summary>
        public float FirstColumnWidth;

        /// <summary>The height of a row.</summary>
        public float SecondColumnWidth;

        public ReurbMemorialData Memorial = null!;
        public List<DrawBlock> Entries = [];

        /// <summary>A course as its table row: vertex, E, N, azimuth, length (radius and development on an arc), neighbour.</summary>
        internal IReadOnlyList<string> CourseRow(ReurbCourse course)
        {
            var from = Memorial.Vertices[course.From];
            return
            [
                from.Name, ReurbMemorial.Coord(from.Easting), ReurbMemorial.Coord(from.Northing), ReurbMemorial.Azimuth(course.Azimuth),
                course.IsArc
                    ? ReurbMemorial.Meters(course.Development) + Localization.StringTable.GetString16960() + ReurbMemorial.Meters(course.Radius) + Localization.StringTable.GetString922()
                    : ReurbMemorial.Meters(course.Distance),
                course.Neighbor,
            ];
        }

        internal void AddTableBlock(string title, IReadOnlyList<string> headers, float[] widths, IReadOnlyList<IReadOnlyList<string>> rows)
        {
            var width = FirstColumnWidth;
            var row = SecondColumnWidth;
            var height = TableHeight(headers, widths, rows, width, row, CellTextPt);
            Entries.Add(CreateTextBlock(title, height, (c, r) => DrawTable(c, r, headers, widths, rows, CellTextPt, row)));
        }
    }

    /// <summary>The legend's measuring paint and width.</summary>
    private sealed class LegendMeasure
    {
        public float MaxWidth;
        public SKPaint? Paint;
    }

    /// <summary>Whether a legend title fits its cell when the legend has <see cref="ColumnCount"/> columns.</summary>
    private sealed class ColumnFitTest
    {
        public LegendMeasure Fit = null!;
        public int ColumnCount;

        // The label starts 10 mm into the cell and keeps 1 mm clear at its end.
        internal bool FitsColumn(string title) => Fit.Paint!.MeasureText(title) + Mm(11) <= Fit.MaxWidth / ColumnCount;
    }

    /// <summary>The legend swatch of one part: its fill and hatch.</summary>
    private sealed class LegendPartAction
    {
        public int PartIndex;

        internal void DrawPartSwatch(SKCanvas canvas, SKRect rect)
        {
            var (fill, hatch, angle) = PartTone(PartIndex);
            using var path = new SKPath();
            path.AddRect(rect);
            Hatch(canvas, path, fill, hatch, Mm(0.8f), angle, Thin);
            StrokePath(canvas, path, SKColors.Black, Thin);
        }
    }
}
