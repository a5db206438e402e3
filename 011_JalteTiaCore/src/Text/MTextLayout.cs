/*
 * Lays out multiline formatted text as positioned text runs, line records and decoration segments.
 * Build parses the entity's value into paragraphs. LayoutParagraph breaks each paragraph into
 * lines of word, space, tab and stack items, wrapping only when a rectangle width is set. Build
 * then places baselines downward from y=0, aligns each line horizontally and passes it to
 * ProduceLineRuns, which merges items into runs and emits stacks and decorations. One WidthCache
 * is shared by every step. Height is taken from the last line's runs, and only after that are all
 * Y values shifted for the vertical attachment.
 */
namespace JalteTia.Core.Text;

public static class MTextLayout
{
    /// <summary>Default tab-stop interval, in text heights.</summary>
    public const double DefaultTabSize = 4.0;

    /// <summary>Underline offset from the baseline, in text heights.</summary>
    public const double UnderlineOffset = -0.2;

    /// <summary>Overline offset from the baseline, in text heights.</summary>
    public const double OverlineOffset = 1.2;

    // Slant of the diagonal stack separator: 55 degrees, in radians.
    private const double SlantAngle = 0.9599310885968813;

    /// <summary>
    /// Builds the layout in one pass over the lines. X starts at the attachment point, and Y runs
    /// downward, with the top of the text at 0 until OffsetAll moves it.
    /// </summary>
    public static MTextLayoutResult Build(Entities.MText mt, ITextMeasurer measurer)
    {
        var baseFormat = MTextFormat.BaseFormat(mt.Style, mt.Height);
        double h = baseFormat.Height;
        // A zero or negative rectangle width becomes 0, which turns off wrapping and justification
        // everywhere below.
        double rectW = mt.RectangleWidth > 0.0 ? mt.RectangleWidth : 0.0;
        var widths = new WidthCache(measurer);
        var paragraphs = new List<LineLayout>();

        // Each parsed paragraph appends one or more lines, so the list named paragraphs actually
        // holds lines.
        foreach (var para in MTextFormat.Parse(mt.Value, baseFormat))
            LayoutParagraph(para, h, rectW, widths, paragraphs);

        var result = new MTextLayoutResult();

        // Exactly style: fixed 5/3-height pitch, first baseline one text height down.
        double factor = mt.LineSpacingFactor > 0.0 ? mt.LineSpacingFactor : 1.0;
        // In the non-exact case, the pitch is a third of each line's max height plus the lower
        // line's ascent. For two lines of height 3 and ascent 3 that is 1 + 1 + 3 = 5, which
        // equals the exact pitch of 5/3 × 3. Larger items widen only the non-exact spacing.
        bool exactly = mt.LineSpacingStyle == Entities.MTextLineSpacingStyle.Exactly;
        var baselines = new double[paragraphs.Count];
        for (int i = 0; i < paragraphs.Count; i++)
        {
            // The first baseline sits one ascent below y=0, so a raised stack or overline on the
            // first line still stays below the top.
            if (i == 0)
                baselines[0] = exactly ? -h : -paragraphs[0].Ascent;
            else
                baselines[i] = baselines[i - 1] - (exactly
                    ? factor * (5.0 / 3.0) * h
                    : factor * (paragraphs[i - 1].MaxHeight / 3.0 + paragraphs[i].MaxHeight / 3.0 + paragraphs[i].Ascent));
        }

        // Left ink offset of each line that starts with a text item.
        foreach (var line in paragraphs)
        {
            // InkStart stays 0 for lines that begin with a tab or stack, or when the measurer
            // returns no bounds.
            var firstText = line.Items.FirstOrDefault();
            if (firstText is not null && firstText.Kind == ItemKind.Text)
            {
                var ib = measurer.MeasureGlyphBounds(firstText.Text, firstText.Format.Style,
                    firstText.Format.Height, firstText.Format.WidthFactor);
                if (ib is { } leftIb) line.InkStart = leftIb.MinX;
            }
        }

        // Determine overall width.
        double overallW = rectW > 0.0 ? rectW
            : paragraphs.DefaultIfEmpty().Max(p => p is null ? 0.0 : p.Indent + p.InkWidth + p.RightIndent);

        // Horizontal attachment ordinal: 1,4,7 left; 2,5,8 center; 3,6,9 right.
        int col = (((int)mt.Attachment) - 1) % 3;
        // Attachment ordinals run 1 to 9 row by row. For example, 6 gives col (5 % 3) = 2 (right)
        // and row 5 / 3 = 1 (middle).
        int row = (((int)mt.Attachment) - 1) / 3; // 0 top, 1 middle, 2 bottom

        // Left edge of the text box relative to the insertion point: 0 for left, minus half the
        // width for center, minus the full width for right.
        double left = col switch { 0 => 0.0, 1 => -overallW / 2.0, _ => -overallW };
        result.Width = overallW;

        // Position items per line.
        int lineRunStart = 0;
        for (int li = 0; li < paragraphs.Count; li++)
        {
            var line = paragraphs[li];
            // Available width between the line's own indents. It is inside this width that center
            // or right alignment distributes the spare space.
            double areaW = overallW - line.Indent - line.RightIndent;
            var align = line.Paragraph.Alignment;
            if (align == MTextParagraphAlignment.Default)
                align = col switch { 0 => MTextParagraphAlignment.Left, 1 => MTextParagraphAlignment.Center, _ => MTextParagraphAlignment.Right };

            double start = left + line.Indent;
            double adjust = align switch
            {
                MTextParagraphAlignment.Center => (areaW - line.InkWidth) / 2.0,
                MTextParagraphAlignment.Right => (areaW - line.InkWidth),
                _ => 0.0,
            };
            double startX = start + adjust;
            // Shifting by InkStart makes the measured left ink edge, not the advance origin, land
            // on startX.
            double ofx = startX - line.InkStart;

            // Justification extra per space (distributed / non-last justified lines)
            double extraPerSpace = 0.0;
            int spaceCount = line.Items.Count(x => x.Kind == ItemKind.Space);
            // Stretching applies only to wrapped text with positive slack. Distributed stretches
            // every line, while Justified leaves the last line of each paragraph at its natural
            // width.
            if (spaceCount > 0 && rectW > 0.0 && areaW > line.InkWidth)
            {
                if (align == MTextParagraphAlignment.Distributed ||
                    (align == MTextParagraphAlignment.Justified && !line.LastOfParagraph))
                {
                    extraPerSpace = (areaW - line.InkWidth) / spaceCount;
                }
            }

            // The line record stores the aligned ink start and the pre-offset baseline. OffsetAll
            // later moves only its baseline.
            result.Lines.Add(new MTextLine(line.Text, baselines[li], startX, line.InkWidth, line.MaxHeight));

            // Remembers where this line's runs begin. After the loop it marks the first run of the
            // last line, which ComputeLineInk needs.
            lineRunStart = result.Runs.Count;
            ProduceLineRuns(line, ofx, baselines[li], extraPerSpace, widths, result);
        }

        // Overall height.
        if (paragraphs.Count == 0) return result;
        var last = paragraphs[^1];
        int firstRunOfLast = lineRunStart;
        // The runs are still unshifted here, so they share a coordinate frame with baselines[^1].
        double lineInk = ComputeLineInk(last, baselines[^1], result.Runs.Skip(firstRunOfLast), measurer);
        // Total height is the depth of the last baseline plus the ink below it. For example, a
        // baseline at -5 with 0.6 of descent gives 5.6.
        double height = -baselines[^1] + lineInk;
        result.Height = height;

        // Vertical attachment: outer top is height=0; center = half; bottom = full height downward.
        double yOffset = row switch { 0 => 0.0, 1 => height / 2.0, _ => height };
        // Row 0 (top) needs no shift. Middle and bottom rows move everything up, so the attachment
        // point lands at the vertical center or bottom.
        if (yOffset != 0.0) OffsetAll(result, yOffset);
        return result;
    }

    // Depth below the last baseline: room for underlines, then the lowest ink of the line's runs.
    private static double ComputeLineInk(LineLayout line, double baseline, IEnumerable<MTextPlacedRun> lineRuns, ITextMeasurer measurer)
    {
        // Underlined text reserves 0.2 × its height below the baseline, matching UnderlineOffset.
        // The largest underlined height on the line sets this reserve.
        double descent = line.Items.Any(x => x.Format.Underline)
            ? 8.0 / 40.0 * line.Items.Where(x => x.Format.Underline).Max(x => x.Format.Height)
            : 0.0;
        foreach (var r in lineRuns)
        {
            // Whitespace-only runs have no ink, so they are skipped.
            if (string.IsNullOrWhiteSpace(r.Text)) continue;
            var fmt = r.Format;
            // Each run's depth is measured from its own Y, so offset runs and stack parts are
            // included. The deepest glyph bottom wins.
            var b = measurer.MeasureGlyphBounds(r.Text, fmt.Style, fmt.Height, fmt.WidthFactor);
            if (b is { } bnd)
                descent = Math.Max(descent, baseline - (r.Y + bnd.MinY));
        }
        // Clamped so a line with no descent never reduces the height.
        return Math.Max(0.0, descent);
    }

    private static void OffsetAll(MTextLayoutResult result, double yOffset)
    {
        // Runs, decorations and lines are records, so each entry is replaced with a shifted copy
        // rather than changed in place.
        for (int i = 0; i < result.Runs.Count; i++)
            result.Runs[i] = result.Runs[i] with { Y = result.Runs[i].Y + yOffset };
        for (int i = 0; i < result.Decorations.Count; i++)
        {
            var d = result.Decorations[i];
            result.Decorations[i] = d with { Y1 = d.Y1 + yOffset, Y2 = d.Y2 + yOffset };
        }
        for (int i = 0; i < result.Lines.Count; i++)
            result.Lines[i] = result.Lines[i] with { Baseline = result.Lines[i].Baseline + yOffset };
    }

    /// <summary>
    /// Returns (top width, bottom width, total width) for a stack's two parts. Diagonal stacks
    /// place the parts side by side; the other kinds take the wider part's width.
    /// </summary>
    private static (double Top, double Bottom, double Width) LayoutStack(MTextStackToken s, WidthCache widths)
    {
        // Both parts use the stack format at its own height. The same widths are recomputed in
        // EmitStack, so the two always agree.
        double topW = widths.AdvanceWidth(s.Top, s.Format, s.Format.Height);
        double botW = widths.AdvanceWidth(s.Bottom, s.Format, s.Format.Height);
        // Diagonal parts sit side by side, so their widths add. Fraction and tolerance parts are
        // stacked, so the wider part sets the width.
        double width = s.Kind == MTextStackKind.Diagonal ? topW + botW : Math.Max(topW, botW);
        return (topW, botW, width);
    }

    private static MTextLayout.AbstractItem MakeItem(ItemKind kind, string text, MTextCharFormat fmt, WidthCache widths)
    {
        // Trim is the advance width minus the measured width, clamped at 0. For example, an
        // advance of 10 with a measured width of 9.4 gives 0.6. It lets the last item of a line
        // overhang its side bearing when testing fit.
        double w = widths.AdvanceWidth(text, fmt, fmt.Height);
        // Spaces get no trim, so trailing spaces count fully toward content width.
        double trim = kind == ItemKind.Space ? 0.0 : Math.Max(0.0, w - widths.MeasureWidth(text, fmt, fmt.Height));
        return new AbstractItem(kind, text, fmt, w, trim);
    }

    private static void LayoutParagraph(MTextParagraph para, double h, double rectW, MTextLayout.WidthCache widths, List<LineLayout> output)
    {
        // Flatten tokens into items (splitting runs into words and spaces when wrapping).
        var items = new List<AbstractItem>();
        // Each token becomes items. Tab widths start at 0 and are filled in once their position on
        // the line is known.
        foreach (var tok in para.Tokens)
        {
            switch (tok)
            {
                case MTextTextToken tt:
                    // When wrapping, text is cut into alternating word and space items so a line
                    // can break between words. Without wrapping, each token stays one item.
                    if (rectW > 0.0)
                    {
                        foreach (var (word, isSpace) in SplitWords(tt.Text))
                            items.Add(MakeItem(isSpace ? ItemKind.Space : ItemKind.Text, word, tt.Format, widths));
                    }
                    else
                    {
                        items.Add(MakeItem(ItemKind.Text, tt.Text, tt.Format, widths));
                    }
                    break;
                case MTextTabToken tb:
                    items.Add(new AbstractItem(ItemKind.Tab, string.Empty, tb.Format, 0.0));
                    break;
                case MTextStackToken sk:
                {
                    var dims = LayoutStack(sk, widths);
                    items.Add(new AbstractItem(ItemKind.Stack, string.Empty, sk.Format, dims.Width, stack: sk));
                    break;
                }
            }
        }

        // Indents are stored in text heights and scaled by the base height h, not by each run's
        // height. The first line adds FirstIndent on top of LeftIndent.
        double firstIndent = (para.LeftIndent + para.FirstIndent) * h;
        double restIndent = para.LeftIndent * h;
        double rightIndent = para.RightIndent * h;

        var current = new LineLayout(para, firstIndent, rightIndent);
        double currentX = 0.0;
        // Spaces wait here until the next word shows it fits on the same line. On a wrap they are
        // dropped.
        var pendingSpaces = new List<AbstractItem>();

        // Commits waiting spaces before a tab so the tab stop is measured from after them.
        void FlushSpacesIntoCurrent()
        {
            current.Items.AddRange(pendingSpaces);
            currentX += pendingSpaces.Sum(s => s.Width);
            pendingSpaces.Clear();
        }
        // Closes the current line and records its widths, heights and ascent. Callers must start a
        // new LineLayout afterwards.
        void EndLine(bool lastOfParagraph)
        {
            current.LastOfParagraph = lastOfParagraph;
            // Only the paragraph's final line keeps its trailing spaces. Lines ended by a wrap
            // lose them.
            if (lastOfParagraph && pendingSpaces.Count > 0)
            {
                // Trailing spaces only pad the ending paragraph; they never spill onto a new line.
                current.Items.AddRange(pendingSpaces);
                currentX += pendingSpaces.Sum(s => s.Width);
            }
            pendingSpaces.Clear();
            // Subtracting the last item's Trim makes ContentWidth end at that item's ink rather
            // than its advance.
            current.ContentWidth = currentX - (current.Items.Count == 0 ? 0.0 : current.Items[^1].Trim);
            // An empty line, such as a blank paragraph, still takes the paragraph's starting
            // height, so it occupies vertical space.
            current.MaxHeight = current.Items.Count == 0 ? para.StartFormat.Height : current.Items.Max(i => i.Format.Height);
            current.Ascent = current.Items.Count == 0 ? para.StartFormat.Height : current.Items.Max(i => i.Ascent);
            output.Add(current);
        }

        foreach (var it in items)
        {
            switch (it.Kind)
            {
                case ItemKind.Space:
                    // Never start a wrapped line with spaces (wrap consumes the space at the break).
                    if (current.Items.Count == 0 && output.Count > 0 && ReferenceEquals(output[^1].Paragraph, para)) break;
                    // A space at the start of a paragraph's first line is kept, because the
                    // previous output line belongs to another paragraph.
                    pendingSpaces.Add(it);
                    break;
                case ItemKind.Tab:
                {
                    FlushSpacesIntoCurrent();
                    // Tab stops are measured from the line's left edge including indent, so an
                    // indented line reaches the same absolute stops.
                    double endX = NextTabStop(para, current.Indent + currentX, h);
                    // Wraps when the tab's stop lies past the right limit, that is when endX
                    // exceeds rectW minus the right indent. A tab at the start of a line never
                    // wraps.
                    if (rectW > 0.0 && current.Items.Count > 0 && endX - current.Indent > rectW - current.Indent - current.RightIndent)
                    {
                        EndLine(false);
                        current = new LineLayout(para, restIndent, rightIndent);
                        currentX = 0.0;
                        // On the new line the stop is found again from its indent.
                        endX = NextTabStop(para, current.Indent, h);
                    }
                    // The tab's width is whatever distance reaches the stop.
                    it.Width = endX - (current.Indent + currentX);
                    current.Items.Add(it);
                    currentX += it.Width;
                    break;
                }
                case ItemKind.Text:
                case ItemKind.Stack:
                {
                    // Waiting spaces count toward the fit test only if the item stays on this
                    // line.
                    double gap = pendingSpaces.Sum(s => s.Width);
                    // The fit test drops the item's trailing Trim and allows 1e-9 of rounding. The
                    // first item on a line is always placed, even if too wide, so an overlong word
                    // gets its own line instead of looping.
                    if (rectW > 0.0 && current.Items.Count > 0 &&
                        currentX + gap + it.Width - it.Trim > rectW - current.Indent - current.RightIndent + 1e-9)
                    {
                        EndLine(false);
                        current = new LineLayout(para, restIndent, rightIndent);
                        currentX = 0.0;
                    }
                    else
                    {
                        // The item fits, so the spaces before it become part of the line.
                        current.Items.AddRange(pendingSpaces);
                        currentX += gap;
                    }
                    // Cleared in both branches: after a wrap, the spaces at the break are
                    // discarded.
                    pendingSpaces.Clear();
                    current.Items.Add(it);
                    currentX += it.Width;
                    break;
                }
            }
        }
        // Always closes a final line, so every paragraph yields at least one line even with no
        // tokens.
        EndLine(true);
    }

    /// <summary>
    /// The next tab stop strictly after x: the first explicit stop (in text heights) beyond x,
    /// else the next multiple of the default tab interval.
    /// </summary>
    private static double NextTabStop(MTextParagraph para, double x, double h)
    {
        // Explicit stops are in text heights and are checked in their stored order. The first one
        // beyond x by more than 1e-9 is taken.
        foreach (double stop in para.TabStops)
            if (stop * h > x + 1e-9) return stop * h;
        double def = 4.0 * h;
        // Example with h=2, so the interval is 8: x=5 gives (0+1)×8 = 8, and x=8 gives (1+1)×8 =
        // 16. A position exactly on a stop moves to the next one.
        return (Math.Floor(x / def + 1e-9) + 1.0) * def;
    }

    /// <summary>Splits text into alternating words and runs of space characters.</summary>
    private static IEnumerable<(string, bool)> SplitWords(string text)
    {
        // Empty text yields nothing, because the loop starting at 1 never runs.
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
        {
            // A segment ends at the end of the text or where space-ness changes. For example, "ab
            // cd" yields ("ab", false), ("  ", true), ("cd", false).
            if (i == text.Length || (text[i] == ' ') != (text[start] == ' '))
            {
                yield return (text.Substring(start, i - start), text[start] == ' ');
                start = i;
            }
        }
    }

    /// <summary>
    /// Merges consecutive text and space items with equal format into single runs, starting at
    /// startX. Tabs and stacks break runs.
    /// </summary>
    private static void ProduceLineRuns(LineLayout line, double startX, double baseline, double extraPerSpace, MTextLayout.WidthCache widths, MTextLayoutResult result)
    {
        var sb = new System.Text.StringBuilder();
        MTextCharFormat? runFmt = null;
        double runStartX = 0.0;
        double runWidth = 0.0; // Width of the run being gathered.
        double x = startX;

        // The trim argument shortens only the width passed on to decorations. Run positions are
        // not affected.
        void FlushRun(double trim)
        {
            // Runs sharing a line get a vertical shift from their own height against the line's
            // max height.
            if (runFmt is not null && sb.Length > 0)
                EmitRuns(sb.ToString(), runStartX, baseline + ComputeYOffset(runFmt, line.MaxHeight), runWidth - trim, runFmt, widths, result);
            sb.Clear();
            runFmt = null;
            runWidth = 0.0;
        }

        // The last item is flushed with its Trim, so decorations end at its ink instead of its
        // advance.
        var lastIndex = line.Items.Count - 1;
        for (int idx = 0; idx < line.Items.Count; idx++)
        {
            var it = line.Items[idx];
            switch (it.Kind)
            {
                case ItemKind.Text:
                case ItemKind.Space:
                {
                    // Spaces carry the justification extra, which pushes the following words
                    // right.
                    double contrib = it.Width + (it.Kind == ItemKind.Space ? extraPerSpace : 0.0);
                    // While justifying, every item starts its own run so each stretched space
                    // moves the next word. Otherwise a run ends only when the format changes.
                    if (runFmt is null || runFmt != it.Format || extraPerSpace > 0.0)
                    {
                        FlushRun(0.0);
                        runFmt = it.Format;
                        runStartX = x;
                    }
                    sb.Append(it.Text);
                    runWidth += contrib;
                    x += contrib;
                    if (idx == lastIndex) FlushRun(it.Trim);
                    break;
                }
                case ItemKind.Tab:
                    // A tab ends the current run and only advances x, producing no run.
                    FlushRun(0.0);
                    x += it.Width;
                    break;
                case ItemKind.Stack:
                    FlushRun(0.0);
                    // Stacks are emitted whole at the current pen position, using the same
                    // line-height alignment as text.
                    EmitStack(it.Stack!, x, baseline + ComputeYOffset(it.Format, line.MaxHeight), widths, result);
                    x += it.Width;
                    break;
            }
        }
        // Flushes a run that did not end at the last index. It does nothing if the run was already
        // emitted.
        FlushRun(0.0);
    }

    /// <summary>Places a stack's two parts and its bar.</summary>
    private static void EmitStack(MTextStackToken s, double x, double baseline, MTextLayout.WidthCache widths, MTextLayoutResult result)
    {
        // All stack geometry scales with the stack's own height h.
        double h = s.Format.Height;
        // The parts are drawn without underline, overline or strikethrough. An underline is added
        // once across the whole stack below.
        var partFormat = s.Format with { Underline = false, Overline = false, Strikethrough = false };
        var dims = LayoutStack(s, widths);
        double topW = dims.Top, botW = dims.Bottom, total = dims.Width;

        switch (s.Kind)
        {
            // Fraction: the top part sits 4/3·h above the bottom part, both centered within the
            // wider width. The bar sits between them at 7/6·h.
            case MTextStackKind.Fraction:
                EmitRuns(s.Top, x + (total - topW) / 2.0, baseline + (4.0 / 3.0) * h, topW, partFormat, widths, result);
                EmitRuns(s.Bottom, x + (total - botW) / 2.0, baseline, botW, partFormat, widths, result);
                // The bar spans the wider measured (ink) width from x, not the advance width used
                // for centering.
                double fracBar = Math.Max(widths.MeasureWidth(s.Top, partFormat, h), widths.MeasureWidth(s.Bottom, partFormat, h));
                result.Decorations.Add(new MTextDecoration(x, baseline + (7.0 / 6.0) * h, x + fracBar, baseline + (7.0 / 6.0) * h, s.Format.Color));
                break;
            // Tolerance: the parts are stacked like a fraction but left-aligned, with no bar.
            case MTextStackKind.Tolerance:
                EmitRuns(s.Top, x, baseline + (4.0 / 3.0) * h, topW, partFormat, widths, result);
                EmitRuns(s.Bottom, x, baseline, botW, partFormat, widths, result);
                break;
            default: // Diagonal: raised top, slanted separator line, bottom beside it
            {
                // The top part is raised by one text height.
                EmitRuns(s.Top, x, baseline + h, topW, partFormat, widths, result);
                // The separator's midpoint sits h/6 before the end of the top part, at the raised
                // baseline.
                double gx = x + topW - h / 6.0, gy = baseline + h;
                // Half-length h along the 55° slant, so the separator is 2h long, centered on (gx,
                // gy).
                double dx = h * Math.Cos(SlantAngle), dy = h * Math.Sin(SlantAngle);
                result.Decorations.Add(new MTextDecoration(gx - dx, gy - dy, gx + dx, gy + dy, s.Format.Color));
                // The bottom part starts right after the top part's advance, on the line's
                // baseline.
                EmitRuns(s.Bottom, x + topW, baseline, botW, partFormat, widths, result);
                break;
            }
        }
        // A stack underline spans the full stack width computed by LayoutStack.
        if (s.Format.Underline)
            result.Decorations.Add(new MTextDecoration(x, baseline + UnderlineOffset * h, x + total, baseline + UnderlineOffset * h, s.Format.Color));
    }

    /// <summary>Emits a run, splitting it into per-character runs when tracking ≠ 1.</summary>
    private static void EmitRuns(string text, double x, double baseline, double width, MTextCharFormat fmt, MTextLayout.WidthCache widths, MTextLayoutResult result)
    {
        // With tracking of 1 (within 1e-9), the text is one run.
        if (Math.Abs(fmt.Tracking - 1.0) < 1e-9)
        {
            result.Runs.Add(new MTextPlacedRun(text, x, baseline, fmt));
        }
        else
        {
            // Place each text element by the tracked width of the text before it.
            var wide = fmt with { Tracking = 1.0 };
            // The prefix accumulates the text before each element, so each element's offset is the
            // untracked prefix advance scaled by the tracking. For example, a prefix advance of 4
            // at tracking 1.5 gives 6.
            var prefix = new System.Text.StringBuilder();
            // Text elements keep combining sequences and surrogate pairs together in one run.
            var element = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (element.MoveNext())
            {
                string el = (string)element.Current;
                // Each element run carries tracking 1, so its glyphs are drawn unspaced and the
                // spacing comes only from placement.
                result.Runs.Add(new MTextPlacedRun(el, x + widths.AdvanceWidth(prefix.ToString(), wide, fmt.Height) * fmt.Tracking, baseline, wide));
                prefix.Append(el);
            }
        }
        double height = fmt.Height;
        // Decorations span the given width at fixed fractions of the height: -0.2 for underline,
        // 1.2 for overline and 0.5 for strikethrough.
        if (fmt.Underline)
            result.Decorations.Add(new MTextDecoration(x, baseline + UnderlineOffset * height, x + width, baseline + UnderlineOffset * height, fmt.Color));
        if (fmt.Overline)
            result.Decorations.Add(new MTextDecoration(x, baseline + OverlineOffset * height, x + width, baseline + OverlineOffset * height, fmt.Color));
        if (fmt.Strikethrough)
            result.Decorations.Add(new MTextDecoration(x, baseline + 0.5 * height, x + width, baseline + 0.5 * height, fmt.Color));
    }

    /// <summary>Vertical position of a small run on a taller line: bottom / center / top aligned.</summary>
    private static double ComputeYOffset(MTextCharFormat fmt, double maxH)
        => fmt.VerticalAlignment switch
        {
            MTextVerticalAlignment.Center => (maxH - fmt.Height) / 2.0,
            MTextVerticalAlignment.Top => maxH - fmt.Height,
            _ => 0.0,
        };

    // --- Internal layout model ---

    private enum ItemKind { Text, Space, Tab, Stack }

    /// <summary>
    /// One unit of line layout: a word, a space run, a tab or a stack, with its advance width and
    /// trailing trim.
    /// </summary>
    private sealed class AbstractItem
    {
        public ItemKind Kind { get; }
        public string Text { get; }
        public MTextCharFormat Format { get; }
        /// <summary>
        /// Settable because a tab's width is known only when LayoutParagraph places it.
        /// </summary>
        public double Width { get; set; }
        /// <summary>Advance width beyond the measured width; zero for spaces.</summary>
        public double Trim { get; }
        public MTextStackToken? Stack { get; }

        public AbstractItem(ItemKind kind, string text, MTextCharFormat format, double width, double trim = 0.0, MTextStackToken? stack = null)
        {
            Kind = kind; Text = text; Format = format; Width = width; Trim = trim; Stack = stack;
        }

        /// <summary>
        /// Height above the baseline. Fraction and tolerance stacks reach 4/3·h + h = 7/3·h,
        /// diagonal stacks reach h + h = 2h, and overlined text reaches 1.2·h.
        /// </summary>
        public double Ascent => Kind switch
        {
            ItemKind.Stack => Stack!.Kind == MTextStackKind.Diagonal ? 2.0 * Format.Height : (7.0 / 3.0) * Format.Height,
            _ => Format.Overline ? OverlineOffset * Format.Height : Format.Height,
        };
    }

    /// <summary>
    /// One output line: its items, its indents and the metrics that EndLine and Build fill in.
    /// </summary>
    private sealed class LineLayout
    {
        public MTextParagraph Paragraph { get; }
        public double Indent { get; }
        public double RightIndent { get; }
        public List<AbstractItem> Items { get; } = new();
        public bool LastOfParagraph { get; set; }
        public double MaxHeight { get; set; }
        public double Ascent { get; set; }
        public double ContentWidth { get; set; }
        public double InkStart { get; set; }
        /// <summary>
        /// Width from the first glyph's left ink to the last item's right ink, used for alignment
        /// and overall width.
        /// </summary>
        public double InkWidth => ContentWidth - InkStart;

        public LineLayout(MTextParagraph p, double indent, double rightIndent) { Paragraph = p; Indent = indent; RightIndent = rightIndent; }

        /// <summary>
        /// Rebuilds the line as plain text. Tabs become a tab character, and stacks become top, a
        /// separator (| for tolerance, # for diagonal, / otherwise) and bottom.
        /// </summary>
        public string Text => string.Concat(Items.Select(i => i.Kind == ItemKind.Tab ? "\t"
            : i.Kind == ItemKind.Stack ? i.Stack!.Top + (i.Stack!.Kind == MTextStackKind.Tolerance ? "|" : i.Stack!.Kind == MTextStackKind.Diagonal ? "#" : "/") + i.Stack!.Bottom
            : i.Text));
    }

    /// <summary>
    /// Measures run widths with tracking applied; caches the width of the pad string
    /// per style, height and width factor.
    /// </summary>
    private sealed class WidthCache
    {
        private ITextMeasurer _measurer;
        /// <summary>
        /// Pad widths keyed by style, height and width factor. Tracking is not part of the key,
        /// since it is applied after measuring.
        /// </summary>
        private readonly Dictionary<(Model.TextStyle Style, double Height, double WidthFactor), double> _suffix;

        /// <summary>
        /// One instance is shared by a whole Build call, so pad widths are measured once per key.
        /// </summary>
        public WidthCache(ITextMeasurer m) { _measurer = m; _suffix = new(); }

        /// <summary>Measured width of a run, with tracking applied.</summary>
        public double MeasureWidth(string text, MTextCharFormat fmt, double height)
            => text.Length == 0 ? 0.0 : _measurer.MeasureWidth(text, fmt.Style, height, fmt.WidthFactor) * fmt.Tracking;

        /// <summary>
        /// Advance width of a run, with tracking applied. Text not ending in a space is measured
        /// with a pad appended and the pad's own width subtracted.
        /// </summary>
        public double AdvanceWidth(string text, MTextCharFormat fmt, double height)
        {
            // Empty text has zero advance and is never measured or cached.
            if (text.Length == 0) return 0.0;
            var key = (fmt.Style, height, fmt.WidthFactor);
            // The pad width is measured once per key and reused.
            if (!_suffix.TryGetValue(key, out var pad))
            {
                // The pad string "H" is measured alone so its width can be subtracted later.
                pad = _measurer.MeasureWidth("H", fmt.Style, height, fmt.WidthFactor);
                _suffix[key] = pad;
            }
            // A trailing space is measured directly. Other text is measured with the pad appended
            // and the pad's width subtracted. For example, a width of 25 for "abH" with a pad of 8
            // gives an advance of 17 for "ab".
            double w = text[^1] == ' '
                ? _measurer.MeasureWidth(text, fmt.Style, height, fmt.WidthFactor)
                : _measurer.MeasureWidth(text + "H", fmt.Style, height, fmt.WidthFactor) - pad;
            // Tracking scales the whole advance, matching MeasureWidth, so Trim stays consistent
            // between the two.
            return w * fmt.Tracking;
        }
    }
}
