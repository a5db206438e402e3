/*
 * Turns an SVG file into a PNG by reading the XML itself and drawing only basic shapes with
 * SkiaSharp. Size and Png both read the canvas size from ViewBox, which falls back to the root
 * width and height. Png then walks the element tree through Render, where each element derives its
 * style from its parent's, applies its transform, and paints one path built by ShapePath. Colours
 * come from Resolve, transforms from Transform, and lengths and number lists from the regex
 * helpers. Every construct that is skipped or only approximated goes into one shared sorted set,
 * which Png returns to the caller.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>SVG rasterisation: parses image SVGs directly and renders the supported shapes with SkiaSharp;
/// anything unsupported is named in the returned list (→ symbolic glyph).</summary>
public static partial class SvgRaster
{
    /// <summary>
    /// Decides only by extension and ignores case, so "a.SVG" counts.
    /// </summary>
    public static bool IsSvg(string path) => string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null rather than throwing for unreadable or malformed files, a non-svg root, or a
    /// size that is not positive.
    /// </summary>
    public static (double W, double H)? Size(string path)
    {
        try
        {
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "svg") return null;
            var (_, _, w, h) = ViewBox(root);
            return w > 0 && h > 0 ? (w, h) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// Scales the drawing so its longer side is exactly maxPixels. For example, viewBox "0 0 200
    /// 100" with maxPixels 1000 gives scale 5 and a 1000x500 image. Load failures are not caught
    /// here and reach the caller.
    /// </summary>
    public static byte[] Png(string path, int maxPixels, out List<string> unsupported)
    {
        var doc = XDocument.Load(path);
        var root = doc.Root ?? throw new System.IO.InvalidDataException("empty SVG document");
        var (vbX, vbY, vbW, vbH) = ViewBox(root);
        if (vbW <= 0 || vbH <= 0) throw new System.IO.InvalidDataException("SVG has no usable width/height/viewBox");
        double scale = maxPixels / Math.Max(vbW, vbH);
        int pxW = Math.Max(1, (int)Math.Round(vbW * scale)), pxH = Math.Max(1, (int)Math.Round(vbH * scale));
        using var surface = SKSurface.Create(new SKImageInfo(pxW, pxH, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Scale is set before Translate, so each user point p lands at scale*(p - viewBox origin),
        // and the viewBox corner maps to pixel (0,0).
        canvas.Scale((float)scale);
        canvas.Translate((float)-vbX, (float)-vbY);
        // Every element with an id anywhere in the document can be looked up, not just those
        // inside defs. When an id is repeated, the first one in document order wins.
        var defs = doc.Descendants().Where(e => e.Attribute("id") != null)
                      .GroupBy(e => (string)e.Attribute("id")).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Ordinal-sorted and de-duplicated so the reported list is stable.
        var unsupportedSet = new SortedSet<string>(StringComparer.Ordinal);
        Render(canvas, root, SvgStyle.Default, defs, unsupportedSet);
        unsupported = unsupportedSet.ToList();
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static (double, double, double, double) ViewBox(XElement root)
    {
        // The regex pulls out numbers whatever the separator, so "0,0,100,50" and "0 0 100 50"
        // read the same.
        var parts = Numbers((string?)root.Attribute("viewBox"));
        // Only a four-number viewBox with positive width and height is used. Otherwise the origin
        // is (0,0), and a missing width or height becomes 0, which both callers reject.
        if (parts is { Count: 4 } && parts[2] > 0 && parts[3] > 0) return (parts[0], parts[1], parts[2], parts[3]);
        // SVG presentation lengths are usually "1200px"/"297mm": recover the number.
        return (0, 0, Length(root.Attribute("width")?.Value) ?? 0, Length(root.Attribute("height")?.Value) ?? 0);
    }

    private static void Render(SKCanvas canvas, XElement e, SvgStyle inherited, Dictionary<string, XElement> defs, SortedSet<string> unsupported)
    {
        string tag = e.Name.LocalName;
        // Returning here skips the whole subtree, so shapes inside defs, clipPath or similar are
        // never drawn directly.
        if (tag is "defs" or "clipPath" or "mask" or "symbol" or "linearGradient" or "radialGradient" or "style" or "title" or "desc" or "metadata")
        {
            // Non-rendered content; only an embedded stylesheet is named as unsupported.
            if (tag == "style") unsupported.Add("style");
            return;
        }
        // The style is derived before Save, but it is passed by value to children, so siblings
        // never see each other's changes.
        var style = inherited.Derive(e, defs, unsupported);
        // Save and Restore limit this element's transform to itself and its descendants.
        canvas.Save();
        string? transform = (string?)e.Attribute("transform");
        if (transform != null)
        {
            var matrix = Transform(transform);
            canvas.Concat(ref matrix);
        }
        var path = ShapePath(e, tag);
        if (path != null)
        {
            using (path)
            { path.FillType = style.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding; Paint(canvas, path, style); }
        }
        else
        {
            // Text and embedded images can carry meaning: name them so the caller's image decision is deterministic.
            if (tag is "text" or "tspan" or "tref" or "image" or "use" or "switch")
                unsupported.Add(tag);
        }

        // Only container tags recurse. Children of any other element, including shapes and text,
        // are not visited.
        if (tag is "svg" or "g" or "a")
            foreach (var child in e.Elements()) Render(canvas, child, style, defs, unsupported);
        canvas.Restore();
    }

    private static void Paint(SKCanvas canvas, SKPath path, SvgStyle style)
    {
        // Fill is drawn before stroke, so the stroke sits on top. Alpha is the colour's alpha
        // times opacity times fill-opacity, truncated: 255 × 0.5 × 0.5 gives 63.
        if (style.Fill is SKColor fill)
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = fill.WithAlpha((byte)(fill.Alpha * style.Opacity * style.FillOpacity)) })
                canvas.DrawPath(path, paint);
        // A stroke needs both a colour and a positive width. The default style has no stroke
        // colour, so nothing is stroked unless it is declared.
        if (style.Stroke is SKColor stroke && style.StrokeWidth > 0)
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = style.StrokeWidth, Color = stroke.WithAlpha((byte)(stroke.Alpha * style.Opacity * style.StrokeOpacity)) })
                canvas.DrawPath(path, paint);
    }

    private static SKPath? ShapePath(XElement e, string tag)
    {
        switch (tag)
        {
            // A path without d yields null. It is then neither drawn nor reported, because "path"
            // is not in Render's list of named tags.
            case "path":
                string? data = (string?)e.Attribute("d");
                return data == null ? null : SKPath.ParseSvgPathData(data);
            case "rect":
                var rect = new SKPath();
                float x = (float)(Length(e.Attribute("x")?.Value) ?? 0), y = (float)(Length(e.Attribute("y")?.Value) ?? 0);
                float rx = (float)(Length(e.Attribute("rx")?.Value) ?? 0), ry = (float)(Length(e.Attribute("ry")?.Value) ?? 0);
                var r = SKRect.Create(x, y, (float)(Length(e.Attribute("width")?.Value) ?? 0), (float)(Length(e.Attribute("height")?.Value) ?? 0));
                // If only one corner radius is given it is used for both, so rx="4" alone rounds
                // corners 4 by 4.
                if (rx > 0 || ry > 0) rect.AddRoundRect(r, rx > 0 ? rx : ry, ry > 0 ? ry : rx, SKPathDirection.Clockwise);
                else rect.AddRect(r, SKPathDirection.Clockwise);
                return rect;
            case "circle":
                var circle = new SKPath();
                // Missing attributes default to 0, so a circle without r gives a zero-radius path.
                circle.AddCircle((float)(Length(e.Attribute("cx")?.Value) ?? 0), (float)(Length(e.Attribute("cy")?.Value) ?? 0), (float)(Length(e.Attribute("r")?.Value) ?? 0), SKPathDirection.Clockwise);
                return circle;
            case "ellipse":
                var ellipse = new SKPath();
                float cx = (float)(Length(e.Attribute("cx")?.Value) ?? 0), cy = (float)(Length(e.Attribute("cy")?.Value) ?? 0);
                float erx = (float)(Length(e.Attribute("rx")?.Value) ?? 0), ery = (float)(Length(e.Attribute("ry")?.Value) ?? 0);
                ellipse.AddOval(new SKRect(cx - erx, cy - ery, cx + erx, cy + ery), SKPathDirection.Clockwise);
                return ellipse;
            case "line":
                var line = new SKPath();
                line.MoveTo((float)(Length(e.Attribute("x1")?.Value) ?? 0), (float)(Length(e.Attribute("y1")?.Value) ?? 0));
                line.LineTo((float)(Length(e.Attribute("x2")?.Value) ?? 0), (float)(Length(e.Attribute("y2")?.Value) ?? 0));
                return line;
            case "polyline":
            case "polygon":
                var pts = Numbers((string?)e.Attribute("points"));
                // At least two points (four numbers) are needed. A trailing odd number is ignored
                // by the loop test: "0,0 10,0 10,10 5" draws to (10,0) and (10,10) and drops the
                // 5.
                if (pts.Count < 4) return null;
                var poly = new SKPath();
                poly.MoveTo((float)pts[0], (float)pts[1]);
                for (int i = 2; i + 1 < pts.Count; i += 2) poly.LineTo((float)pts[i], (float)pts[i + 1]);
                if (tag == "polygon") poly.Close();
                return poly;
            default: return null;
        }
    }

    private sealed record SvgStyle(SKColor? Fill, SKColor? Stroke, float StrokeWidth, float Opacity, float FillOpacity, float StrokeOpacity, bool EvenOdd)
    {
        /// <summary>
        /// The defaults are a black fill, no stroke, stroke width 1, all opacities 1, and non-zero
        /// winding.
        /// </summary>
        public static SvgStyle Default { get; } = new(SKColors.Black, null, 1, 1, 1, 1, false);

        /// <summary>Applies an element's presentation attributes and inline style over the inherited style;
        /// a declared fill-rule overrides the inherited one.</summary>
        public SvgStyle Derive(XElement e, Dictionary<string, XElement> defs, SortedSet<string> unsupported)
        {
            // Attributes are entered first and inline style pairs afterwards, so a style
            // declaration overrides the attribute of the same name. Within style, a later pair
            // overrides an earlier one.
            var declared = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var attribute in e.Attributes()) declared[attribute.Name.LocalName] = attribute.Value;
            if (declared.TryGetValue("style", out var inline))
            {
                foreach (var pair in inline.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    int colon = pair.IndexOf(':', StringComparison.Ordinal);
                    // A pair with no colon, or with a colon as its first character, is dropped.
                    if (colon > 0) declared[pair[..colon].Trim()] = pair[(colon + 1)..].Trim();
                }
            }
            if (declared.ContainsKey("filter")) unsupported.Add("filter");
            // A fill or stroke that resolves to null means no paint for this element and its
            // descendants, until one of them declares a paint again.
            return new SvgStyle(
                declared.TryGetValue("fill", out var fill) ? Resolve(fill, defs, unsupported) : Fill,
                declared.TryGetValue("stroke", out var stroke) ? Resolve(stroke, defs, unsupported) : Stroke,
                Length(declared.GetValueOrDefault("stroke-width")) is double w0 ? (float)w0 : StrokeWidth,
                Opacity * (declared.TryGetValue("opacity", out var op) ? Number(op, 1) : 1),
                declared.TryGetValue("fill-opacity", out var fo) ? Number(fo, FillOpacity) : FillOpacity,
                declared.TryGetValue("stroke-opacity", out var so) ? Number(so, StrokeOpacity) : StrokeOpacity,
                declared.TryGetValue("fill-rule", out var fr) ? fr == "evenodd" : EvenOdd);

            // Goes through Length, so a value that cannot be parsed keeps the fallback instead of
            // failing.
            static float Number(string value, float fallback) => Length(value) is double d ? (float)d : fallback;
        }
    }

    /// <summary>Resolves a rendered paint: literal #hex/rgb()/named colour, url(#id) → the referenced
    /// paint server's first stop colour; anything unresolvable names its unsupported construct and falls
    /// back to black.</summary>
    private static SKColor? Resolve(string value, Dictionary<string, XElement> defs, SortedSet<string> unsupported)
    {
        string v = value.Trim();
        if (v is "none" or "inherit") return null; // explicitly "no paint": nothing drawn
        // The id lookup uses the defs map built in Png. Only a direct stop child of the referenced
        // element is read, so a gradient is drawn as one flat colour.
        var url = Url().Match(v);
        if (url.Success)
        {
            if (defs.TryGetValue(url.Groups[1].Value, out var paintServer)
                && paintServer.Elements().FirstOrDefault(child => child.Name.LocalName == "stop") is { } stop)
            {
                unsupported.Add("gradient");
                string? color = (string?)stop.Attribute("stop-color")
                    ?? ((string?)stop.Attribute("style"))?.Split(';').Select(p => p.Split(':')).FirstOrDefault(p => p.Length == 2 && p[0].Trim() == "stop-color")?[1];
                // The stop colour goes through Resolve again, so it may itself be hex, rgb() or a
                // name.
                return color is not null ? Resolve(color, defs, unsupported) : SKColors.Black;
            }
            unsupported.Add("paintserver");
            return SKColors.Black;
        }
        if (v.StartsWith('#'))
        {
            string hex = v[1..];
            // Three-digit hex is widened by doubling each digit: "#f80" becomes "ff8800", which
            // gives (255,136,0). Any length other than 3 or 6 after this step gives black.
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            return hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n)
                ? new SKColor((byte)(n >> 16), (byte)(n >> 8), (byte)n) : SKColors.Black;
        }
        var rgb = Rgb().Match(v);
        // Channels are clamped, so "rgb(300,0,0)" becomes 255,0,0. Forms the regex does not match
        // fall through to the name table.
        if (rgb.Success) return new SKColor(Channel(1), Channel(2), Channel(3));
        // Names are matched without regard to case, and any unknown name becomes black.
        return v.ToLowerInvariant() switch
        {
            "black" => SKColors.Black, "white" => SKColors.White, "red" => SKColors.Red, "green" => new SKColor(0, 128, 0),
            "blue" => SKColors.Blue, "yellow" => SKColors.Yellow, "orange" => SKColors.Orange, "gray" or "grey" => SKColors.Gray,
            "silver" => SKColors.Silver, "navy" => SKColors.Navy, "purple" => SKColors.Purple, _ => SKColors.Black,
        };

        byte Channel(int i) => (byte)Math.Clamp(double.Parse(rgb.Groups[i].Value, CultureInfo.InvariantCulture), 0, 255);
    }

    private static SKMatrix Transform(string value)
    {
        var matrix = SKMatrix.Identity;
        foreach (Match m in Functions().Matches(value))
        {
            var args = Numbers(m.Groups[2].Value);
            // Each function's arguments are parsed separately, and missing ones take the fallbacks
            // below. "matrix" with fewer than six numbers becomes identity.
            SKMatrix next = m.Groups[1].Value switch
            {
                "matrix" when args.Count >= 6 => new SKMatrix((float)args[0], (float)args[2], (float)args[4], (float)args[1], (float)args[3], (float)args[5], 0, 0, 1),
                "translate" => SKMatrix.CreateTranslation(Number(0, 0), Number(1, 0)),
                "scale" => SKMatrix.CreateScale(Number(0, 1), Number(1, Number(0, 1))),
                "rotate" => SKMatrix.CreateRotationDegrees(Number(0), Number(1), Number(2)),
                "skewX" => SKMatrix.CreateSkew((float)Math.Tan(Number(0) * Math.PI / 180), 0),
                "skewY" => SKMatrix.CreateSkew(0, (float)Math.Tan(Number(0) * Math.PI / 180)),
                _ => SKMatrix.Identity,
            };
            // PreConcat keeps the listed order. In "translate(10) scale(2)" a point is scaled
            // first and then moved by 10.
            matrix = matrix.PreConcat(next);

            float Number(int index, float fallback = 0) => index < args.Count ? (float)args[index] : fallback;
        }
        return matrix;
    }

    private static double? Length(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Absolute CSS unit suffixes mm/pt → px; any other unit letters or '%' are stripped and the number is kept.
        string t = value.Trim();
        // "297mm" becomes about 1122.5 and "12pt" becomes 16. Unit names are case-sensitive.
        double factor = t.EndsWith("mm", StringComparison.Ordinal) ? 3.7795275590551185 : t.EndsWith("pt", StringComparison.Ordinal) ? 1.3333333333333333 : 1;
        // Every trailing x, p, m, t or % character is removed, so "1200px" becomes "1200".
        t = t.TrimEnd('x', 'p', 'm', 't', '%').Trim();
        // Returns null when no number is left, so each caller's own default applies.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain) ? plain * factor : null;
    }

    /// <summary>
    /// Separators are ignored and a minus sign starts a new number: "10-5" gives 10 and -5.
    /// </summary>
    private static List<double> Numbers(string? text) => text == null ? [] : Number().Matches(text).Select(m => double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
    [GeneratedRegex(@"-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")] private static partial Regex Number();
    /// <summary>
    /// Names are matched with case, and arguments run to the first closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)")] private static partial Regex Functions();
    /// <summary>
    /// Anchored at the start. The id ends at ')' or at whitespace.
    /// </summary>
    [GeneratedRegex(@"^url\(\s*#([^)\s]+)\s*\)")] private static partial Regex Url();
    /// <summary>
    /// Only the comma-separated numeric form is accepted. It is anchored at the start but not at
    /// the end.
    /// </summary>
    [GeneratedRegex(@"^rgb\(\s*([\d.]+)\s*,\s*([\d.]+)\s*,\s*([\d.]+)\s*\)")] private static partial Regex Rgb();
}
