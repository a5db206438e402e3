using NetTopologySuite.Geometries;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Plot composition for area labels: the polygon name, its code and the area line, wrapped and
/// fitted inside the polygon.
/// </summary>
public static class AreaLabels
{
    public const double NameMm = 2.5;
    public const double TextMm = 1.8;
    public const double Pitch = 1.55;

    /// <summary>Name wrap budget.</summary>
    public const int MaxNameLines = 2;

    public const int MaxCodeLines = 3;

    /// <summary>Largest plotted extent, in metres, that a provisional scale may give the median area.</summary>
    public const double ProvisionalPaperM = 0.15;

    /// <summary>Cap heights in metres for the chosen scale.</summary>
    public static (double Name, double Text) Heights(double scale, double metersPerUnit)
        => (Math.Max(0.2, scale * NameMm / 1000.0 / metersPerUnit), Math.Max(ProvisionalPaperM, scale * TextMm / 1000.0 / metersPerUnit));

    /// <summary>
    /// Uses the stored project scale; without one, picks the first standard scale from 1:250 on at
    /// which the median area extent plots within <see cref="ProvisionalPaperM"/>, and flags the
    /// result as provisional.
    /// </summary>
    public static int ScaleFor(Document d, IEnumerable<IEnumerable<Vector3d>> areas, double metersPerUnit, out bool provisional)
    {
        provisional = false;
        var stored = ProjectScale.Stored(d);
        if (stored > 0)
        {
            return stored;
        }
        provisional = true;
        var extents = areas.Select(a => BoundingBox3d.FromPoints(a.ToList()))
            .Where(b => !b.IsEmpty)
            .Select(b => Math.Max(b.Max.X - b.Min.X, b.Max.Y - b.Min.Y) * metersPerUnit)
            .Where(e => e > 0)
            .Order()
            .ToList();
        if (extents.Count == 0)
        {
            return 1000;
        }
        // Taking the upper middle of a sorted list, so with an even count the larger of the two
        // middle extents sets the scale.
        var span = extents[extents.Count / 2]; // median: one far outlier must not drag every label down
        // Picks the first standard scale of 250 or more at which the median extent fits on paper;
        // for example, a 60 m span plots at 0.24 m on 1:250 and at 0.12 m on 1:500, so 1:500 is
        // chosen. When no scale qualifies, the last standard scale is used.
        return ProjectScale.Standard.Where(s => s >= 250)
            .Cast<int?>()
            .FirstOrDefault(s => span / s!.Value <= ProvisionalPaperM)
            ?? ProjectScale.Standard[^1];
    }

    public static double Width(ITextMeasurer measurer, string text, double height)
    {
        var width = measurer.MeasureWidth(text, style: null!, height, 1);
        // When the measurer reports no width, width is estimated from the character count, so
        // wrapping still works.
        return width > 0 ? width : text.Length * 0.9 * height; // ~0.9 em per character
    }

    /// <summary>
    /// Wraps on spaces and after inner hyphens; a line that still does not fit is split into
    /// equal chunks by width.
    /// </summary>
    public static List<string> Wrap(string text, double max, Func<string, double> width)
    {
        var tokens = new List<(string Text, bool SpaceBefore)>();
        var start = 0;
        var space = false;
        for (var i = 0; i < text.Length; i++)
        {
            // Runs of spaces collapse, so no empty tokens are made.
            if (text[i] == ' ')
            {
                if (i > start)
                {
                    tokens.Add((text[start..i], space));
                }
                start = i + 1;
                space = true;
            }
            else if (text[i] == '-' && i + 1 < text.Length && text[i + 1] != ' ' && i > start)
            {
                tokens.Add((text[start..(i + 1)], space));
                start = i + 1;
                space = false;
            }
        }
        if (start < text.Length)
        {
            tokens.Add((text[start..], space));
        }
        var whole = new List<string>();
        var current = string.Empty;
        foreach (var (token, spaceBefore) in tokens)
        {
            var candidate = current.Length == 0 ? token : current + (spaceBefore ? " " : string.Empty) + token;
            // The first token on a line is always taken, even when it alone exceeds the budget, so
            // the loop always moves forward; the chunking below deals with the overflow.
            if (current.Length == 0 || width(candidate) <= max)
            {
                current = candidate;
                continue;
            }
            whole.Add(current);
            current = token;
        }
        if (current.Length > 0)
        {
            whole.Add(current);
        }
        var lines = new List<string>();
        foreach (var line in whole)
        {
            var w = width(line);
            // Lines under 8 characters are kept whole even when too wide, since splitting them
            // would leave fragments too short to read.
            if (w <= max || line.Length < 8)
            {
                lines.Add(line);
                continue;
            }
            // The chunk count is what the width calls for, capped so that a chunk keeps about four
            // characters. A 20-character line at 2.5 times the budget gives 3 chunks of 7, 7 and 6
            // characters.
            var parts = Math.Min((int)Math.Ceiling(w / max), Math.Max(1, line.Length / 4));
            var chunk = (int)Math.Ceiling(line.Length / (double)parts);
            for (var index = 0; index < line.Length; index += chunk)
            {
                lines.Add(line.Substring(index, Math.Min(chunk, line.Length - index)));
            }
        }
        return lines;
    }

    /// <summary>Widest line plus staggered line heights.</summary>
    public static (double Width, double Height) Size(IReadOnlyList<AreaLabelLine> lines, ITextMeasurer measurer)
        => (lines.Count == 0 ? 0 : lines.Max(l => Width(measurer, l.Text, l.Height)), lines.Sum(l => l.Height * Pitch));

    /// <summary>
    /// True when the padded label block around <paramref name="center"/> lies wholly inside the shape.
    /// </summary>
    public static bool Fits(Geometry shape, Vector3d center, IReadOnlyList<AreaLabelLine> lines, ITextMeasurer measurer)
    {
        if (lines.Count == 0)
        {
            // An empty label never counts as fitting.
            return false;
        }
        var (width, height) = Size(lines, measurer);
        // Padding is 35% of the smallest line height on every side, so text never touches the
        // polygon edge.
        var half = lines.Min(l => l.Height) * 0.35;
        var r = width / 2 + half;
        var t = height / 2 + half;
        var block = GeometryOps.Polygon(new[]
        {
            new Vector3d(center.X - r, center.Y - t, 0),
            new Vector3d(center.X + r, center.Y - t, 0),
            new Vector3d(center.X + r, center.Y + t, 0),
            new Vector3d(center.X - r, center.Y + t, 0),
        });
        // Covers, unlike Contains, accepts a block that touches the boundary.
        return shape.Covers(block);
    }

    private static readonly double[] Shrink = { 1.0, 0.8, 0.62, 0.48, 0.36, 0.27 };

    /// <summary>
    /// Tries the wrapped name, the wrapped code and the area line at shrinking wrap widths; then
    /// the wrapped name over the compact and area lines; finally the compact and area lines alone.
    /// </summary>
    public static IReadOnlyList<AreaLabelLine> Layout(Geometry shape, Vector3d center, string name, string code, string area, string compact, double nameHeight, double textHeight, ITextMeasurer measurer, out bool fits)
    {
        double ContentWidth() => Math.Max(
            name.Length > 0 ? Width(measurer, name, nameHeight) : 0,
            Math.Max(Width(measurer, code, textHeight), Width(measurer, area, textHeight)));
        // With no name, no name lines are wrapped, and the block holds only the code and area
        // lines.
        List<string> Wraps(string text, double column) => name.Length > 0 ? Wrap(text, column, t => Width(measurer, t, nameHeight)) : new List<string>();
        // The wrap column is always a fraction of this fixed width. Measuring again after wrapping
        // would shrink the ceiling on every pass.
        var ceiling = ContentWidth(); // natural content width: sizes the inset, then stays fixed
        foreach (var shrink in Shrink)
        {
            var column = ceiling * shrink;
            var nameLines = Wraps(name, column);
            var codeLines = Wrap(code, column, t => Width(measurer, t, textHeight));
            // A width that breaks the name or code into too many lines is skipped rather than
            // drawn.
            if (nameLines.Count > MaxNameLines || codeLines.Count > MaxCodeLines)
            {
                continue;
            }
            var trial = nameLines.Select(t => new AreaLabelLine(t, nameHeight))
                .Concat(codeLines.Select(t => new AreaLabelLine(t, textHeight)))
                .Concat(new[] { new AreaLabelLine(area, textHeight) })
                .ToList();
            if (Fits(shape, center, trial, measurer))
            {
                fits = true;
                return trial;
            }
        }
        if (name.Length > 0)
        {
            // The compact line replaces the code, so the column is recomputed from it, not from
            // the code.
            var column = Math.Max(Width(measurer, name, nameHeight), Math.Max(Width(measurer, compact, textHeight), Width(measurer, area, textHeight)));
            foreach (var shrink in Shrink)
            {
                var nameLines = Wraps(name, column * shrink);
                if (nameLines.Count > MaxNameLines)
                {
                    continue;
                }
                var trial = nameLines.Select(t => new AreaLabelLine(t, nameHeight))
                    .Concat(new[] { new AreaLabelLine(compact, textHeight), new AreaLabelLine(area, textHeight) })
                    .ToList();
                if (Fits(shape, center, trial, measurer))
                {
                    fits = true;
                    return trial;
                }
            }
        }
        var fallback = new[] { new AreaLabelLine(compact, textHeight), new AreaLabelLine(area, textHeight) };
        // The fallback is returned even when it does not fit, so the caller always gets lines and
        // learns of the overflow only through the fits flag.
        fits = Fits(shape, center, fallback, measurer);
        return fallback;
    }

    /// <summary>
    /// Stacks the lines vertically centered on the given center, each in its own pitched slot.
    /// </summary>
    public static void Draw(Transaction tr, Layer layer, IReadOnlyList<AreaLabelLine> lines, Vector3d center, ITextMeasurer measurer, Func<Entity, Entity> tag)
    {
        var heightSum = lines.Sum(l => l.Height * Pitch);
        var y = center.Y + heightSum / 2;
        foreach (var line in lines)
        {
            // Each line is centred in a slot Pitch times its own height tall, running downward
            // from the top of the block, so lines of mixed height stack without overlap.
            var slot = y - line.Height * Pitch / 2; // staggered slots, centered on the polygon
            y -= line.Height * Pitch;
            var text = new Text(layer, line.Text, new Vector3d(center.X, slot, 0), line.Height)
            {
                HorizontalAlignment = TextHorizontalAlignment.Center,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = new Vector3d(center.X, slot, 0),
            };
            // The insert point is derived from the alignment point after the text is set up, so
            // the centred placement holds.
            text.UpdateInsertPointFromAlignment(measurer);
            tr.Add(tag(text), null);
        }
    }
}
