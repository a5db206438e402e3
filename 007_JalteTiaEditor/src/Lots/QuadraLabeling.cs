using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Lots;

/// <summary>
/// Quadra (block of lots) labels: a text with the quadra's name placed inside the block, its record
/// (name, member lots, border, scale, height and the signature of the lots it was placed for)
/// stored on the text, so the label follows the lots when they change.
/// </summary>
public static class QuadraLabeling
{
    /// <summary>The text style of quadra labels; no table holds its name, so it is its own.</summary>
    public const string StyleName = nameof(QuadraLabeling);

    /// <summary>The layer quadra labels go on.</summary>
    public const string Layer = "QUADRAS";

    /// <summary>Quadra labels in the current space with their records.</summary>
    public static IEnumerable<(Entity Entity, QuadraRecord Quadra)> Labeled(Document d) =>
        d.CurrentSpace.Entities
            .Select(e => (Entity: e, Quadra: QuadraRecord.Of(e)))
            .Where(x => x.Quadra is not null)
            .Select(x => (x.Entity, x.Quadra!));

    /// <summary>The first letter A–Z no quadra uses yet; after Z, the next number.</summary>
    public static string NextName(Document d)
    {
        var used = new HashSet<string>(Labeled(d).Select(x => x.Quadra.Name), StringComparer.OrdinalIgnoreCase);
        for (char c = 'A'; c <= 'Z'; c++)
            if (!used.Contains(c.ToString())) return c.ToString();
        int n = 1;
        while (used.Contains(n.ToString(System.Globalization.CultureInfo.InvariantCulture))) n++;
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The quadra text style; made with the fallback font when the drawing has none.</summary>
    public static TextStyle EnsureStyle(Document d, Transaction tr)
    {
        if (d.TextStyles[StyleName] is { } existing) return existing;
        var style = new TextStyle(StyleName) { FontFile = UmbrellaFonts.FallbackTrueType, BigFontFile = string.Empty };
        d.TextStyles.Add(style);
        tr.Record(() => d.TextStyles.Remove(style), () => d.TextStyles.Add(style));
        return style;
    }

    /// <summary>Whether the lots stand in one row along <paramref name="axis"/>: their centres spread across it less than a lot's size.</summary>
    public static bool SingleRow(IReadOnlyList<LotOutline> members, double? axis)
    {
        if (members.Count < 2 || axis is not { } a) return true;
        var normal = new Vector3d(-Math.Sin(a), Math.Cos(a), 0);
        var offsets = members.Select(m => Vector3d.Dot(m.Centroid, normal)).ToList();
        double size = members.Average(m => Math.Sqrt(m.Area));
        return offsets.Max() - offsets.Min() < 0.75 * size;
    }

    /// <summary>The side of a single row away from the nearest street: +1 left of the axis, -1 right of it.</summary>
    public static int BackSide(Document d, IReadOnlyList<IReadOnlyList<Vector3d>> rings, double? axis)
    {
        if (axis is not { } a) return 1;
        Vector3d center = LotGeometry.Centroid(rings.SelectMany(r => r).ToList());
        var normal = new Vector3d(-Math.Sin(a), Math.Cos(a), 0);
        Vector3d? nearest = null;
        double best = double.MaxValue;
        foreach (LotStreet street in LotStreets.Collect(d))
            for (int i = 0; i + 1 < street.Axis.Count; i++)
            {
                double dist = LotGeometry.DistanceToSegment(center, street.Axis[i], street.Axis[i + 1]);
                if (dist < best) { best = dist; nearest = (street.Axis[i] + street.Axis[i + 1]) / 2; }
            }
        return nearest is { } s && Vector3d.Dot(s - center, normal) > 0 ? -1 : 1;
    }

    /// <summary>
    /// Where the label goes: the pole of the block (the point deepest inside it), turned along the
    /// row axis so it reads upright; in a single row, moved toward the back side by a text height.
    /// </summary>
    public static (Vector3d At, double Rotation, double Height) Place(IReadOnlyList<IReadOnlyList<Vector3d>> rings, string name,
        ITextMeasurer measurer, TextStyle style, double factor, double heightMm, double? axis,
        IReadOnlyList<Vector3d>? mids, bool singleRow, int backSide)
    {
        double height = heightMm * factor;
        double rotation = Readable(axis ?? 0);
        IReadOnlyList<Vector3d> largest = rings.MaxBy(r => Math.Abs(LotGeometry.SignedArea(r)))!;
        Vector3d at = LotGeometry.Pole(largest, Math.Max(height / 10, 1e-6)).Point;
        if (singleRow)
            at += new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0) * (height * backSide);
        return (at, rotation, height);
    }

    /// <summary>The given label boxes near the block, grown by half a paper millimetre.</summary>
    public static List<LabelBox> Obstacles(IReadOnlyList<IReadOnlyList<Vector3d>> rings, IEnumerable<LabelBox> boxes, double factor)
    {
        var all = rings.SelectMany(r => r).ToList();
        double minX = all.Min(p => p.X), minY = all.Min(p => p.Y), maxX = all.Max(p => p.X), maxY = all.Max(p => p.Y);
        return boxes
            .Where(b => b.Bounds() is var (x0, y0, x1, y1) && x1 >= minX && x0 <= maxX && y1 >= minY && y0 <= maxY)
            .Select(b => b.Inflate(factor * 0.5))
            .ToList();
    }

    /// <summary>
    /// A place for the label clear of <paramref name="blocked"/>: the usual place first, then points
    /// on a widening grid around it inside the block; null when none is free.
    /// </summary>
    public static QuadraSpot? PlaceFree(IReadOnlyList<IReadOnlyList<Vector3d>> rings, string name, ITextMeasurer measurer,
        TextStyle style, double factor, double heightMm, double? axis, IReadOnlyList<Vector3d>? mids,
        IReadOnlyList<LabelBox> blocked, IReadOnlyList<IReadOnlyList<Vector3d>> lotRings, bool singleRow, int backSide,
        Vector3d? near)
    {
        var (start, rotation, height) = Place(rings, name, measurer, style, factor, heightMm, axis, mids, singleRow, backSide);
        double width = measurer.MeasureWidth(name, style, height, style.WidthFactor > 0 ? style.WidthFactor : 1);
        var along = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
        var across = new Vector3d(-along.Y, along.X, 0);
        for (int ring = 0; ring <= 6; ring++)
            for (int i = -ring; i <= ring; i++)
                for (int j = -ring; j <= ring; j++)
                {
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) != ring) continue;
                    Vector3d at = (near ?? start) + along * (i * width) + across * (j * height * 1.5);
                    var box = LabelBox.At(at, rotation, width, height * 1.2);
                    if (blocked.Any(b => b.Overlaps(box))) continue;
                    if (!rings.Any(r => LotGeometry.Contains(r, at))) continue;
                    return new QuadraSpot(at, rotation, height, false);
                }
        return null;
    }

    /// <summary>Adds the label text at <paramref name="spot"/>, centred there.</summary>
    public static Text Build(Document d, Transaction tr, ITextMeasurer measurer, JalteTia.Core.Model.Layer layer, string name,
        QuadraSpot spot, TextStyle style)
    {
        var text = new Text(layer, name, spot.At, spot.Height)
        {
            Style = style,
            WidthFactor = style.WidthFactor > 0 ? style.WidthFactor : 1,
            Rotation = spot.Rotation,
            HorizontalAlignment = TextHorizontalAlignment.Center,
            VerticalAlignment = TextVerticalAlignment.Middle,
            AlignmentPoint = spot.At,
        };
        text.UpdateInsertPointFromAlignment(measurer);
        tr.Add(text);
        return text;
    }

    /// <summary>
    /// Names the lots' quadra and places its label (an existing label of that quadra is replaced
    /// when <paramref name="replace"/>). With no lots, <paramref name="border"/> alone bounds it.
    /// </summary>
    public static Text? Label(Document d, Transaction tr, ITextMeasurer measurer, IReadOnlyList<Polyline> lots, Polyline? border,
        string name, double plotScale, double heightMm, bool replace)
    {
        foreach (Polyline lot in lots)
        {
            LotRecord record = LotRecord.Of(lot);
            tr.Modify(lot);
            lot.SetAppData(LotsArrangement.LotsAppDataKey, (record with { Quadra = name }).ToJson());
        }
        if (replace)
            foreach (var (entity, quadra) in Labeled(d).ToList())
                if (string.Equals(quadra.Name, name, StringComparison.OrdinalIgnoreCase))
                    tr.Erase(entity);

        var outlines = lots.Select(l => LotOutline.FromPolyline(l, 0.01)).OfType<LotOutline>().ToList();
        List<IReadOnlyList<Vector3d>> rings = border is not null && LotOutline.FromPolyline(border, 0.01) is { } b
            ? [b.Densify(0.01)]
            : outlines.Select<LotOutline, IReadOnlyList<Vector3d>>(o => o.Densify(0.01)).ToList();
        if (rings.Count == 0) return null;

        double factor = plotScale * PaperUnits.UnitsPerMm(d);
        double? axis = outlines.Count > 0 ? LotLabeling.RowAxis(outlines) : null;
        bool single = SingleRow(outlines, axis);
        int back = single ? BackSide(d, rings, axis) : 1;
        TextStyle style = EnsureStyle(d, tr);
        var (at, rotation, height) = Place(rings, name, measurer, style, factor, heightMm, axis, null, single, back);
        Text text = Build(d, tr, measurer, d.GetOrAddLayer(Layer), name, new QuadraSpot(at, rotation, height, border is not null && lots.Count == 0), style);
        text.SetAppData(Keys.App.AppNameQuadra, new QuadraRecord(name, lots.Select(l => l.Handle).ToList(), border?.Handle ?? 0,
            plotScale, heightMm, Signature(d, lots.Select(l => l.Handle))).ToJson());
        return text;
    }

    /// <summary>Whether any quadra's lots changed (or went) since its label was placed.</summary>
    public static bool HasStale(Document d) =>
        Labeled(d).Any(x => x.Quadra.Signature != Signature(d, x.Quadra.Lots));

    /// <summary>
    /// The lots of the quadras that changed (among those holding one of <paramref name="only"/>,
    /// when given; all quadras, or only the changed ones with <paramref name="changedOnly"/>).
    /// </summary>
    public static List<Polyline> Refresh(Document d, Transaction tr, ITextMeasurer measurer, IReadOnlyList<Polyline>? only, bool changedOnly)
    {
        var byHandle = d.CurrentSpace.Entities.ToDictionary(e => e.Handle);
        var onlyHandles = only?.Select(p => p.Handle).ToHashSet();
        var lots = new List<Polyline>();
        foreach (var (entity, quadra) in Labeled(d))
        {
            if (onlyHandles is not null && !quadra.Lots.Any(onlyHandles.Contains)) continue;
            if (changedOnly && quadra.Signature == Signature(d, quadra.Lots)) continue;
            lots.AddRange(quadra.Lots.Select(h => byHandle.GetValueOrDefault(h)).OfType<Polyline>());
        }
        return lots;
    }

    /// <summary>Moves the labels of changed quadras back into their blocks and records the lots they now stand for.</summary>
    public static void Settle(Document d, Transaction tr, ITextMeasurer measurer)
    {
        var byHandle = d.CurrentSpace.Entities.ToDictionary(e => e.Handle);
        foreach (var (entity, quadra) in Labeled(d).ToList())
        {
            string signature = Signature(d, quadra.Lots);
            if (signature == quadra.Signature || entity is not Text text) continue;
            var outlines = quadra.Lots.Select(h => byHandle.GetValueOrDefault(h)).OfType<Polyline>()
                .Select(l => LotOutline.FromPolyline(l, 0.01)).OfType<LotOutline>().ToList();
            tr.Modify(text);
            if (outlines.Count > 0)
            {
                double factor = quadra.PlotScale * PaperUnits.UnitsPerMm(d);
                double? axis = LotLabeling.RowAxis(outlines);
                var rings = outlines.Select<LotOutline, IReadOnlyList<Vector3d>>(o => o.Densify(0.01)).ToList();
                bool single = SingleRow(outlines, axis);
                var (at, rotation, height) = Place(rings, text.Value, measurer, text.Style, factor, quadra.HeightMm, axis, null,
                    single, single ? BackSide(d, rings, axis) : 1);
                text.AlignmentPoint = at;
                text.Rotation = rotation;
                text.Height = height;
                text.UpdateInsertPointFromAlignment(measurer);
            }
            text.SetAppData(Keys.App.AppNameQuadra, (quadra with { Signature = signature }).ToJson());
        }
    }

    /// <summary>What the quadra's lots look like now: their handles and their records' signatures.</summary>
    private static string Signature(Document d, IEnumerable<ulong> lots)
    {
        var byHandle = d.CurrentSpace.Entities.ToDictionary(e => e.Handle);
        return string.Join(";", lots.Select(h => byHandle.GetValueOrDefault(h) is Polyline p
            ? h.ToString("x", System.Globalization.CultureInfo.InvariantCulture) + ":" + LotRecord.Of(p)?.Signature
            : h.ToString("x", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>An angle turned by half a turn when needed so text along it reads left to right.</summary>
    private static double Readable(double angle)
    {
        angle = Math.Atan2(Math.Sin(angle), Math.Cos(angle));
        return angle > Math.PI / 2 + 1e-9 ? angle - Math.PI : angle <= -Math.PI / 2 ? angle + Math.PI : angle;
    }
}
