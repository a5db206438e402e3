using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// What the plot PDF drew for one geo vertex: the path segments inside its symbol and inside its label.
/// </summary>
public sealed record GeoPlotVertex(string Name, SigefVertexType Type, int Page, int Symbol, int Label)
{
    /// <summary>The fewest segments inside the label for it to count as drawn.</summary>
    public const int MinLabel = 3;

    /// <summary>The symbol holds at least one segment and the label at least <see cref="MinLabel"/>.</summary>
    public bool Present => Symbol > 0 && Label >= MinLabel;
}

/// <summary>
/// Finds the geo vertices in the plot PDF by counting the path segments that lie inside
/// each vertex symbol and each vertex label on the page.
/// </summary>
public static class GeoPlotVertices
{
    private const double PointsPerMillimetre = 72.0 / 25.4;

    /// <summary>
    /// For each PDF page, matches the sheets of the same paper size and keeps the one with the most
    /// present vertices, then the most vertices; a vertex keeps its present result over a missing one.
    /// </summary>
    public static List<GeoPlotVertex> Check(Document d, string pdf)
    {
        List<Insert> geo = GeoGlebas.All(d).SelectMany(g => g.State.Vertices).Select(v => v.Insert).OfType<Insert>().Distinct().ToList();
        List<GeoSheetPage> pages = GeoSheet.Pages(d).OrderBy(p => p.Number).ToList();
        // Inserts are keyed by reference, so two equal-looking inserts stay separate.
        Dictionary<Insert, GeoPlotVertex> found = new(ReferenceEqualityComparer.Instance);

        using (PdfDocument document = PdfDocument.Open(pdf))
            for (int number = 1; number <= document.NumberOfPages; number++)
            {
                UglyToad.PdfPig.Content.Page page = document.GetPage(number);
                // Page sizes come in points; dividing by 72/25.4 gives millimetres, the unit of
                // layout paper sizes. An A4 page of 595 points gives 210 mm.
                double width = page.Width / PointsPerMillimetre, height = page.Height / PointsPerMillimetre;
                // Each subpath becomes its bounding box, and subpaths without one are dropped.
                // Vertex and label tests only compare these boxes, never the curves.
                List<PdfRectangle> segments = page.ExperimentalAccess.Paths.SelectMany(p => p)
                    .Select(p => p.GetBoundingRectangle()).OfType<PdfRectangle>().ToList();

                // The sheet this page fits best: most present vertices, then most vertices.
                List<(Insert Vertex, GeoPlotVertex Point)>? array = pages.Where(p => Matches(p.Layout, width, height))
                    .Select(p => PlotVertices(p.Layout, geo, segments, number))
                    .OrderByDescending(l => l.Count(v => v.Point.Present)).ThenByDescending(l => l.Count)
                    .FirstOrDefault();
                // A page that matches no sheet gives null here and adds nothing.
                foreach ((Insert vertex, GeoPlotVertex symbol) in array ?? new())
                    if (!found.TryGetValue(vertex, out GeoPlotVertex? kept) || symbol.Present && !kept.Present)
                        found[vertex] = symbol;
            }

        // The result follows the order of the glebas' vertices, not page order. Vertices found on
        // no sheet are left out rather than reported as missing.
        return geo.Where(found.ContainsKey).Select(v => found[v]).ToList();
    }

    /// <summary>Which of our vertices live in this sheet's plot viewports, with what they drew there.</summary>
    private static List<(Insert Vertex, GeoPlotVertex Point)> PlotVertices(Layout layout, List<Insert> geo,
        List<PdfRectangle> segments, int page)
    {
        List<(Insert, GeoPlotVertex)> found = new();

        foreach (PaperViewport viewport in layout.Block.Entities.OfType<PaperViewport>().Where(v => v.GetAppData(StringTable.BoP()) is not null))
        {
            Rect2d box = viewport.Bounds;

            foreach (Insert insert in geo.Where(i => !viewport.FrozenLayers.Contains(i.Layer)))
            {
                Vector3d paper = viewport.ModelToPaper(insert.InsertPoint);
                // Only vertices whose paper position falls inside the viewport bounds count, so a
                // vertex outside every viewport never reaches the result.
                if (paper.X < box.MinX || paper.X > box.MaxX || paper.Y < box.MinY || paper.Y > box.MaxY) continue;

                // The symbol radius is scaled from model to paper millimetres, plus 0.2 mm of
                // slack. For example, radius 1, block scale 2 and viewport scale 0.5 give 1.2 mm.
                double radius = PointLabels.SymbolRadius(insert) * Math.Abs(insert.Scale.X) * viewport.Scale + 0.2;
                // A segment counts only if its whole box lies inside the square around the symbol.
                // A line crossing the symbol adds nothing.
                int symbol = segments.Count(s => s.Left >= (paper.X - radius) * PointsPerMillimetre && s.Right <= (paper.X + radius) * PointsPerMillimetre
                    && s.Bottom >= (paper.Y - radius) * PointsPerMillimetre && s.Top <= (paper.Y + radius) * PointsPerMillimetre);

                int labeled = 0;
                // Hidden or empty labels leave the count at 0, so the vertex can never be present.
                if (insert.Attributes.FirstOrDefault(a => a.Tag == StringTable.Fu() && !a.IsHidden) is { Value.Length: > 0 } label)
                {
                    Vector3d anchor = viewport.ModelToPaper(label.InsertPoint);
                    // The label box is estimated as 0.8 × height per character wide and one height
                    // tall. Text such as "P12" at height 2.5 gives a box 6 wide and 2.5 high in
                    // model units.
                    Vector3d end = viewport.ModelToPaper(label.InsertPoint + new Vector3d(label.Value.Length * label.Height * 0.8, label.Height, 0.0));
                    // Min and Max keep the box ordered when the viewport mapping mirrors an axis,
                    // and 0.3 mm of margin is added on every side.
                    labeled = segments.Count(s =>
                        s.Left >= (Math.Min(anchor.X, end.X) - 0.3) * PointsPerMillimetre && s.Right <= (Math.Max(anchor.X, end.X) + 0.3) * PointsPerMillimetre
                        && s.Bottom >= (Math.Min(anchor.Y, end.Y) - 0.3) * PointsPerMillimetre && s.Top <= (Math.Max(anchor.Y, end.Y) + 0.3) * PointsPerMillimetre);
                }

                found.Add((insert, Point(insert, page, symbol, labeled)));
            }
        }

        return found;
    }

    private static GeoPlotVertex Point(Insert insert, int page, int symbol, int label)
    {
        SurveyPoint? vertex = SurveyPoint.Parse(insert.GetAppData(StringTable.Blx()));
        // The name falls back from the parsed survey point to the label text, then to the handle.
        return new GeoPlotVertex(vertex?.Name
            ?? insert.Attributes.FirstOrDefault(a => a.Tag == StringTable.Fu())?.Value
            ?? insert.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
            vertex?.VertexType ?? default, page, symbol, label);
    }

    /// <summary>Whether any stroked or filled path in the PDF has a colour that is not a shade of grey.</summary>
    public static bool HasColor(string pdf)
    {
        using PdfDocument document = PdfDocument.Open(pdf);
        for (int number = 1; number <= document.NumberOfPages; number++)
            foreach (PdfPath path in document.GetPage(number).ExperimentalAccess.Paths)
            foreach (IColor? color in new[] { path.IsStroked ? path.StrokeColor : null, path.IsFilled ? path.FillColor : null })
                if (color?.ToRGBValues() is (double red, double green, double blue) && color is not null && Math.Max(Math.Abs(red - green), Math.Max(Math.Abs(green - blue), Math.Abs(red - blue))) > 0.2)
                    return true;
        return false;
    }

    /// <summary>
    /// Sizes match within 1.5 mm in either orientation, so a landscape page still matches a
    /// portrait sheet.
    /// </summary>
    private static bool Matches(Layout layout, double width, double height) =>
        Math.Abs(layout.Page.PaperWidth - width) < 1.5 && Math.Abs(layout.Page.PaperHeight - height) < 1.5
        || Math.Abs(layout.Page.PaperWidth - height) < 1.5 && Math.Abs(layout.Page.PaperHeight - width) < 1.5;
}
