using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The small drawing tools the REURB sheets share: paints, paths, hatches, fitted and
/// rotated labels that avoid each other, the coordinate grid, the scale bar and the north arrow.</summary>
public static partial class ReurbPlans
{
    /// <summary>Plan-window kinds the sheets record in <see cref="PlanTrace"/>: the main plan, the
    /// plan at true scale, the text layer and the quadra locator.</summary>
    public const string KindMap = "planta";
    public const string KindRealMap = "planta-escala";
    public const string KindText = "textos";
    public const string KindLocator = "localizacao";

    /// <summary>A4 landscape and portrait.</summary>
    public static SKSize PageA4 => new(Mm(297), Mm(210));
    public static SKSize PageA4Portrait => new(Mm(210), Mm(297));

    private sealed partial class PlanTransform
    {
        /// <summary>A drawing point on the page: centred on the window's centre, y up in the drawing and down on the page.</summary>
        public SKPoint A(Vector3d p) => new(
            (float)(bounds.MidX + (p.X - centerX) * zoomFactor),
            (float)(bounds.MidY - (p.Y - centerY) * zoomFactor));

        public SKPoint ToPage(Vector3d p) => A(p);

        /// <summary>A page x back to the drawing's x.</summary>
        public double ToWorldX(float x) => centerX + (x - bounds.MidX) / zoomFactor;

        /// <summary>A page y back to the drawing's y.</summary>
        public double ToWorldY(float y) => centerY - (y - bounds.MidY) / zoomFactor;
    }

    /// <summary>A text paint of <paramref name="size"/> points.</summary>
    private static SKPaint CreateTextPaint(float size, bool bold, bool italic = false, SKColor? color = null) => new()
    {
        IsAntialias = true,
        TextSize = size,
        Color = color ?? SKColors.Black,
        Typeface = SKTypeface.FromFamilyName("Arial",
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright),
    };

    /// <summary>The outline on the page, arcs followed closely.</summary>
    private static SKPath BuildLotPath(LotOutline outline, PlanTransform transform)
    {
        var path = new SKPath();
        var points = outline.Densify(0.01);
        for (var i = 0; i < points.Count; i++)
        {
            var p = transform.A(points[i]);
            if (i == 0) path.MoveTo(p); else path.LineTo(p);
        }
        path.Close();
        return path;
    }

    private static void StrokePath(SKCanvas canvas, SKPath path, SKColor color, float width, bool dashed = false)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = color, StrokeWidth = width };
        if (dashed) paint.PathEffect = SKPathEffect.CreateDash([Mm(2), Mm(1)], 0);
        canvas.DrawPath(path, paint);
    }

    private static void FillPath(SKCanvas canvas, SKPath path, SKColor color)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };
        canvas.DrawPath(path, paint);
    }

    /// <summary>Fills the path and lays parallel lines across it, <paramref name="spacing"/> apart at <paramref name="angle"/> degrees.</summary>
    private static void Hatch(SKCanvas canvas, SKPath path, SKColor fill, SKColor hatch, float spacing, float angle, float width)
    {
        FillPath(canvas, path, fill);
        if (spacing <= 0) return;
        canvas.Save();
        canvas.ClipPath(path, SKClipOperation.Intersect, true);
        var b = path.Bounds;
        var reach = (float)Math.Sqrt(b.Width * b.Width + b.Height * b.Height);
        var rad = angle * MathF.PI / 180f;
        float dx = MathF.Cos(rad), dy = -MathF.Sin(rad);
        float nx = -dy, ny = dx;
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = hatch, StrokeWidth = width };
        for (var o = -reach / 2; o <= reach / 2; o += spacing)
        {
            float cx = b.MidX + nx * o, cy = b.MidY + ny * o;
            canvas.DrawLine(cx - dx * reach, cy - dy * reach, cx + dx * reach, cy + dy * reach, paint);
        }
        canvas.Restore();
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) GetBounds(IEnumerable<Vector3d> points)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        return minX > maxX ? (0, 0, 0, 0) : (minX, minY, maxX, maxY);
    }

    /// <summary>The usual plan scales, from the closest up.</summary>
    private static readonly int[] ScaleSteps = [100, 200, 250, 500, 750, 1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000, 15000, 20000, 25000, 50000];

    /// <summary>The smallest usual scale denominator at which a <paramref name="width"/> × <paramref name="height"/>
    /// (drawing units) extent fits in <paramref name="availW"/> × <paramref name="availH"/> points.</summary>
    private static int PickScaleDenominator(double width, double height, double availW, double availH, double metersPerUnit)
    {
        foreach (var s in ScaleSteps)
        {
            var k = metersPerUnit * 1000d / s * PointsPerMm;
            if (width * k <= availW && height * k <= availH) return s;
        }
        return ScaleSteps[^1];
    }

    /// <summary>Angles turned into -90..90 degrees so the text never reads upside down.</summary>
    private static float NormalizeAngle(float angle)
    {
        angle %= 360f;
        if (angle > 180f) angle -= 360f;
        if (angle < -180f) angle += 360f;
        if (angle > 90f) angle -= 180f;
        else if (angle < -90f) angle += 180f;
        return angle;
    }

    /// <summary>The text cut with an ellipsis so it fits <paramref name="width"/>.</summary>
    private static string TruncateText(string text, SKPaint paint, float width)
    {
        if (string.IsNullOrEmpty(text) || paint.MeasureText(text) <= width) return text ?? string.Empty;
        const string dots = "…";
        var n = text.Length;
        while (n > 0 && paint.MeasureText(text[..n] + dots) > width) n--;
        return n == 0 ? string.Empty : text[..n].TrimEnd() + dots;
    }

    /// <summary>A blank value as a line to be filled in by hand.</summary>
    private static string OrPlaceholder(string value) => string.IsNullOrWhiteSpace(value) ? "____________" : value.Trim();

    /// <summary>Words laid into lines no wider than <paramref name="width"/>.</summary>
    private static List<string> WrapText(string text, SKPaint paint, float width)
    {
        var lines = new List<string>();
        foreach (var paragraph in (text ?? string.Empty).Split('\n'))
        {
            var line = string.Empty;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && paint.MeasureText(next) > width) { lines.Add(line); line = word; }
                else line = next;
            }
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    /// <summary>Text centred on (<paramref name="x"/>, <paramref name="y"/>) with its own paint.</summary>
    private static void DrawCenteredText(SKCanvas canvas, string text, float x, float y, float size, bool bold, bool italic, SKColor? color)
    {
        using var paint = CreateTextPaint(size, bold, italic, color);
        DrawCenteredText(canvas, text, x, y, paint);
    }

    /// <summary>The page rectangle a label of this size takes, centred on the point, unrotated.</summary>
    private static SKRect LabelRect(string text, float x, float y, float size)
    {
        using var paint = CreateTextPaint(size, false);
        var w = paint.MeasureText(text);
        return new SKRect(x - w / 2 - 1, y - size, x + w / 2 + 1, y + size * 0.3f);
    }

    /// <summary>Whether the label would fall on either reserved rectangle.</summary>
    private static bool LabelOverlapsAny(string text, float x, float y, float size, SKRect a, SKRect b)
    {
        var r = LabelRect(text, x, y, size);
        return (!a.IsEmpty && r.IntersectsWith(a)) || (!b.IsEmpty && r.IntersectsWith(b));
    }

    /// <summary>Text rotated by <paramref name="angle"/> degrees about its centre, shrunk to fit <paramref name="limit"/>.</summary>
    private static void DrawFittedRotatedText(SKCanvas canvas, string text, float x, float y, float angle, float size, float limit,
        bool bold, bool italic, SKColor? color)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var paint = CreateTextPaint(size, bold, italic, color);
        var w = paint.MeasureText(text);
        if (limit > 0 && w > limit) { paint.TextSize = Math.Max(MinTextPt, size * limit / w); w = paint.MeasureText(text); }
        canvas.Save();
        canvas.Translate(x, y);
        canvas.RotateDegrees(angle);
        canvas.DrawText(limit > 0 && w > limit ? TruncateText(text, paint, limit) : text, -Math.Min(w, limit > 0 ? limit : w) / 2, paint.TextSize * 0.35f, paint);
        canvas.Restore();
    }

    /// <summary>
    /// A rotated label that shrinks down to <paramref name="minSize"/> to fit <paramref name="maxWidth"/>
    /// and is drawn only where it falls on none of the <paramref name="occupied"/> rectangles (or always,
    /// with <paramref name="force"/>); the place it takes is added to them. A halo keeps it readable over lines.
    /// </summary>
    private static bool TryDrawLabel(SKCanvas canvas, string text, float x, float y, float angle, float size, float maxWidth,
        List<SKRect> occupied, bool bold, SKColor? color, bool halo = false, bool force = false, float minSize = MinTextPt)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        using var paint = CreateTextPaint(size, bold, false, color);
        var w = paint.MeasureText(text);
        if (maxWidth > 0 && w > maxWidth)
        {
            var fitted = size * maxWidth / w;
            if (fitted < minSize) return false;
            paint.TextSize = fitted;
            w = paint.MeasureText(text);
        }
        var h = paint.TextSize;
        // The rotated box's bounding rectangle is what other labels must stay clear of.
        var rad = angle * MathF.PI / 180f;
        float c = MathF.Abs(MathF.Cos(rad)), s = MathF.Abs(MathF.Sin(rad));
        float hw = (w * c + h * s) / 2 + 0.5f, hh = (w * s + h * c) / 2 + 0.5f;
        var box = new SKRect(x - hw, y - hh, x + hw, y + hh);
        if (!force && occupied.Any(box.IntersectsWith)) return false;
        canvas.Save();
        canvas.Translate(x, y);
        canvas.RotateDegrees(angle);
        if (halo)
        {
            using var back = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(220), Style = SKPaintStyle.Fill };
            canvas.DrawRect(new SKRect(-w / 2 - 0.8f, -h * 0.65f, w / 2 + 0.8f, h * 0.45f), back);
        }
        canvas.DrawText(text, -w / 2, h * 0.35f, paint);
        canvas.Restore();
        occupied.Add(box);
        return true;
    }

    /// <summary>The label point inside the outline: its visual centre.</summary>
    private static Vector3d GetVisualCenter(LotOutline outline) => outline.VisualCenter().Point;

    /// <summary>The lot's label on the plans: its number.</summary>
    private static string GetLotLabel(ReurbContext ctx, ReurbLot lot) => lot.Number.Trim().Length > 0 ? lot.Number.Trim() : lot.Title;

    /// <summary>Grid ticks every round number of metres across the plan area, with their coordinates at the edges.</summary>
    private static void DrawCoordinateGrid(SKCanvas canvas, PlanTransform transform, SKRect area)
    {
        if (transform.Zoom <= 0) return;
        // About one line every 40 mm of paper, at a round step in drawing units.
        var raw = Mm(40) / transform.Zoom;
        var pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = new[] { 1, 2, 2.5, 5, 10 }.Select(f => f * pow).First(v => v >= raw);
        double left = transform.CenterX - (area.MidX - area.Left) / transform.Zoom, right = transform.CenterX + (area.Right - area.MidX) / transform.Zoom;
        double bottom = transform.CenterY - (area.Bottom - area.MidY) / transform.Zoom, top = transform.CenterY + (area.MidY - area.Top) / transform.Zoom;
        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = new SKColor(0, 0, 0, 60), StrokeWidth = 0.25f };
        using var text = CreateTextPaint(5.2f, false, false, SKColors.Gray);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (var gx = Math.Ceiling(left / step) * step; gx <= right; gx += step)
        {
            var p = transform.A(new Vector3d(gx, transform.CenterY, 0));
            canvas.DrawLine(p.X, area.Top, p.X, area.Bottom, line);
            canvas.DrawText((gx * transform.MetersPerUnit).ToString("0", inv), p.X + 1, area.Top + 6, text);
        }
        for (var gy = Math.Ceiling(bottom / step) * step; gy <= top; gy += step)
        {
            var p = transform.A(new Vector3d(transform.CenterX, gy, 0));
            canvas.DrawLine(area.Left, p.Y, area.Right, p.Y, line);
            canvas.DrawText((gy * transform.MetersPerUnit).ToString("0", inv), area.Left + 1, p.Y - 1, text);
        }
    }

    /// <summary>A graphic scale at <paramref name="at"/>: alternating 10 mm blocks with their lengths in metres.</summary>
    private static void DrawScaleBar(SKCanvas canvas, SKPoint at, int scale, float k, float maxWidth)
    {
        // Metres per 10 mm of paper at this scale, rounded to a readable step.
        var blockMeters = scale / 100d;
        var blocks = 4;
        var block = Mm(10) * k;
        if (maxWidth > 0) while (blocks > 1 && block * blocks > maxWidth) blocks--;
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.Black };
        using var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = Thin };
        using var text = CreateTextPaint(5.67f * k, false);
        var h = Mm(1.2) * k;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        for (var i = 0; i < blocks; i++)
        {
            var r = new SKRect(at.X + i * block, at.Y, at.X + (i + 1) * block, at.Y + h);
            if (i % 2 == 0) canvas.DrawRect(r, fill);
            canvas.DrawRect(r, edge);
            DrawCenteredText(canvas, (i * blockMeters).ToString("0.##", inv), r.Left, at.Y - Mm(1) * k, text);
        }
        DrawCenteredText(canvas, (blocks * blockMeters).ToString("0.##", inv) + " m", at.X + blocks * block, at.Y - Mm(1) * k, text);
    }

    /// <summary>A north arrow with its N, its tip at <paramref name="at"/>.</summary>
    private static void DrawNorthArrow(SKCanvas canvas, SKPoint at, float k)
    {
        var len = Mm(10) * k;
        var half = Mm(2.2) * k;
        using var path = new SKPath();
        path.MoveTo(at.X, at.Y + Mm(3) * k);
        path.LineTo(at.X + half, at.Y + Mm(3) * k + len);
        path.LineTo(at.X, at.Y + Mm(3) * k + len * 0.75f);
        path.LineTo(at.X - half, at.Y + Mm(3) * k + len);
        path.Close();
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.Black };
        canvas.DrawPath(path, fill);
        using var text = CreateTextPaint(7f * k, true);
        DrawCenteredText(canvas, "N", at.X, at.Y + Mm(2.2) * k, text);
    }
}

public static partial class ReurbPlans
{
    /// <summary>A band's box in the style's manner; the ink its text takes (the strong colour for a title).</summary>
    private static SKColor DrawBandBox(SKCanvas c, SKRect r, float radius, bool title)
    {
        DrawRoundedOutline(c, r, radius, title);
        return title ? PlanStyle.Current.Strong : SKColors.Black;
    }

    /// <summary>The compact stamp's title box, drawn like a title band.</summary>
    private static SKColor DrawTitleBox(SKCanvas c, SKRect r, float radius, bool title) => DrawBandBox(c, r, radius, title);

    /// <summary>A double rule across the panel; the y below it.</summary>
    private static float DrawHeaderBlock(SKCanvas canvas, float left, float y, float width, float k)
    {
        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = BoxLine, StrokeWidth = Thin * k };
        canvas.DrawLine(left, y, left + width, y, line);
        canvas.DrawLine(left, y + Mm(0.8) * k, left + width, y + Mm(0.8) * k, line);
        return y + Mm(4) * k;
    }

    /// <summary>The north arrow and scale bar badge set just above the stamp; its top, where the panel's text must stop.</summary>
    private static float DrawSheetHeader(SKCanvas canvas, SKRect panel, float stampTop, int scale, float k)
    {
        var bottom = stampTop - Mm(2);
        var badge = new SKRect(panel.Left + Mm(3), bottom - Mm(19) * Math.Max(1f, k * 0.8f), panel.Right - Mm(3), bottom);
        DrawNumberedBadge(canvas, badge, scale);
        return badge.Top;
    }

    /// <summary>The registrations the nucleus reaches, listed in the side panel down to <paramref name="bottom"/>.</summary>
    private static void DrawRegistrationSection(SKCanvas c, ReurbRegistrationReport report, SKRect panel, float bottom)
    {
        float left = panel.Left + Mm(4), width = panel.Width - Mm(8);
        var y = panel.Top + Mm(3);
        Band(c, new SKRect(left, y, left + width, y + Mm(6)), Localization.StringTable.Cfk(), 8f, null);
        y += Mm(10);
        using var paint = CreateTextPaint(6.5f, false);
        var lines = report.Hits.Select(h => h.Title + " — " + ReurbMemorial.Meters(h.HitArea) + Localization.StringTable.ul())
            .Append(Localization.StringTable.Cfh() + " " + ReurbMemorial.Meters(report.HitSum) + Localization.StringTable.ul())
            .Append(Localization.StringTable.CfI() + " " + ReurbMemorial.Meters(report.NucleusArea) + Localization.StringTable.ul());
        foreach (var line in lines.SelectMany(t => WrapText(t, paint, width)))
        {
            if (y > bottom - Mm(2)) break;
            c.DrawText(line, left, y, paint);
            y += Mm(3.2f);
        }
    }

    /// <summary>A table whose rows share the box evenly, or take 4.2 mm each when <paramref name="fixedRows"/>.</summary>
    private static void DrawTable(SKCanvas c, SKRect box, IReadOnlyList<string> header, IReadOnlyList<float> widths,
        IReadOnlyList<IReadOnlyList<string>> rows, float letter, bool fixedRows)
        => DrawTable(c, box, header, widths, rows, letter, fixedRows ? Mm(4.2f) : 0f);

    /// <summary>The turn from the course before to course <paramref name="i"/>: its angle and D (right) or E (left).</summary>
    private static string Deflection(IReadOnlyList<ReurbCourse> courses, int i)
    {
        if (i <= 0 || i >= courses.Count) return string.Empty;
        var turn = (courses[i].Azimuth - courses[i - 1].Azimuth) % 360d;
        if (turn > 180d) turn -= 360d;
        if (turn <= -180d) turn += 360d;
        return ReurbMemorial.Azimuth(Math.Abs(turn)) + (turn >= 0 ? " D" : " E");
    }

    /// <summary>A titled section: the title band, then the body below it.</summary>
    private sealed class SectionPainter
    {
        public string Title = string.Empty;
        public Action<SKCanvas, SKRect> BodyPainter = (_, _) => { };
        public float BodyHeight;

        internal void DrawSection(SKCanvas canvas, SKRect rect)
        {
            Band(canvas, new SKRect(rect.Left, rect.Top, rect.Right, rect.Top + Mm(5)), Title, 7f, null);
            BodyPainter(canvas, new SKRect(rect.Left, rect.Top + Mm(6.5), rect.Right, rect.Top + Mm(6.5) + BodyHeight));
        }
    }

    /// <summary>Paragraphs wrapped to the block's width, one line every 3.2 mm.</summary>
    private sealed class ListBlockState
    {
        public float MaxWidth;
        public SKPaint? Paint;
        public List<string> Lines = [];

        internal IEnumerable<string> WrapToWidth(string paragraph) => WrapText(paragraph, Paint!, MaxWidth - Mm(2));

        internal void DrawLines(SKCanvas canvas, SKRect rect)
        {
            // The measuring paint is gone by the time the block is drawn, so the text gets its own.
            using var paint = CreateTextPaint(6.5f, false, false, null);
            var y = rect.Top + Mm(1.5) + Mm(2.4);
            foreach (var line in Lines)
            {
                canvas.DrawText(line, rect.Left + Mm(1), y, paint);
                y += Mm(3.2f);
            }
        }
    }

    /// <summary>The lot's whole sheet on the lot page.</summary>
    private sealed class LotPagePainter
    {
        public ReurbContext Context = null!;
        public ReurbLot Lot = null!;
        public ReurbMemorialData Memorial = null!;
        public ReurbSheetInfo SheetInfo = null!;

        internal void DrawLotPage(SKCanvas canvas) => DrawLot(canvas, Context, Lot, Memorial, SheetInfo);
    }

    /// <summary>The lot page scaled down to fit one sheet of another size.</summary>
    private sealed class OneSheetPlan
    {
        public LotPagePainter Painter = null!;
        public SKSize PageSize;

        internal void DrawScaled(SKCanvas canvas)
        {
            var k = Math.Min(PageSize.Width / LotPage.Width, PageSize.Height / LotPage.Height);
            canvas.Save();
            // Centred on the sheet.
            canvas.Translate((PageSize.Width - LotPage.Width * k) / 2, (PageSize.Height - LotPage.Height * k) / 2);
            canvas.Scale(k);
            Painter.DrawLotPage(canvas);
            canvas.Restore();
        }
    }

    /// <summary>Every sheet drawn under the sheet info's style.</summary>
    private sealed class SheetInfoStamper
    {
        public ReurbSheetInfo SheetInfo = null!;

        internal (SKSize Page, Action<SKCanvas> Draw) WrapSheet((SKSize Page, Action<SKCanvas> Draw) sheet)
        {
            var draw = sheet.Draw;
            var style = SheetInfo.Style;
            return (sheet.Page, c => { using (PlanStyle.Use(style)) draw(c); });
        }
    }

    /// <summary>The registry sheets' shared state: the report's table, the plan overlay and the stamp.</summary>
    private sealed class RegistrationSheetContext
    {
        public ReurbContext Context = null!;
        public int SheetNumber;
        public ReurbSheetInfo SheetInfo = null!;
        public PageLayout PlanSet = null!;
        public ReurbRegistrationReport Registration = null!;
        public List<IReadOnlyList<string>> Rows = [];
        public string[] Headers = [];
        public float[] ColumnWidths = [];

        internal void DrawTable(SKCanvas canvas, SKRect rect)
            => ReurbPlans.DrawTable(canvas, rect, Headers, ColumnWidths, Rows, CompactTextSize, Mm(4.4f));

        internal StampSpec BuildStamp(string sheet)
            => BuildRegistrationStamp(Context, SheetNumber, Localization.StringTable.GetString6903(), sheet, SheetInfo.Date);

        internal void DrawRegistration(SKCanvas canvas)
            => DrawRegistrationHits(canvas, Context, Registration, PlanSet.Main, SheetNumber);
    }
}

public static partial class ReurbPlans
{
    /// <summary>A rectangle from its left, top, right and bottom.</summary>
    private static SKRect Rect(float left, float top, float right, float bottom) => new(left, top, right, bottom);
}
