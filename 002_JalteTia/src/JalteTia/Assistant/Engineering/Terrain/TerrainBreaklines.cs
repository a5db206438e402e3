using System.Globalization;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Turn CAD geometry into terrain features and keep them tied to their
/// source. <c>BreaklineOf</c> reads a <c>Line</c>/<c>Polyline</c> into a
/// vertex chain, a planar polyline's bulges sampled into chords;
/// <c>BoundaryOf</c> reads a closed <c>Polyline</c>. <c>Refresh</c>
/// re-reads every one that names an entity so the next rebuild sees the
/// live drawing, an erased entity leaving the stored copy in force;
/// <c>UniqueName</c> keeps generated names distinct; the labels describe
/// them.
/// </summary>
public static class TerrainBreaklines
{
/// <summary>The group that stands for all the points of the drawing (the all-points table).</summary>
public const string GroupPoints = PointGroups.AllName;

public static string Hex(Entity e)
    => e.Handle.ToString("X", CultureInfo.InvariantCulture);

/// <summary>
/// The largest gap, in drawing units, that a chord of a sampled bulge
/// may leave from its arc.
/// </summary>
public const double ArcMidOrdinate = 0.05;

public static bool IsLinear(Entity e)
    => e is Polyline { Vertices.Count: >= 2 } or Line;

/// <summary>The entity's WCS vertices, a planar polyline's bulged
/// segments sampled into chords; null for anything but a line or a
/// polyline of two or more vertices.
/// </summary>
public static List<Vector3d>? Points(Entity e, out bool closed)
{
    closed = false;

    if (e is Line l)
        return [l.Start, l.End];

    if (e is not Polyline p || p.Vertices is not { Count: >= 2 })
        return null;

    closed = p.IsClosed;

    var chain = p.GetVerticesWcs().ToList();

    // Bulges are sampled only in the XY plane of an upward normal; any other polyline keeps its
    // raw vertices.
    bool planar = !p.Is3D && Math.Abs(p.Normal.Z - 1) < 1e-9;

    if (!planar || p.Vertices.All(v => Bulge.IsStraight(v.Bulge)))
        return chain;

    // Sample each bowed segment into enough chords that none strays
    // more than ArcMidOrdinate from its arc.
    var sampled = new List<Vector3d>(chain.Count * 2);
    // A closed polyline has one more segment, from the last vertex back to the first.
    int segments = p.IsClosed ? chain.Count : chain.Count - 1;

    for (int i = 0; i < chain.Count; i++)
    {
        sampled.Add(chain[i]);

        double bulge = p.Vertices[i].Bulge;

        // The last vertex of an open polyline starts no segment, so its bulge is ignored.
        if (i >= segments || Bulge.IsStraight(bulge))
            continue;

        var a = chain[i];
        var b = chain[(i + 1) % chain.Count];

        double dx = b.X - a.X, dy = b.Y - a.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);

        // A zero-length segment has no arc to sample.
        if (chord < 1e-9)
            continue;

        // The signed included angle (4 atan b) and the centre's signed
        // distance from the chord's midpoint.
        double theta = 4 * Math.Atan(bulge);
        // Signed distance from the chord's midpoint to the centre, half-chord over tan(θ/2); a
        // half circle (bulge 1) gives θ = π and a distance near zero, so the centre lies on the
        // chord.
        double radius = chord / 2 / Math.Tan(theta / 2);

        // The centre sits off the midpoint along the chord's left normal (-dy, dx)/chord, its side
        // set by the sign of radius.
        double cx = (a.X + b.X) / 2 - dy / chord * radius;
        double cy = (a.Y + b.Y) / 2 + dx / chord * radius;

        // The true radius, from the centre to the segment's start.
        double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
        // The angle whose chord sits ArcMidOrdinate inside the arc, since sagitta = r(1 -
        // cos(span/2)); the clamp keeps Acos defined when r is smaller than ArcMidOrdinate, giving
        // span = 2π.
        double span = 2 * Math.Acos(Math.Clamp(1 - ArcMidOrdinate / r, -1, 1));

        // At least 2 chords per bowed segment and at most 128. Example: r = 10 gives span ≈ 0.2
        // rad, so a half circle (θ = π) takes 16 chords.
        int steps = (int)Math.Clamp(
            Math.Ceiling(Math.Abs(theta) / Math.Max(span, 1e-6)), 2, 128);

        double start = Math.Atan2(a.Y - cy, a.X - cx);

        for (int j = 1; j < steps; j++)
        {
            // Steps from the start angle by the signed θ, so a negative bulge walks clockwise; j
            // stops short of steps because the far endpoint is added as the next vertex.
            double ang = start + theta * j / steps;

            sampled.Add(new Vector3d(
                cx + r * Math.Cos(ang), cy + r * Math.Sin(ang), a.Z));
        }
    }

    return sampled;
}

/// <summary>True when any point carries a non-zero elevation.
/// </summary>
public static bool HasElevation(IReadOnlyList<Vector3d> points)
    => points.Any(p => Math.Abs(p.Z) > 1e-9);

/// <summary>
/// True when there are points and every one sits at the first one's
/// elevation.
/// </summary>
public static bool IsLevel(IReadOnlyList<Vector3d> points)
    => points.Count > 0 && points.All(p => Math.Abs(p.Z - points[0].Z) < 1e-6);

public static TerrainBreakline? BreaklineOf(Entity e, string name, string? kind = null)
{
    var chain = Points(e, out bool closed);

    if (chain is not { Count: >= 2 })
        return null;

    var b = new TerrainBreakline
    {
        Name = name,
        Kind = kind ?? (HasElevation(chain) ? TerrainBreakline.Standard : TerrainBreakline.Proximity),
        Closed = closed,
        Handle = Hex(e),
        Vertices = [.. chain.SelectMany(p => new[] { p.X, p.Y, p.Z })],
    };

    return b;
}

public static TerrainBoundary? BoundaryOf(Entity e, string name, string kind)
{
    // Needs a closed polyline of at least three points after sampling; only X and Y are kept.
    if (e is not Polyline { IsClosed: true } ||
        Points(e, out _) is not { Count: >= 3 } chain)
        return null;

    return new TerrainBoundary
    {
        Name = name,
        Kind = kind,
        Handle = Hex(e),
        Vertices = [.. chain.SelectMany(p => new[] { p.X, p.Y })],
    };
}

public static string KindLabel(TerrainBreakline b) => b.Kind switch
{
    TerrainBreakline.Proximity => "hard break",
    TerrainBreakline.Contour => "structure",
    _ => "by its own elevation",
};

public static string KindLabel(TerrainBoundary b) => b.Kind switch
{
    TerrainBoundary.Outer => TerrainBoundary.Outer,
    TerrainBoundary.Hide => TerrainBoundary.Hide,
    _ => "limit",
};

private static readonly CultureInfo ReportCulture =
    CultureInfo.GetCultureInfo(StringTable.GetString1097());

public static string Label(TerrainBreakline b)
    => $"{b.Name} - {KindLabel(b)} - {b.VertexCount.ToString(StringTable.GetString4450(), ReportCulture)} vertices";

public static string Label(TerrainBoundary b)
    => $"{b.Name} - {KindLabel(b)} - {b.VertexCount.ToString(StringTable.GetString4450(), ReportCulture)} vertices";

/// <summary>A name off <paramref name="stem"/> that nothing in
/// <paramref name="taken"/> already bears.
/// </summary>
public static string UniqueName(IEnumerable<string> taken, string stem)
{
    // Case-insensitive, so a stem differing only in case still counts as taken.
    var used = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);

    // Numbering starts at 1 and always appends a number, even when the bare stem is free.
    for (int n = 1; ; n++)
    {
        string name = $"{stem} {n}";

        if (used.Add(name))
            return name;
    }
}

public static IEnumerable<string> Handles(TerrainDefinition def)
    => def.Breaklines.Select(b => b.Handle).Concat(def.Boundaries.Select(b => b.Handle))
        .OfType<string>();

/// <summary>
/// Re-read every breakline and boundary tied to an entity from that
/// entity, so the next rebuild sees the drawing as it stands. An entity
/// erased since, or one that no longer reads as a chain, leaves the stored
/// copy in force; with nothing moved the definition comes back as it was.
/// </summary>
public static TerrainDefinition Refresh(Document d, TerrainDefinition def)
{
    if (!Handles(def).Any())
        return def;

    // A handle that fails to parse maps to 0 and so joins the lookup set as 0.
    var tracked = Handles(def).Select(h =>
        ulong.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0UL)
        .ToHashSet();

    // Entities are keyed by their hex handle, ignoring case, so a stored handle matches whatever
    // letter case it was written in.
    var live = d.ModelSpace.Entities.Where(e => tracked.Contains(e.Handle))
        .ToDictionary(e => Hex(e), e => e, StringComparer.OrdinalIgnoreCase);

    bool changed = false;

    var breaklines = new List<TerrainBreakline>(def.Breaklines.Count);

    foreach (var old in def.Breaklines)
    {
        // Keeps the stored kind and name; only geometry and closure are re-read, and an entity
        // that no longer reads falls back on the stored copy.
        var b = old.Handle is { } h && live.TryGetValue(h, out var e)
            ? BreaklineOf(e, old.Name, old.Kind) ?? old
            : old;

        // Counts as changed only when geometry or closure differs, so an untouched definition
        // comes back as the same instance.
        changed |= !b.Vertices.SequenceEqual(old.Vertices) || b.Closed != old.Closed;
        breaklines.Add(b);
    }

    var boundaries = new List<TerrainBoundary>(def.Boundaries.Count);

    foreach (var old in def.Boundaries)
    {
        var b = old.Handle is { } h && live.TryGetValue(h, out var e)
            ? BoundaryOf(e, old.Name, old.Kind) ?? old
            : old;

        changed |= !b.Vertices.SequenceEqual(old.Vertices);
        boundaries.Add(b);
    }

    // Returns the original instance when nothing moved, and otherwise a copy with the new lists.
    return !changed ? def
        : def with { Breaklines = breaklines, Boundaries = boundaries };
}

/// <summary>
/// The pickfirst selection split into a picked terrain surface and the
/// other entities. With no readable surface picked it falls back on the
/// drawing's only surface, or on none when the drawing holds several.
/// </summary>
internal static (TerrainSurface? Surface, List<Entity> Breaklines) PickSurfaceSelection(
    EditorSession s)
{
    TerrainSurfaces.EnsureReactor();

    var picked = s.Ui.TakePickFirstSelection();

    var breaklines = picked
        .Where(e => !TerrainSurfaces.IsSurface(e))
        .ToList();

    if (picked.FirstOrDefault(TerrainSurfaces.IsSurface) is Insert insert &&
        TerrainSurfaces.Read(insert) is { } def)
        return (new TerrainSurface(insert, def), breaklines);

    // Take(2) is enough to tell one surface from several.
    var found = TerrainSurfaces.All(s.Document).Take(2).ToList();

    return (found.Count == 1 ? found[0] : null, breaklines);
}

/// <summary>
/// Rebuild a surface from an edited definition inside one transaction.
/// When no model comes back its warnings are written and the transaction
/// aborted; otherwise it commits, writes the warnings that carry one of the
/// report's keywords and reports the points, triangles and area.
/// </summary>
internal static async Task<bool> ApplyBuildAsync(
    EditorSession s, TerrainSurface surface, TerrainDefinition definition, string transactionName)
{
    using var tran = s.StartTransaction(transactionName);

    var build = await TerrainSurfaces.UpdateAsync(
        s, tran, surface.Insert, definition, StringTable.GetString15974());

    if (build.Model is null)
    {
        foreach (var w in build.Warnings)
            s.WriteLine(w);

        tran.Abort();

        return false;
    }

    // Commits before the warnings and statistics are written, so that output follows a committed
    // rebuild.
    tran.Commit();

    foreach (var w in build.Warnings.Where(line =>
        line.Contains(StringTable.GetString15972(), StringComparison.OrdinalIgnoreCase) ||
        line.Contains(StringTable.GetString3094(), StringComparison.OrdinalIgnoreCase) ||
        line.Contains(StringTable.GetString15973(), StringComparison.OrdinalIgnoreCase)))
        s.WriteLine(w);

    var stats = build.Model.Statistics;

    s.WriteLine($"{StringTable.GetString9205()}{definition.Name}{StringTable.GetString2025()}" +
        $"{stats.Points.ToString(StringTable.GetString4450())}{StringTable.GetString9206()}" +
        $"{stats.Triangles.ToString(StringTable.GetString4450())}{StringTable.GetString15975()}" +
        $"{TerrainPick.FormatNumber(stats.Area2D, 2)}{StringTable.GetString3893()}" +
        $"{TerrainPick.FormatNumber(stats.Area2D / 10000, 4)}{StringTable.GetString15976()}");

    return true;
}
}
