using System.Globalization;

using JalteTia.Core.Geometry;

namespace JalteTia.Geo.Points;

/// <summary>
/// The check engine for recorded survey points. Turns a parsed feed into a list of
/// findings before anything is written into the drawing.
///
/// Runs entirely off-UI: no Autodesk types appear in any signature here, so every rule
/// is unit-testable from a plain text. The single exception is <see cref="Run"/>, whose
/// horizontal misfit scan needs solved viewport vertices and is optional — pass
/// <c>null</c> to skip it and the rest still run.
/// </summary>
public static class PointChecks
{
    //// A solved point whose distance from the median centre of all solved points is
    //// more than this many times the median distance is treated as a coordinate typo.
    //// The fixed floor means a tight cluster cannot flag points lying only slightly
    //// outside it.
    public const double OutlierFactor = 10.0;
    public const double OutlierMinimum = 200.0;
    
    private static readonly CultureInfo invC = CultureInfo.GetCultureInfo(Localization.StringTable.GetString257());
    
    public static List<PointIssue> Run(
        PointParseResult parsed,
        PointProfile p,
        IReadOnlyList<Vector3d>? positions = null,
        ISet<string>? existing = null,
        int? drawingZone = null)
    {
        // Lines the parser rejected become errors.
        var issues = new List<PointIssue>(parsed.Errors.Select(e => new PointIssue(
            CheckSeverity.Error, CheckKind.InvalidLine, e.Source, e.Line,
            string.Empty, e.Message)));

        var pts = parsed.Points;

        // Several points under one name (case-insensitive) within the feed; every one
        // after the first is flagged.
        foreach (var dup in pts
                     .GroupBy(d => d.Name!, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            var lines = string.Join(Localization.StringTable.GetString64(), from d in dup select d.Line);
            
            // The first occurrence in feed order is left unflagged; each later one names all the
            // lines that share the name.
            foreach (var d in dup.Skip(1))
            {
                issues.Add(new PointIssue(
                    CheckSeverity.Error, CheckKind.Duplicate, d.Source, d.Line, d.Name,
                    Localization.StringTable.GetString1108() + d.Name + Localization.StringTable.GetString1109() + lines + Localization.StringTable.GetString842()));
            }
        }
        
        // Points that clash with names already in the drawing get one Warning per name, not per
        // line, since the first matching line stands for the group.
        if (existing is { Count: > 0 } )
        {
            foreach (var m in pts
                         .Where(d => existing.Contains(d.Name!))
                         .GroupBy(d => d.Name!, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First()))
            {
                issues.Add(new PointIssue(CheckSeverity.Warning, CheckKind.Duplicate,
                    m.Source, m.Line, m.Name,
                    Localization.StringTable.GetString1110() + m.Name + Localization.StringTable.GetString1111()));
            }
        }

        foreach (var pt in pts)
        {
            // Absurd geodetics are an Error; they would blow out an extent zoom.
            switch (Absurd(pt, p))
            {
                case var bd when bd is not null:
                    issues.Add(new PointIssue(CheckSeverity.Error, CheckKind.Absurd,
                        pt.Source, pt.Line, pt.Name, bd));
                    // An absurd point skips every later check for that line, so it gets one
                    // finding rather than a zone or precision finding built on bad coordinates.
                    continue;
            }
            
            if (OutOfZone(pt, p, drawingZone)
                is var oz and not null)
            {
                issues.Add(new PointIssue(CheckSeverity.Warning, CheckKind.OutOfZone,
                    pt.Source, pt.Line, pt.Name, oz));
            }

            // Precision limits, both ways. Exceedance is an Error.
            PointCode? rule = p.CodeRule(pt.Code);
            // A code with no rule, or no code, is held to the artificial limit.
            LimitType limit = rule?.Limit ?? LimitType.Artificial;

            switch (pt.HorizontalPrecision, p.LimitFor(limit))
            {
                // The 1e-9 margin keeps a value equal to the limit, but stored with floating-point
                // noise, from being flagged.
                case (double h, double m) when h > m + 1e-9:
                    issues.Add(new PointIssue(CheckSeverity.Error, CheckKind.Precision,
                        pt.Source, pt.Line, pt.Name,
                        Localization.StringTable.GetString1112() + h.ToString(Localization.StringTable.GetString1113(), invC) + Localization.StringTable.GetString1114() +
                            LimitLabel(limit) + Localization.StringTable.GetString1115() + m.ToString(Localization.StringTable.GetString1116(), invC) + Localization.StringTable.GetString1117()));
                        
                    break;
            }
            
            switch (pt.SigmaZ, p.LimitVertical)
            {
                case (double h, double m) when h > m + 1e-9:

                    issues.Add(new PointIssue(CheckSeverity.Error, CheckKind.Precision,
                        pt.Source, pt.Line, pt.Name,
                        Localization.StringTable.GetString1118() + h.ToString(Localization.StringTable.GetString1113(), invC) + Localization.StringTable.GetString1119() + m.ToString(Localization.StringTable.GetString1116(), invC) + Localization.StringTable.GetString1117()));
                        
                    break;
            }
            
            switch (pt.SolutionKind)
            {
                case SolutionKind.Float:
                    issues.Add(new PointIssue(CheckSeverity.Warning, CheckKind.Solution,
                        pt.Source, pt.Line, pt.Name,
                        Localization.StringTable.GetString1120() + pt.Solution + Localization.StringTable.GetString1121()));
                    break;
                    
                case SolutionKind.Autonomous:
                    issues.Add(new PointIssue(CheckSeverity.Warning, CheckKind.Solution,
                        pt.Source, pt.Line, pt.Name,
                        Localization.StringTable.GetString1122() + pt.Solution + Localization.StringTable.GetString1121()));
                    break;
            }
        }

        // The misfit scan needs one position per parsed point and at least four of them; with
        // fewer, a median says too little about where the cluster is.
        if (positions is { Count: var count }
            && count == pts.Count && count >= 4)
        {
            //// The gate above compares against pts.Count, so callers passing a stale
            //// list shorter or longer than the point set disable this check rather
            //// than index out of range.
            var solved = Enumerable.Range(0, pts.Count).Where(
                i => Absurd(pts[i], p) is null).ToList();

            // Only points that passed the absurd check count, so an absurd coordinate cannot drag
            // the centre or the median distance; four must still remain after that filter.
            if (solved.Count >= 4)
            {
                // The centre is the per-axis median, not the mean, so a single typo far away does
                // not move it toward itself.
                var cx = Median(from i in solved select positions[i].X);
                var cy = Median(from i in solved select positions[i].Y);

                var resid = solved.ToDictionary(
                    i => i, i => Math.Sqrt(
                        Math.Pow(positions[i].X - cx, 2) + 
                        Math.Pow(positions[i].Y - cy, 2)));

                var med = Median(resid.Values);
                // The threshold is ten times the median distance but never below 200. Example:
                // median distance 15 gives max(200, 150) = 200; median distance 40 gives 400.
                var limit = Math.Max(OutlierMinimum, OutlierFactor * med);

                foreach (var (i, r) in resid.Where(kv => kv.Value > limit))
                {
                    var pt = pts[i];
                    issues.Add(new PointIssue(CheckSeverity.Error, CheckKind.HorizontalMisfit,
                        pt.Source, pt.Line, pt.Name,
                        Localization.StringTable.GetString1123() + r.ToString(Localization.StringTable.GetString1124(), invC) + Localization.StringTable.GetString1125() + med.ToString(Localization.StringTable.GetString1124(), invC) + Localization.StringTable.GetString1126()));
                }
            }
        }

        // Ordered by source, then line, then kind.
        return issues
            .OrderBy(i => i.Source, StringComparer.Ordinal)
            .ThenBy(i => i.Line)
            .ThenBy(i => i.Kind)
            .ToList();
    }

    /// <summary>
    /// Anything other than natural or inaccessible gets the artificial label, matching the default
    /// limit chosen in Run.
    /// </summary>
    private static string LimitLabel(LimitType c) =>
        c switch
        {
            LimitType.Natural    => Localization.StringTable.GetString1127(),
            LimitType.Inaccessible => Localization.StringTable.GetString1128(),
            _              => Localization.StringTable.GetString1129()
        };
    
    private static double Median(IEnumerable<double> c)
    {
        var d = c.Order().ToList();

        // An empty input gives 0; an even count averages the two middle values, e.g. 1, 3, 5, 9
        // gives 4.
        return d.Count == 0 ? 0 
            : d.Count % 2 == 1 ? d[d.Count / 2] : 
                (d[d.Count / 2 - 1] + d[d.Count / 2]) / 2;
    }

    /// <summary>
    /// Coordinates a real instrument cannot produce. <see cref="Run"/> reports them as
    /// an Error and <see cref="Resolve"/> leaves such points out.
    /// </summary>
    public static string? Absurd(SurveyPoint pt, PointProfile p)
    {
        switch (pt.Elevation)
        {
            // Elevations are checked before the coordinate system, so a bad height is reported
            // regardless of how the plan position is expressed.
            case double c when c is < -500 or > 9000:
                return Localization.StringTable.GetString1130() + c.ToString(Localization.StringTable.GetString1131(), invC) + Localization.StringTable.GetString1117();
        }

        switch (p.System)
        {
            case PointSystemKind.Projected:
                switch (pt.North, pt.East)
                { 
                    // Northing is checked before easting, so a point wrong in both reports only
                    // the northing.
                    case (double c, _) when c is < 0 or > 10_000_000:
                        return Localization.StringTable.GetString1132() + c.ToString(Localization.StringTable.GetString1131(), invC) + Localization.StringTable.GetString99();
                        
                    case (_, double d) when d is < 0 or > 1_000_000:
                        return Localization.StringTable.GetString1133() + d.ToString(Localization.StringTable.GetString1131(), invC) + Localization.StringTable.GetString99();
                }
                break;
                
            case PointSystemKind.Geographic:
                switch (pt.Latitude, pt.Longitude)
                {
                    case (double c, _) when Math.Abs(c) > 90:
                        return Localization.StringTable.GetString1135();
                        
                    case (_, double d) when Math.Abs(d) > 180:
                        return Localization.StringTable.GetString1134();
                }
                break;
                
            default:

                switch (pt.North, pt.East)
                {
                    //// Engineering: only flag what no grid could describe.
                    case (double n, double e) when Math.Abs(n) > 100_000_000 || Math.Abs(e) > 100_000_000:

                        return Localization.StringTable.GetString1136();
                }
                break;
        }

        return null;
    }

    /// <summary>A projected easting outside the UTM band, or a longitude more than 3.5°
    /// from the central meridian of the zone the drawing uses.</summary>
    public static string? OutOfZone(SurveyPoint pt, PointProfile p, int? drawingZone)
    {
        switch (p.System)
        {
            //// With the 500 000 m false easting, an easting outside 160 000–840 000 m
            //// does not fit a UTM zone.
            case PointSystemKind.Projected when pt.East is double c && (c < 160_000 || c > 840_000):
                return Localization.StringTable.GetString1137() + c.ToString(Localization.StringTable.GetString1131(), invC) + Localization.StringTable.GetString1138();
            
            // The central meridian of zone d is 6·d − 183. Example: zone 33 gives 15°, so
            // longitudes outside 11.5°–18.5° are flagged. With no drawing zone, geographic points
            // are never checked here.
            case PointSystemKind.Geographic when drawingZone is int d &&
                pt.Longitude is double e
                && -183 + 6 * d is var f && Math.Abs(e - f) > 3.5:

                return Localization.StringTable.GetString1139() + e.ToString(Localization.StringTable.GetString65(), CultureInfo.InvariantCulture) + Localization.StringTable.GetString1140() + d + Localization.StringTable.GetString1141() + f + Localization.StringTable.GetString1142();
        }
        
        return null;
    }

    #region Resolve

    /// <summary>
    /// Pick the points to import: absurd and excluded points are left out, then the
    /// duplicate policy is applied to the names. Pure data in / data out: it decides,
    /// it does not write anything itself.
    /// </summary>
    /// <param name="existing">
    /// Names of points already in the drawing, which no parse can see on its own.
    /// <c>null</c> counts as none.
    /// </param>
    public static List<SurveyPoint> Resolve(
        IReadOnlyList<SurveyPoint> points,
        PointProfile p,
        DuplicatePolicy policy,
        ISet<(string Source, int Line)>? excluded = null,
        ISet<string>? existing = null)
    {
        //// Lines excluded by source and line number are left out.
        var kept = points.Where(
            d => Absurd(d, p) is null &&
                 excluded?.Contains((d.Source, d.Line)) != true).ToList();

        // The set is seeded with the drawing's names and compares case-insensitively, matching how
        // duplicates are grouped in Run.
        var taken = new HashSet<string>(existing ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);

        if(policy == DuplicatePolicy.Skip)
        {
            // Add returns false for a name already taken, so the first point under each name is
            // kept and later ones, plus any clashing with the drawing, are dropped.
            return kept.Where(
                d => taken.Add(d.Name!)).ToList();
        }

        if(policy == DuplicatePolicy.Replace)
        {
            // Replace keeps the last point under each name, then restores feed order by each
            // survivor's position in the filtered list. Names already in the drawing are not
            // removed here.
            return kept
                .GroupBy(d => d.Name!, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(kept.IndexOf).ToList();
        }

        var renamed = new List<SurveyPoint>();
        foreach (var d in kept)
        {
            var n = d.Name!;

            // The suffix counts up from 2 until the name is free. Example: with P1 taken, the
            // second P1 becomes P1 plus the separator and 2, and a third gets 3. Each chosen name
            // is reserved at once, so a later original name cannot clash with a generated one.
            for (var i = 2; !taken.Add(n); i++)
            {
                n = d.Name + Localization.StringTable.GetString539() + i;
            }

            // Points whose name was free are passed through unchanged; only renamed ones are
            // copied with the new name.
            renamed.Add(n == d.Name ? d : d with { Name = n });
        }
        return renamed;
    }
    #endregion Resolve
    
}

/// <summary>
/// Solved positions of a set of points, with a note and an optional EPSG code chosen
/// automatically.
/// </summary>

public sealed record PointPlacement(
    IReadOnlyList<Vector3d> Positions,
    string Note,
    int? AutoEpsg
);
