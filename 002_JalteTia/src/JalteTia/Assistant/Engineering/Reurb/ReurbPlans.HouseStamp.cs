/*
 * Draws the title block ("carimbo"), the sheet frame with its zone ruler, the notes area and
 * sheet-size helpers for plan pages with SkiaSharp. StampHeight must add up the same bands and
 * gaps that HouseStamp steps through, because HouseStamp finds its top by subtracting that height
 * from the box bottom. The drawing helpers read PlanStyle.Current to pick an outline model, and
 * HouseStamp sets that style for its whole run through PlanStyle.Use. Fields and regions are
 * recorded with PlanTrace as they are drawn. PackRows regroups the stamp fields into balanced
 * rows, and CompactStampHeight sizes a compact stamp from the number of rows it returns.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using System.Collections.Generic;
using System.Linq;
using Localization;
using SkiaSharp;

/// <summary>
/// Prancheta A4/A3/A2/A1: carimbo, moldura, anotações e quadros de assinatura das plantas.
/// </summary>
public static partial class ReurbPlans
{
    /// <summary>
    /// Returns a new path that the caller must dispose; under the square style the radius is
    /// ignored and a plain rectangle is added.
    /// </summary>
    public static SKPath Rounded(SKRect r, float radius)
    {
        var path = new SKPath();
        if (PlanStyle.Current.Square) path.AddRect(r);
        else path.AddRoundRect(r, radius, radius);
        return path;
    }

    /// <summary>
    /// DrawBandBox paints the band and returns the ink colour for its text. When a right-hand note
    /// is given, 22 mm of the width is kept free for it before the left text is fitted.
    /// </summary>
    public static void Band(SKCanvas c, SKRect r, string text, float size = 7f, string? right = null)
    {
        var ink = DrawBandBox(c, r, Mm(0.8), false);
        using var fill = CreateTextPaint(size, true, false, ink);
        // A baseline offset of 0.36 × the text size roughly centres the glyphs vertically in the
        // band.
        var y = r.MidY + size * 0.36f;
        var maxLeft = r.Width - Mm(4) - (right != null && right.Length > 0 ? Mm(22) : 0f);
        // Shrinks the text in proportion to fit, with 5.67 as the floor. For example, size 7 with
        // text measuring 140 against 100 of room gives 5.0, which is raised to 5.67. Truncation
        // then cuts whatever still does not fit.
        if (fill.MeasureText(text) > maxLeft)
            fill.TextSize = System.Math.Max(5.67f, size * maxLeft / fill.MeasureText(text));
        c.DrawText(TruncateText(text, fill, r.Width - Mm(4)), r.Left + Mm(2), y, fill);
        if (right != null && right.Length > 0)
        {
            using var note = CreateTextPaint(size * 0.85f, false, false, ink);
            // The note is right-aligned 2 mm inside the band edge and uses 85% of the band text
            // size.
            c.DrawText(right, r.Right - Mm(2) - note.MeasureText(right), y, note);
        }
    }

    /// <summary>
    /// Picks one of four drawings by comparing the style model with the string-table names. Any
    /// model that matches none of them gets the default fill plus a 0.4 stroke. In the lines model,
    /// outline chooses between the full path and only a bottom rule.
    /// </summary>
    static void DrawRoundedOutline(SKCanvas canvas, SKRect rect, float radius, bool outline = false)
    {
        var style = PlanStyle.Current;
        using var path = Rounded(rect, radius);
        var model = style.Model;
        if (model == StringTable.ModelStroke())
        {
            using var stroke = new SKPaint
                { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f };
            canvas.DrawPath(path, stroke);
        }
        else if (model == StringTable.ModelTone())
        {
            FillPath(canvas, path, style.Tone(13));
        }
        else if (model == StringTable.ModelLines())
        {
            using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LabelInk, StrokeWidth = Thin };
            if (outline) canvas.DrawPath(path, line);
            else canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, line);
        }
        else
        {
            FillPath(canvas, path, BoxFill);
            using var stroke = new SKPaint
                { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = 0.4f };
            canvas.DrawPath(path, stroke);
        }
    }

    // Caixinha de um campo (rótulo em cima, conteúdo embaixo).
    public static void FieldBox(SKCanvas c, SKRect r, string label, string value, float k = 1f)
    {
        // k scales the font sizes and the label and value offsets together. The label size never
        // drops below 5.67.
        DrawFieldCell(c, r, label, value, System.Math.Max(5.67f, 5.2f * k), 7.4f * k, Mm(2.4f * k), Mm(1.6f * k));
    }

    static void DrawFieldCell(SKCanvas canvas, SKRect rect, string label, string value, float labelSize, float valueSize,
        float labelOffset, float valueOffset)
    {
        // A blank value is traced with the same placeholder that is drawn, so the trace matches
        // the sheet.
        PlanTrace.AddField(label, value.Trim().Length > 0 ? value.Trim() : StringTable.GetString204(), rect);
        DrawRoundedOutline(canvas, rect, Mm(0.9), false);
        using var labelPaint = CreateTextPaint(labelSize, false, false, LabelInk);
        canvas.DrawText(TruncateText(label, labelPaint, rect.Width - Mm(2.4)), rect.Left + Mm(1.2), rect.Top + labelOffset, labelPaint);
        var text = value.Trim().Length > 0 ? value.Trim() : StringTable.GetString204();
        using var valuePaint = CreateTextPaint(valueSize, false, false, default);
        var width = rect.Width - Mm(2.4);
        var measure = valuePaint.MeasureText(text);
        // Shrinks the value in proportion to the available width, with a floor of 5.67.
        // TruncateText clips any text that still overflows at that floor.
        if (measure > width) valuePaint.TextSize = System.Math.Max(5.67f, valuePaint.TextSize * width / measure);
        canvas.DrawText(TruncateText(text, valuePaint, width), rect.Left + Mm(1.2), rect.Bottom - valueOffset, valuePaint);
    }

    // Altura mínima, em mm, da faixa de assinatura quando o técnico assina no carimbo.
    static float SignatureHeight(float k) => System.Math.Max(SignFreeMm * k, 32.800003f);

    /// <summary>
    /// Adds, in mm: 3 of top padding, the 15k logo band, a 1.2 gap, the FrameMarginMm·k title band,
    /// another 1.2 gap, 8k + 1.2 for each field row, the signature strip and 3 of bottom padding.
    /// Every term mirrors a y step in HouseStamp, so a change in one must be repeated in the other.
    /// </summary>
    public static float StampHeight(StampSpec spec, float k = 1f) =>
        Mm(3f + 15 * k + 1.2 + FrameMarginMm * k + 1.2 +
           spec.Rows.Count * (8 * k + 1.2) + (spec.SignsHere ? SignatureHeight(k) : SignFreeMm * k) + 3);

    // Carimbo do folheto; coordenadas em mm via Mm().
    public static void HouseStamp(SKCanvas c, SKRect box, ReurbSheetInfo info, StampSpec spec, float k = 1f)
    {
        // Disposing this scope at method exit restores the previous style. Until then every helper
        // that reads PlanStyle.Current uses info.Style.
        using var _ = PlanStyle.Use(info.Style);
        PlanTrace.AddRegion(StringTable.StampRegion(), box);
        var pad = Mm(3);
        var left = box.Left + pad;
        var right = box.Right - pad;
        // The stamp is anchored to the box bottom; a box taller than StampHeight leaves blank
        // space above the stamp rather than stretching it.
        var top = box.Bottom - StampHeight(spec, k) + pad;
        var logoRect = new SKRect(left, top, left + Mm(30 * k), top + Mm(15 * k));
        // O logotipo escala proporcionalmente dentro da caixa fixa da coluna esquerda.
        var logo = info.Logo;
        if (logo != null)
        {
            using var bitmap = SKBitmap.Decode(logo);
            if (bitmap is not null)
            {
                // Uses the smaller of the two ratios so the image fits both ways. A 4:1 image in
                // the 30 × 15 mm box is limited by width and drawn 30 × 7.5 mm, left-aligned and
                // centred vertically. A logo that fails to decode is skipped.
                var s = System.Math.Min(logoRect.Width / bitmap.Width, logoRect.Height / bitmap.Height);
                var w = bitmap.Width * s;
                var h = bitmap.Height * s;
                using var frac = SKImage.FromBitmap(bitmap);
                c.DrawImage(frac, new SKRect(logoRect.Left, logoRect.MidY - h / 2f, logoRect.Left + w, logoRect.MidY + h / 2f));
            }
        }
        var tx = logoRect.Right + Mm(3);
        var textMax = right - tx;
        using (var name = CreateTextPaint(7.4f * k, true, false, HeadingColor()))
        using (var lines = CreateTextPaint(5.8f * k, false, false, LabelInk))
        {
            c.DrawText(TruncateText(info.Brand.Name, name, textMax), tx, top + Mm(4.5f * k), name);
            // Empty parts are filtered out so no stray separators appear, and the CNPJ prefix is
            // added only when a CNPJ is present.
            var edge = string.Join(StringTable.Separator(),
                new[] { info.Brand.Cnpj.Length > 0 ? StringTable.CnpjPrefix() + info.Brand.Cnpj : string.Empty, info.Brand.Site, info.Brand.Phone }
                    .Where(part => part.Length > 0));
            c.DrawText(TruncateText(edge, lines, textMax), tx, top + Mm(8.8f * k), lines);
            var place = string.Join(StringTable.Separator(),
                new[] { info.Brand.Address, info.Brand.City }.Where(part => part.Length > 0));
            if (place.Length > 0)
                c.DrawText(TruncateText(place, lines, textMax), tx, top + Mm(12.3f * k), lines);
        }
        var y = top + Mm(15 * k + 1.2);
        var gapK = Mm(24 * k);
        // The title band stops 24k + 1.2 mm short of the right edge, leaving room for the
        // sheet-number box drawn next.
        var titleRect = new SKRect(left, y, right - gapK - Mm(1.2), y + Mm(FrameMarginMm * k));
        PlanTrace.AddField(StringTable.TitleField(), spec.Title, titleRect);
        using (var title = CreateTextPaint(
                   10.5f * k,
                   true,
                   false,
                   DrawBandBox(c, titleRect, Mm(1), true)))
        {
            var headlineWidth = titleRect.Width - Mm(5);
            if (title.MeasureText(spec.Title) > headlineWidth)
                title.TextSize = System.Math.Max(7 * k, title.TextSize * headlineWidth / title.MeasureText(spec.Title));
            c.DrawText(TruncateText(spec.Title, title, headlineWidth), titleRect.Left + Mm(2.5), titleRect.MidY + title.TextSize * 0.36f, title);
        }
        // The sheet box uses k × 1.15, so its text is slightly larger than the other fields.
        FieldBox(c, new SKRect(right - gapK, y, right, y + Mm(FrameMarginMm * k)), StringTable.SheetLabel(), spec.Sheet, k * 1.15f);
        y += Mm(FrameMarginMm * k + 1.2);
        // Caixas de campo (rótulo + conteúdo) com larguras proporcionais aos pesos.
        foreach (var row in spec.Rows)
        {
            // Widths are shared out by weight after the gaps are removed. With weights 2 and 1,
            // the first box gets two thirds of the available width and the second one third. A row
            // with no fields draws nothing but still advances y, as StampHeight counts it.
            var total = row.Sum(f => f.Weight);
            var gap = Mm(1.2);
            var available = right - left - gap * (row.Count - 1);
            var fx = left;
            foreach (var field in row)
            {
                var w = available * field.Weight / total;
                FieldBox(c, new SKRect(fx, y, fx + w, y + Mm(8 * k)), field.Label, field.Value, k);
                fx += w + gap;
            }
            y += Mm(8 * k + 1.2);
        }
        // The strip height uses the same choice as StampHeight's last term, so the strip ends at
        // the bottom padding.
        var r = new SKRect(left, y, right, y + Mm(spec.SignsHere ? SignatureHeight(k) : SignFreeMm * k));
        DrawRoundedOutline(c, r, Mm(0.9), true);
        // When the technician signs here, the right-hand box is at least 68 mm wide; otherwise it
        // takes about half the strip.
        var art = spec.SignsHere ? System.Math.Max(Mm(68), r.Width * 0.5f - Mm(1.7)) : r.Width * 0.5f - Mm(1.7);
        var aside = new SKRect(r.Right - Mm(1.2) - art, r.Top + Mm(1.2), r.Right - Mm(1.2), r.Bottom - Mm(1.2));
        using (var label = CreateTextPaint(System.Math.Max(5.67f, 5.2f * k), false, false, LabelInk))
        {
            using var authority = CreateTextPaint(7.2f * k, true, false, default);
            using var role = CreateTextPaint(6.2f * k, false, false, default);
            var txt = r.Left + Mm(1.2);
            // The technician text column fills the space left of the right-hand box, less 1.5 mm.
            var boxW = aside.Left - txt - Mm(1.5);
            var ty = r.Top + Mm(2.4f * k);
            c.DrawText(StringTable.TechnicianLabel(), txt, ty, label);
            ty += Mm(4.2f * k);
            foreach (var line in WrapText(spec.Technician.Trim().Length > 0 ? spec.Technician.Trim() : StringTable.TechnicianFallback(), authority, boxW))
            {
                c.DrawText(line, txt, ty, authority);
                ty += Mm(3.2f * k);
            }
            ty += Mm(0.6f * k);
            var credentials = string.Join(StringTable.Separator(),
                new[] { spec.TechnicianTitle, spec.TechnicianRegistry }.Where(part => part.Length > 0).Select(part => part.Trim()));
            // Credentials come first, then the ART line, each wrapped to the column width and
            // stepped 3k mm apart.
            foreach (var line in WrapText(credentials, role, boxW).Concat(WrapText(NormalizeAddress(spec.Art), role, boxW)))
            {
                c.DrawText(line, txt, ty, role);
                ty += Mm(3 * k);
            }
            // Signing here draws a signature line with the technician's name; otherwise a dashed
            // box with a hint text is left for signing by hand.
            if (spec.SignsHere)
                DrawSignatureBlock(c, aside, StringTable.SignatureTitle(),
                    spec.Technician.Trim().Length > 0 ? spec.Technician.Trim() : StringTable.TechnicianLabel(),
                    StringTable.TechnicianLabel(), label);
            else DrawDashedTextBox(c, aside, label);
        }
    }

    // Prévia PNG do carimbo, com textos de amostra, para validar o bloco.
    public static byte[] StampPreview(ReurbSheetInfo info, float scale = 2f)
    {
        // Builds sample rows, one with weights 2:1 and one with four equal fields, and sets
        // SignsHere to false. The page is 126 mm wide and StampHeight + 8 mm tall with a 4 mm
        // margin on every side, so the box height equals StampHeight at k = 1, the default
        // HouseStamp uses.
        var spec = new StampSpec
        {
            Title = StringTable.PreviewTitle(),
            Sheet = StringTable.PreviewSheet(),
            Rows = new[]
            {
                new[] { new StampField(StringTable.PreviewLabel1(), StringTable.PreviewValue1(), 2f), new StampField(StringTable.PreviewLabel2(), StringTable.PreviewValue2(), 1f) },
                new[] { new StampField(StringTable.PreviewLabel3(), StringTable.PreviewValue3(), 1f), new StampField(StringTable.PreviewLabel4(), StringTable.PreviewValue4(), 1f), new StampField(StringTable.PreviewLabel5(), StringTable.PreviewValue5(), 1f), new StampField(StringTable.GetString237(), StringTable.PreviewValue6(), 1f) },
            },
            Technician = StringTable.PreviewTechnician(),
            TechnicianTitle = StringTable.PreviewTechnicianTitle(),
            TechnicianRegistry = StringTable.PreviewTechnicianRegistry(),
            Art = StringTable.PreviewArt(),
            SignsHere = false,
        };
        var width = Mm(126);
        var height = StampHeight(spec) + Mm(8);
        return Png(
            new SKSize(width, height),
            scale,
            canvas => HouseStamp(canvas, new SKRect(Mm(4), Mm(4), width - Mm(4), height - Mm(4)), info, spec));
    }

    /// <summary>
    /// The style's Strong colour is used only when an accent is set and the model is tone or lines;
    /// every other case gets black.
    /// </summary>
    static SKColor HeadingColor()
    {
        var style = PlanStyle.Current;
        return style is { Accent: not null } && (style.Model == StringTable.ModelTone() || style.Model == StringTable.ModelLines())
            ? style.Strong
            : SKColors.Black;
    }

    /// <summary>
    /// Centres the wrapped hint around the box middle. With 3 lines the baselines fall at MidY −
    /// 2.0, + 0.8 and + 3.6 mm, because the start moves up 1.4 mm per extra line and each line
    /// steps 2.8 mm.
    /// </summary>
    static void DrawDashedTextBox(SKCanvas canvas, SKRect rect, SKPaint paint)
    {
        using (var dash = SKPathEffect.CreateDash(new[] { Mm(1.2), Mm(0.8) }, 0))
            using (var stroke = new SKPaint
                       { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LabelInk, StrokeWidth = 0.35f, PathEffect = dash })
                canvas.DrawRoundRect(rect, Mm(0.8), Mm(0.8), stroke);
        var lines = WrapText(StringTable.SignatureHint(), paint, rect.Width - Mm(4));
        var y = rect.MidY - (lines.Count - 1) * Mm(1.4) + Mm(0.8);
        foreach (var line in lines)
        {
            DrawCenteredText(canvas, line, rect.MidX, y, paint);
            y += Mm(2.8);
        }
    }

    /// <summary>
    /// A blank input gives the placeholder. Text already starting with any of the three ART
    /// prefixes, ignoring case, is kept as it is; anything else gets the ART label put in front.
    /// </summary>
    static string NormalizeAddress(string art)
    {
        var trimmed = art.Trim();
        if (trimmed.Length <= 0)
            return StringTable.ArtPlaceholder();
        return trimmed.StartsWith(StringTable.ArtPrefix(), System.StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith(StringTable.ArtPrefixAlt(), System.StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith(StringTable.ArtPrefixShort(), System.StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : StringTable.ArtLabel() + trimmed;
    }

    /// <summary>
    /// The signature line sits 23.4 mm below the top, and the name and role baselines sit 2.6 and 5
    /// mm below it. A box of at least 32.8 − 2.4 = 30.4 mm, from SignatureHeight, holds the 28.4 mm
    /// this needs.
    /// </summary>
    static void DrawSignatureBlock(SKCanvas canvas, SKRect rect, string title, string name, string role, SKPaint paint)
    {
        using (var dash = SKPathEffect.CreateDash(new[] { Mm(1.2), Mm(0.8) }, 0))
            using (var stroke = new SKPaint
                       { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LabelInk, StrokeWidth = 0.35f, PathEffect = dash })
                canvas.DrawRoundRect(rect, Mm(0.8), Mm(0.8), stroke);
        // Centres on the smaller of the measured and available widths, so a truncated title stays
        // centred.
        canvas.DrawText(TruncateText(title, paint, rect.Width - Mm(2)), rect.MidX - System.Math.Min(paint.MeasureText(title), rect.Width - Mm(2)) / 2,
            rect.Top + Mm(2.6), paint);
        var y = rect.Top + Mm(23.4);
        using (var ink = new SKPaint
                   { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = SignInk })
            canvas.DrawLine(rect.Left + Mm(2), y, rect.Right - Mm(2), y, ink);
        using var bold = CreateTextPaint(paint.TextSize, true, false, default);
        DrawCenteredText(canvas, TruncateText(name, bold, rect.Width - Mm(3)), rect.MidX, y + Mm(2.6), bold);
        DrawCenteredText(canvas, TruncateText(role, paint, rect.Width - Mm(3)), rect.MidX, y + Mm(5), paint);
    }

    /// <summary>
    /// x is the horizontal centre of the text; the half-width is subtracted to get the left start.
    /// </summary>
    static void DrawCenteredText(SKCanvas canvas, string text, float x, float y, SKPaint paint)
    {
        canvas.DrawText(text, x - paint.MeasureText(text) / 2, y, paint);
    }

    // Moldura da prancheta; com zonas, régua numerada nas colunas e alfabética nas linhas.
    public static void HouseFrame(SKCanvas c, SKRect frame, float split, bool zones = true)
    {
        // Without zones, only the border and an optional split line are drawn.
        if (!zones)
        {
            using var frame0 = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = FrameStrokeWidth };
            c.DrawRect(frame, frame0);
            // The split line is drawn only when it falls strictly inside the frame, so a value of
            // 0 or one on an edge turns it off.
            if (split > frame.Left && split < frame.Right)
                c.DrawLine(split, frame.Top, split, frame.Bottom, frame0);
            return;
        }
        var ru = Mm(4);
        // The ruler is a 4 mm band around the frame, and the zone labels are printed inside it.
        var outer = new SKRect(frame.Left - ru, frame.Top - ru, frame.Right + ru, frame.Bottom + ru);
        using (var rule = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 0.35f })
        {
            c.DrawRect(outer, rule);
            // Makes about one zone per 50 mm, with at least 4 columns and 3 rows. A 400 mm wide
            // frame gives 8 columns; a 180 mm tall one rounds 3.6 up to 4 rows.
            var cols = System.Math.Max(4, (int)System.Math.Round(frame.Width / Mm(50)));
            var rows = System.Math.Max(3, (int)System.Math.Round(frame.Height / Mm(50)));
            using var num = CreateTextPaint(6f, false, false, new SKColor(48, 48, 48));
            for (var i = 0; i < cols; i++)
            {
                var from = frame.Left + frame.Width * i / cols;
                var to = frame.Left + frame.Width * (i + 1) / cols;
                // Dividers are drawn only between zones, in both the top and bottom bands.
                if (i > 0)
                {
                    c.DrawLine(from, outer.Top, from, frame.Top, rule);
                    c.DrawLine(from, frame.Bottom, from, outer.Bottom, rule);
                }
                var lb = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var adv = num.MeasureText(lb) / 2;
                // Numbers are centred in each column span. The 2.1 point drop lowers the baseline
                // toward the middle of the band.
                c.DrawText(lb, (from + to) / 2 - adv, outer.Top + ru / 2 + 2.1f, num);
                c.DrawText(lb, (from + to) / 2 - adv, frame.Bottom + ru / 2 + 2.1f, num);
            }
            for (var r = 0; r < rows; r++)
            {
                var from = frame.Top + frame.Height * r / rows;
                var to = frame.Top + frame.Height * (r + 1) / rows;
                if (r > 0)
                {
                    c.DrawLine(outer.Left, from, frame.Left, from, rule);
                    c.DrawLine(frame.Right, from, outer.Right, from, rule);
                }
                // Row labels run from A to Z and start again at A after 26 rows because of the
                // modulo.
                var lb = ((char)(65 + r % 26)).ToString();
                var adv = num.MeasureText(lb) / 2;
                c.DrawText(lb, outer.Left + ru / 2 - adv, (from + to) / 2 + 2.1f, num);
                c.DrawText(lb, frame.Right + ru / 2 - adv, (from + to) / 2 + 2.1f, num);
            }
        }
        using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = FrameStrokeWidth };
        c.DrawRect(frame, border);
        if (split > frame.Left && split < frame.Right)
            c.DrawLine(split, frame.Top, split, frame.Bottom, border);
    }

    // Altura da área de anotações: faixa de título mais as linhas quebradas na largura.
    public static float NoteHeight(IReadOnlyList<string> notes, float width, float size = 6.2f)
    {
        // Must match Note's layout: 6.5 mm covers the 5 mm title band plus the first-baseline
        // offset, each wrapped line adds 2.9 mm and each note adds 0.8 mm. Two notes wrapping to 3
        // lines in total give 6.5 + 8.7 + 1.6 + 1 = 17.8 mm.
        if (notes.Count == 0) return 0;
        using var paint = CreateTextPaint(size, false, false, default);
        var lines = notes.Sum(n => WrapText(n, paint, width - Mm(2)).Count);
        return Mm(6.5) + lines * Mm(2.9) + notes.Count * Mm(0.8) + Mm(1);
    }

    public static void Note(SKCanvas c, SKRect r, IReadOnlyList<string> notes, float size = 6.2f)
    {
        if (notes.Count == 0) return;
        PlanTrace.AddRegion(StringTable.NotesRegion(), r);
        Band(c, new SKRect(r.Left, r.Top, r.Right, r.Top + Mm(5)), StringTable.NotesTitle());
        using var paint = CreateTextPaint(size, false, false, default);
        var y = r.Top + Mm(5) + Mm(3.4);
        foreach (var note in notes)
        {
            var rows = WrapText(note, paint, r.Width - Mm(2));
            foreach (var row in rows)
            {
                // Drawing stops once a baseline passes the bottom by more than 0.5 points, and the
                // remaining lines and notes are dropped.
                if (y > r.Bottom + 0.5f) return;
                c.DrawText(row, r.Left + Mm(1), y, paint);
                y += Mm(2.9);
            }
            y += Mm(0.8);
        }
    }

    // Formato do quadro pelo lado maior da página, em mm.
    public static string SheetName(SKSize page)
    {
        // Thresholds fall between the ISO 216 long sides (A4 297, A3 420, A2 594, A1 841 mm). A
        // 420 mm page is below 430 and is named A3; anything of 860 mm or more is named A0.
        var longSide = System.Math.Max(page.Width, page.Height) / PointsPerMm;
        return longSide < 310 ? StringTable.SheetA4()
            : longSide < 430 ? StringTable.SheetA3()
            : longSide < 610 ? StringTable.SheetA2()
            : longSide < 860 ? StringTable.SheetA1()
            : StringTable.SheetA0();
    }

    /// <summary>
    /// A2 and A1 are returned landscape. Any other name, A3 and A0 included, falls back to LotPage.
    /// </summary>
    public static SKSize PageOf(string format) =>
        format == StringTable.SheetA4() ? PageA4
        : format == StringTable.SheetA2() ? new SKSize(Mm(594), Mm(420))
        : format == StringTable.SheetA1() ? new SKSize(Mm(841), Mm(594))
        : LotPage;

    /// <summary>
    /// When the technician signs on the stamp, CompactStampHeight uses this as the minimum content
    /// height.
    /// </summary>
    static float CompactRtMm => 34.2f;

    // Empacota os campos do carimbo em linhas; backtrack escolhe o melhor corte.
    static List<List<(StampField Field, float Weight)>> PackRows(StampSpec spec, float maxWidth)
    {
        using var labelPaint = CreateTextPaint(5.67f, false, false, default);
        using var valuePaint = CreateTextPaint(CompactTextSize, false, false, default);
        var gap = Mm(1.2);
        var flat = spec.Rows.SelectMany(r => r).ToList();
        if (flat.Count == 0) return new List<List<(StampField, float)>>();
        var widths = flat.Select(measure).ToArray();
        var n = widths.Length;
        var used = 1;
        var cur = 0f;
        for (var i = 0; i < n; i++)
        {
            // The cur > 0 check lets a field wider than maxWidth sit alone on its own row instead
            // of forcing an extra empty one.
            if (cur > 0 && cur + gap + widths[i] > maxWidth) { used++; cur = 0; }
            cur += (cur > 0 ? gap : 0f) + widths[i];
        }
        // Min-max com backtrack sobre cortes contíguos.
        var cost = new float[used + 1, n + 1];
        var cut = new int[used + 1, n + 1];
        // Zero fields in a first row cost the maximum value, so that split is never chosen.
        for (var k = 0; k <= n; k++) cost[1, k] = k == 0 ? float.MaxValue : seg(0, k);
        for (var r = 2; r <= used; r++)
            for (var k = 0; k <= n; k++)
            {
                cost[r, k] = float.MaxValue;
                // j starts at r − 1, so each earlier row holds at least one field.
                for (var j = r - 1; j < k; j++)
                {
                    var c2 = System.Math.Max(cost[r - 1, j], seg(j, k));
                    if (c2 < cost[r, k]) { cost[r, k] = c2; cut[r, k] = j; }
                }
            }
        var cuts = new List<(int Start, int End)>();
        for (int r = used, k = n; r >= 1; r--)
        {
            // Backtracks from all n fields in the last row, taking each row's start from cut; the
            // first row always starts at field 0.
            var j = r == 1 ? 0 : cut[r, k];
            cuts.Insert(0, (j, k));
            k = j;
        }
        return cuts.Select(distribute).ToList();

        float measure(StampField field)
        {
            var text = field.Value.Trim().Length > 0 ? field.Value.Trim() : StringTable.GetString204();
            // Width is the larger of the label and value text plus 2.4 mm of padding; a blank
            // value is measured by its placeholder, as FieldBox draws it.
            return System.Math.Max(labelPaint.MeasureText(field.Label), valuePaint.MeasureText(text)) + Mm(2.4);
        }

        float seg(int from, int upTo)
        {
            var w = 0f;
            for (var i = from; i < upTo; i++) w += (w > 0 ? gap : 0f) + widths[i];
            return w;
        }

        List<(StampField Field, float Weight)> distribute((int Start, int End) span)
        {
            var row = new List<(StampField Field, float Weight)>();
            // The weight stored with each field is its measured width, so later proportional
            // layout follows the natural text widths.
            for (var i = span.Start; i < span.End; i++) row.Add((flat[i], widths[i]));
            return row;
        }
    }

    /// <summary>
    /// ContentWidth passes this value through Mm, so it is read as millimetres.
    /// </summary>
    static float SignBlockWidth(StampSpec spec) => spec.SignsHere ? PointsPerInch : 52f;

    static float ContentWidth(StampSpec spec, float width) => width - Mm(5f + SignBlockWidth(spec) + FrameStrokeWidth);

    public static float CompactStampHeight(StampSpec spec, float width)
    {
        // Rows are packed into the width left after 5 mm, the signature block and the frame stroke
        // are taken off.
        var lines = PackRows(spec, ContentWidth(spec, width)).Count;
        // Three rows give 19.9 + 24.6 = 44.5 mm, minus FrameStrokeWidth. When signing here the
        // content is at least CompactRtMm, and 5 mm is added afterwards.
        var text = 19.900002f + lines * 8.2f - FrameStrokeWidth;
        return Mm(System.Math.Max(text, spec.SignsHere ? CompactRtMm : 0f) + 5f);
    }
}
