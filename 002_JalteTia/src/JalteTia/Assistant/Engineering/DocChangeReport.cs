using System.Globalization;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// DocChangeReport — the compare workflow's PDF deliverable, drawn with SkiaSharp.
/// One block per slot carrying the word-level diff coloured by
/// <see cref="DocCompareColors"/>; DiffKind.Removed words keep their strike-through
/// — the redline cue on paper.
/// </summary>
public static class DocChangeReport
{
    private const float PageWidth = 595.28f;
    private const float PageHeight = 841.89f;
    private const float Margin = 50f;
    private const float BodySize = 9.5f;
    private const float LineHeight = 13.5f;

    public static byte[] Pdf(IReadOnlyList<DocChange> changes, DocCompareColors colors,
        string title, DateTime now)
    {
        using var ms = new MemoryStream();
        Write(ms, changes, colors, title, now);
        // The stream is disposed after ToArray, which still returns the written bytes.
        return ms.ToArray();
    }

    public static void Write(Stream output, IReadOnlyList<DocChange> changes,
        DocCompareColors colors, string title, DateTime now)
    {
        var metadata = new SKDocumentPdfMetadata
        {
            Title = "Change report — " + title,
            Creator = ToriiApp.AppName,
            Producer = ToriiApp.AppName,
        };
        using var document = SKDocument.CreatePdf(output, metadata);
        using var page = new PdfPageWriter(document, colors);

        page.WriteHeading("Change report", 15);
        // Pending count is shown in the summary line next to the total slot count.
        int pending = changes.Count(c => c.Pending);
        page.WriteLine($"{title} · {now.ToString(ToriiApp.TimeFormat, CultureInfo.InvariantCulture)} · " +
                  $"{changes.Count} slot(s), {pending} pending",
            ParseColor(colors.Header), false);
        page.AdvanceY(10);
        // With no changes the report still has its heading and one notice line.
        if (changes.Count == 0)
            page.WriteLine("No assist actions recorded.", ParseColor(colors.Header), false);

        foreach (var change in changes) page.WriteChange(change);
        // The last page must be ended before Close, or its content is not written.
        page.FinishPage();
        document.Close();
    }

    /// <summary>
    /// Parses a swatch colour given as hex. A malformed setting degrades to black
    /// rather than failing the whole report.
    /// </summary>
    internal static SKColor ParseColor(string hex)
        => SKColor.TryParse("#" + hex, out var color) ? color : SKColors.Black;

    // Holds the PDF page state and the shared paints; Dispose releases the paints.
    private sealed class PdfPageWriter : IDisposable
    {
        private readonly SKDocument d_document;
        private readonly DocCompareColors d_colors;
        private SKCanvas? d_canvas;
        private float d_y;
        private readonly SKPaint d_regular, d_bold, d_rule;

        public PdfPageWriter(SKDocument document, DocCompareColors colors)
        {
            d_document = document;
            d_colors = colors;
            d_regular = new SKPaint
                { Typeface = DocLayout.Face("Segoe UI", false, false), TextSize = BodySize, IsAntialias = true };
            d_bold = new SKPaint
                { Typeface = DocLayout.Face("Segoe UI", true, false), TextSize = BodySize, IsAntialias = true };
            d_rule = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        }

        private SKCanvas Canvas
        {
            get
            {
                // Pages are begun lazily: the first draw after a page break opens the next page
                // and resets the cursor to the top margin.
                if (d_canvas is null)
                {
                    d_canvas = d_document.BeginPage(595.28f, 841.89f);
                    d_y = 50;
                }
                return d_canvas;
            }
        }

        private void Room(float h)
        {
            // Touching Canvas first ensures a page is open, so d_y is valid before the fit test.
            _ = Canvas;
            // The bottom margin mirrors the top one; any block taller than the remaining space
            // moves whole to a fresh page instead of being split.
            if (d_y + h > 841.89f - 50f)
            {
                d_document.EndPage();
                d_canvas = null;
                _ = Canvas;
            }
        }

        public void WriteHeading(string text, float size)
        {
            using var p = new SKPaint
                { Typeface = DocLayout.Face("Segoe UI", true, false), TextSize = size,
                IsAntialias = true, Color = SKColors.Black };
            Room(size * 1.6f);
            Canvas.DrawText(text, 50, d_y + size, p);
            d_y += size * 1.6f;
        }

        // Flows a plain line of text across the frame in one colour.
        public void WriteLine(string text, SKColor color, bool bold)
        {
            var paint = bold ? d_bold : d_regular;
            paint.Color = color;
            // A single entry is passed and Measure splits it on spaces, so long header lines wrap
            // across the frame.
            foreach (var line in Measure([(text, false)], PageWidth - 2 * Margin, _ => paint))
            {
                Room(LineHeight);
                float x = Margin;
                foreach (var (w, _, width) in line)
                {
                    Canvas.DrawText(w, x, d_y + BodySize, paint);
                    // Spacing uses the same paint as the word, keeping plain lines consistent with
                    // the widths Measure returned.
                    x += width + paint.MeasureText(" ");
                }
                d_y += LineHeight;
            }
        }

        // Flows the label and the section's words into lines on the section's
        // measurement. Words of a token with this section's kind are marked with a
        // highlight box; removed words are struck through as well.
        private void Section(string label, IEnumerable<DiffToken> tokens,
            DiffKind hue, SKColor rule, SKColor strike, SKColor ink)
        {
            var words = new List<(string Text, bool Marked)> { (label, false) };
            foreach (var t in tokens)
                words.AddRange(t.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => (w, t.Kind == hue)));
            // The band spans the frame between the margins; the text keeps 4pt
            // padding on each side.
            const float frameWidth = PageWidth - 2 * Margin;
            // 8pt narrower than the band: 4pt padding each side, matching the x start of Margin +
            // 4.
            const float lineWidth = frameWidth - 8f;
            var lines = Measure(words, lineWidth,
                marked => marked && hue == DiffKind.Added ? d_bold : d_regular);
            foreach (var line in lines)
            {
                Room(13.5f);
                d_rule.Color = rule;
                Canvas.DrawRect(50, d_y, frameWidth, 13.5f, d_rule);
                // The label on the first line is set bold, as are added words.
                float x = 54;
                foreach (var (w, marked, width) in line)
                {
                    // The label is matched by reference rather than by text, so only the label
                    // itself is set bold on the first line, not a body word that happens to read
                    // the same.
                    var front = line == lines[0] && ReferenceEquals(w, label) || (marked && hue == DiffKind.Added)
                        ? d_bold : d_regular;
                    front.Color = ink;
                    if (marked)
                    {
                        d_rule.Color = strike;
                        // A highlight box behind the marked word, 1pt past its ends.
                        Canvas.DrawRect(x - 1, d_y + 1.5f, width + 2, 10.5f, d_rule);
                    }
                    // Baseline sits at body size plus 1pt inside the 13.5pt band.
                    Canvas.DrawText(w, x, d_y + 9.5f + 1, front);
                    if (marked && hue == DiffKind.Removed)
                    {
                        // Removed words are struck through in the text colour.
                        using var stroke = new SKPaint
                            { Color = ink, StrokeWidth = 0.7f, IsAntialias = true };
                        // The strike sits about 3pt above the baseline, near mid-height of
                        // lowercase text.
                        Canvas.DrawLine(x, d_y + 7.5f, x + width, d_y + 7.5f, stroke);
                    }
                    x += width + d_regular.MeasureText(" ");
                }
                d_y += 13.5f;
            }
        }

        /// <summary>
        /// Greedy line fill of <paramref name="words"/> into
        /// <paramref name="width"/> on the section's measurement.
        /// </summary>
        private static List<List<(string Text, bool Marked, float Width)>> Measure(
            IReadOnlyList<(string Text, bool Marked)> words, float width, Func<bool, SKPaint> paintFor)
        {
            var lines = new List<List<(string, bool, float)>>();
            var current = new List<(string, bool, float)>();
            float x = 0;
            float space = paintFor(false).MeasureText(" ");
            // Text with spaces is split into single words, but a run starting with '−' or '+'
            // stays whole and is placed as one unit.
            foreach (var (t, marked) in words.SelectMany(w =>
                         w.Text.Contains(' ', StringComparison.Ordinal) && !w.Text.StartsWith('−') &&
                         !w.Text.StartsWith('+')
                             ? w.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(x => (x, w.Marked))
                             : new[] { w }))
            {
                float tw = paintFor(marked).MeasureText(t);
                // A word is always placed on an empty line even when it is wider than the frame,
                // so an overlong word overflows rather than looping forever.
                if (current.Count > 0 && x + tw > width)
                {
                    lines.Add(current);
                    current = new List<(string, bool, float)>();
                    x = 0;
                }
                current.Add((t, marked, tw));
                // Each word reserves a trailing space measured with the unmarked paint; the
                // overflow test adds the next word without it, so a line may end exactly at the
                // frame width.
                x += tw + space;
            }
            // Empty input yields no lines, so nothing is drawn and no page is started for it.
            if (current.Count > 0) lines.Add(current);
            return lines;
        }

        public void AdvanceY(float pt) => d_y += pt;

        public void WriteChange(DocChange change)
        {
            // Reserves about four lines so a change's header is not left alone at the bottom of a
            // page.
            Room(54);
            WriteLine(change.Header, ParseColor(d_colors.Header), true);
            // Before and after are flowed as separate sections, never sharing a line.
            Section("Before", change.Diff.Before, DiffKind.Removed,
                ParseColor(d_colors.RemovedBg), ParseColor(d_colors.RemovedWord), ParseColor(d_colors.RemovedText));
            Section("After", change.Diff.After, DiffKind.Added,
                ParseColor(d_colors.AddedBg), ParseColor(d_colors.AddedWord), ParseColor(d_colors.AddedText));
            AdvanceY(10);
        }

        public void FinishPage()
        {
            // Ensures at least one page exists, so an empty report still ends one open page before
            // the document closes.
            _ = Canvas;
            d_document.EndPage();
            d_canvas = null;
        }

        public void Dispose()
        {
            d_regular.Dispose();
            d_bold.Dispose();
            d_rule.Dispose();
        }
    }
}
