/*
 * Lays out lot labels in drawing units, with sizes given in paper millimetres and converted
 * through the units-per-paper-millimetre scale. Place handles one lot at a time. It first fits the
 * center stack through PlaceCenter, whose fallbacks search rings around a visual center (FitLines,
 * Search, NumberCircle, InsideCenter, LeaderCenter). It then labels each side with PlaceSide and
 * Nudge, or with PlaceSideOutside on a leader. Every accepted box goes through Mark into the
 * shared obstacle index, so later texts and later lots avoid it. _segments, _sideText and _markers
 * persist across Place calls so that an edge shared by two lots is labelled once: ExpectSegment
 * counts are consumed as each lot's sides are walked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Editor.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>Places the labels of lots: the center stack (number, quadra,
/// area), the side measures, and leaders where a text has to stand outside
/// its place. Texts shrink step by step down to the configured minimum, and
/// what could not be placed is recorded for the report.</summary>
public sealed class LotLabelLayout
{
    public const string NumberOnly = "numero";
    public const string LotPrefixed = "lote";

    private readonly ITextMeasurer _measurer;
    private readonly TextStyle _style;
    /// <summary>
    /// Effective width factor passed to the measurer; set once in the constructor.
    /// </summary>
    private readonly double _width;
    /// <summary>
    /// Drawing units per paper millimetre; every *Mm option is multiplied by this value before use,
    /// and SideLength divides by it.
    /// </summary>
    private readonly double _paper;
    private readonly LotLabelOptions _options;
    /// <summary>
    /// Holds every box that later texts must avoid: boxes from AddObstacle, boxes from Mark, and
    /// the number box that PlaceCenter adds directly.
    /// </summary>
    private readonly BoxIndex _obstacles;
    /// <summary>
    /// Outlines registered through AddLot. PlaceSideOutside and LeaderCenter test candidate boxes
    /// against all of them.
    /// </summary>
    private readonly List<IReadOnlyList<Vector3d>> _lots = new();
    /// <summary>
    /// Last side text written for each segment key. With SharedOnce, a later side with the same key
    /// and the same text is skipped.
    /// </summary>
    private readonly Dictionary<string, string> _sideText = new();
    /// <summary>
    /// Texts and positions of placed side labels. PlaceSide uses them to detect an identical text
    /// already standing within DuplicateMm.
    /// </summary>
    private readonly List<(string Text, Vector3d At)> _markers = new();
    /// <summary>
    /// Number of sides still expected per segment key. Place decrements it, and a positive
    /// remainder lets a failed side wait for the neighbouring lot.
    /// </summary>
    private readonly Dictionary<string, int> _segments = new();
    private readonly List<LabelBox> _placed = new();
    private const double LineGap = 0.8;   // gap between stacked lines, in paper millimetres

    // Width of one line at the given height, with the style's width factor.
    private double TextWidth(string text, double height) => _measurer.MeasureWidth(text, _style, height, _width);
    /// <summary>
    /// The box is 1.3 times the text height tall, then grown on every side by the clearance. For
    /// example, ClearanceMm 0.5 at 2 units per mm inflates it by 1 unit.
    /// </summary>
    private LabelBox TextBox(string text, Vector3d at, double angle, double height)
        => LabelBox.At(at, angle, TextWidth(text, height), height * 1.3).Inflate(_options.ClearanceMm * _paper);
    /// <summary>
    /// Tests only against the obstacle index; staying inside a lot is checked separately by
    /// callers.
    /// </summary>
    private bool Clear(LabelBox box) => !_obstacles.Hits(box);
    /// <summary>
    /// Adds to the obstacle index so later placements avoid the box, and to _placed for the
    /// caller's list.
    /// </summary>
    private void Mark(LabelBox box) { _obstacles.Add(box); _placed.Add(box); }

    public LotLabelLayout(ITextMeasurer measurer, TextStyle style, double unitsPerPaperMm,
        LotLabelOptions options)
    {
        _measurer = measurer;
        _style = style;
        // Falls back to 1 when the style is null or its width factor is zero or negative.
        _width = style is { WidthFactor: > 0 } ? style.WidthFactor : 1;
        _paper = unitsPerPaperMm;
        _options = options;
        // The index argument is six paper millimetres in drawing units, floored at 1e-6 so that a
        // zero or negative scale still gives a positive value.
        _obstacles = new BoxIndex(Math.Max(1e-6, 6 * unitsPerPaperMm));
    }

    public LotLabelOptions Options => _options;

    /// <summary>
    /// NumberStyles.None accepts plain digits only, with no sign or spaces. "007" parses to 7 and
    /// prints as "7", dropping leading zeros, while "12A" fails and is kept verbatim. In the
    /// lot-word format the prefix is added and a parsed value is formatted with
    /// LotNumbering.Number.
    /// </summary>
    public static string NumberText(string number, string format)
    {
        int? value = int.TryParse(number, NumberStyles.None,
            CultureInfo.InvariantCulture, out int n) ? n : null;
        return format == LotNumbering.LotWord
            ? LotNumbering.LotPrefix + (value.HasValue
                ? value.Value.ToString(LotNumbering.Number, CultureInfo.InvariantCulture)
                : number)
            : value.HasValue
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : number;
    }

    /// <summary>Every box placed so far, in the order placed.</summary>
    public List<LabelBox> Placed => _placed;

    /// <summary>An existing box that later placements must keep clear of.</summary>
    public void AddObstacle(LabelBox box) => _obstacles.Add(box);

    /// <summary>One lot's outline, kept for the checks that compare a
    /// box against every other lot.</summary>
    public void AddLot(IReadOnlyList<Vector3d> dense) => _lots.Add(dense);

    /// <summary>Counts one more side expected on the edge with this key.</summary>
    public void ExpectSegment(string key) => _segments[key] = _segments.GetValueOrDefault(key) + 1;

    /// <summary>
    /// Records a side text placed elsewhere, so both the SharedOnce check and the
    /// duplicate-distance check in PlaceSide see it.
    /// </summary>
    public void MarkSegment(string key, string value, Vector3d at)
    {
        _sideText[key] = value;
        _markers.Add((value, at));
    }

    /// <summary>The key of an edge: its two ends in either order, and its bulge.</summary>
    public static string SegmentKey(LotEdge e)
    {
        // Both ends are rounded to two decimals, and the ordinal order makes an edge and its
        // reverse share one key. The bulge's absolute value is used because a reversed arc flips
        // the sign, so (1,2)-(3,4) straight gives "1.00,2.00|3.00,4.00|u0" either way.
        string a = Fmt(e.Start), b = Fmt(e.End);
        string pair = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        return pair + FormattableString.Invariant($"|u{Math.Round(Math.Abs(e.Bulge), 4)}");
    }

    /// <summary>A side's measure as text: its length in meters, an arc's
    /// radius, and the bearing when asked for.</summary>
    public string SideText(LotEdge e)
    {
        // Lengths are drawing units times MetersPerUnit. Arcs are marked with "~" and also carry
        // their radius, and the bearing is appended only when Azimuth is on.
        double mpu = _options.MetersPerUnit;
        string text = e.IsArc
            ? "~" + Metric(e.Length * mpu) + "m R=" + LotGeometry.Meters(e.Radius * mpu)
            : Metric(e.Length * mpu);
        return _options.Azimuth ? text + " " + LotGeometry.Dms(e.ChordAzimuth) : text;
    }

    /// <summary>
    /// Fits the center first, then each side in outline order. Each text placed is marked at once,
    /// so sides avoid the center and each other. Failures become omissions, and refusals that are
    /// not by rule make the lot Critical.
    /// </summary>
    public LotLabelPlan Place(LotLabelInput lot)
    {
        LotOutline outline = lot.Oriented;
        var dense = outline.Densify(0.01);
        IReadOnlyList<LotSide> sides = LotSides.Of(outline);
        var omitted = new List<string>();
        var lines = new List<LotPlacedText>();
        // The area is in square drawing units, so it is scaled by MetersPerUnit twice to give
        // square metres.
        double area = outline.Area * _options.MetersPerUnit * _options.MetersPerUnit;
        string areaText = _options.Style is { } areaStyle ? areaStyle.AreaText(area) : LotGeometry.SquareMeters(area);

        var measured = PlaceCenter(outline, dense, lot, areaText);
        lines.AddRange(measured.Texts);
        // Marked before sides are tried, so no side text can land on the center stack.
        foreach (LabelBox box in measured.Boxes) Mark(box);

        // Sides in a run of three or more short ones are left out.
        var omissions = new List<LotOmission>();
        // Side lengths in paper millimetres, so they compare directly with ShortRunMm and
        // ShortSideMm.
        var lengths = sides.Select(SideLength).ToList();
        var run = new bool[sides.Count];
        // Counts consecutive short sides from each start, wrapping past the last side. With
        // lengths 2,2,2,10 and ShortRunMm 3, start 0 gives a run of 3 and marks sides 0 to 2. The
        // while bound stops at Count when every side is short, and then every side is marked.
        for (int i = 0; i < sides.Count; i++)
        {
            int len = 0;
            while (len < sides.Count
                && lengths[(i + len) % sides.Count] < _options.ShortRunMm) len++;
            if (len >= 3)
                for (int k = 0; k < len; k++) run[(i + k) % sides.Count] = true;
        }
        // Converts the minimum rectangle's third value to paper millimetres. The result only
        // chooses which omission is recorded when a side finds no place.
        bool allTooShort = LotGeometry.MinimumRectangle(dense).Item3 / _paper
            < _options.ShortRunMm;
        int shared = 0;
        // Sides placed outside their lot: the side, a point on its edge, and the leader's end.
        var stays = new List<(int Index, Vector3d Line, Vector3d Text)>();
        bool annotated = _options.Style?.Sides ?? true;
        foreach (LotSide side in sides)
        {
            string value = SideText(side.Edge);
            string key = SegmentKey(side.Edge);
            // The expectation is consumed before any skip, so sides that are not annotated still
            // use up their count. remaining can be -1 for an edge never expected; the stored count
            // is clamped at zero.
            int remaining = _segments.GetValueOrDefault(key) - 1;
            _segments[key] = Math.Max(0, remaining);
            // With a style that turns sides off, nothing is placed or recorded for them, but the
            // counts above are still consumed.
            if (!annotated) continue;
            // AllSides ignores the short-side and short-run rules. It tries inside, then outside
            // on a leader, and a side that still fails becomes a refusal that grades the lot
            // Critical.
            if (_options.AllSides)
            {
                // The same key already labelled with the same text, for example by the
                // neighbouring lot, counts as shared instead of being written twice.
                if (_options.SharedOnce && _sideText.TryGetValue(key, out string? said)
                    && said == value) { shared++; continue; }
                var fitted = PlaceSide(side.Edge, value, dense, side.Index);
                if (fitted is not null)
                {
                    lines.Add(fitted.Value.Text);
                    Mark(fitted.Value.Box);
                    _sideText[key] = value;
                    _markers.Add((value, fitted.Value.Text.At));
                }
                else
                {
                    // Outside the lot, tied to its edge by a leader.
                    var pair = PlaceSideOutside(side.Edge, value, dense, side.Index);
                    if (pair is not null)
                    {
                        var (text, box, line, end) = pair.Value;
                        lines.Add(text);
                        Mark(box);
                        // Keeps the edge middle and the leader's end so that the plan can draw the
                        // leader.
                        stays.Add((side.Index, line, end));
                        _sideText[key] = value;
                        _markers.Add((value, text.At));
                    }
                    else
                        omissions.Add(new LotOmission(side.Index, side.Name, value,
                            SidePlacements.Critical, lengths[side.Index], false));
                }
                continue;
            }
            // A side shorter than ShortSideMm on paper is left out by rule; omissions by rule do
            // not affect the grade.
            if (lengths[side.Index] < _options.ShortSideMm)
            {
                omissions.Add(new LotOmission(side.Index, side.Name, value, "side "
                    + LotGeometry.Meters(lengths[side.Index]) + " m", lengths[side.Index], true));
                continue;
            }
            // A side inside a run of three or more short sides is also left out by rule.
            if (run[side.Index])
            {
                omissions.Add(new LotOmission(side.Index, side.Name, value,
                    SidePlacements.Refused, lengths[side.Index], true));
                continue;
            }
            if (_options.SharedOnce && _sideText.TryGetValue(key, out string? earlier)
                && earlier == value) { shared++; continue; }
            var placed = PlaceSide(side.Edge, value, dense, side.Index);
            if (placed is null)
            {
                // The other lot sharing this edge may still label it.
                if (_options.SharedOnce && remaining > 0)
                {
                    shared++;
                    continue;
                }
                // When the lot as a whole is below ShortRunMm, the failure is by rule and carries
                // the measured value. Otherwise it is a refusal that makes the lot Critical.
                omissions.Add(allTooShort
                    ? new LotOmission(side.Index, side.Name, value,
                        SidePlacements.NoSpace + LotGeometry.Meters(LotGeometry.MinimumRectangle(dense).Item3 / _paper)
                        + " m", lengths[side.Index], true)
                    : new LotOmission(side.Index, side.Name, value,
                        SidePlacements.Critical, lengths[side.Index], false));
                continue;
            }
            // The text is not written and its box is not marked, so the space stays free.
            if (placed.Value.Duplicate)       // the same text already stands nearby
            {
                shared++;
                continue;
            }

            lines.Add(placed.Value.Text);
            Mark(placed.Value.Box);
            _sideText[key] = value;
            _markers.Add((value, placed.Value.Text.At));
        }

        bool rectangular = Rectangular(outline);
        switch (measured.Fit)
        {
            case CenterFit.Leader: omitted.Add("center on leader"); break;
            case CenterFit.None: omitted.Add("center"); break;
        }
        var refusals = omissions.Where(o => !o.ByRule).ToList();
        if (refusals.Count > 0)
            omitted.Add(refusals.Count + " sides refused: "
                + string.Join("; ", refusals.Select(o => o.Name + " " + o.Value)));
        // Any omitted entry, whether from the center or from refused sides, makes the lot
        // Critical; otherwise the grade depends only on rectangularity.
        var grade = omitted.Count > 0 ? LotClass.Critical
            : rectangular ? LotClass.Regular : LotClass.Irregular;
        string? review = null;
        // The review message depends on whether the center itself fell back to a leader or failed;
        // otherwise the criticality comes only from refused sides.
        if (grade == LotClass.Critical) review = measured.Fit is CenterFit.Leader
            or CenterFit.None
            ? "new place searched at full height; still below the plan's minimum"
            : "no place found; the center was omitted and the lot flagged for review";
        return new LotLabelPlan(lines, measured.Leader, measured.Fit, measured.MinimumHeight,
            measured.AreaShown, omissions, shared, grade, omitted, review)
        {
            SideLeaders = stays,
        };
    }

    /// <summary>A side's text outside its place: around the edge's middle,
    /// first inside the lot, then anywhere that crosses no lot's outline,
    /// with the end of a leader back to the edge.</summary>
    private (LotPlacedText Text, LabelBox Box, Vector3d Line, Vector3d End)? PlaceSideOutside(
        LotEdge edge, string text, List<Vector3d> dense, int index)
    {
        // Works only at the minimum side height; PlaceSide has already tried the larger sizes.
        Vector3d direction = edge.Direction;
        Vector3d inward = LotSides.Inward(edge);
        double angle = LotGeometry.Readable(Math.Atan2(direction.Y, direction.X));
        double height = _options.SideMinMm * _paper;
        double width = TextWidth(text, height);
        // Half the text's larger dimension, used as a base distance so that even the first ring
        // starts clear of the edge middle.
        double reach = Math.Max(width, height) * 0.5;
        double inwardAngle = Math.Atan2(inward.Y, inward.X);
        // The first pass requires the box inside this lot. The second accepts any spot whose box
        // lies wholly inside or wholly outside each registered lot, so that it crosses no outline.
        foreach (bool inside in new[] { true, false })
        {
            for (int ring = 1; ring <= 9; ring++)
            {
                // Distance grows by 0.9 heights per ring. For width 10 and height 2, reach is 5,
                // ring 1 is 5 + 1.7·2 = 8.4 and ring 9 is 5 + 8.9·2 = 22.8.
                double distance = reach + (LineGap + ring * 0.9) * height;
                // Directions fan out from the inward normal, nearest angles first, reaching the
                // outward side (180) last.
                foreach (int degrees in new[] { 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180 })
                {
                    double a = inwardAngle + degrees * Math.PI / 180;
                    Vector3d at = edge.Mid + new Vector3d(Math.Cos(a) * distance, Math.Sin(a) * distance, 0);
                    // Each spot is tried along the edge first, then level.
                    foreach (double rotation in new[] { angle, 0.0 })
                    {
                        LabelBox box = TextBox(text, at, rotation, height);
                        if (!Clear(box)) continue;
                        bool fits = inside
                            ? box.Inside(dense)
                            : _lots.TrueForAll(l => box.Inside(l) || box.Outside(l));
                        if (!fits) continue;
                        Vector3d offset = at - edge.Mid;
                        double length = Math.Sqrt(Seg.Dot2(offset, offset));
                        // The leader stops short of the text by at least half its height,
                        // preferring the smaller of half its width and its full height, and never
                        // more than 85% of the distance. For half-width 5.5, half-height 1.8 and
                        // distance 8.4, the pull-back is min(7.14, max(1.8, 3.6)) = 3.6.
                        double back = Math.Min(length * 0.85,
                            Math.Max(box.HalfH, Math.Min(box.HalfW, box.HalfH * 2)));
                        Vector3d end = at - offset * (back / Math.Max(1e-9, length));
                        return (new LotPlacedText(LotTextKind.Side, text, at, rotation, height, index, 0),
                            box, edge.Mid, end);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>True for four straight sides meeting within three degrees
    /// of a right angle.</summary>
    public static bool Rectangular(LotOutline o)
    {
        // Arcs or any count other than four sides rule out the rectangle case at once.
        if (o.Count != 4 || o.HasArcs) return false;
        for (int i = 0; i < 4; i++)
        {
            // (i + 3) % 4 is the previous edge, so i = 0 compares the last edge with the first.
            Vector3d previous = o.Edge((i + 3) % 4).Direction;
            Vector3d current = o.Edge(i).Direction;
            // For unit directions, the absolute dot product is the cosine of the turn. It stays
            // below sin 3° (about 0.052) only when the corner is within three degrees of square.
            if (Math.Abs(Seg.Dot2(previous, current)) > Math.Sin(3 * Math.PI / 180)) return false;
        }
        return true;
    }

    /// <summary>The center stack of one lot: the whole stack at the
    /// requested size or smaller; with a style, the stack without the
    /// lines other than number and quadra; the number and quadra side by
    /// side; the number alone; and at last the number inside the lot at a
    /// reduced size, or outside it on a leader.</summary>
    private MeasuredCenter PlaceCenter(LotOutline o, List<Vector3d> dense, LotLabelInput lot, string areaText)
    {
        // Precision for the center search: a tenth of a paper millimetre, floored at 1e-3 drawing
        // units.
        double minimum = Math.Max(1e-3, _paper * 0.1);
        Vector3d visual; double radius;
        // Both calls return an interior point and a radius. The radius later sizes the ring search
        // in FitLines and the leader distance in LeaderCenter.
        if (!_options.VisualCenter) (visual, radius) = LotGeometry.Pole(dense, minimum);
        else (visual, radius) = LotGeometry.VisualCenter(dense, minimum, 0.88);

        // A rectangle reads along its first side (or level); any other lot
        // along the side of its minimum rectangle nearest that direction.
        double dir = LotGeometry.Readable(Math.Atan2(o.Edge(0).Direction.Y, o.Edge(0).Direction.X));
        double angle;
        // A rectangle reads level when CenterAlign equals LotLabelOptions.Along, and otherwise
        // along its first side.
        if (Rectangular(o)) angle = _options.CenterAlign == LotLabelOptions.Along ? 0 : dir;
        else
        {
            double first = LotGeometry.Readable(LotGeometry.MinimumRectangle(dense).Item1);
            double second = LotGeometry.Readable(first + Math.PI / 2);
            // Chooses whichever minimum-rectangle axis differs least from the first side's
            // direction.
            angle = Math.Abs(LotGeometry.Readable(first - dir)) <= Math.Abs(LotGeometry.Readable(second - dir))
                ? first : second;
        }
        double along = LotGeometry.Readable(angle + Math.PI / 2);
        // The order is the preferred angle, then its perpendicular if that differs, then level if
        // neither is already level.
        var directions = new List<double> { angle };
        if (Math.Abs(along - angle) > 1e-6) directions.Add(along);
        if (Math.Abs(angle) > 1e-6 && Math.Abs(along) > 1e-6) directions.Add(0);

        var lines = new List<(LotTextKind Kind, string Text, double Height)>();
        string numbered;
        var style = _options.Style;
        if (style is not null)
        {
            double mpu = _options.MetersPerUnit;
            var stack = style.Lines(lot.Number, lot.Quadra, o.Area * mpu * mpu,
                o.Perimeter * mpu, lot.Occupant);
            // Style lines carry a flag: true takes the number height and false takes the area
            // height.
            lines.AddRange(stack.Select(LineHeight));
            // First throws when the style's stack has no Number line, so a style must always
            // produce one.
            numbered = stack.First(l => l.Item1 == LotTextKind.Number).Item2;
        }
        else
        {
            // Without a style the stack is quadra (when shown and not empty), number, area, with
            // the quadra at the area height.
            if (_options.ShowQuadra)
            {
                string? quadra = lot.Quadra;
                if (quadra is not null && quadra.Length > 0)
                    lines.Add((LotTextKind.Quadra,
                        LotClassification.QuadraWord + quadra, _options.AreaMm));
            }
            numbered = NumberText(lot.Number, _options.NumberFormat);
            lines.Add((LotTextKind.Number, numbered, _options.NumberMm));
            lines.Add((LotTextKind.Area, areaText, _options.AreaMm));
        }

        var front = _options.Style;
        if (front is not null && front.NumberAtFront)
        {
            // The number first, beside the first side; the other lines are
            // then fitted around the center, clear of it.
            var circle = NumberCircle(o, dense, numbered, angle,
                front.Kind == LotStyleCatalog.KindWord);
            if (circle is not null)
            {
                // Added to the obstacle index immediately so that the remaining lines fitted below
                // keep clear of the number.
                _obstacles.Add(circle.Value.Box);
                var small = lines.Where(l => l.Kind != LotTextKind.Number).ToList();
                // Stacking directions for the remaining lines: perpendicular first, then the main
                // angle, then level unless one of them already is.
                var stackDir = new List<double> { along, angle };
                if (!stackDir.Exists(d => Math.Abs(d) < 1e-6)) stackDir.Add(0);
                var side = small.Count > 0
                    ? FitLines(small, true, visual, radius, dense, stackDir) : null;
                // When the other lines do not fit together, the area alone is tried.
                var smaller = small.Where(l => l.Kind == LotTextKind.Area).ToList();
                // Tried only when the area is a strict subset of the remaining lines; otherwise it
                // would repeat the failed attempt.
                if (side is null && smaller.Count > 0 && smaller.Count < small.Count)
                    side = FitLines(smaller, true, visual, radius, dense, stackDir);
                List<LotPlacedText> texts = [circle.Value.Text, .. (side?.Texts ?? new List<LotPlacedText>())];
                List<LabelBox> boxes = [circle.Value.Box, .. (side?.Boxes ?? new List<LabelBox>())];
                // If the remaining lines fail, only the number stands. If either part shrank, the
                // fit is Reduced; otherwise it is Full.
                var squeeze = side is null && small.Count > 0 ? CenterFit.NumberOnly
                    : side is { MinimumHeight: true } || circle.Value.Reduced ? CenterFit.Reduced
                    : CenterFit.Full;
                return new MeasuredCenter(texts, boxes, squeeze, side?.MinimumHeight ?? circle.Value.Reduced,
                    side?.AreaShown ?? false, null);
            }
        }

        var fitted = FitLines(lines, true, visual, radius, dense, directions);
        // With a style and more than two lines, falls back to a stack of number and quadra, marked
        // Reduced.
        if (fitted is null && _options.Style is not null && lines.Count > 2)
        {
            // Only the number and the quadra.
            var fewer = lines.Where(l => l.Kind is LotTextKind.Number or LotTextKind.Quadra).ToList();
            if (fewer.Count < lines.Count)
            {
                var second = FitLines(fewer, true, visual, radius, dense, directions);
                if (second is not null) return second with { Fit = CenterFit.Reduced };
            }
        }
        // Full only when the search did not reach the minimum and the first line kept its
        // requested height. Because one scale applies to every line, this holds only at scale 1.
        if (fitted is not null)
            return fitted with
            {
                Fit = !fitted.MinimumHeight
                    && fitted.Texts[0].Height >= lines[0].Height * _paper - 1e-9
                ? CenterFit.Full : CenterFit.Reduced,
            };

        // Number and quadra side by side.
        var full = lines.Where(l => l.Kind is LotTextKind.Number or LotTextKind.Quadra).ToList();
        // The row layout is skipped for circled numbers, because circle radii are computed only
        // for stacked lines.
        var detailed = full.Count > 1 && !Circled ? FitLines(full, false, visual, radius, dense, directions) : null;
        if (detailed is not null) return detailed with { Fit = CenterFit.Restacked };
        var numberOnly = FitLines(
            new List<(LotTextKind, string, double)> { (LotTextKind.Number, numbered, _options.NumberMm) },
            true, visual, radius, dense, directions);
        if (numberOnly is not null) return numberOnly with
        {
            Fit = CenterFit.NumberOnly, AreaShown = false,
        };
        // KeepInside forces the shrunken number at the center point. Otherwise the number moves
        // outside onto a leader, and if both fail the center is empty with fit None.
        if (_options.KeepInside) return InsideCenter(numbered, visual, dense, directions)
            ?? new MeasuredCenter(new(), new(), CenterFit.None, true, false, null);

        return LeaderCenter(numbered, visual, radius, dense, angle)
            ?? new MeasuredCenter(new(), new(), CenterFit.None, true, false, null);
    }

    /// <summary>
    /// True when numbers are drawn in a circle or box: the style's kind is the catalog's word kind,
    /// or the number stands at the front.
    /// </summary>
    private bool Circled =>
        _options.Style is not null
        && (_options.Style.Kind == LotStyleCatalog.KindWord
            || _options.Style.NumberAtFront);

    /// <summary>The number in a square box beside the lot's first side,
    /// inside the lot and clear of other work, shrinking down to the
    /// minimum center size.</summary>
    private (LotPlacedText Text, LabelBox Box, bool Reduced)? NumberCircle(
        LotOutline o, List<Vector3d> dense, string text, double angle, bool square)
    {
        LotEdge edge = o.Edge(0);
        Vector3d direction = edge.Direction;
        // A perpendicular to the first side, flipped when a point 0.2 paper mm along it falls
        // outside the lot, so that it points inward.
        Vector3d normal = new Vector3d(direction.Y, -direction.X, 0);
        if (!LotGeometry.Contains(dense, edge.Mid + normal * Math.Max(0.001, _paper * 0.2)))
            normal *= -1;
        // Leaves room next to the edge for its side text: 1.6 times the side height when sides are
        // shown, or 0.6 paper mm otherwise.
        double sideBand = _options.Style?.Sides ?? true
            ? 1.6 * Math.Min(_options.SideMm, _options.SideMaxMm) * _paper
            : 0.6 * _paper;
        double baseMm = Math.Min(_options.NumberMm, _options.AreaMm);
        foreach (double scale in Scales(baseMm))
        {
            double height = baseMm * _paper * scale;
            // Half the larger of width and height plus 0.3 heights, shrunk by 8% for squares.
            // Width 6 and height 2 give 3.6, or 3.312 for a square.
            double radius = (Math.Max(TextWidth(text, height), height) / 2 + 0.3 * height) * (square ? 0.92 : 1);
            foreach (double step in new[] { 0, 0.5, 1 })
            {
                foreach (double shift in new[] { 0, 0.2, -0.2, 0.35, -0.35 })
                {
                    // Slides along the edge by fractions of its length and steps farther inward by
                    // half a radius at a time, before the next smaller scale is tried.
                    Vector3d at = edge.Mid + direction * (shift * edge.Length)
                        + normal * (sideBand + radius + step * radius);
                    LabelBox box = LabelBox.At(at, angle, 2 * radius, 2 * radius)
                        .Inflate(_options.ClearanceMm * _paper);
                    if (box.Inside(dense) && Clear(box))
                        return (new LotPlacedText(LotTextKind.Number, text, at, angle, height, -1, radius)
                        {
                            Square = square,
                        }, box, scale < 0.999999999);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A looser margin (0.5 heights) than NumberCircle uses; it sizes circled numbers inside
    /// stacked layouts.
    /// </summary>
    private double CircleRadius(string text, double height)
        => Math.Max(TextWidth(text, height), height) / 2 + 0.5 * height;

    /// <summary>The number alone at the center, below the usual minimum
    /// size, in any of the reading directions.</summary>
    private MeasuredCenter? InsideCenter(string text, Vector3d visual, List<Vector3d> dense, List<double> directions)
    {
        // Starts just below the usual minimum and shrinks by 12% per step down to 0.2 of NumberMm.
        // For NumberMm 3 and CenterMinMm 2, it tries 0.6, 0.528, 0.465 and so on. Only the single
        // center point is tried.
        for (double scale = Math.Min(1, _options.CenterMinMm / _options.NumberMm) * 0.9; scale >= 0.2; scale *= 0.88)
        {
            double height = _options.NumberMm * _paper * scale;
            foreach (double angle in directions)
            {
                LabelBox box = TextBox(text, visual, angle, height);
                if (box.Inside(dense) && Clear(box))
                    return new MeasuredCenter(
                        new List<LotPlacedText> { new(LotTextKind.Number, text, visual, angle, height, -1, 0) },
                        new List<LabelBox> { box }, CenterFit.NumberOnly, true, false, null);
            }
        }
        return null;
    }

    /// <summary>The size factors from one down to the minimum center size.</summary>
    private List<double> Scales(double mm)
    {
        // For mm 3 and CenterMinMm 2, the floor is 0.667 and the list is 1, 0.92, 0.846, 0.779,
        // 0.716, 0.667. When the minimum is at least mm, the list is just [1]. The floor is always
        // the last entry.
        double floor = Math.Min(1, _options.CenterMinMm / mm);
        var scales = new List<double>();
        for (double k = 1; k > floor + 1e-9; k *= 0.92) scales.Add(k);
        scales.Add(floor);
        return scales;
    }

    /// <summary>The lines as one block, each size and direction in turn,
    /// searched on rings around the center.</summary>
    private MeasuredCenter? FitLines(List<(LotTextKind Kind, string Text, double Height)> lines, bool stacked,
        Vector3d center, double radius, List<Vector3d> dense, List<double> directions)
    {
        // Scales come from the smallest line, so at the floor that line reaches CenterMinMm. Size
        // is the outer loop, so a larger size in any direction wins over the preferred direction
        // at a smaller size.
        List<double> scales = Scales(lines.Min(l => l.Height));
        foreach (double scale in scales)
        {
            foreach (double angle in directions)
            {
                var offsets = Offsets(lines, stacked, angle, scale);
                // Ring spacing is at least 0.4 paper mm, and rings cover 1.2 radii within 2 to 12
                // rings. Radius 20 at 1 unit per mm gives step 2.5 and 10 rings.
                double step = Math.Max(_paper * 0.4, radius / 8);
                int rings = Math.Max(2, (int)Math.Ceiling(radius * 1.2 / step));
                var found = Search(center, step, Math.Min(rings, 12),
                    at => offsets.Select(x => OffsetBox(x, at, angle)).ToList(), dense);
                if (found is null) continue;
                var texts = offsets.Select(x => new LotPlacedText(x.Kind, x.Text, found.Value.At + x.Offset,
                    angle, x.Height, -1, x.Radius)).ToList();
                // MinimumHeight is true only when the fit came at the last scale and the list held
                // more than that one scale.
                return new MeasuredCenter(texts, found.Value.Boxes, CenterFit.Full,
                    scale <= scales[^1] + 1e-9 && scales.Count > 1,
                    lines.Exists(l => l.Kind == LotTextKind.Area), null);
            }
        }
        return null;
    }

    /// <summary>
    /// Circled lines get a square of twice their radius; other lines get a text box.
    /// </summary>
    private LabelBox OffsetBox((LotTextKind Kind, string Text, Vector3d Offset, double Height, double Radius) line,
        Vector3d at, double angle)
        => line.Radius > 0
            ? LabelBox.At(at + line.Offset, angle, 2 * line.Radius, 2 * line.Radius)
                .Inflate(_options.ClearanceMm * _paper)
            : TextBox(line.Text, at + line.Offset, angle, line.Height);

    /// <summary>Each line's offset from the block's center: stacked one
    /// above the other, or in a row side by side.</summary>
    private List<(LotTextKind Kind, string Text, Vector3d Offset, double Height, double Radius)> Offsets(
        List<(LotTextKind Kind, string Text, double Height)> lines, bool stacked, double angle, double scale)
    {
        var along = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
        var up = new Vector3d(-along.Y, along.X, 0);
        var heights = lines.Select(l => l.Height * _paper * scale).ToList();
        double gap = LineGap * _paper;
        var result = new List<(LotTextKind Kind, string Text, Vector3d Offset, double Height, double Radius)>();
        if (stacked)
        {
            var radii = lines.Select((l, i) => Circled && l.Kind == LotTextKind.Number
                ? CircleRadius(l.Text, heights[i]) : 0).ToList();
            // A circled number takes its diameter in the stack, and other lines take their height.
            var extents = heights.Select((h, i) => radii[i] > 0 ? 2 * radii[i] : h).ToList();
            // Offsets are centered on the block. Heights 2, 3, 2 with gap 0.8 give a total of 8.6,
            // so the lines sit at +3.3, 0 and -3.3, with the first line on top.
            double top = (extents.Sum() + gap * (lines.Count - 1)) / 2;
            for (int i = 0; i < lines.Count; i++)
            {
                result.Add((lines[i].Kind, lines[i].Text, up * (top - extents[i] / 2), heights[i], radii[i]));
                top -= extents[i] + gap;
            }
        }
        else
        {
            var widths = lines.Select((l, i) => TextWidth(l.Text, heights[i])).ToList();
            // Row items are separated by twice the line gap and centered the same way along the
            // reading direction.
            double left = -(widths.Sum() + gap * 2 * (lines.Count - 1)) / 2;
            for (int i = 0; i < lines.Count; i++)
            {
                result.Add((lines[i].Kind, lines[i].Text, along * (left + widths[i] / 2), heights[i], 0));
                left += widths[i] + gap * 2;
            }
        }
        return result;
    }

    /// <summary>Rings of points around the center; on the first ring with
    /// a point whose boxes all fit, the one nearest the center and deepest
    /// inside the lot.</summary>
    private (Vector3d At, List<LabelBox> Boxes)? Search(Vector3d center, double step, int rings,
        Func<Vector3d, List<LabelBox>> boxesAt, List<Vector3d> dense)
    {
        for (int ring = 0; ring <= rings; ring++)
        {
            // Ring 0 is the center alone, and ring r holds 6r points spaced r steps out.
            int count = ring == 0 ? 1 : 6 * ring;
            (Vector3d At, List<LabelBox> Boxes, double Cost)? best = null;
            for (int k = 0; k < count; k++)
            {
                double a = ring == 0 ? 0 : 2 * Math.PI * k / count;
                Vector3d at = center + new Vector3d(Math.Cos(a) * ring * step, Math.Sin(a) * ring * step, 0);
                if (!LotGeometry.Contains(dense, at)) continue;
                List<LabelBox> boxes = boxesAt(at);
                if (!boxes.TrueForAll(b => b.Inside(dense) && Clear(b))) continue;
                // Nearer points cost less, and a larger SignedDistance lowers the cost, favouring
                // points deeper in the lot. Only points on the same ring compete.
                double cost = ring * step - 0.25 * LotGeometry.SignedDistance(dense, at);
                if (best is null || cost < best.Value.Cost) best = (at, boxes, cost);
            }
            // The first ring with any valid point returns, so a nearer ring always beats a deeper
            // point farther out.
            if (best is not null) return (best.Value.At, best.Value.Boxes);
        }
        return null;
    }

    /// <summary>The number outside the lot, clear of every other lot, with
    /// a leader back to the center.</summary>
    private MeasuredCenter? LeaderCenter(string text, Vector3d visual, double radius,
        List<Vector3d> dense, double angle)
    {
        foreach (double scale in Scales(_options.NumberMm))
        {
            double height = _options.NumberMm * _paper * scale;
            double step = 1.5 * _paper;
            for (int ring = 1; ring <= 10; ring++)
            {
                // Rings start outside the center radius and step 1.5 paper mm, with more points on
                // wider rings (12 on the first and 48 on the tenth).
                double distance = radius + ring * step;
                int count = 8 + 4 * ring;
                for (int k = 0; k < count; k++)
                {
                    double a = 2 * Math.PI * k / count;
                    Vector3d at = visual + new Vector3d(Math.Cos(a) * distance, Math.Sin(a) * distance, 0);
                    LabelBox box = TextBox(text, at, angle, height);
                    // The box must lie wholly outside this lot, be clear of obstacles, and lie
                    // outside every other registered outline.
                    if (!box.Outside(dense) || !Clear(box)
                        || _lots.Exists(l => !ReferenceEquals(l, dense) && !box.Outside(l))) continue;
                    Vector3d offset = at - visual;
                    double length = Math.Sqrt(Seg.Dot2(offset, offset));
                    // The leader runs from the center point to a point pulled back from the text
                    // by its larger half-extent.
                    Vector3d end = at - offset * (Math.Max(box.HalfW, box.HalfH) / Math.Max(1e-9, length));
                    return new MeasuredCenter(
                        new List<LotPlacedText> { new(LotTextKind.Number, text, at, angle, height, -1, 0) },
                        new List<LabelBox> { box }, CenterFit.Leader, scale < 1, false, (visual, end));
                }
            }
        }
        return null;
    }

    /// <summary>A side's text inside the lot along its edge: shifted along
    /// and away from the edge, nudged clear of other work, and shrunk down
    /// to the minimum side size.</summary>
    private (LotPlacedText Text, LabelBox Box, bool Duplicate)? PlaceSide(
        LotEdge edge, string text, List<Vector3d> dense, int index)
    {
        Vector3d direction = edge.Direction;
        double angle = LotGeometry.Readable(Math.Atan2(direction.Y, direction.X));
        Vector3d inward = LotSides.Inward(edge);
        // Width at unit height. fillCap is the height at which the text fills SideFill of the
        // chord: chord 20, SideFill 0.8 and unit width 4 cap the height at 4. If the cap is below
        // the minimum, the loop never runs and null is returned.
        double unitWidth = TextWidth(text, 1);
        double fillCap = unitWidth > 0 ? _options.SideFill * edge.Chord / unitWidth : double.MaxValue;
        double minimum = _options.SideMinMm * _paper - 1e-9;
        for (double height = Math.Min(Math.Min(_options.SideMm, _options.SideMaxMm) * _paper, fillCap);
             height >= minimum; height *= 0.85)
        {
            double gap = _options.GapMm * _paper;
            // Half the chord left over beside the text. Shifts are clamped into it, and Distinct
            // collapses them all to 0 when the text fills the chord.
            double slack = Math.Max(0, (edge.Chord - TextWidth(text, height)) / 2);
            var shifts = new[] { 0, 0.12, -0.12, 0.25, -0.25, 0.35, -0.35 }
                .Select(f => Math.Clamp(f * edge.Chord, -slack, slack)).Distinct().ToList();
            var rows = new[] { 0, 0.6, 1.2 };
            double size = height;
            // Rows move farther inward by 0.6 heights at a time. Cost weighs the shift as a
            // fraction of the chord plus 0.4 per row, so shift 0.25 on row 0 (0.25) ranks after no
            // shift on row 0.6 (0.24).
            var candidates = shifts
                .SelectMany(shift => rows.Select(row => (Shift: shift,
                    Offset: gap + size / 2 + row * size,
                    Cost: Math.Abs(shift) / Math.Max(1e-9, edge.Chord) + row * 0.4)))
                .OrderBy(c => c.Cost).ToList();
            foreach (var c in candidates)
            {
                Vector3d at = edge.Mid + direction * c.Shift + inward * c.Offset;
                LabelBox box = TextBox(text, at, angle, height);
                if (box.Inside(dense) && Clear(box)) return Result(at, box, height);
            }
            // When no fixed candidate fits at this height, the text is pushed off the boxes it
            // overlaps, and only then is the height reduced by 15%.
            var nudged = Nudge(edge.Mid, direction, inward, gap + height / 2, slack, height, text, angle, dense);
            if (nudged is not null) return Result(nudged.Value.At, nudged.Value.Box, height);
        }
        return null;

        (LotPlacedText, LabelBox, bool) Result(Vector3d at, LabelBox box, double height)
        {
            // Marks the placement as a duplicate when the same text already stands within
            // DuplicateMm.
            bool duplicate = _markers.Exists(m => m.Text == text
                && Seg.Dist(m.At, at) < _options.DuplicateMm * _paper);
            return (new LotPlacedText(LotTextKind.Side, text, at, angle, height, index, 0), box, duplicate);
        }
    }

    /// <summary>Moves a side's text away from the boxes it overlaps, along
    /// the edge within the slack and away from it up to two heights.</summary>
    private (Vector3d At, LabelBox Box)? Nudge(Vector3d mid, Vector3d along, Vector3d inward,
        double offset, double slack, double height, string text, double angle, List<Vector3d> dense)
    {
        double shift = 0;
        double depth = offset;
        for (int step = 0; step < 40; step++)
        {
            Vector3d at = mid + along * shift + inward * depth;
            LabelBox box = TextBox(text, at, angle, height);
            // Only overlaps from nearby indexed boxes count; an overlap-free box outside the lot
            // ends the search with null.
            var hits = _obstacles.Near(box).Where(b => box.Overlaps(b)).ToList();
            if (hits.Count == 0)
            {
                if (!box.Inside(dense)) return null;
                return (at, box);
            }
            double push = 0;
            double lift = 0;
            foreach (LabelBox other in hits)
            {
                Vector3d away = at - other.Center;
                // Each hit pushes along the edge away from its center by a quarter of the combined
                // half-widths; a center exactly beside it gives Math.Sign 0 and no push.
                push += Math.Sign(Seg.Dot2(away, along)) * (box.HalfW + other.HalfW) * 0.25;
                // A hit lying farther out than the text, toward the edge, lifts the text 0.2
                // heights deeper.
                lift += Math.Max(0, Seg.Dot2(away, inward)) > 0 ? height * 0.2 : 0;
            }
            // Shift decays 15% toward zero and depth decays toward the starting offset, so the
            // text drifts back once the pushes stop. The clamps keep it within the slack and at
            // most two heights deeper.
            shift = Math.Clamp(shift + push - 0.15 * shift, -slack, slack);
            depth = Math.Clamp(depth + lift - 0.15 * (depth - offset), offset, offset + 2 * height);
        }
        return null;
    }

    /// <summary>
    /// Coordinates to two decimals with the invariant culture, so keys match whatever the current
    /// culture.
    /// </summary>
    internal static string Fmt(Vector3d p)
        => FormattableString.Invariant($"{Math.Round(p.X, 2):F2},{Math.Round(p.Y, 2):F2}");

    private string Metric(double meters)
        => _options.Style is { } style ? style.SideText(meters) : LotGeometry.Meters(meters);

    /// <summary>
    /// Drawing units to paper millimetres.
    /// </summary>
    private double SideLength(LotSide side) => side.Length / _paper;

    private (LotTextKind, string, double) LineHeight((LotTextKind, string, bool) line)
        => (line.Item1, line.Item2, line.Item3 ? _options.NumberMm : _options.AreaMm);

    /// <summary>
    /// Leader holds the center point and the leader's end near the text. It is set only by
    /// LeaderCenter.
    /// </summary>
    private sealed record MeasuredCenter(
        List<LotPlacedText> Texts,
        List<LabelBox> Boxes,
        CenterFit Fit,
        bool MinimumHeight,
        bool AreaShown,
        (Vector3d, Vector3d)? Leader);
}
