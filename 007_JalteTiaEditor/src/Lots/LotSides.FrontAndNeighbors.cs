using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// The sides of a <see cref="LotOutline"/>, named in order from the Front.
/// </summary>
/// <remarks>
/// A four-sided lot gets one name per side. Any other lot names its Front and then
/// numbers the remaining sides.
/// </remarks>
public static partial class LotSides
{
    private const double ParallelTolerance = 0.02;
    private const double DistanceTolerance = 0.1;
    private const double MinimumLength = 0.05;

    /// <summary>
    /// What the side at <paramref name="index"/> is called on a lot with this many sides:
    /// a fixed name per side for a four-sided lot, or the Front and numbered sides otherwise.
    /// </summary>
    public static string Name(int index, int count)
    {
        if (count != 4)
        {
            // Any count other than four names side 0 the Front and numbers the others from 2
            // onward.
            return index == 0 ? aho.aqe.Fk() : $"{aho.aqe.Fm()}{index + 1}";
        }

        return index switch
        {
            0 => aho.aqe.Fk(),
            1 => aho.aqe.FL(),
            2 => aho.aqe.Fl(),
            _ => aho.aqe.FM(),
        };
    }

    /// <summary>The lot's sides, in order, starting at the Front.</summary>
    public static IReadOnlyList<LotSide> Of(LotOutline oriented)
    {
        // Side names assume the outline already starts at the Front, as Oriented arranges.
        return [.. oriented.Edges().Select((e, i) => new LotSide(i, Name(i, oriented.Count), e))];
    }

    /// <summary>The direction that points from the side, into the lot.</summary>
    public static Vector3d Inward(LotEdge e)
    {
        Vector3d d = e.Direction;
        // This is the direction turned a quarter turn clockwise, which points into the lot only
        // while the outline runs clockwise, as Oriented and FrontIndex make it.
        return new Vector3d(d.Y, -d.X, 0);
    }

    /// <summary>The lot turned clockwise from the given street-facing side on.</summary>
    public static LotOutline Oriented(LotOutline outline, int frontIndexOfClockwise)
    {
        return outline.Clockwise().StartingAt(frontIndexOfClockwise);
    }

    /// <summary>
    /// Which side of the clockwise outline is the Front: the side nearest the given point,
    /// or nearest the given line, or, with neither, one chosen from the sides facing a street.
    /// </summary>
    /// <remarks>
    /// Without a point or a line, the candidates are the sides facing a street; failing
    /// those, the sides sharing less than half their length with other lots; failing those,
    /// every side. Straight candidates at least 3 long are preferred. Of the candidates, the
    /// shortest (within tolerance) wins, the lowest of them breaking ties.
    /// </remarks>
    public static int FrontIndex(LotOutline outline, IReadOnlyList<LotStreet> streets, IReadOnlyList<LotOutline> others, Vector3d? hint = null, (Vector3d A, Vector3d B)? line = null)
    {
        LotOutline clockwise = outline.Clockwise();
        IReadOnlyList<LotEdge> edges = clockwise.Edges();
        if (hint is { } point)
        {
            // A point or a line overrides every street rule; the nearest midpoint wins, and the
            // first such side on equal distance.
            return Enumerable.Range(0, edges.Count).MinBy(i => Seg.Dist(edges[i].Mid, point));
        }

        if (line is { } along)
        {
            return Enumerable.Range(0, edges.Count).MinBy(i => LotGeometry.DistanceToSegment(edges[i].Mid, along.A, along.B));
        }

        // Sides facing a street come first; failing those, sides mostly not shared with another lot.
        List<int> roadside = Enumerable.Range(0, edges.Count).Where(i => StreetFacing(edges[i], streets, others) is not null).ToList();
        if (roadside.Count == 0)
        {
            roadside = Enumerable.Range(0, edges.Count).Where(i => SharedLength(edges[i], others) < edges[i].Length * 0.5).ToList();
        }

        if (roadside.Count == 0)
        {
            // Nothing sets any side apart, so every side is a candidate.
            roadside = Enumerable.Range(0, edges.Count).ToList();
        }

        // Arcs and straight sides under 3 long are set aside unless nothing else is left.
        List<int> straight = roadside.Where(i => !edges[i].IsArc && edges[i].Length >= 3).ToList();
        List<int> pool = straight.Count > 0 ? straight : roadside;
        double shortest = pool.Min(i => edges[i].Length);
        // Sides within MinimumLength of the shortest tie; the one whose midpoint has the smallest
        // Y wins, and MinBy keeps the earliest index on equal Y.
        return pool.Where(i => edges[i].Length <= shortest + LotSides.MinimumLength).MinBy(i => edges[i].Mid.Y);
    }

    /// <summary>
    /// The name of the nearest street within <paramref name="reach"/> that lies outside the
    /// side and runs along it, or null when there is none.
    /// </summary>
    /// <remarks>
    /// A street is passed over when it lies on the lot's side of the boundary, when it
    /// crosses the side at more than 30 degrees, or when another lot lies between the side
    /// and the street. A side with another lot just beyond it faces no street at all.
    /// </remarks>
    public static string? StreetFacing(LotEdge e, IReadOnlyList<LotStreet> streets, IReadOnlyList<LotOutline> others, double reach = 20)
    {
        if (streets.Count == 0 || e.Length < LotSides.MinimumLength)
        {
            return null;
        }

        // A point just outside the side: if another lot covers it, the side faces that lot.
        Vector3d normal = LotSides.Inward(e);
        // The probe sits 0.3 outside the midpoint; StreetFacing relies on Inward, so sides from an
        // anticlockwise outline would probe the lot itself.
        Vector3d beyond = e.Mid - normal * 0.3;
        if (others.Any(o => o.Contains(beyond)))
        {
            return null;
        }

        string? answer = null;
        double nearest = reach;
        foreach (LotStreet street in streets)
        {
            for (int i = 0; i + 1 < street.Axis.Count; i++)
            {
                double distance = LotGeometry.DistanceToSegment(e.Mid, street.Axis[i], street.Axis[i + 1]);
                // nearest starts at reach, so a street at or beyond reach is never taken, and a
                // later segment wins only when strictly closer.
                if (distance >= nearest)
                {
                    continue;
                }

                Vector3d close = LotSides.NearestOn(e.Mid, street.Axis[i], street.Axis[i + 1]);
                // The nearest street point must lie at least 0.05 against the inward direction; a
                // street through the midpoint or on the lot's side is skipped.
                if (Seg.Dot2(close - e.Mid, normal) > -0.05)
                {
                    continue; // The street does not lie outside the side.
                }

                if (!e.IsArc)
                {
                    Vector3d span = street.Axis[i + 1] - street.Axis[i];
                    double length = Math.Sqrt(Seg.Dot2(span, span));
                    // |cross| of two unit vectors is the sine of the angle between them, so
                    // anything over sin 30° = 0.5 is too steep; zero-length street segments are
                    // skipped too.
                    if (length < 1e-9 || Math.Abs(Seg.Cross(span * (1 / length), e.Direction)) > Math.Sin(Math.PI / 6))
                    {
                        continue; // The street crosses the side rather than running along it.
                    }
                }

                // Only the midpoint between the side and the street is tested, so a lot that
                // misses that point does not block the street.
                if (others.Any(o => o.Contains((e.Mid + close) * 0.5)))
                {
                    continue; // The plot intervenes.
                }

                nearest = distance;
                answer = street.Name;
            }
        }

        return answer;
    }

    private static Vector3d NearestOn(Vector3d point, Vector3d a, Vector3d b)
    {
        Vector3d d = b - a;
        double len2 = Seg.Dot2(d, d);
        // A zero-length segment gives its start point; otherwise the projection is clamped to the
        // segment.
        double t = len2 < 1e-12 ? 0 : Math.Clamp(Seg.Dot2(point - a, d) / len2, 0, 1);
        return a + d * t;
    }

    /// <summary>How much of the side lies along the sides of the other lots.</summary>
    public static double SharedLength(LotEdge e, IReadOnlyList<LotOutline> others)
    {
        // Overlaps with several lots are summed, and may count twice where other lots overlap each
        // other, so the total is capped at the side's own length.
        return Math.Min(e.Length, others.SelectMany(o => o.Edges()).Sum(s => LotSides.Overlap(e, s)));
    }

    /// <summary>How long two sides lie along one another — the stretch shared if they are the same line.</summary>
    public static double Overlap(LotEdge s1, LotEdge s2)
    {
        if (s1.IsArc || s2.IsArc)
        {
            return s1.IsArc && s2.IsArc ? LotSides.ArcOverlap(s1, s2) : 0;
        }

        // A degenerate side has no direction to compare, so it shares nothing.
        if (s1.Chord < 1e-9 || s2.Chord < 1e-9)
        {
            return 0;
        }

        Vector3d d1 = s1.Direction;
        Vector3d d2 = s2.Direction;
        if (Math.Abs(Seg.Cross(d1, d2)) > LotSides.ParallelTolerance)
        {
            return 0; // Not parallel.
        }

        Vector3d between = s2.Start - s1.Start;
        if (Math.Abs(Seg.Cross(d1, between)) > LotSides.DistanceTolerance)
        {
            return 0; // Not collinear.
        }

        double a = Seg.Dot2(d1, s2.Start - s1.Start);
        double b = Seg.Dot2(d1, s2.End - s1.Start);
        // a and b are the other side's ends projected onto this side's line, measured from its
        // start; the shared stretch is their span clipped to 0..Chord. E.g. Chord 10, a 12, b 7
        // gives min(10,12) - max(0,7) = 3, and a span entirely before the start comes out negative
        // and so is dropped.
        double overlap = Math.Min(s1.Chord, Math.Max(a, b)) - Math.Max(0, Math.Min(a, b));
        return overlap >= LotSides.MinimumLength ? overlap : 0;
    }

    /// <summary>
    /// The angle an arc side occupies, in radians anticlockwise from east: its start angle and
    /// the far angle, swept the way the side is turned.
    /// </summary>
    internal static (double Start, double End) Angles(LotEdge e)
    {
        double start = Math.Atan2(e.Start.Y - e.Center.Y, e.Start.X - e.Center.X);
        // A clockwise arc has a negative Sweep, so its range starts at start + Sweep; either way
        // the pair runs upward, with End - Start = |Sweep|.
        double first = e.Sweep >= 0 ? start : start + e.Sweep;
        return (first, first + Math.Abs(e.Sweep));
    }

    /// <summary>
    /// How long two arc sides lie along one another — they must lie on the same circle.
    /// </summary>
    private static double ArcOverlap(LotEdge one, LotEdge two)
    {
        // Arcs count as the same only when their centres and radii both agree within
        // DistanceTolerance.
        if (Seg.Dist(one.Center, two.Center) > LotSides.DistanceTolerance || Math.Abs(one.Radius - two.Radius) > LotSides.DistanceTolerance)
        {
            return 0;
        }

        (double first, double last) = LotSides.Angles(one);
        (double otherFirst, double otherLast) = LotSides.Angles(two);
        double overlap = 0;
        // Shifting the other arc by whole turns lets arcs that straddle the ±π seam of Atan2 still
        // line up; shifts of up to two turns each way cover start angles up to π plus sweeps of up
        // to a full turn.
        for (int wrap = -2; wrap <= 2; wrap++)
        {
            double shift = wrap * 2 * Math.PI;
            overlap = Math.Max(overlap, Math.Min(last, otherLast + shift) - Math.Max(first, otherFirst + shift));
        }

        double length = overlap * one.Radius;
        return length >= LotSides.MinimumLength ? length : 0;
    }

    /// <summary>
    /// For each side of the lot at <paramref name="index"/>: the numbers of the other lots it
    /// lies along and, unless those cover most of the side, the street it faces.
    /// </summary>
    public static IReadOnlyList<LotNeighbor> Neighbors(IReadOnlyList<(LotOutline Outline, string Number)> lots, int index, IReadOnlyList<LotStreet> streets)
    {
        LotOutline one = lots[index].Outline;
        List<(LotOutline Outline, string Number)> others = lots.Where((_, i) => i != index).ToList();
        List<LotOutline> shells = others.Select(o => o.Outline).ToList();
        return one.Edges().Select(e =>
        {
            // Every lot the side lies along, with the length it shares.
            List<string> numbers = [];
            double shared = 0;
            foreach ((LotOutline Outline, string Number) in others)
            {
                // Any positive overlap lists the lot, and Overlap already drops stretches under
                // MinimumLength.
                double along = Outline.Edges().Sum(s => LotSides.Overlap(e, s));
                if (along > 0)
                {
                    numbers.Add(Number);
                    shared += along;
                }
            }

            // A side sharing 90% or more of its length with other lots names no street, even where
            // one runs along it.
            string? street = shared < e.Length * 0.9 ? LotSides.StreetFacing(e, streets, shells) : null;
            return new LotNeighbor(numbers, street);
        }).ToList();
    }

    /// <summary>
    /// The text naming a side's neighbours: the lots, then the street, if any.
    /// </summary>
    public static string NeighborText(IReadOnlyList<string> lots, string? street)
    {
        List<int> numbers = [];
        List<string> other = [];
        // Duplicate numbers are dropped before sorting; only plain digits, with no sign or spaces,
        // sort as numbers, and anything else keeps its order after them.
        foreach (string number in lots.Distinct())
        {
            if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int lot))
            {
                numbers.Add(lot);
            }
            else
            {
                other.Add(number);
            }
        }

        List<string> parts = [];
        if (numbers.Count > 0)
        {
            numbers.Sort();
            List<string> blocks = numbers.Select(n => n.ToString(aho.aqe.DA(), CultureInfo.InvariantCulture)).ToList();
            // One plain lot number takes the singular prefix and several take the plural one.
            parts.Add((blocks.Count == 1 ? aho.aqe.eG() : aho.aqe.FN()) + LotSides.SentenceList(blocks));
        }

        // A lot number with letters gets the same prefix a single plain lot number gets.
        parts.AddRange(other.Select(item => LotSides.Numbered().IsMatch(item) ? aho.aqe.eG() + item : item));

        if (street is { Length: > 0 })
        {
            parts.Add(street);
        }

        return parts.Count > 0 ? LotSides.SentenceList(parts) : string.Empty;
    }

    private static string SentenceList(IReadOnlyList<string> items)
    {
        return items.Count == 1
            ? items[0]
            : string.Join(aho.aqe.S(), items.Take(items.Count - 1)) + aho.aqe.Fn() + items[^1];
    }

    [GeneratedRegex(@"^[A-Z]?\d+[A-Z]?$", RegexOptions.IgnoreCase)]
    private static partial Regex Numbered();

    /// <summary>
    /// The sides grouped where consecutive sides share the same neighbour text, each group
    /// with its side names joined into one list.
    /// </summary>
    public static IReadOnlyList<(string Sides, string Neighbor)> Grouped(IReadOnlyList<LotSide> sides, IReadOnlyList<LotNeighbor> neighbors)
    {
        List<(List<string> Sides, string Neighbor)> groups = [];
        for (int i = 0; i < sides.Count; i++)
        {
            string text = neighbors[i].Text;
            // neighbors must have at least as many entries as sides, matched by index.
            if (groups.Count > 0 && groups[^1].Neighbor == text)
            {
                groups[^1].Sides.Add(sides[i].Name);
            }
            else
            {
                groups.Add(([sides[i].Name], text));
            }
        }

        // The last group wraps round to the first when both share a neighbour.
        if (groups.Count > 1 && groups[0].Neighbor == groups[^1].Neighbor)
        {
            groups[^1].Sides.AddRange(groups[0].Sides);
            groups.RemoveAt(0);
        }

        return [.. groups.Select(g => (LotSides.SentenceList(g.Sides), g.Neighbor))];
    }
}
