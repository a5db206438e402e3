using System.Globalization;
using System.IO.Compression;
using System.Text;
using JalteTia.Core.Colors;

namespace JalteTia.Core.Plotting;

// A plot-style table models a .ctb (color-dependent) or .stb (named) style
// set, read from and written to the AutoCAD 2013+ binary container
// "pmzlibcodec" (zlib around plain-text Key=Value blocks).
//
// A table maps a drawn color + lineweight to a PlotPen: for a .ctb table the
// 1..255 drawing ACI indexes style 0..254; for a .stb table every color uses
// the single style named by the object's style name (else the first style).
// Absent or null style members fall back to the object's own values.
/// <summary>
/// A plot style table (color-dependent <c>.ctb</c> or named <c>.stb</c>):
/// maps a drawn ACI or RGB color plus lineweight through the style's
/// overrides to the <see cref="PlotPen"/> actually stroked.
/// </summary>
public sealed class PlotStyleTable
{
    private const string DefaultTrueColor = "-1006632961";

    public static readonly IReadOnlyList<double> StandardLineWeights = new[]
    {
        0.00, 0.05, 0.09, 0.10, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40,
        0.45, 0.50, 0.53, 0.60, 0.65, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40,
        1.58, 2.00, 2.11,
    };

    public bool IsColorDependent { get; init; } = true;

    public string Description { get; set; } = string.Empty;

    /// <summary>Global lineweight scale factor (applied when ApplyFactor).</summary>
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>Whether the global ScaleFactor applies to all widths.</summary>
    public bool ApplyFactor { get; set; }

    /// <summary>Units the widths are stated in.</summary>
    public int LineWeightUnits { get; set; }

    public List<PlotStyle> Styles { get; } = new();

    public List<double> LineWeights { get; } = StandardLineWeights.ToList();

    /// <summary>
    /// File name of the table (e.g. "UmbrellaMonochrome.ctb"); the binary
    /// header does not embed it.
    /// </summary>
    public string? FileName { get; set; }

    // 255 styles, one per ACI drawing color 1..255.
    public static PlotStyleTable CreateColorTable(string description = "")
    {
        var table = new PlotStyleTable
        {
            IsColorDependent = true,
            Description = description,
        };
        for (var i = 1; i <= 255; i++)
        {
            table.Styles.Add(new PlotStyle
            {
                Name = $"{i}",
                LocalizedName = $"{i}",
            });
        }
        return table;
    }

    // A single style for every named-plot-style color.
    public static PlotStyleTable CreateNamedTable(string description = "") => new()
    {
        IsColorDependent = false,
        Description = description,
        Styles =
        {
            new PlotStyle
            {
                Name = "Normal",
                LocalizedName = "Normal",
            },
        },
    };

    // Every ACI color plots as RGB(0,0,0); file name UmbrellaMonochrome.ctb.
    public static PlotStyleTable UmbrellaMonochrome()
    {
        var table = CreateColorTable("It is a reason for everything monochrome");
        table.FileName = "UmbrellaMonochrome.ctb";
        foreach (var s in table.Styles) s.Color = new RgbColor(0, 0, 0);
        return table; // no overrides: plot lineweights stay the drawn ones.
    }

    // UmbrellaColors.ctb: ACI 2 and 4 plot in paper-tuned colors (B08C00,
    // 0080A0), ACI 7 plots black; every other color and all lineweights stay
    // the drawn ones.
    public static PlotStyleTable UmbrellaColors()
    {
        var table = CreateColorTable("UmbrellaColors - All colors are ready to print");
        table.FileName = "UmbrellaColors.ctb";
        table.Styles[1].Color = new RgbColor(0xB0, 0x8C, 0x00);
        table.Styles[3].Color = new RgbColor(0x00, 0x80, 0xA0);
        table.Styles[6].Color = new RgbColor(0x00, 0x00, 0x00);
        return table;
    }

    // Resolves the plot pen for a drawn color + effective lineweight (mm).
    // styleName is the object's plot-style name for a named table; when no
    // style matches, the first style is used.
    public PlotPen Resolve(CadColor color, RgbColor objectRgb,
                           double objectLineWeightMm, string? styleName = null)
    {
        PlotStyle? style;
        if (IsColorDependent)
        {
            // A true color on a color-dependent table is mapped to its nearest ACI only to choose
            // the style's lineweight; its RGB is kept further down.
            var aci = color.Method == ColorMethod.Index ? color.Index : NearestAci(objectRgb);
            // ACI 1 uses Styles[0]; ACI 0, 256 or a short Styles list yield no style, and the
            // object's own pen is used.
            style = (aci >= 1 && aci <= 255 && aci - 1 < Styles.Count)
                ? Styles[aci - 1] : null;
        }
        else
        {
            style = Styles.Find(s => string.Equals(
                s.Name, styleName, StringComparison.OrdinalIgnoreCase))
                ?? Styles.FirstOrDefault();
        }

        if (style is null)
            return new PlotPen(objectRgb, objectLineWeightMm);

        var width = style.LineWeightMm ?? objectLineWeightMm;
        // A zero or negative factor is ignored rather than erasing or flipping the width.
        if (ApplyFactor && ScaleFactor > 0.0)
            width *= ScaleFactor;

        // An explicit true color is plotted unchanged through a
        // color-dependent table; only the lineweight still flows through
        // the style.
        if (IsColorDependent && color.Method == ColorMethod.TrueColor)
            return new PlotPen(objectRgb, width);

        var penColor = style.Color ?? objectRgb;
        if (style.Grayscale)
        {
            // Rec. 601 luma weights; for example RGB(255,0,0) becomes gray 76.
            var y = (byte)Math.Round(0.299 * penColor.R + 0.587 * penColor.G + 0.114 * penColor.B);
            penColor = new RgbColor(y, y, y);
        }
        // Screen 100 means full intensity; values below it blend toward white, and negative values
        // clamp to 0, which gives pure white.
        if (style.Screen < 100)
        {
            var shade = Math.Clamp(style.Screen, 0, 100) / 100.0;
            penColor = new RgbColor(Lighten(penColor.R, shade), Lighten(penColor.G, shade), Lighten(penColor.B, shade));
        }

        return new PlotPen(penColor, width);
    }

    public static int NearestAci(RgbColor rgb)
    {
        // Starts at 7 only as a seed; ACI 1 always has a finite distance, so the loop always
        // replaces it. Ties keep the lowest ACI.
        var best = 7;
        var bestDistance = int.MaxValue;
        for (var aci = 1; aci <= 255; aci++)
        {
            var palette = AciPalette.ToRgb(aci);
            var dr = palette.R - rgb.R;
            var dg = palette.G - rgb.G;
            var db = palette.B - rgb.B;
            var distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                best = aci;
                bestDistance = distance;
            }
        }

        return best;
    }

    private static byte Lighten(byte v, double shade) =>
        (byte)Math.Round(255.0 - (255.0 - v) * shade);

    // Reads an AutoCAD 2013+ binary plot style table ("pmzlibcodec").
    public static PlotStyleTable Read(string path)
    {
        var table = Read(File.ReadAllBytes(path));
        table.FileName = Path.GetFileName(path);
        return table;
    }

    public static PlotStyleTable Read(byte[] data)
    {
        // The marker is searched only in the first 128 bytes; a file whose header is longer is
        // rejected.
        var headerEnd = IndexOf(data, "pmzlibcodec"u8);
        if (headerEnd < 0)
            throw new InvalidDataException(
                "Supported .ctb files are AutoCAD 2013+ binary plot style tables (\"pmzlibcodec\")");

        var payloadOffset = headerEnd + "pmzlibcodec".Length;
        var preview = Encoding.ASCII.GetString(
            data, 0, Math.Min(payloadOffset, data.Length));
        // The preview must begin with this tag, and the Named or ColorDependent variant decides
        // the table kind.
        if (!preview.StartsWith("AutodeskPlotStyleTable", StringComparison.Ordinal))
            throw new InvalidDataException(
                "Supported .ctb files are AutoCAD 2013+ binary plot style tables (\"pmzlibcodec\")");
        var colorDependent = preview.Contains("AutodeskPlotStyleTableColorDependent", StringComparison.Ordinal);
        var named = preview.Contains("AutodeskPlotStyleTableNamed", StringComparison.Ordinal);
        if (!colorDependent && !named)
            throw new InvalidDataException("Unsupported plot style table kind");

        // Checksum, decoded length and encoded length (3×u32) precede the
        // zlib payload.
        var payloadStart = payloadOffset + 12;
        if (payloadStart > data.Length)
            throw new InvalidDataException("Truncated plot style table header");

        string text;
        using (var zlib = new ZLibStream(
            new MemoryStream(data, payloadStart, data.Length - payloadStart),
            CompressionMode.Decompress))
        using (var reader = new StreamReader(zlib, Encoding.Latin1))
            text = reader.ReadToEnd();

        return Parse(text, colorDependent);
    }

    // First index of `needle` within the first 128 bytes (simple scan).
    private static int IndexOf(byte[] data, ReadOnlySpan<byte> needle)
    {
        // A data array shorter than the needle makes limit negative, so the loop never runs and -1
        // is returned.
        var limit = Math.Min(data.Length, 128) - needle.Length;
        for (var i = 0; i <= limit; i++)
        {
            var span = data.AsSpan(i, needle.Length);
            if (span.SequenceEqual(needle))
                return i;
        }
        return -1;
    }

    // Parses the decoded text form: a tree of "Key=Value" members and
    // nested subblocks closed by the standalone "}" terminator.
    internal static PlotStyleTable Parse(string text, bool colorDependent)
    {
        var root = new ParseNode();
        var stack = new Stack<ParseNode>();
        stack.Push(root);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
                continue;
            if (line == "}")
            {
                // An unmatched "}" never pops the root, so a surplus terminator is ignored instead
                // of emptying the stack.
                if (stack.Count > 1)
                    stack.Pop();
                continue;
            }
            var equals = line.IndexOf('=');
            // Subblock open: a line ending in "{" without a preceding '='.
            // A value merely ending in '{' (Name="Colour {") is a member,
            // not a block.
            if (line[^1] == '{' && (equals < 0 || equals > line.Length - 2))
            {
                var block = new ParseNode();
                // Children keep file order, so styles come out in the order they are written; a
                // duplicated block name is kept twice, but Find only returns the first.
                stack.Peek().Children.Add((line[..^1].TrimEnd(), block));
                stack.Push(block);
            }
            else if (equals > 0)
            {
                var key = line[..equals];
                var value = line[(equals + 1)..];
                // Free text members start with a quote: Description="..."
                stack.Peek().Values[key] = value.StartsWith('"') ? value[1..] : value;
            }
        }

        var d = root;
        var table = new PlotStyleTable { IsColorDependent = colorDependent };
        table.Description = d.Values.GetValueOrDefault("Description", string.Empty);
        table.ScaleFactor = ParseDouble(d.Values.GetValueOrDefault("ScaleFactor"), 1.0);
        table.ApplyFactor = ParseBool(d.Values.GetValueOrDefault("ApplyFactor"));
        table.LineWeightUnits = (int)ParseDouble(d.Values.GetValueOrDefault("LineWeightUnits"), 0.0);

        var envelope = d.Find("lineweight_envelope");
        if (envelope is { Values.Count: > 0 })
        {
            table.LineWeights.Clear();
            // Envelope entries sort by their numeric key, so "10" follows "9"; keys that are not
            // integers go last. A non-numeric weight reads as 0.0.
            foreach (var (_, value) in envelope.Values.OrderBy(kv =>
                         int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                             ? i : int.MaxValue))
            {
                table.LineWeights.Add(ParseDouble(value, 0.0));
            }
        }

        // With no plot_styles block the table has no styles and Resolve falls back to the object's
        // own color and width.
        foreach (var (_, node) in d.Find("plot_styles")?.Children ?? new List<(string, ParseNode)>())
            table.Styles.Add(MakeStyle(node.Values, table.LineWeights));

        return table;
    }

    private static PlotStyle MakeStyle(Dictionary<string, string> v, List<double> lineWeights)
    {
        // color_policy bits: 1 dither, 2 grayscale, 4 use true_color as an override. A missing
        // policy defaults to 1, dither only, with no override color.
        var flags = (int)ParseDouble(v.GetValueOrDefault("color_policy"), 1.0);
        var truecolor = (long)ParseDouble(v.GetValueOrDefault("true_color"), -1.0);
        var weightSel = (int)ParseDouble(v.GetValueOrDefault("lineweight_envelope_selector"), 0.0);
        var style = new PlotStyle
        {
            Name = v.GetValueOrDefault("name", string.Empty),
            LocalizedName = v.GetValueOrDefault("localized_name", string.Empty),
            Description = v.GetValueOrDefault("Description", string.Empty),
            // Override colors are packed as R, G, B in the low 24 bits.
            Color = (flags & 4) == 0 ? null
                : new RgbColor(
                    (byte)((truecolor >> 16) & 0xFF),
                    (byte)((truecolor >> 8) & 0xFF),
                    (byte)(truecolor & 0xFF)),
            Dither = (flags & 1) != 0,
            Grayscale = (flags & 2) != 0,
            Screen = (int)ParseDouble(v.GetValueOrDefault("screen"), 100.0),
            PhysicalPen = (int)ParseDouble(v.GetValueOrDefault("physical_pen_number"), 0.0),
            VirtualPen = (int)ParseDouble(v.GetValueOrDefault("virtual_pen_number"), 0.0),
            LinePatternSize = ParseDouble(v.GetValueOrDefault("linepattern_size"), 0.5),
            LineType = (int)ParseDouble(v.GetValueOrDefault("linetype"), 31.0),
            AdaptiveLineType = !v.TryGetValue("adaptive_linetype", out var adaptive) || ParseBool(adaptive),
            LineWeightMm = weightSel >= 1 && weightSel <= lineWeights.Count
                ? lineWeights[weightSel - 1]
                : null,
            FillStyle = (int)ParseDouble(v.GetValueOrDefault("fill_style"), 73.0),
            EndStyle = (int)ParseDouble(v.GetValueOrDefault("end_style"), 4.0),
            JoinStyle = (int)ParseDouble(v.GetValueOrDefault("join_style"), 5.0),
        };
        return style;
    }

    private static double ParseDouble(string? s, double fallback) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static bool ParseBool(string? s) =>
        string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);

    // --- Writing ---------------------------------------------------------

    // Decoded text, CRLF-free, in the member order AutoCAD emits.
    public string ToText()
    {
        var b = new StringBuilder();
        b.Append("Description=").Append(Description).Append('\n');
        b.Append("Type=").Append(IsColorDependent ? "true" : "false").Append('\n');
        b.Append("ScaleFactor=").Append(Fmt(ScaleFactor)).Append('\n');
        b.Append("ApplyFactor=").Append(ApplyFactor ? "true" : "false").Append('\n');
        b.Append("LineWeightUnits=").Append(LineWeightUnits.ToString(CultureInfo.InvariantCulture)).Append('\n');

        if (IsColorDependent)
        {
            b.Append("aci_table {\n");
            for (var i = 0; i < Styles.Count; i++)
                b.Append(' ').Append(i.ToString(CultureInfo.InvariantCulture))
                    .Append("={name=").Append(Styles[i].Name).Append('\n');
            b.Append("}\n");
        }

        b.Append("plot_styles {\n");
        for (var i = 0; i < Styles.Count; i++)
        {
            var s = Styles[i];
            var flags = (s.Dither ? 1 : 0) | (s.Grayscale ? 2 : 0) | (s.Color is not null ? 4 : 0);
            // Same packing as the read path, with an FF high byte.
            var truecolor = s.Color is { } c ? unchecked((int)0xFF000000) | (c.R << 16) | (c.G << 8) | c.B
                : IsColorDependent ? unchecked((int)0xFF000000) : -1;
            // Stored 1-based: the nearest envelope index plus one, so 0 keeps meaning "no
            // override" and a width not in the envelope is snapped to its closest entry.
            var weightSelector = s.LineWeightMm is { } w ? LineWeightSelector(w) + 1 : 0;

            b.Append(' ').Append(i.ToString(CultureInfo.InvariantCulture)).Append("{\n");
            b.Append("name=").Append(s.Name).Append('\n');
            b.Append("localized_name=").Append(s.LocalizedName).Append('\n');
            b.Append("Description=").Append(s.Description).Append('\n');
            b.Append("color=").Append(truecolor.ToString(CultureInfo.InvariantCulture)).Append('\n');
            if (IsColorDependent || s.Color is not null)
                b.Append("true_color=").Append(truecolor.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("color_policy=").Append(flags.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("physical_pen_number=").Append(s.PhysicalPen.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("virtual_pen_number=").Append(s.VirtualPen.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("screen=").Append(s.Screen.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("linepattern_size=").Append(Fmt(s.LinePatternSize)).Append('\n');
            b.Append("linetype=").Append(s.LineType.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("adaptive_linetype=").Append(s.AdaptiveLineType ? "true" : "false").Append('\n');
            b.Append("lineweight_envelope_selector=").Append(weightSelector.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("fill_style=").Append(s.FillStyle.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("end_style=").Append(s.EndStyle.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("join_style=").Append(s.JoinStyle.ToString(CultureInfo.InvariantCulture)).Append('\n');
            b.Append("}\n");
        }
        b.Append("}\n");

        b.Append("lineweight_envelope {\n");
        for (var i = 0; i < LineWeights.Count; i++)
            b.Append(' ').Append(i.ToString(CultureInfo.InvariantCulture)).Append('=').Append(Fmt(LineWeights[i])).Append('\n');
        b.Append("}\n");
        return b.ToString();
    }

    // Nearest envelope index.
    private int LineWeightSelector(double mm)
    {
        var best = 0;
        // Ties keep the lower index, because the comparison is strict. An empty envelope still
        // returns 0.
        for (var i = 1; i < LineWeights.Count; i++)
            if (Math.Abs(LineWeights[i] - mm) < Math.Abs(LineWeights[best] - mm))
                best = i;
        return best;
    }

    private static string Fmt(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    // The file-ready bytes: preview, Adler-32 of the compressed stream,
    // decoded length, encoded length, then the zlib stream.
    public byte[] ToBytes()
    {
        var text = ToText();
        var payload = Encoding.Latin1.GetBytes(text);

        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            using (var zlib = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(payload);
            compressed = ms.ToArray();
        }

        // The preview has to contain the "pmzlibcodec" marker, since Read searches for it.
        var preview = Encoding.ASCII.GetBytes(
            $"AutodeskPlotStyleTable{(IsColorDependent ? "ColorDependent" : "Named")}_3.0 "
            + "Perceptual.  Perceptual pmzlibcodec");

        using var file = new MemoryStream();
        file.Write(preview);
        // BitConverter writes in machine byte order, which is little-endian on the usual .NET
        // platforms.
        file.Write(BitConverter.GetBytes(Adler32(compressed)));   // checksum
        file.Write(BitConverter.GetBytes((uint)payload.Length));  // decoded
        file.Write(BitConverter.GetBytes((uint)compressed.Length)); // encoded
        file.Write(compressed);
        return file.ToArray();
    }

    public void Write(string path) => File.WriteAllBytes(path, ToBytes());

    // Adler-32 (RFC 1950): s1 starts at 1 and s2 at 0; per byte
    // s1 += byte and s2 += s1, each modulo 65521; checksum = s2 << 16 | s1.
    public static uint Adler32(ReadOnlySpan<byte> data)
    {
        uint s1 = 1, s2 = 0;
        foreach (var b in data)
        {
            s1 = (s1 + b) % 65521;
            s2 = (s2 + s1) % 65521;
        }
        // For example, an empty input gives s1 = 1 and s2 = 0, so the checksum is 1.
        return (s2 << 16) | s1;
    }

    // One block of the decoded text form: its members and named subblocks.
    private sealed class ParseNode
    {
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

        public List<(string Name, ParseNode Node)> Children { get; } = new();

        public ParseNode? Find(string name) => Children.Find(c => c.Name == name).Node;
    }
}
