/*
 * Turns an SVG-like XML document into drawable data. Parse reads the root's canvas attribute as
 * four numbers, defaulting to 0 0 100 100, and hands the tree to Collect, which walks child
 * elements in document order. Collect copies the presentation attributes named in the style table
 * into a scope dictionary for each child, so a group's values pass down to its descendants but
 * never to its siblings. Groups recurse, and every other element goes to IllustrationItem.From,
 * which builds either a text line or, through Shape, a geometry with a brush and a pen. From drops
 * any element it cannot shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App;

namespace JalteTia.App.Controls;

/// <summary>
/// A parsed illustration: its canvas rectangle and its marks (strokes, fills
/// and text lines) in document order.
/// </summary>
public sealed class IllustrationDrawing
{
    public double X { get; private init; }
    public double Y { get; private init; }
    public double Width { get; private init; }
    public double Height { get; private init; }
    public IReadOnlyList<IllustrationItem> Items { get; private init; } = [];

    /// <summary>Parse an illustration document into its canvas and marks.</summary>
    public static IllustrationDrawing Parse(XDocument doc)
    {
        var root = doc.Root!;
        // Spaces and commas both separate numbers, so "0, 0, 200 120" gives [0, 0, 200, 120]. The
        // invariant culture keeps the decimal point from depending on the locale.
        var canvas = ((string?) root.Attribute("canvas") ?? "0 0 100 100")
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        var items = new List<IllustrationItem>();
        Collect(root, new Dictionary<string, string>(), items);
        return new IllustrationDrawing
        {
            X = canvas[0], Y = canvas[1], Width = canvas[2], Height = canvas[3],
            Items = items
        };
    }

    /// <summary>
    /// Only these attribute names are inherited, and nothing else on a group reaches its children.
    /// </summary>
    private static readonly string[] style =
        ["fill", "fill-opacity", "stroke", "stroke-width", "font-size", "font-weight", "text-anchor", "opacity", "stroke-dasharray"];

    /// <summary>
    /// Walk the tree, inheriting the presentation attributes through groups.
    /// </summary>
    private static void Collect(XElement element, Dictionary<string, string> inherited, List<IllustrationItem> into)
    {
        foreach (var child in element.Elements())
        {
            // Each child gets its own copy, so its overrides stay inside its own subtree and the
            // next sibling starts again from the parent's values.
            var scope = new Dictionary<string, string>(inherited);
            foreach (var name in style)
            {
                var value = (string?) child.Attribute(name);
                if (value is not null) scope[name] = value;
            }

            // A group adds no item of its own; its attributes reach the output only through its
            // descendants.
            if (child.Name.LocalName == "g")
                Collect(child, scope, into);
            else if (IllustrationItem.From(child, scope) is { } item)
                into.Add(item);
        }
    }
}

/// <summary>
/// One mark: a vector shape with its fill and stroke, or a text line, each
/// with its opacity.
/// </summary>
public sealed class IllustrationItem
{
    public Geometry? Geometry { get; private init; }
    public IBrush? Fill { get; private init; }
    public IPen? Stroke { get; private init; }
    public double Opacity { get; private init; } = 1;

    public string? Text { get; private init; }
    /// <summary>The text line's anchor point.</summary>
    public double X { get; private init; }
    public double Y { get; private init; }
    public double FontSize { get; private init; } = 11;
    public bool Bold { get; private init; }
    public string? Anchor { get; private init; }

    /// <summary>
    /// A missing or unparsable attribute reads as 0, so a rect without a width gets zero width.
    /// </summary>
    private static double Number(XElement e, string name) =>
        double.TryParse((string?) e.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static double Number(Dictionary<string, string> scope, string name, double fallback) =>
        scope.TryGetValue(name, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    private static IBrush? Paint(Dictionary<string, string> scope, string name, double opacity)
    {
        // An absent value, "none" or a string that Color.TryParse rejects all give no brush, so
        // the shape is drawn without that fill or stroke.
        if (!scope.TryGetValue(name, out var v) || v == "none" || !Color.TryParse(v, out var color)) return null;
        return new SolidColorBrush(color, opacity);
    }

    internal static IllustrationItem? From(XElement e, Dictionary<string, string> scope)
    {
        // This opacity applies to the whole item. fill-opacity is separate and tints only the fill
        // brush.
        var opacity = Number(scope, "opacity", 1);

        // Text takes e.Value, which joins all descendant text. Its fill defaults to black, whereas
        // shapes get no fill by default.
        if (e.Name.LocalName == "text")
            return new IllustrationItem
            {
                Text = e.Value, X = Number(e, "x"), Y = Number(e, "y"),
                Fill = Paint(scope, "fill", 1) ?? Brushes.Black, Opacity = opacity,
                FontSize = Number(scope, "font-size", 11),
                Bold = scope.TryGetValue("font-weight", out var w) && w is "bold" or "600" or "700",
                Anchor = scope.GetValueOrDefault("text-anchor")
            };

        var geometry = Shape(e);
        // Unknown element names give no geometry, and Collect then skips them.
        if (geometry is null) return null;

        IPen? stroke = null;
        if (Paint(scope, "stroke", 1) is { } strokeColor)
        {
            // The dash lengths here are absolute. A dasharray of "none" means a solid line.
            var dash = scope.TryGetValue("stroke-dasharray", out var d) && d != "none"
                ? d.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray()
                : null;
            var width = Number(scope, "stroke-width", 1);
            // DashStyle measures dashes in multiples of the pen thickness, so each length is
            // divided by the width: "6 3" with a width of 3 becomes 2 and 1.
            stroke = new Pen(strokeColor, width,
                dashStyle: dash is null ? null : new DashStyle(dash.Select(v => v / width), 0),
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        }

        return new IllustrationItem
        {
            Geometry = geometry,
            Fill = Paint(scope, "fill", Number(scope, "fill-opacity", 1)),
            Stroke = stroke,
            Opacity = opacity
        };
    }

    /// <summary>One element's geometry, in its own coordinates.</summary>
    private static Geometry? Shape(XElement e)
    {
        switch (e.Name.LocalName)
        {
            case "path":
                return StreamGeometry.Parse((string?) e.Attribute("d") ?? "");
            case "line":
                return new LineGeometry(new Point(Number(e, "x1"), Number(e, "y1")), new Point(Number(e, "x2"), Number(e, "y2")));
            case "circle":
                // For cx=10, cy=5 and r=4 the bounding rect is (6, 1, 8, 8).
                return new EllipseGeometry(new Rect(Number(e, "cx") - Number(e, "r"), Number(e, "cy") - Number(e, "r"), 2 * Number(e, "r"), 2 * Number(e, "r")));
            case "ellipse":
                return new EllipseGeometry(new Rect(Number(e, "cx") - Number(e, "rx"), Number(e, "cy") - Number(e, "ry"), 2 * Number(e, "rx"), 2 * Number(e, "ry")));
            case "rect":
                return new RectangleGeometry(new Rect(Number(e, "x"), Number(e, "y"), Number(e, "width"), Number(e, "height")));
            case "polyline" or "polygon":
                var v = ((string?) e.Attribute("points") ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                var g = new StreamGeometry();
                using (var b = g.Open())
                {
                    // The coordinates are read in x,y pairs, and an odd trailing number is
                    // ignored. "0,0 10,0 10,10" starts a figure at (0,0) and then adds two LineTo
                    // calls.
                    for (var i = 0; i + 1 < v.Length; i += 2)
                    {
                        // A polygon's figure is filled and a polyline's is not.
                        if (i == 0) b.BeginFigure(new Point(v[i], v[i + 1]), e.Name.LocalName == "polygon");
                        else b.LineTo(new Point(v[i], v[i + 1]));
                    }
                    // Only a polygon is closed back to its first point.
                    b.EndFigure(e.Name.LocalName == "polygon");
                }
                return g;
        }
        return null;
    }
}
