/*
 * Works out, for a stamp model and a context, which fields still lack data and which will be
 * filled, gives the fill-instruction text for a field key, and turns the model into positioned
 * boxes, accent bars and text spans. Each public entry first passes the context through
 * TerrainSheet.Titled and stamps the model id into it. Layout works from the top down. Accents
 * narrow the usable band and a left strip is carved out. Rows are then scaled to the remaining
 * height, and cells spanning several rows reserve x-ranges that Open routes later rows around. Box
 * fills each cell rectangle, picking a text route by field kind and box style and measuring text
 * with the supplied ITextMeasurer.
 */
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Assistant.Engineering.Terrain;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    /// <summary>
    /// Two model ids share the first result and two others each get their own. Every other id falls
    /// through to the last table string.
    /// </summary>
    public static string MarkTag(string modelId) => modelId == Resources.StringTable.GetString6431() || modelId == Resources.StringTable.GetString7546() ? Resources.StringTable.GetString5191() : modelId == Resources.StringTable.GetString4012() ? Resources.StringTable.GetString5193() : modelId == Resources.StringTable.GetString5223() ? Resources.StringTable.GetString5195() : Resources.StringTable.GetString3556();

    /// <summary>
    /// O que ainda falta.
    /// </summary>
    public static List<GeoStampMissing> Missing(GeoStampModel model, GeoStampContext c)
    {
        // The `with` copy carries the model id, so later calls see it, while the context object
        // the caller passed in is left as it was.
        c = TerrainSheet.Titled(model, c) with { ModelId = model.Id };
        var missing = new List<GeoStampMissing>();
        // Cells come in row order, followed by the extra strip cell when the model has a strip.
        foreach (var cell in FilledCells(model).Where(cell => IsApplicableCell(cell, c)))
        {
            var content = Content(cell, c);
            // Cells whose content reports nothing missing add no entry.
            if (content.Missing.Count == 0) continue;
            var field = Field(cell.Field);
            // Entries are unique by field key: the first cell of a key wins, and later cells with
            // the same key do not add their missing lists. Cells whose field is unknown are
            // dropped.
            if (field is not null && missing.All(m => m.Field != field.Key))
                missing.Add(new(field.Key, field.Label, field.Source, content.Missing));
        }
        return missing;
    }

    /// <summary>
    /// O que será preenchido do modelos
    /// </summary>
    public static List<(GeoStampField Field, GeoStampContent Content)> Filled(GeoStampModel model, GeoStampContext c)
    {
        c = TerrainSheet.Titled(model, c) with { ModelId = model.Id };
        var filled = new List<(GeoStampField Field, GeoStampContent Content)>();
        // The context filter here is AppliesToContext, and Text-kind fields are skipped below. A
        // field can therefore be missing yet not listed as filled.
        foreach (var cell in FilledCells(model).Where(cell => AppliesToContext(cell, c)))
        {
            var field = Field(cell.Field);
            if (field is null || field.Kind == GeoStampKind.Text) continue;
            // As in Missing, the first cell of each key supplies the content.
            if (filled.All(f => f.Field.Key != field.Key))
                filled.Add((field, Content(cell, c)));
        }
        return filled;
    }

    /// <summary>
    /// The synthetic strip cell uses the same field that Layout draws as the left strip, so the
    /// strip is reported like any other field.
    /// </summary>
    private static IEnumerable<GeoStampCell> FilledCells(GeoStampModel model) => model.Rows.SelectMany(row => row.Cells).Concat(model.StripWidth > 0 ? [new GeoStampCell(Resources.StringTable.GetString5223())] : []);

    /// <summary>
    /// Two keys have fixed texts. Otherwise a key known to GeoPropertyData uses its label; an
    /// all-uppercase key uses the ProjectData label, and any other key uses the SigefSheet label.
    /// Either label falls back to the key itself. For example, "abc" differs from "ABC" and goes to
    /// SigefSheet, while "123" equals its uppercase and goes to ProjectData.
    /// </summary>
    public static string HowToFill(string key) =>
        key == Resources.StringTable.GetString1632() ? Resources.StringTable.GetString7547()
        : key == Resources.StringTable.GetString2368() ? Resources.StringTable.GetString7548()
        : GeoPropertyData.OfMissing(key) is { } data ? Resources.StringTable.GetString7549() + data.Label + Resources.StringTable.GetString922()
        : key == key.ToUpperInvariant()
            ? Resources.StringTable.GetString7550() + (ProjectData.Field(key)?.Label ?? key) + Resources.StringTable.GetString922()
            : Resources.StringTable.GetString7551() + (SigefSheet.Field(key)?.Label ?? key) + Resources.StringTable.GetString922();

    public static GeoStampLayout Layout(GeoStampModel model, double width, GeoStampContext c, ITextMeasurer measurer, JalteTia.Core.Model.TextStyle style)
    {
        c = TerrainSheet.Titled(model, c) with { ModelId = model.Id };
        // The model is replaced before any measure is read, so all reads below see the returned
        // model.
        model = WithSignatureAreas(model, width);
        // Coordinates grow upward. top is the model height, bottom is the running upper limit for
        // rows (lowered by top accents), and math is the running lower limit (raised by bottom
        // accents from the shadow). right keeps the shadow clear on the right.
        var top = model.Height;
        var right = width - model.Shadow;
        var bottom = top;
        var math = model.Shadow;
        var boxes = new List<GeoStampBox>();
        var lines = new List<(Rect2d Rect, short Color)>();
        var strip = 0d;
        // Rows with zero height, or with no cell left after the context filter, are dropped and
        // take no space.
        var rows = model.Rows.Select(row => (Row: row, Cells: row.Cells.Where(cell => IsContextCell(cell, c)).ToList())).Where(p => p.Row.Height > 0 && p.Cells.Count > 0).ToList();
        var total = rows.Sum(p => p.Row.Height);
        // The count of rows above the trailing signature rows; the summed weight of those trailing
        // rows, scaled as the rows below are (they share the model's RowsHeight), becomes the inset,
        // and the left strip and left accents start above it.
        var band = model.Rows.Count - TrailingSignatureRows(model.Rows);
        // For example, trailing rows weighing 2 out of a filtered total of 10 with RowsHeight 50
        // give an inset of 10. band counts unfiltered rows, while total sums only the kept ones.
        var inset = model.Rows.Skip(band).Sum(r => r.Height) * (total > 0 ? model.RowsHeight / total : 1d);
        // Left accents stack rightward from x 0 as vertical bars. They start from the shadow plus
        // the inset because bottom accents have not yet raised math.
        foreach (var accent in model.Accents.Where(accent => accent.Side == GeoStampSide.Left))
        {
            lines.Add((new(strip, math + inset, strip + accent.Thickness, bottom), (short)accent.Color));
            strip += accent.Thickness;
        }
        // A 2-unit gap follows the left accents only when there are any.
        strip += strip > 0 ? 2 : 0;
        // Top accents eat into the top edge. Any side other than Left and Top is stacked upward
        // from the shadow.
        foreach (var accent in model.Accents.Where(accent => accent.Side != GeoStampSide.Left))
            if (accent.Side == GeoStampSide.Top)
            {
                lines.Add((new(0, bottom - accent.Thickness, right, bottom), (short)accent.Color));
                bottom -= accent.Thickness;
            }
            else
            {
                lines.Add((new(0, math, right, math + accent.Thickness), (short)accent.Color));
                math += accent.Thickness;
            }

        // Boxes added this way get no outer frame, so Box uses its style pad on all sides.
        void Pilar(JalteTia.Core.Geometry.Rect2d rect, GeoStampCell cell, GeoStampContent content, GeoStampBoxStyle manner)
            => boxes.Add(Box(rect, cell, content, model, manner, measurer, style));

        if (model.StripWidth > 0)
        {
            // The strip column sits right after the left accents and rises from the inset to the
            // top limit. Rows then start to its right.
            var spine = new GeoStampCell(Resources.StringTable.GetString5223());
            Pilar(new(strip, math + inset, strip + model.StripWidth, bottom), spine, Content(spine, c), GeoStampBoxStyle.Grid);
            strip += model.StripWidth;
        }
        // For example, bottom 60, math 10 and row weights 2 and 3 give a scale of 10 and heights
        // of 20 and 30.
        var scale = total > 0 ? (bottom - math) / total : 1d;
        var heights = rows.Select(p => p.Row.Height * scale).ToList();
        var reserved = new List<(double Left, double Right, double Bottom)>();
        var burst = 0;
        // ceiling is the top edge of the current row and moves down after each row.
        var ceiling = bottom;
        for (var i = 0; i < rows.Count; i++)
        {
            var (row, cells) = rows[i];
            var height = heights[i];
            // A reservation whose lower edge is at or above the current top edge has ended, so it
            // is dropped before this row claims space.
            reserved.RemoveAll(p => p.Bottom >= ceiling - 1e-6);
            // The last rows, as many as there are trailing signature rows, start at x 0 under the
            // strip; all others start after it. The row then takes the widest free band.
            var (indent, room) = Open(i >= rows.Count - (model.Rows.Count - band) ? 0 : strip, right, reserved);
            var fill = row.Fill;
            // In a run of zebra rows the first has no fill, the second a solid fill, and so on.
            // Any non-zebra row resets the run.
            if (fill is not null && fill.Kind == GeoStampFillKind.Zebra)
                fill = burst++ % 2 == 1 ? fill with { Kind = GeoStampFillKind.Solid } : null;
            else burst = 0;
            var sum = cells.Sum(cell => cell.Weight);
            var x = indent;
            for (var k = 0; k < cells.Count; k++)
            {
                var cell = cells[k];
                // Span is clamped to the rows that remain, except for one field that always spans
                // a single row.
                var span = cell.Field == Resources.StringTable.GetString7507() ? 1 : Math.Clamp(cell.Span, 1, rows.Count - i);
                // Width follows weight. With indent 20, room 100 and weights 1 and 3, the cells
                // are 20 and 60 wide.
                var cols = (room - indent) * cell.Weight / sum;
                var descent = ceiling - heights.Skip(i).Take(span).Sum();
                var rect = new JalteTia.Core.Geometry.Rect2d(x, descent, x + cols, ceiling);
                // Cells spanning several rows reserve their x-range down to their lower edge, so
                // the rows below leave it free.
                if (span > 1) reserved.Add((x, x + cols, descent));
                // Unless every corner is set, the first cell keeps only left corners and the last
                // only right ones. A lone cell keeps both, and middle cells keep none.
                var corners = row.Corners == GeoStampCorners.All ? GeoStampCorners.All : row.Corners & ((k == 0 ? GeoStampCorners.Left : 0) | (k == cells.Count - 1 ? GeoStampCorners.Right : 0));
                var cellFill = cell.Fill ?? fill;
                // A cell's own fill overrides the row fill, and a zebra cell fill is drawn solid.
                var colfill = cellFill is null || cellFill.Kind != GeoStampFillKind.Zebra ? cellFill : cellFill with { Kind = GeoStampFillKind.Solid };
                // The frame rectangle lets Box pick frame-aware insets. Fill and corners are
                // applied after the box is built.
                boxes.Add(Box(rect, cell, Content(cell, c), model, row.StyleOf(cell), measurer, style, new JalteTia.Core.Geometry.Rect2d(0, model.Shadow, right, top)) with { Fill = colfill, Corners = corners });
                x += cols;
            }
            // A Top accent runs along the row's top edge and a Bottom accent along its lower edge.
            // Any other side becomes a vertical bar at the row's indent.
            foreach (var accent in row.Accents ?? [])
            {
                var rect = accent.Side switch
                {
                    GeoStampSide.Top => new JalteTia.Core.Geometry.Rect2d(indent, ceiling - accent.Thickness, room, ceiling),
                    GeoStampSide.Bottom => new JalteTia.Core.Geometry.Rect2d(indent, ceiling - height, room, ceiling - height + accent.Thickness),
                    _ => new JalteTia.Core.Geometry.Rect2d(indent, ceiling - height, indent + accent.Thickness, ceiling),
                };
                lines.Add((rect, (short)accent.Color));
            }
            ceiling -= height;
        }
        // Auto draws a straight outline only for non-column models, and Straight always draws one.
        // The final flag is set only for Rounded.
        return new(width, top, boxes, model.Radius, model.Outline switch { GeoStampOutline.Auto => !model.Column, GeoStampOutline.Straight => true, _ => false }, lines, model.Shadow, model.Outline == GeoStampOutline.Rounded);
    }

    /// <summary>
    /// Starts with one band and splits it around each reserved range. It keeps bands wider than 1
    /// and returns the widest, with the leftmost winning ties, or a zero-width band at left. For
    /// example, a band from 10 to 100 with a reservation from 40 to 60 returns 60 to 100.
    /// </summary>
    private static (double Indent, double Right) Open(double left, double right, List<(double Left, double Right, double At)> reserved)
    {
        var bands = new List<(double Left, double Right)> { (left, right) };
        foreach (var r in reserved)
            bands = bands.SelectMany(IEnumerable<(double Left, double Right)> (b) => r.Right <= b.Left || r.Left >= b.Right ? [b] : [(b.Left, Math.Max(b.Left, r.Left)), (Math.Min(b.Right, r.Right), b.Right)]).ToList();
        return bands.Where(b => b.Right - b.Left > 1).OrderByDescending(b => b.Right - b.Left).Select(b => ((double, double)?)b).FirstOrDefault() is var free and not null ? free.Value : (left, left);
    }

    private static GeoStampBox Box(JalteTia.Core.Geometry.Rect2d rect, GeoStampCell cell, GeoStampContent content, GeoStampModel model, GeoStampBoxStyle manner, ITextMeasurer measurer, JalteTia.Core.Model.TextStyle style, JalteTia.Core.Geometry.Rect2d? outer = null)
    {
        // A cell with no known field is laid out as a Value.
        var field = Field(cell.Field)?.Kind ?? GeoStampKind.Value;
        // GovBr cells take the seal route and skip everything below.
        if (field == GeoStampKind.GovBr)
            return BuildSealBox(rect, cell, content, manner, measurer, style);
        var spans = new List<GeoStampText>();
        var ruled = new List<(double Y, double Left, double Right)>();
        var open = GeoStampBoxStyles.Open(manner);
        var caption = content.Caption.Trim();
        // Grid style or an uppercase model upper-cases the caption. Open styles drop trailing
        // colons, so "Area:" becomes "Area".
        caption = manner == GeoStampBoxStyle.Grid || model.CaptionUpper ? GridCaption(caption) : open ? caption.TrimEnd(':').TrimEnd() : caption;
        var pad = manner is GeoStampBoxStyle.Rounded or GeoStampBoxStyle.Highlight ? model.Gap / 2 : 0;
        var captioned = manner == GeoStampBoxStyle.Rounded;
        // With a frame, each side is tested against the frame edge within 1e-6; without one, every
        // side gets the style pad.
        var insetLeft = outer.HasValue ? GetHeightOffset(rect.MinX <= outer.Value.MinX + 1e-6) : pad;
        var insetBottom = outer.HasValue ? GetHeightOffset(rect.MinY <= outer.Value.MinY + 1e-6) : pad;
        var insetRight = outer.HasValue ? GetHeightOffset(rect.MaxX >= outer.Value.MaxX - 1e-6) : pad;
        var insetTop = outer.HasValue ? GetHeightOffset(rect.MaxY >= outer.Value.MaxY - 1e-6) : pad;
        // A rounded caption sits on the top border, so the body starts at least 60% of the caption
        // height down.
        var top = captioned && caption.Length > 0 && field != GeoStampKind.Image ? Math.Max(insetTop, model.CaptionHeight * 0.6) : insetTop;
        var body = new JalteTia.Core.Geometry.Rect2d(rect.MinX + insetLeft, rect.MinY + insetBottom, rect.MaxX - insetRight, rect.MaxY - top);
        (double, double)? edge = null;
        var margin = manner == GeoStampBoxStyle.Rule ? 1.6 : open ? CellInset * 1.5 : CellInset;
        var text = new JalteTia.Core.Geometry.Rect2d(body.MinX + margin, body.MinY + CellInset, body.MaxX - CellInset, body.MaxY - CellInset);
        // When pads leave no room for text, the box is returned with no text.
        if (text.Width <= 0 || text.Height <= 0) return BuildBox(null);
        if (field == GeoStampKind.Image)
        {
            // Rounded and highlight images are drawn smaller on every side, by at most a quarter
            // of the height.
            var margin2 = manner is GeoStampBoxStyle.Rounded or GeoStampBoxStyle.Highlight ? Math.Min(model.Radius * 0.3, text.Height / 4) : 0;
            return BuildBox(new JalteTia.Core.Geometry.Rect2d(text.MinX + margin2, text.MinY + margin2, text.MaxX - margin2, text.MaxY - margin2));
        }
        var widthFactor = style is not null && style.WidthFactor > 0 ? style.WidthFactor : 1;
        var spacing = Math.Max(0, model.CaptionSpacing);
        // Blank lines are dropped before any route counts them.
        var lines = content.Lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (manner == GeoStampBoxStyle.List && field == GeoStampKind.Value)
        {
            LayoutTitledBlock(text, caption, lines, cell.TextHeight > 0 ? cell.TextHeight : model.TextHeight, model.CaptionHeight, MeasureTextWidth, MeasureTextSpan, CreateTextItem, spans);
            return BuildBox(null);
        }
        var area = text;
        var caps = Math.Min(model.CaptionHeight, text.Height * 0.4);
        if (caption.Length > 0 && captioned)
        {
            // The caption starts past the corner radius. The value below is the width available to
            // it, not an x position.
            var left = body.MinX + Math.Max(model.Radius, 0.5) + CaptionMargin;
            var right = body.MaxX - Math.Max(model.Radius, 0.5) - CaptionMargin - left;
            // The caption is limited to one line, and it is skipped when at most 1 unit of width
            // is left.
            var (captionHeight, captionLines) = right > 1 ? FitTextToWidth(new[] { caption }, right, model.CaptionHeight, model.CaptionHeight, MeasureTextSpan, 1) : (0, new List<string>());
            if (captionLines.Count > 0)
            {
                var span = CreateTextItem(captionLines[0], left, body.MaxY - captionHeight / 2, captionHeight);
                spans.Add(span);
                // The border gap spans the caption plus 0.6 on each side.
                edge = (left - 0.6, left + span.Width + 0.6);
                area = new JalteTia.Core.Geometry.Rect2d(text.MinX + Math.Min(2.5, text.Width * 0.08), text.MinY, text.MaxX, body.MaxY - captionHeight / 2 - 0.48);
            }
        }
        else if (caption.Length > 0)
        {
            // A plain caption is at most 40% of the text height. The area shrinks by its height
            // plus a gap that scales with it.
            var (fit, lines2) = FitTextToWidth(new[] { caption }, text.Width, caps, caps, MeasureTextSpan, 1);
            if (lines2.Count > 0) spans.Add(CreateTextItem(lines2[0], text.MinX, text.MaxY - fit, fit));
            area = new JalteTia.Core.Geometry.Rect2d(text.MinX, text.MinY, text.MaxX, text.MaxY - fit - fit * (open ? CellInset : 0.6));
        }
        if (field == GeoStampKind.Signatures)
        {
            LayoutContentBlock(area, content, model, MeasureTextWidth, spans, ruled);
            return BuildBox(null);
        }
        if (field == GeoStampKind.Areas && manner != GeoStampBoxStyle.Grid && content.Slots is { Count: > 0 } slots)
        {
            LayoutSlotGroups(area, slots, cell.TextHeight > 0 ? cell.TextHeight : model.TextHeight * 0.85, MeasureTextWidth, spans);
            return BuildBox(null);
        }
        if (field == GeoStampKind.Signature)
        {
            // The signature line sits 35% of the height below the top, with side pads of 10% or
            // 8%. For example, an area from 30 to 50 puts it at 43, and the text must stay below
            // it.
            var pad2 = area.Width * (open ? 0.1 : 0.08);
            var rising = area.MaxY - area.Height * 0.35;
            ruled.Add((rising, area.MinX + pad2, area.MaxX - pad2));
            area = new JalteTia.Core.Geometry.Rect2d(area.MinX, area.MinY, area.MaxX, rising - 0.48);
        }
        if (lines.Count == 0 || area.Height <= 0) return BuildBox(null);
        // Only two named title fields take the two-line layout.
        var title = field == GeoStampKind.Title && (cell.Field == Resources.StringTable.GetString7500() || cell.Field == Resources.StringTable.GetString7501());
        if (title)
        {
            LayoutTwoLineTitle(area, cell.Field, lines, model.TextHeight, MeasureTextWidth, spans);
            return BuildBox(null);
        }
        if (manner == GeoStampBoxStyle.Highlight && field == GeoStampKind.Value)
        {
            LayoutStackedLines(area, lines, cell.TextHeight > 0 ? cell.TextHeight : model.TextHeight * 2.4, model.TextHeight * CellInset, MeasureTextWidth, spans);
            return BuildBox(null);
        }
        var height = cell.TextHeight > 0 ? cell.TextHeight : field == GeoStampKind.Title ? model.TextHeight * 1.6 : field == GeoStampKind.GovBr || field == GeoStampKind.Areas ? model.TextHeight * 0.85 : cell.Field == Resources.StringTable.GetString2937() && !open ? model.TextHeight * 1.4 : model.TextHeight;
        // Lines may wrap without limit. The returned height is the one that lets them fit the
        // area.
        var (height2, lines3) = FitTextToWidth(lines, area.Width, height, area.Height, MeasureTextWidth, int.MaxValue);
        // Lines are separated by half a line height. For example, 3 lines of height 2 take 6 + 2 =
        // 8.
        var total = lines3.Count * height2 + (lines3.Count - 1) * height2 * 0.5;
        var centered = field == GeoStampKind.Signature || !open && (field == GeoStampKind.Title || cell.Field == Resources.StringTable.GetString2937());
        // Signature text hangs from the top, and other text is centred vertically. With an area
        // from 0 to 20, a total of 8 and a height of 2, the baselines are 12, 9 and 6.
        var baseline = field == GeoStampKind.Signature ? area.MaxY - height2 : (area.MinY + area.MaxY) / 2 + total / 2 - height2;
        foreach (var p in lines3)
        {
            var width = MeasureTextWidth(p, height2);
            spans.Add(centered ? new(p, (area.MinX + area.MaxX) / 2, baseline, height2, width, TextHorizontalAlignment.Center, 0) : new(p, area.MinX, baseline, height2, width));
            baseline -= height2 * 1.5;
        }
        return BuildBox(null);

        // The method's helpers: captions, pads, text measures and the finished box.
        static string GridCaption(string s) => s.ToUpperInvariant();
        // Boxes touching the outer frame keep the whole pad on that side; between two boxes each
        // keeps half, so the gap between neighbours is one pad.
        double GetHeightOffset(bool touchesFrame) => touchesFrame ? model.Gap / 2 : model.Gap / 4;
        double MeasureTextWidth(string s, double height) => measurer.MeasureWidth(s, style!, height, widthFactor);
        double MeasureTextSpan(string s, double height) => measurer.MeasureWidth(s, style!, height, widthFactor);
        GeoStampText CreateTextItem(string s, double x, double y, double height) => new(s, x, y, height, MeasureTextWidth(s, height));
        // The box takes whatever spans, rules and edge exist at the moment of the call. Only a
        // rounded caption sets the edge.
        GeoStampBox BuildBox(JalteTia.Core.Geometry.Rect2d? image) =>
            new(rect, cell, content, spans, ruled, image, manner, null, edge);
    }
}
