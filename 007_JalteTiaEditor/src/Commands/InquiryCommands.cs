/*
 * Inquiry commands: ID prints a picked point's coordinates, and DIST measures between two points
 * or adds up the length of a chain of points in its multi mode. InquiryMath gives signed shoelace
 * areas and lengths for polylines and point rings, and formats durations and timestamps for
 * reports. Most prompt texts, names and keywords are read through LocalizationManager.Load() each
 * time they are used.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// ID — echo the coordinates of a picked point.
/// </summary>
public sealed class IdCommand : EditorCommand
{
    public override string Name => "ID";

    public override string LocalName => "ID";

    public override string Description => "Display the coordinates of a picked point";

    public override async Task RunAsync(EditorSession s)
    {
        var pr = await s.GetPointAsync(new PointPrompt { Message = LocalizationManager.Load().IdPointMessage });
        if (!pr.IsOk) return;
        // Each coordinate goes through the session's Rtos, so the printed numbers follow its
        // formatting rather than raw double text.
        s.WriteLine($"X = {s.Rtos(pr.Point.X)}  Y = {s.Rtos(pr.Point.Y)}  Z = {s.Rtos(pr.Point.Z)}");
    }
}

/// <summary>
/// DIST — measure distance, angles and X/Y/Z deltas between points; multi-point chain.
/// </summary>
public sealed class DistCommand : EditorCommand
{
    public override string Name => LocalizationManager.Load().DistCommand;
    public override string LocalName => LocalizationManager.Load().DistCommand;
    public override IReadOnlyList<string> Aliases => new[] { LocalizationManager.Load().DistCommandAlias };
    public override string Description => "Measure distance, angle and deltas between points";
    /// <summary>
    /// These static fields are parsed once when the type is initialised, so they keep the localized
    /// keywords loaded at that time.
    /// </summary>
    private static readonly KeywordList MultiKeywords = KeywordList.Parse(LocalizationManager.Load().DistMultiKeywords, LocalizationManager.Load().DistMultiKeywordsInput);
    private static readonly KeywordList MultiContinueKeywords = KeywordList.Parse(LocalizationManager.Load().DistMultiContinueKeywordsAlt, LocalizationManager.Load().DistMultiContinueKeywordsInput);

    public override async Task RunAsync(EditorSession s)
    {
        var first = await s.GetPointAsync(new PointPrompt { Message = LocalizationManager.Load().DistFirstPointMessage });
        if (!first.IsOk) return;
        var second = await s.GetPointAsync(new PointPrompt { Message = LocalizationManager.Load().DistSecondPointBase + MultiKeywords.Display + LocalizationManager.Load().Angle, BasePoint = first.Point, Keywords = MultiKeywords });
        if (second.IsOk)
        {
            // Example: first (0,0,0) and second (3,4,12) give horiz 5 and length 13, so the XY
            // angle is atan2(4,3) and the angle from the plane is atan2(12,5), both in radians
            // before Angtos.
            var d = second.Point - first.Point;
            var horiz = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            s.WriteLine($"Distance = {s.Rtos(d.Length)}, Angle in XY Plane = {s.Angtos(Math.Atan2(d.Y, d.X))}, Angle from XY Plane = {s.Angtos(Math.Atan2(d.Z, horiz))}");
            s.WriteLine($"Delta X = {s.Rtos(d.X)}, Delta Y = {s.Rtos(d.Y)}, Delta Z = {s.Rtos(d.Z)}");
            return;
        }
        // Any result other than a point or the multi keyword ends the command silently.
        if (!second.IsKeyword(LocalizationManager.Load().DistMultiKeywordsInput)) return;
        // DIST MULTI: report the running total distance until Enter.
        var pts = new List<Vector3d> { first.Point };
        while (true)
        {
            var p = await s.GetPointAsync(new PointPrompt
            {
                Message = LocalizationManager.Load().DistMultiPointMessagePrefix + MultiContinueKeywords.Display + LocalizationManager.Load().DistMultiPointMessageSuffix,
                BasePoint = pts[pts.Count - 1],
                Keywords = MultiContinueKeywords,
                AllowNone = true,
            });
            if (p.IsCancel) return;
            if (p.IsKeyword(LocalizationManager.Load().Undo))
            {
                // The first point is never removed, so the chain always keeps at least one point
                // and each prompt still has a base point.
                if (pts.Count > 1) pts.RemoveAt(pts.Count - 1);
                continue;
            }
            if (p.IsOk)
            {
                pts.Add(p.Point);
                s.WriteLine(LocalizationManager.Load().DistanceEquals + s.Rtos(PathLength(pts)));
                continue;
            }
            // Enter at the prompt: report the total and finish.
            s.WriteLine(LocalizationManager.Load().DistanceEquals + s.Rtos(PathLength(pts)));
            return;
        }
    }

    private static double PathLength(List<Vector3d> pts)
    {
        double total = 0;
        // Adds up straight distances between consecutive points; a list of one point gives 0.
        for (int i = 1; i < pts.Count; i++) total += Vector3d.Distance(pts[i - 1], pts[i]);
        return total;
    }
}

/// <summary>
/// Area and length of polylines and point rings, plus time formatting for reports.
/// </summary>
internal static class InquiryMath
{
    public const string PressEnterPrompt = "Pressione ENTER para continuar:";

    /// <summary>Shoelace area (signed, +CCW) and true length (arcs counted) of a polyline.</summary>
    public static (double Area, double Length) Polyline(Polyline pl)
    {
        int count = pl.Vertices.Count;
        if (count < 2) return (0.0, 0.0);
        double area = 0, length = 0;
        // An open polyline skips the last-to-first segment for length, but the shoelace term below
        // still wraps around, so its area is taken as if the polyline were closed by a straight
        // chord.
        int segments = pl.IsClosed ? count : count - 1;
        for (int i = 0; i < count; i++)
        {
            var p = pl.Vertices[i]; var q = pl.Vertices[(i + 1) % count];
            area += (p.Location.X * q.Location.Y - q.Location.X * p.Location.Y) / 2.0;
            if (i < segments)
            {
                double chord = Math.Sqrt((q.Location.X - p.Location.X) * (q.Location.X - p.Location.X) + (q.Location.Y - p.Location.Y) * (q.Location.Y - p.Location.Y));
                // A bulge near zero or a zero-length chord is treated as a straight segment.
                if (Math.Abs(p.Bulge) < 1e-12 || chord < 1e-12)
                {
                    length += chord;
                }
                else
                {
                    // The bulge is tan(angle/4); for example bulge 1 gives angle π, and chord 2
                    // gives radius 1 and arc length π.
                    double angle = 4.0 * Math.Atan(Math.Abs(p.Bulge));
                    double radius = chord / (2.0 * Math.Sin(angle / 2.0));
                    length += radius * angle;
                    // Adds the circular-segment area r²(θ−sinθ)/2, signed by the bulge; the
                    // semicircle example adds π/2.
                    area += Math.Sign(p.Bulge) * radius * radius * (angle - Math.Sin(angle)) / 2.0;
                }
            }
        }
        return (area, length);
    }

    /// <summary>Shoelace area + perimeter for a closed point ring (AREA-command object pick).</summary>
    public static (double Area, double Length) Ring(IReadOnlyList<Vector3d> points)
    {
        double a = 0, l = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // The ring is always closed by wrapping to point 0; an empty list skips the loop and
            // returns (0, 0).
            var p = points[i]; var q = points[(i + 1) % points.Count];
            a += (p.X * q.Y - q.X * p.Y) / 2.0;
            l += Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
        }
        return (a, l);
    }

    /// <summary>Elapsed time formatted for the TIME report: "Xd HMS.mmm" (invariant, dot decimal).</summary>
    public static string Elapsed(TimeSpan d)
    {
        // Negative spans are clamped, so they print as zero.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        // Example: 1 day, 2 h, 3 min and 4.005 s format as "1d 02:03:04.005".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)d.TotalDays}d {d.Hours:00}:{d.Minutes:00}:{d.Seconds:00}.{d.Milliseconds:000}");
    }

    /// <summary>DateTime formatted for the TIME report.</summary>
    public static string Stamp(DateTime dt) => dt.ToString(LocalizationManager.Load().TimeDateTimeFormat, System.Globalization.CultureInfo.GetCultureInfo(LocalizationManager.Load().TimeDateTimeCulture));
}
