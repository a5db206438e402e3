/*
 * Turns a painting into separate drawable pieces: RenderToSvg records it through Skia's SVG canvas
 * as text, and ParseShapes reads that text back. ParseShapes indexes every element with an id,
 * then Walk descends the tree carrying the combined transform and the clip regions in force. Walk
 * hands each element to Shape, Text or Image, which append page-point pieces in document order.
 */
using System.Globalization;
using System.Xml.Linq;
using AreaTracing;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>An image placed on the sheet: its pixels (as a BMP file's bytes), its size in pixels and three of its corners on the page.</summary>
internal sealed record SvgImage(byte[] Bytes, int PixelWidth, int PixelHeight, SKPoint TopLeft, SKPoint TopRight, SKPoint BottomLeft,
    IReadOnlyList<ClipRegion> Clips) : ClippedElement(Clips)
{
    /// <summary>
    /// TopRight and BottomLeft are opposite corners, so their midpoint is the image's centre even
    /// when rotated: corners (10,0) and (0,20) give (5,10).
    /// </summary>
    public override SKPoint Reference => new((TopRight.X + BottomLeft.X) / 2, (TopRight.Y + BottomLeft.Y) / 2);
}

/// <summary>
/// A painted sheet taken apart into drawable pieces: the painting is recorded as SVG (Skia's own SVG
/// canvas) and the SVG read back into strokes, fills, texts and images in page points, each with the
/// clip regions it was drawn under (outermost first).
/// </summary>
internal static class SvgConverter
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The sheet of <paramref name="size"/> points painted by <paramref name="paint"/>, as SVG text.</summary>
    public static string RenderToSvg(SKSize size, Action<SKCanvas> paint)
    {
        // The memory stream outlives the inner using block, because the SVG text is complete only
        // once the canvas and the Skia stream are disposed.
        using var ms = new MemoryStream();
        using (var stream = new SKManagedWStream(ms))
        using (var canvas = SKSvgCanvas.Create(new SKRect(0, 0, size.Width, size.Height), stream))
            paint(canvas);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>The SVG's pieces, in painting order.</summary>
    public static List<ClippedElement> ParseShapes(string svg)
    {
        var root = XDocument.Parse(svg).Root!;
        // Every element with an id is indexed, not only those inside defs; two elements sharing an
        // id make ToDictionary throw.
        var defs = root.Descendants().Where(e => e.Attribute("id") is not null).ToDictionary(e => (string)e.Attribute("id")!, e => e);
        var list = new List<ClippedElement>();
        Walk(root, SKMatrix.Identity, [], defs, list);
        return list;
    }

    private static void Walk(XElement parent, SKMatrix outer, List<ClipRegion> clips, Dictionary<string, XElement> defs, List<ClippedElement> into)
    {
        foreach (var e in parent.Elements())
        {
            var name = e.Name.LocalName;
            if (name is "defs" or "clipPath" or "pattern" or "linearGradient" or "radialGradient") continue;
            // PreConcat applies the element's own transform before the parent's: with outer
            // translate(10,0) and local scale(2), the point (1,0) becomes (2,0) and then (12,0).
            var m = outer.PreConcat(Transform(e));
            // A new list is built rather than appended to, so a region reaches this element and
            // its descendants but not its siblings, outermost first; an unknown id or a clip with
            // no loops changes nothing.
            var mine = clips;
            if (ClipId(e) is { } id && defs.TryGetValue(id, out var clipDef))
            {
                var region = ClipOf(clipDef, m);
                if (region is not null) mine = [.. clips, region];
            }
            switch (name)
            {
                case "g": Walk(e, m, mine, defs, into); break;
                // The target is drawn with the use's matrix, and Shape takes any paint attribute
                // the target lacks from the use element.
                case "use":
                    if (Href(e) is { } target && defs.TryGetValue(target, out var used))
                    {
                        if (used.Name.LocalName == "image") Image(used, m, mine, into);
                        else Shape(used, m, mine, into, e);
                    }
                    break;
                case "image": Image(e, m, mine, into); break;
                case "text": Text(e, m, mine, into); break;
                default: Shape(e, m, mine, into, null); break;
            }
        }
    }

    private static void Shape(XElement e, SKMatrix m, List<ClipRegion> clips, List<ClippedElement> into, XElement? use)
    {
        using var path = PathOf(e);
        if (path is null || path.IsEmpty) return;
        path.Transform(m);
        var contours = Contours(path);
        // Fill defaults to black; all contours of three or more points go into one FilledPolygon,
        // keeping a shape's rings together.
        var fill = Paint(e, use, "fill", SKColors.Black);
        if (fill is { } f && f.Alpha > 0 && contours.Any(c => c.Points.Count >= 3))
            into.Add(new FilledPolygon([.. contours.Where(c => c.Points.Count >= 3).Select(c => c.Points)], f, clips));
        var stroke = Paint(e, use, "stroke", null);
        if (stroke is { } s && s.Alpha > 0)
        {
            // Width scales by the square root of the absolute determinant: under scale(2,3) that
            // is √6, so a width of 1 becomes about 2.449.
            var width = Number(Attr(e, use, "stroke-width"), 1f) * MathF.Sqrt(MathF.Abs(m.ScaleX * m.ScaleY - m.SkewX * m.SkewY));
            foreach (var (points, closed) in contours.Where(c => c.Points.Count >= 2))
                into.Add(new Polyline2(points, closed, width, s, clips));
        }
    }

    private static SKPath? PathOf(XElement e)
    {
        float F(string a) => Number((string?)e.Attribute(a), 0f);
        switch (e.Name.LocalName)
        {
            case "path": return (string?)e.Attribute("d") is { } d ? SKPath.ParseSvgPathData(d) : null;
            case "rect":
            {
                var p = new SKPath();
                p.AddRect(SKRect.Create(F("x"), F("y"), F("width"), F("height")));
                return p;
            }
            case "circle":
            {
                var p = new SKPath();
                p.AddCircle(F("cx"), F("cy"), F("r"));
                return p;
            }
            case "ellipse":
            {
                var p = new SKPath();
                p.AddOval(new SKRect(F("cx") - F("rx"), F("cy") - F("ry"), F("cx") + F("rx"), F("cy") + F("ry")));
                return p;
            }
            case "line":
            {
                var p = new SKPath();
                p.MoveTo(F("x1"), F("y1"));
                p.LineTo(F("x2"), F("y2"));
                return p;
            }
            case "polyline" or "polygon":
            {
                var n = Numbers((string?)e.Attribute("points"));
                // Fewer than four numbers is fewer than two points; an odd trailing number is
                // ignored, so "0,0 10,0 10" gives (0,0) and (10,0).
                if (n.Count < 4) return null;
                var p = new SKPath();
                p.MoveTo(n[0], n[1]);
                for (var i = 2; i + 1 < n.Count; i += 2) p.LineTo(n[i], n[i + 1]);
                if (e.Name.LocalName == "polygon") p.Close();
                return p;
            }
            default: return null;
        }
    }

    /// <summary>The path's contours as point lists, curves flattened.</summary>
    private static List<(List<SKPoint> Points, bool Closed)> Contours(SKPath path)
    {
        var list = new List<(List<SKPoint>, bool)>();
        List<SKPoint>? current = null;
        // Each segment comes with its start point in pts[0], which seeds a contour when no Move
        // preceded it.
        using var it = path.CreateRawIterator();
        var pts = new SKPoint[4];
        SKPathVerb verb;
        while ((verb = it.Next(pts)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    if (current is { Count: > 0 }) list.Add((current, false));
                    current = [pts[0]];
                    break;
                case SKPathVerb.Line: (current ??= [pts[0]]).Add(pts[1]); break;
                // Quads and conics are both sampled at eight steps with the quadratic Bézier
                // formula; at u = 0.5 the point is 0.25·p0 + 0.5·p1 + 0.25·p2.
                case SKPathVerb.Quad:
                case SKPathVerb.Conic:
                    current ??= [pts[0]];
                    for (var t = 1; t <= 8; t++)
                    {
                        var u = t / 8f;
                        current.Add(new SKPoint((1 - u) * (1 - u) * pts[0].X + 2 * (1 - u) * u * pts[1].X + u * u * pts[2].X,
                            (1 - u) * (1 - u) * pts[0].Y + 2 * (1 - u) * u * pts[1].Y + u * u * pts[2].Y));
                    }
                    break;
                case SKPathVerb.Cubic:
                    current ??= [pts[0]];
                    // Cubics get twelve samples; at u = 0.5 the weights a, b, c, d are 1/8, 3/8,
                    // 3/8 and 1/8.
                    for (var t = 1; t <= 12; t++)
                    {
                        var u = t / 12f;
                        float a = (1 - u) * (1 - u) * (1 - u), b = 3 * (1 - u) * (1 - u) * u, c = 3 * (1 - u) * u * u, d = u * u * u;
                        current.Add(new SKPoint(a * pts[0].X + b * pts[1].X + c * pts[2].X + d * pts[3].X,
                            a * pts[0].Y + b * pts[1].Y + c * pts[2].Y + d * pts[3].Y));
                    }
                    break;
                case SKPathVerb.Close:
                    if (current is { Count: > 0 })
                    {
                        // A closing point repeated at the end is dropped: the closed flag says it.
                        if (current.Count > 1 && current[0] == current[^1]) current.RemoveAt(current.Count - 1);
                        list.Add((current, true));
                    }
                    current = null;
                    break;
            }
        }
        if (current is { Count: > 0 }) list.Add((current, false));
        return list;
    }

    private static void Text(XElement e, SKMatrix m, List<ClipRegion> clips, List<ClippedElement> into)
    {
        // e.Value includes nested text; line breaks and tabs become single spaces while spaces
        // within a line stay, so "  Rua\n  A " becomes "Rua A".
        var value = string.Join(" ", e.Value.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0));
        if (value.Length == 0) return;
        var xs = Numbers((string?)e.Attribute("x"));
        var ys = Numbers((string?)e.Attribute("y"));
        // Only the first x and y are used, each defaulting to 0, so the label is one anchored run.
        var anchor = m.MapPoint(xs.Count > 0 ? xs[0] : 0, ys.Count > 0 ? ys[0] : 0);
        // The mapped unit x vector gives both the angle and the size factor: rotate(90) maps it to
        // (0,1), an angle of 90°, and scale(2) turns the default 12 points into 24.
        var along = m.MapVector(1, 0);
        var angle = MathF.Atan2(along.Y, along.X) * 180f / MathF.PI;
        var size = Number((string?)e.Attribute("font-size"), 12f) * along.Length;
        var weight = (string?)e.Attribute("font-weight") ?? string.Empty;
        // Bold is the word bold or a numeric weight of 600 or more; bolder is not bold.
        var bold = weight == "bold" || (int.TryParse(weight, out var w) && w >= 600);
        var italic = ((string?)e.Attribute("font-style") ?? string.Empty) is "italic" or "oblique";
        var color = Paint(e, null, "fill", SKColors.Black) ?? SKColors.Black;
        into.Add(new TextLabel(value, anchor, size, angle, bold, italic, color, clips));
    }

    private static void Image(XElement e, SKMatrix m, List<ClipRegion> clips, List<ClippedElement> into)
    {
        var href = Href(e, raw: true);
        // Only inline data: URIs are read; the part after the first comma is decoded as base64,
        // and a bitmap that fails to decode is skipped.
        if (href is null || !href.StartsWith("data:", StringComparison.Ordinal)) return;
        var comma = href.IndexOf(',');
        if (comma < 0) return;
        using var bitmap = SKBitmap.Decode(Convert.FromBase64String(href[(comma + 1)..]));
        if (bitmap is null) return;
        float x = Number((string?)e.Attribute("x"), 0f), y = Number((string?)e.Attribute("y"), 0f);
        // Width and height default to the pixel size; the three mapped corners fix a
        // parallelogram, so rotation and skew carry through to the page.
        float w = Number((string?)e.Attribute("width"), bitmap.Width), h = Number((string?)e.Attribute("height"), bitmap.Height);
        into.Add(new SvgImage(Bmp(bitmap), bitmap.Width, bitmap.Height,
            m.MapPoint(x, y), m.MapPoint(x + w, y), m.MapPoint(x, y + h), clips));
    }

    /// <summary>A 32-bit bottom-up BMP of the bitmap (alpha kept).</summary>
    private static byte[] Bmp(SKBitmap source)
    {
        // Bgra8888 is the byte order a 32-bit BMP stores; when no copy is returned, the source is
        // used as it is.
        using var bgra = source.Copy(SKColorType.Bgra8888) ?? source;
        int w = bgra.Width, h = bgra.Height, size = w * h * 4;
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // 14 bytes of file header plus 40 of info header give the pixel offset 54 and the file
        // size 54 + w·h·4: a 2×3 bitmap gives 24 pixel bytes and 78 bytes in all.
        bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(54 + size); bw.Write(0); bw.Write(54);
        bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)32); bw.Write(0); bw.Write(size);
        bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
        var bytes = bgra.Bytes;
        // Rows go last to first to match the positive, bottom-up height; source rows are RowBytes
        // apart, and w·4 is a multiple of 4, so no padding is written.
        for (var row = h - 1; row >= 0; row--) bw.Write(bytes, row * bgra.RowBytes, w * 4);
        bw.Flush();
        return ms.ToArray();
    }

    private static ClipRegion? ClipOf(XElement clip, SKMatrix m)
    {
        var loops = new List<List<SKPoint>>();
        foreach (var shape in clip.Elements())
        {
            using var path = PathOf(shape);
            if (path is null) continue;
            // The shape's own transform is applied first, then the clipped element's matrix,
            // putting the region in the same page points as the pieces it clips; with no loop of
            // three or more points the clip is null.
            path.Transform(m.PreConcat(Transform(shape)));
            loops.AddRange(Contours(path).Where(c => c.Points.Count >= 3).Select(c => c.Points));
        }
        if (loops.Count == 0) return null;
        var all = loops.SelectMany(l => l).ToList();
        return new ClipRegion(loops, new SKRect(all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y)));
    }

    private static SKMatrix Transform(XElement e)
    {
        var text = (string?)e.Attribute("transform");
        if (string.IsNullOrWhiteSpace(text)) return SKMatrix.Identity;
        var result = SKMatrix.Identity;
        // The list is cut at each ')' and the parts are pre-concatenated in order, so the leftmost
        // is applied last: "translate(10,0) scale(2)" maps (1,0) to (12,0).
        foreach (var part in text.Split(')', StringSplitOptions.RemoveEmptyEntries))
        {
            var open = part.IndexOf('(');
            if (open < 0) continue;
            var kind = part[..open].Trim().TrimStart(',').Trim();
            var n = Numbers(part[(open + 1)..]);
            // matrix needs six numbers, mapped as scaleX a, skewY b, skewX c, scaleY d, transX e,
            // transY f; skewX, skewY and unknown names give identity, a one-number scale is
            // uniform, and a three-number rotate turns about (cx, cy).
            var t = kind switch
            {
                "matrix" when n.Count == 6 => new SKMatrix(n[0], n[2], n[4], n[1], n[3], n[5], 0, 0, 1),
                "translate" => SKMatrix.CreateTranslation(n.ElementAtOrDefault(0), n.ElementAtOrDefault(1)),
                "scale" => SKMatrix.CreateScale(n.ElementAtOrDefault(0), n.Count > 1 ? n[1] : n.ElementAtOrDefault(0)),
                "rotate" when n.Count >= 3 => SKMatrix.CreateRotationDegrees(n[0], n[1], n[2]),
                "rotate" => SKMatrix.CreateRotationDegrees(n.ElementAtOrDefault(0)),
                _ => SKMatrix.Identity,
            };
            result = result.PreConcat(t);
        }
        return result;
    }

    private static string? Attr(XElement e, XElement? use, string name) => (string?)e.Attribute(name) ?? (string?)use?.Attribute(name);

    /// <summary>The element's fill or stroke colour with its opacity; null for none.</summary>
    private static SKColor? Paint(XElement e, XElement? use, string which, SKColor? fallback)
    {
        var text = Attr(e, use, which);
        // A missing attribute takes the fallback, "none" gives null, and anything else is parsed
        // as a colour.
        SKColor? color = text is null ? fallback : text.Trim() == "none" ? null : Color(text.Trim());
        if (color is not { } c) return null;
        // The specific opacity and the general opacity multiply: alpha 255 with fill-opacity 0.5
        // and opacity 0.5 gives 63.75, rounded to 64.
        var opacity = Number(Attr(e, use, which + "-opacity"), 1f) * Number(Attr(e, use, "opacity"), 1f);
        return c.WithAlpha((byte)Math.Clamp(Math.Round(c.Alpha * opacity), 0, 255));
    }

    private static SKColor? Color(string text)
    {
        if (text.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
        {
            // Unparsable components such as 50% are dropped, so fewer than three numbers give null
            // and the paint counts as none.
            var n = Numbers(text[4..].TrimEnd(')'));
            return n.Count >= 3 ? new SKColor((byte)n[0], (byte)n[1], (byte)n[2]) : null;
        }
        // Forms that SKColor.TryParse accepts come first, then a short list of names; any other
        // text is black.
        return SKColor.TryParse(text, out var c) ? c : text switch
        {
            "black" => SKColors.Black, "white" => SKColors.White, "red" => SKColors.Red, "green" => SKColors.Green,
            "blue" => SKColors.Blue, "gray" or "grey" => SKColors.Gray, "yellow" => SKColors.Yellow, "maroon" => SKColors.Maroon,
            "silver" => SKColors.Silver, "navy" => SKColors.Navy, "lime" => SKColors.Lime, "olive" => SKColors.Olive,
            "purple" => SKColors.Purple, "teal" => SKColors.Teal, "aqua" => SKColors.Aqua, "fuchsia" => SKColors.Fuchsia,
            _ => SKColors.Black,
        };
    }

    private static string? ClipId(XElement e)
    {
        var text = (string?)e.Attribute("clip-path");
        if (text is null) return null;
        var start = text.IndexOf('#');
        var end = text.IndexOf(')');
        // "url(#c1)" gives "c1"; without ')' the id runs to the end, and without '#' it is null.
        return start < 0 ? null : end > start ? text[(start + 1)..end] : text[(start + 1)..];
    }

    private static string? Href(XElement e, bool raw = false)
    {
        var text = (string?)e.Attribute(XLink + "href") ?? (string?)e.Attribute("href");
        if (text is null || raw) return text;
        // raw keeps the whole href for data: URIs; otherwise only local "#id" references survive,
        // without the '#'.
        return text.StartsWith('#') ? text[1..] : null;
    }

    private static float Number(string? text, float fallback)
        => float.TryParse(text?.Trim(), NumberStyles.Float, Inv, out var v) ? v : fallback;

    /// <summary>
    /// Spaces, commas, tabs and line breaks all separate numbers, and unparsable tokens are
    /// dropped: "1,2 3" gives [1,2,3], while "10px" gives nothing.
    /// </summary>
    private static List<float> Numbers(string? text)
        => text is null ? [] : [.. text.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => float.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : float.NaN).Where(v => !float.IsNaN(v))];
}
