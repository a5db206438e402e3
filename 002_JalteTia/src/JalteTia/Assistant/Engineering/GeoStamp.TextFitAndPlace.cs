using System.Text;
using Localization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    /// <summary>
    /// A title block. The lines are set as large as they fit to the right of a well that takes 36% of the
    /// width. The kind label is fitted into that well, on the first line's baseline, or centred when there are
    /// no lines.
    /// </summary>
    static void LayoutTitledBlock(Rect2d r, string kind, IReadOnlyList<string> lines, double ideal, double min,
        Func<string, double, double> width, Func<string, double, double> fit, Func<string, double, double, double, GeoStampText> note,
        List<GeoStampText> texts)
    {
        double split = r.Width * 0.36;                   // the kind label's well
        double mid = (r.MinY + r.MaxY) / 2;
        double? name = null;
        if (lines.Count > 0)
        {
            var inner = new Rect2d(r.MinX + split, r.MinY, r.MaxX, r.MaxY);
            var (size, l) = FitTextToWidth(lines, inner.Width, ideal, inner.Height, width, int.MaxValue);
            // This is the height of the stacked lines at a pitch of 1.5×size, and the next line
            // uses it to centre the block vertically on the cell's middle.
            var block = l.Count * size + (l.Count - 1) * size * .5;
            var y = mid + block / 2 - size;
            name = y;
            foreach (var line in l)
            {
                texts.Add(new(line, inner.MinX, y, size, width(line, size)));
                y -= size * 1.5;
            }
        }
        if (kind.Length > 0 && split > 1)
        {
            // The label's size is capped at the smaller of min and CellInset×the cell height, and
            // it gets exactly one row.
            var (size, l) = FitTextToWidth([kind], split - CellInset, Math.Min(min, r.Height * CellInset), r.Height, fit, 1);
            // The label sits on the first title line's baseline. When there are no lines it is
            // centred on the middle instead.
            if (l.Count > 0) texts.Add(note(l[0], r.MinX, name ?? mid - size / 2, size));
        }
    }

    /// <summary>A two-part title: the first line on top, the second fitted under it at its own size.</summary>
    static void LayoutTwoLineTitle(Rect2d r, string kind, IReadOnlyList<string> lines, double ideal,
        Func<string, double, double> width, List<GeoStampText> texts)
    {
        if (kind == StringTable.TwoLineTitleKind())            // body up top, one line below
        {
            // The lower 42% of the height is held for the second line, and the body starts 0.4
            // above it.
            double vheight = r.MinY + r.Height * .42;
            var top = new Rect2d(r.MinX, vheight + .4, r.MaxX, r.MaxY);
            var (vsize, vlines) = FitTextToWidth([lines[0]], top.Width, ideal * 1.25, top.Height, width, 2);
            var vy = top.MaxY - vsize;
            foreach (var line in vlines)
            {
                texts.Add(new(line, top.MinX, vy, vsize, width(line, vsize)));
                vy -= vsize * 1.5;
            }
            if (lines.Count > 1)
            {
                var (msize, mlines) = FitTextToWidth([lines[1]], r.Width, ideal * 2, vheight - r.MinY, width, 1);
                if (mlines.Count > 0)
                    texts.Add(new(mlines[0], r.MinX, r.MinY + .24, msize, width(mlines[0], msize)));
            }
        }
        else
        {
            // When a second line follows, the first is fitted into 62% of the height so that room
            // is left below it.
            var (size, l) = FitTextToWidth([lines[0]], r.Width, ideal * 1.9, r.Height * (lines.Count > 1 ? .62 : 1), width, 2);
            var y = r.MaxY - size;
            foreach (var line in l)
            {
                texts.Add(new(line, r.MinX, y, size, width(line, size)));
                y -= size * 1.5;
            }
            if (lines.Count > 1)
            {
                // This is the space between the last first-part line and the cell bottom, less a
                // fifth of a line. Below 0.5 the second line is dropped, given size 0 and no rows.
                double gap = y + size - size * .2 - r.MinY;
                var (esize, extras) = gap > .5
                    ? FitTextToWidth([lines[1]], r.Width, ideal * 1.05, gap, width, 2)
                    : ((double, System.Collections.Generic.List<string>))(0, []);
                var ey = y + size - size * .35 - esize;
                foreach (var line in extras)
                {
                    texts.Add(new(line, r.MinX, ey, esize, width(line, esize), TextHorizontalAlignment.Left, 0, 8));
                    ey -= esize * 1.5;
                }
            }
        }
    }

    /// <summary>
    /// A heading over detail lines: the heading as large as it fits with room held back for the details, the
    /// details below it at their own size.
    /// </summary>
    static void LayoutStackedLines(Rect2d r, IReadOnlyList<string> lines, double ideal, double detail,
        Func<string, double, double> width, List<GeoStampText> texts)
    {
        var rest = lines.Skip(1).ToList();
        double reserved = rest.Count * detail * 1.5;
        // The heading keeps at least 45% of the height even when the detail lines would want more.
        var (size, head) = FitTextToWidth([lines[0]], r.Width, ideal, Math.Max(r.Height - reserved, r.Height * .45), width, 1);
        if (head.Count == 0) return;

        var y = r.MaxY - size;
        texts.Add(new(head[0], r.MinX, y, size, width(head[0], size)));
        double room = y - size * .4 - r.MinY;
        // With room of 0.3 or less the details are left out and only the heading is shown.
        if (rest.Count == 0 || room <= .3) return;

        var (restSize, restLines) = FitTextToWidth(rest, r.Width, detail, room, width, rest.Count * 2);
        var ry = y - size * .4 - restSize;
        foreach (var line in restLines)
        {
            texts.Add(new(line, r.MinX, ry, restSize, width(line, restSize)));
            ry -= restSize * 1.5;
        }
    }

    /// <summary>
    /// The signature seals laid out in columns: each slot's first line in the title band on top, the seal
    /// below it and the remaining lines under the seal, shrunk to the column width.
    /// </summary>
    static GeoStampBox BuildSealBox(Rect2d r, GeoStampCell cell, GeoStampContent content, GeoStampBoxStyle boxStyle,
        ITextMeasurer measurer, TextStyle style)
    {
        var factor = style is not null && style.WidthFactor > 0 ? style.WidthFactor : 1;
        double MeasureLineWidth(string text, double size) => measurer.MeasureWidth(text, style, size, factor);

        var texts = new List<GeoStampText>();
        var seals = new List<Rect2d>();
        var slots = content.Slots ?? [];
        // Max(1, …) keeps the column count positive when there are no slots.
        var columns = SealColumns(r.Width, Math.Max(1, slots.Count));
        var columnWidth = r.Width / columns;
        var top = r.MaxY;
        foreach (var row in slots.Chunk(columns))
        {
            // A row advances by its tallest detail column, so the seals in the next row stay
            // aligned.
            var details = row.Max(s => s.Skip(1).Count(l => !string.IsNullOrWhiteSpace(l)));
            for (var i = 0; i < row.Length; i++)
            {
                var x = r.MinX + i * columnWidth;
                // 1.6 of the column is held back from the text width.
                var room = columnWidth - 1.6;
                var slot = row[i];
                // slot[0] is read without a check, so every slot must hold at least one line.
                var (titleSize, title) = FitTextToWidth([slot[0]], room, SealText, SealText, MeasureLineWidth, 1);
                if (title.Count > 0)
                    texts.Add(new(title[0], x + CellInset, top - SealTitleBand + (SealTitleBand - titleSize) / 2, titleSize,
                        MeasureLineWidth(title[0], titleSize), TextHorizontalAlignment.Left, 0, 8));

                var seal = new Rect2d(x, top - SealTitleBand - SealHeight, x + columnWidth, top - SealTitleBand);
                seals.Add(seal);

                var lines = slot.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                if (lines.Count == 0) continue;
                var size = SealText;
                foreach (var line in lines)
                {
                    var w = MeasureLineWidth(line, size);
                    // One shared size is used so that the slot's lines all read the same. Each
                    // line wider than room shrinks it by width/room. Example: 10 wide in room 8
                    // gives size × 0.8.
                    size = w > room && w > 0 ? Math.Min(size, size * room / w) : size;
                }
                var y = seal.MinY - SealLine + (SealLine - size) / 2;
                foreach (var line in lines)
                {
                    texts.Add(new(line, x + CellInset, y, size, MeasureLineWidth(line, size)));
                    y -= SealLine;
                }
            }
            // This step matches what the row drew: title band, seal, the tallest detail column's
            // lines, then CaptionGap.
            top -= SealHeight + SealTitleBand + details * SealLine + CaptionGap;
        }
        return new GeoStampBox(r, cell, content, texts, [], null, boxStyle, r, null, null, GeoStampCorners.All) { Seals = seals };
    }

    /// <summary>
    /// The content block: its first non-blank line right-aligned at the top, then each slot in its share of
    /// the remaining height, under a rule of its own.
    /// </summary>
    static void LayoutContentBlock(Rect2d r, GeoStampContent content, GeoStampModel model, Func<string, double, double> width,
        List<GeoStampText> texts, List<(double, double, double)> lines)
    {
        var block = content.Slots ?? [];
        var y = r.MaxY;
        if (content.Lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) is { } remark)
        {
            var (size, remarks) = FitTextToWidth([remark], r.Width, model.TextHeight * .7, model.TextHeight * .7, width, 1);
            if (remarks.Count > 0)
            {
                var w = width(remarks[0], size);
                texts.Add(new(remarks[0], r.MaxX - w, y - size, size, w));
                y -= size * 1.6;
            }
        }
        if (block.Count == 0 || y <= r.MinY) return;

        double left = r.MinX + r.Width * .08, right = r.MaxX - r.Width * .04;
        var text = model.TextHeight * .75;

        // A slot's share of the height follows its line count, and an empty slot still counts as
        // 1.
        var weights = block.Select(s => Math.Max(1.0, s.Count)).ToList();
        var unit = (y - r.MinY) / weights.Sum();
        var top = y;
        for (var slot = 0; slot < block.Count; slot++)
        {
            var height = weights[slot] * unit;
            var bottom = top - height;
            var body = block[slot].Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            var needed = body.Count * text * 1.5 - text * .5 + CellInset;
            // The rule sits low enough to leave room for the body but stays at least 1.5 below the
            // slot top. It never rises above 38% of the slot's height from the top.
            var rule = Math.Max(top - height * .38, Math.Min(bottom + needed, top - 1.5));
            lines.Add((rule, left, right));
            var gap = rule - CellInset - bottom;
            top = bottom;
            if (body.Count == 0 || gap <= 0) continue;
            var (tsize, tlines) = FitTextToWidth(body, right - left, text, gap, width, body.Count);
            var ty = rule - CellInset - tsize;
            foreach (var line in tlines)
            {
                texts.Add(new(line, left, ty, tsize, width(line, tsize)));
                ty -= tsize * 1.5;
            }
        }
    }

    /// <summary>
    /// The whole legend at one size so the column reads as a unit. The size is the largest that fits the
    /// column, stepping down 8% to a floor.
    /// </summary>
    static void LayoutSlotGroups(Rect2d r, IReadOnlyList<IReadOnlyList<string>> slots, double ideal, Func<string, double, double> width, List<GeoStampText> texts)
    {
        var lines = slots.SelectMany(s => s).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return;

        var disclaimers = slots.Count - 1;
        // The size comes from the whole legend at once, with one gap of ideal×CellInset held per
        // slot after the first.
        var size = FitTextToWidth(lines, r.Width, ideal, Math.Max(r.Height - disclaimers * ideal * CellInset, r.Height * .5), width, lines.Count).Item1;

        // Height left over spreads the groups apart, up to a limit.
        var gap = slots.Count > 1 ? Math.Min(size * CellInset, Math.Max(0, (r.Height - (lines.Count * size * 1.5 - size * .5)) / (slots.Count - 1))) : 0;
        var y = r.MaxY - size;
        foreach (var slot in slots)
        {
            foreach (var line in slot.Where(l => l.Length > 0))
            {
                texts.Add(new(line, r.MinX, y, size, width(line, size)));
                y -= size * 1.5;
            }
            y -= gap;
        }
    }

    /// <summary>
    /// The largest size that fits: steps from <paramref name="ideal"/> down 8%, packing as many rows as the
    /// height allows at that size (<paramref name="max"/> caps them), until the wrap fits. Below that the lines
    /// are returned unwrapped, at a size shrunk until they fit or a minimum is reached.
    /// </summary>
    static (double size, System.Collections.Generic.List<string> lines) FitTextToWidth(IReadOnlyList<string> lines, double width, double ideal, double height,
        Func<string, double, double> measure, int max)
    {
        // Each step is 8% smaller than the last, and the loop ends below half a unit. Example: an
        // ideal of 3 is tried as 3, 2.76, 2.54 and so on.
        for (var size = ideal; size >= .5; size *= .92)
        {
            // Rows that fit the height at a line pitch of 1.5×size, where the last row needs only
            // 1×size: n rows take n·1.5s − 0.5s. Example: height 10, size 2 gives floor(11 / 3) =
            // 3 rows. The epsilon keeps an exact fit from flooring one row short.
            var rows = (int)Math.Floor((height + size * .5) / (size * 1.5) + 1e-9);
            if (rows < 1) continue;
            if (WrapLines(lines, width, size, Math.Min(rows, max), measure) is { } fit) return (size, fit);
        }
        var floor = .5;
        // This is the fallback once no wrap fits. The lines stay unwrapped and the size drops 15%
        // at a time until every line fits the width and the stack fits the height, or the size
        // falls to 0.05.
        while (floor > .05 && (lines.Any(l => measure(l, floor) > width) || lines.Count * floor * 1.5 - floor * .5 > height))
            floor *= .85;
        return (floor, lines.ToList());
    }

    /// <summary>Packs lines into rows in order, or null when a word is too wide or there are too many rows.</summary>
    static System.Collections.Generic.List<string>? WrapLines(IReadOnlyList<string> lines, double width, double size, int max,
        Func<string, double, double> measure)
    {
        var rows = new System.Collections.Generic.List<string>();
        foreach (var line in lines)
        {
            var row = new StringBuilder();
            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A single word wider than the cell can never be wrapped, so the whole wrap fails
                // at this size and the caller tries a smaller one.
                if (measure(word, size) > width) return null;
                var next = row.Length > 0 ? row + StringTable.GetString170() + word : word;
                if (measure(next, size) <= width) row.Clear().Append(next);
                else
                {
                    rows.Add(row.ToString());
                    row.Clear().Append(word);
                }
            }
            // Every source line ends its own row, and a line with no words still adds an empty
            // row.
            rows.Add(row.ToString());
            // The row count is checked only after each source line, so one line may push the total
            // past max before the wrap is rejected.
            if (rows.Count > max) return null;                        // no longer fits the height
        }
        return rows;
    }

    /// <summary>
    /// Places the stamp block as one scaled insert at <paramref name="lowerRight"/>, followed by the boxes'
    /// images, a red note listing each box's missing data, and the signature guides over every seal. Every
    /// placed entity carries the given mark.
    /// </summary>
    public static Insert Place(EditorSession s, Transaction tr, BlockDefinition owner, Layer layer, GeoStampLayout layout,
        Vector3d lowerRight, double scale, TextStyle style, string markName = "", string mark = "")
    {
        var session = s;
        var transaction = tr;
        var owner1 = owner;
        var layer1 = layer;
        var lowerRight1 = lowerRight;
        var layout1 = layout;
        var scale1 = scale;
        var style1 = style;
        var markName1 = markName;
        var mark1 = mark;
        // Maps stamp-local coordinates to world coordinates, scaled and anchored at lowerRight.
        Vector3d MapToPoint(double x, double y) => layout1.ToWorld(lowerRight1, scale1, x, y);
        var document = session.Document;
        var definition = BuildBlock(document, transaction, layout1, style1, session.TextMeasurer);
        var insert = new Insert(layer1, definition, lowerRight1) { Scale = new(scale1, scale1, scale1) };
        // A stamp placed without a mark (a sample) carries no record.
        if (markName1.Length > 0) insert.SetAppData(markName1, mark1);
        transaction.Add(insert, owner1);

        Layer? fill = null;
        foreach (var box in layout1.Boxes)
        {
            if (box.ImageBox is { } ib && box.Content.ImagePath is { } path && ProjectStamp.PixelSize(path) is (int px, int py))
            {
                // The image is scaled uniformly to fit its box, then centred on the box.
                var factor = Math.Min(ib.Width / px, ib.Height / py) * scale1;
                // A drawing that has never been saved references the image by its source path, and
                // a saved one by Content.Image.
                var center = document.FilePath is null ? path : box.Content.Image!;
                var baseLocal = new Vector3d((ib.MinX + ib.MaxX) / 2, (ib.MinY + ib.MaxY) / 2, 0);
                var origin = MapToPoint(baseLocal.X, baseLocal.Y)
                             - new Vector3d(px * factor / 2, py * factor / 2, 0);
                var picture = new RasterImage(layer1, center, origin, new(factor, 0, 0), new(0, factor, 0), px, py);
                picture.SetAppData(markName1, mark1);
                transaction.Add(picture, owner1);
            }
            if (box.Content.Missing.Count > 0)
            {
                // The warning layer is looked up or created only when some box has missing data.
                fill ??= EnsureWarningLayer(document, transaction);
                var note = StringTable.MissingDataPrefix() + string.Join(StringTable.GetString205(), box.Content.Missing.Select(ResolveFieldLabel));
                var cell = box.Frame ?? box.Box;
                var wide = (cell.Width - 2 * CellInset) * scale1;
                var high = Math.Min(CaptionGap, cell.Height * .3) * scale1;
                var measured = session.TextMeasurer.MeasureWidth(note, style1, high,
                    style1.WidthFactor > 0 ? style1.WidthFactor : 1);
                // Example: with the cell 40 wide and the note measuring 50, the height scales by
                // 0.8.
                if (measured > wide && measured > 0) high *= wide / measured;            // a long note shrinks to its cell
                var text = new Text(fill, note, MapToPoint(cell.MinX + CellInset, cell.MinY + CellInset), high) { Style = style1 };
                text.Color = CadColor.FromIndex(1);
                text.SetAppData(markName1, mark1);
                transaction.Add(text, owner1);
            }
        }

        // Seals from all boxes are collected first so that the guide layer is touched only when
        // there is at least one.
        List<Rect2d> seals = [.. layout1.Boxes.SelectMany(b => b.Seals)];
        if (seals.Count > 0)                                // the signature guides --- one layer, one guide per seal
        {
            var board = SignatureGuideLayerOf(document, transaction);
            foreach (var guide in seals.SelectMany(r => BuildGuideEntities(board, r, MapToPoint, scale1, style1)))
            {
                guide.SetAppData(markName1, mark1);
                transaction.Add(guide, owner1);
            }
        }
        return insert;
    }

    /// <summary>The signature guide drawn over one seal: its outline, its labels and its signing line.</summary>
    static System.Collections.Generic.IEnumerable<Entity> BuildGuideEntities(Layer layer, Rect2d r, Func<double, double, Vector3d> projection, double scale, TextStyle style)
    {
        var origin = projection(r.MinX, r.MinY);
        var outline = new Polyline(layer) { IsClosed = true, Color = CadColor.FromIndex(1) };
        foreach (var corner in new[] { origin, projection(r.MaxX, r.MinY), projection(r.MaxX, r.MaxY), projection(r.MinX, r.MaxY) })
            outline.Vertices.Add(new PolylineVertex(corner));
        yield return outline;
        double factor = style.WidthFactor > 0 ? style.WidthFactor : 1;
        yield return new Text(layer, StringTable.GuideHeading(), origin + new Vector3d(2 * scale, 2 * scale, 0), 2.5 * scale) { WidthFactor = factor };
        yield return new Text(layer, StringTable.GuideFirstCaption(), projection(r.MaxX - 2, r.MaxY - 3), 1.6 * scale) { WidthFactor = factor };
        yield return new Text(layer, StringTable.GuideSecondCaption(), projection(r.MaxX - 2, r.MaxY - 5), 1.6 * scale) { WidthFactor = factor };
        yield return new Line(layer, projection(r.MinX, r.MaxY - 5), projection(r.MaxX, r.MaxY - 5)) { Color = CadColor.FromIndex(1) };
    }

    /// <summary>Turns the signature guides' layer on or off, as an undoable step.</summary>
    public static void ShowSignatureGuides(Document d, Transaction tr, bool on)
    {
        var document1 = d;
        var transaction = tr;
        var show = on;
        var layer = SignatureGuideLayerOf(document1, transaction);
        var record = layer;
        // A no-op when the layer is already in the requested state, so nothing is recorded for
        // undo.
        if (record.IsOn == show) return;
        record.IsOn = show;
        // Undo restores the opposite state and redo reapplies the requested one.
        transaction.Record(() => record.IsOn = !show, () => record.IsOn = show, true);
    }

    /// <summary>The signature guides' layer, created blue and not plotted when the drawing lacks it.</summary>
    public static Layer SignatureGuideLayerOf(Document d, Transaction tr)
    {
        var document1 = d;
        var transaction = tr;
        var existing = document1.Layers[StringTable.SignatureGuideLayerName()];
        // An existing layer keeps its own colour and plot setting.
        if (existing is not null) return existing;
        Layer created = new(StringTable.SignatureGuideLayerName()) { Color = CadColor.FromIndex(5), IsPlottable = false };
        Subdivision2.ToolCatalog3.AddNamedItem(transaction, document1.Layers, created);
        return created;
    }

    /// <summary>
    /// An all-uppercase code is a project data field. Otherwise it is one of the two extra codes or
    /// a SIGEF sheet field. An unknown code shows as the code itself.
    /// </summary>
    static string ResolveFieldLabel(string code) => code.ToUpperInvariant() == code
        ? ProjectData.Field(code)?.Label ?? code
        : code == StringTable.FirstExtraFieldCode()
            ? StringTable.FirstExtraFieldLabel()
            : code == StringTable.SecondExtraFieldCode() ? StringTable.SecondExtraFieldLabel() : SigefSheet.Field(code)?.Label ?? code;

    /// <summary>The layer of the missing-data notes, created red and not plotted when the drawing lacks it.</summary>
    internal static Layer EnsureWarningLayer(Document document, Transaction tr)
    {
        var existing = document.Layers[StringTable.WarningLayerName()];
        if (existing is not null) return existing;
        Layer created = new(StringTable.WarningLayerName()) { Color = CadColor.FromIndex(1), IsPlottable = false };
        Subdivision2.ToolCatalog3.AddNamedItem(tr, document.Layers, created);
        return created;
    }
}
