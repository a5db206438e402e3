/*
 * Reads a document's Regularização Fundiária data once: the nucleus envelope, lots, areas,
 * registry parcels, streets and buildings. Each outline is cached by its polyline handle, and
 * results are reported in metres and square metres by scaling drawing units with MetersPerUnit.
 * Side lists name each edge's neighbours by trying, in turn, overlapping lot and area edges, arcs
 * lying along areas, a ray cast toward street segments, nearby streets, and finally the nucleus
 * perimeter. Check collects data and geometry issues and puts errors first. AreaTable,
 * PlanAreaTable and the registration methods total areas against the nucleus. The lazy caches
 * (crossing outlines, street and blocker segments, axes, curbs) are filled on first use and not
 * refreshed by any member here, so a context shows the document as it was when it was built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Lots;
using Strings = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Everything the document knows about Regularização Fundiária, read once and handed out in
/// metres and square metres, whatever unit the drawing happens to be recorded in.
///
/// Lot, area and registration outlines are read directly from the polylines that carry them with
/// <see cref="LotOutline.FromPolyline"/> and are cached here, because every check, every side list
/// and every label asks for the same ones.
/// </summary>
public sealed class ReurbContext
{
    public const string Remaining = "área remanescente";
    public const string StreetsGroup = "Vias";

    /// <summary>
    /// Tolerance in drawing units, not metres, used both to read polylines into outlines and to
    /// densify arcs. Thresholds given in metres elsewhere are divided by MetersPerUnit instead.
    /// </summary>
    private const double Tolerance = 0.01;

    /// <summary>
    /// Keyed by polyline handle. A lot whose polyline could not be read into an outline is absent,
    /// so Outline returns null for it and every area, side and check method skips it or reports
    /// zero.
    /// </summary>
    private readonly Dictionary<ulong, LotOutline> lotOutlines = new();
    private readonly Dictionary<ulong, LotOutline> areaOutlines = new();
    private readonly Dictionary<ulong, LotOutline> registrationOutlines = new();
    /// <summary>
    /// Side lists for lots only, filled one handle at a time by Sides(ReurbLot). Area and nucleus
    /// sides are rebuilt on every call.
    /// </summary>
    private readonly Dictionary<ulong, IReadOnlyList<ReurbSide>> sides = new();
    /// <summary>
    /// Keyed by reference identity rather than value equality. This works because the same outline
    /// instances stay in the three outline dictionaries, so each outline's edges and bounds are
    /// computed once however many edges probe it.
    /// </summary>
    private readonly Dictionary<LotOutline, (IReadOnlyList<LotEdge> Edges, double MinX, double MinY, double MaxX, double MaxY)> boxes =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// This and the following fields stay null until their property or method first needs them, and
    /// then keep that first result.
    /// </summary>
    private List<LotOutline>? crossingOutlines;
    private List<(Vector3d From, Vector3d To, string Name, bool Axis)>? streetSegments;
    private List<(Vector3d From, Vector3d To, ulong Owner)>? blockerSegments;
    private List<ReurbAxis>? axes;
    private List<(Vector3d A, Vector3d B)>? curbs;

    public Document Document { get; }

    /// <summary>
    /// Drawing units to metres. Lengths are multiplied by it once and areas by its square, while
    /// metre thresholds are divided by it to compare in drawing units.
    /// </summary>
    public double MetersPerUnit { get; }

    /// <summary>
    /// Null when the store holds no nucleus. Settings then supplies a default ReurbNucleus, and
    /// Check reports the absence.
    /// </summary>
    public ReurbNucleus? Nucleus { get; }

    /// <summary>The envelope's own polyline, untouched.</summary>
    public Polyline? NucleusPolyline { get; }

    /// <summary>The envelope, oriented clockwise.</summary>
    public LotOutline? NucleusOutline { get; }

    /// <summary>Every lot of the nucleus.</summary>
    public List<ReurbLot> Lots { get; }

    /// <summary>Every labelled area, public or private.</summary>
    public List<ReurbArea> Areas { get; }

    /// <summary>The registry parcels, never part of the lot chain.</summary>
    public List<ReurbRegistration> Registrations { get; }

    /// <summary>Every named way of the document.</summary>
    public IReadOnlyList<LotStreet> Streets { get; }

    /// <summary>Buildings taken to be constructions.</summary>
    public List<LotOutline> Buildings { get; }

    /// <summary>The registered nucleus with its defaults where it has not been set.</summary>
    private ReurbNucleus Settings => Nucleus ?? new ReurbNucleus();

    /// <summary>
    /// Private: instances come from Of. Every outline is read here, eagerly, so later queries only
    /// look them up.
    /// </summary>
    private ReurbContext(Document document)
    {
        Document = document;
        MetersPerUnit = PaperUnits.MetersPerUnit(document);
        if (ReurbStore.Nucleus(document) is { } nucleus)
        {
            var (outline, settings) = nucleus;
            Nucleus = settings;
            NucleusPolyline = outline;
            // FromPolyline may return null, which leaves NucleusOutline null and every perimeter
            // lookup empty. Otherwise the envelope is made clockwise, like the area and
            // registration outlines.
            NucleusOutline = LotOutline.FromPolyline(outline, Tolerance)?.Clockwise();
        }

        Lots = ReurbStore.Lots(document);
        // Lots take their orientation from ReurbStore.Oriented with the lot's own data instead of
        // being forced clockwise. A lot for which it returns null gets no outline entry.
        foreach (var lot in Lots) if (ReurbStore.Oriented(lot.Polyline, lot.Lot) is { } outlineAt) lotOutlines[lot.Polyline.Handle] = outlineAt;

        Areas = ReurbStore.Areas(document);
        // Areas whose polyline cannot be read stay in Areas but have no outline, so the per-area
        // methods skip them.
        foreach (var area in Areas) if (LotOutline.FromPolyline(area.Polyline, Tolerance) is { } outline) areaOutlines[area.Polyline.Handle] = outline.Clockwise();

        Registrations = ReurbStore.Registrations(document);
        foreach (var registration in Registrations)
            if (LotOutline.FromPolyline(registration.Polyline, Tolerance) is { } outline)
                registrationOutlines[registration.Polyline.Handle] =
                    outline.Clockwise();

        Streets = ReurbStore.Streets(document);
        // Buildings whose outline cannot be read are dropped by OfType, so Buildings.Count counts
        // only readable ones.
        Buildings = ReurbStore.Buildings(document).Select(polyline => LotOutline.FromPolyline(polyline, Tolerance)).OfType<LotOutline>().ToList();
    }

    /// <summary>The reading of an open document.</summary>
    public static ReurbContext Of(Document d) => new(d);

    /// <summary>
    /// Null when the lot's polyline produced no outline; callers treat that as zero area or skip
    /// the lot.
    /// </summary>
    public LotOutline? Outline(ReurbLot lot) => lotOutlines.GetValueOrDefault(lot.Polyline.Handle);

    public LotOutline? Outline(ReurbArea area) => areaOutlines.GetValueOrDefault(area.Polyline.Handle);

    public LotOutline? Outline(ReurbRegistration registration) => registrationOutlines.GetValueOrDefault(registration.Polyline.Handle);

    /// <summary>
    /// For example, with MetersPerUnit 0.001, 5000 drawing units give 5 m.
    /// </summary>
    public double Meters(double units) => units * MetersPerUnit;

    /// <summary>
    /// Squared factor: with MetersPerUnit 0.001, 2,000,000 square units give 2 m².
    /// </summary>
    public double SquareMeters(double units2) => units2 * MetersPerUnit * MetersPerUnit;

    /// <summary>
    /// Returns 0 for a lot without an outline, so sums over lots stay defined.
    /// </summary>
    public double LotArea(ReurbLot lot)
    {
        var outline = Outline(lot);
        if (outline is null) return 0d;
        return SquareMeters(outline.Area);
    }

    public double PublicArea(ReurbArea area)
    {
        var outline = Outline(area);
        if (outline is null) return 0d;
        return SquareMeters(outline.Area);
    }

    /// <summary>Area of the buildings whose centroid lies inside the lot.</summary>
    public double BuiltArea(ReurbLot lot)
    {
        // A building counts in full toward the one lot that contains its centroid and is not
        // clipped. A building straddling a boundary therefore adds all its area to a single lot,
        // and one whose centroid lies in no lot adds to none.
        var outline = Outline(lot);
        if (outline is null) return 0d;
        return SquareMeters(Buildings.Where(building => outline.Contains(building.Centroid)).Sum(building => building.Area));
    }

    /// <summary>
    /// Natural ordering by quadra, then by lot number within the quadra.
    /// </summary>
    public IEnumerable<ReurbLot> Ordered() =>
        Lots.OrderBy(lot => lot.Quadra, NaturalComparer.Instance).ThenBy(lot => lot.Number, NaturalComparer.Instance);

    public IReadOnlyList<ReurbSide> Sides(ReurbLot lot)
    {
        // Built once per lot handle and reused, so later edits to the document are not seen by
        // this context.
        if (!sides.TryGetValue(lot.Polyline.Handle, out var cached))
            return sides[lot.Polyline.Handle] = BuildSides(lot);
        return cached;
    }

    /// <summary>
    /// Bounds come from the densified points when the outline has arcs, so a bulge beyond the
    /// vertices still falls inside the box. The edge list is cached alongside the bounds to avoid
    /// recomputing Edges for each probe.
    /// </summary>
    private (IReadOnlyList<LotEdge> Edges, double MinX, double MinY, double MaxX, double MaxY) Box(LotOutline outline)
    {
        if (!boxes.TryGetValue(outline, out var box))
        {
            IReadOnlyList<Vector3d> points = outline.HasArcs ? outline.Densify(Tolerance) : outline.Vertices;
            box = (outline.Edges(), points.Min(point => point.X), points.Min(point => point.Y),
                points.Max(point => point.X), points.Max(point => point.Y));
            boxes[outline] = box;
        }
        return box;
    }

    /// <summary>
    /// Cheap prefilter before the edge-by-edge overlap test. The edge's extent is grown by the arc
    /// radius when it is an arc and compared with the box padded by one drawing unit. Example: a
    /// straight edge with X from 10 to 20 is near a box whose MinX is 20.5, since 20 ≥ 19.5.
    /// </summary>
    private static bool Near(LotEdge edge, (IReadOnlyList<LotEdge> Edges, double MinX, double MinY, double MaxX, double MaxY) box)
    {
        double reach = edge.IsArc ? Math.Abs(edge.Radius) : 0d;
        return Math.Min(edge.Start.X, edge.End.X) - reach <= box.MaxX + 1d
            && Math.Max(edge.Start.X, edge.End.X) + reach >= box.MinX - 1d
            && Math.Min(edge.Start.Y, edge.End.Y) - reach <= box.MaxY + 1d
            && Math.Max(edge.Start.Y, edge.End.Y) + reach >= box.MinY - 1d;
    }

    /// <summary>
    /// Neighbours are searched in this order, and each later step runs only when the earlier ones
    /// found nothing: overlapping lot and area edges, arc edges lying along an area, a street
    /// straight across the edge, a street facing the edge, and then the nucleus perimeter. The text
    /// written on the lot overrides the computed neighbour for display, but the computed text is
    /// kept too.
    /// </summary>
    private IReadOnlyList<ReurbSide> BuildSides(ReurbLot lot)
    {
        var outline = Outline(lot);
        if (outline is null) return Array.Empty<ReurbSide>();
        var edges = outline.Edges();
        // Excludes the lot itself and lots without an outline, so the outline lookups below always
        // succeed.
        var others = Lots.Where(other => other.Polyline.Handle != lot.Polyline.Handle && lotOutlines.ContainsKey(other.Polyline.Handle)).ToList();
        // Other lots' outlines plus every area outline, passed to StreetFacing as the shapes in
        // its way.
        var blockers = others.Select(other => lotOutlines[other.Polyline.Handle]).Concat(areaOutlines.Values).ToList();
        // Empty when there is no nucleus, so the perimeter fallbacks then find nothing.
        var perimeter = NucleusOutline?.Edges() ?? Array.Empty<LotEdge>();
        var result = new List<ReurbSide>();
        for (int index = 0; index < edges.Count; index++)
        {
            var edge = edges[index];
            // Each hit records its position along the edge (At), the text to show and, for lots
            // only, the neighbouring lot, so the names can be sorted in order along the edge and
            // grouped by quadra.
            var found = new List<(double At, string Name, ReurbLot? Lot)>();
            foreach (var other in others)
            {
                var box = Box(lotOutlines[other.Polyline.Handle]);
                if (!Near(edge, box)) continue;
                // Only the first overlapping edge of a neighbour is used, so each neighbouring lot
                // appears at most once per edge.
                foreach (var candidate in box.Edges)
                    if (LotSides.Overlap(edge, candidate) > 0d)
                    {
                        found.Add((Along(edge, candidate.Mid), other.Title, other));
                        break;
                    }
            }

            bool street = false;
            foreach (var area in Areas)
            {
                if (!areaOutlines.TryGetValue(area.Polyline.Handle, out var areaOutline)) continue;
                var box = Box(areaOutline);
                if (!Near(edge, box)) continue;
                // When no edge overlaps, FirstOrDefault yields a default edge with a zero chord,
                // which the next test treats as no hit.
                var shared = box.Edges.FirstOrDefault(candidate => LotSides.Overlap(edge, candidate) > 0d);
                if (shared.Chord > 0d)
                {
                    found.Add((Along(edge, shared.Mid), Facing(area), null));
                    // The street flag depends on the area's kind matching one particular localized
                    // kind string, not on IsStreet.
                    street |= area.Data.Kind == Strings.GetString3181();
                }
            }

            // Used only for arc edges left without a neighbour. Points on the arc are checked
            // against the densified area outline instead of by edge overlap.
            if (found.Count == 0 && edge.IsArc)
                foreach (var area in Areas)
                    if (areaOutlines.TryGetValue(area.Polyline.Handle, out var areaOutline) && LiesAlong(edge, areaOutline))
                    {
                        found.Add((0d, Facing(area), null));
                        street |= area.Data.Kind == Strings.GetString3181();
                    }

            double gap = 0d;
            bool gapToAxis = false;
            // Computed only when nothing was found yet. A perimeter edge skips both street
            // searches and goes straight to the perimeter neighbours.
            bool onPerimeter = found.Count == 0 && perimeter.Any(side => LotSides.Overlap(edge, side) > 0d);
            // The distance across to the street is converted to metres as the side's gap, and
            // GapToAxis records whether the hit came from a registered axis rather than a street
            // outline.
            if (found.Count == 0 && !onPerimeter && StreetAcross(edge, lot.Polyline.Handle) is { } across)
            {
                found.Add((0d, across.Name, null));
                street = true;
                gap = Meters(across.Distance);
                gapToAxis = across.Axis;
            }

            // Last street attempt, using the street list and the blocker outlines. Its result
            // carries no gap.
            if (found.Count == 0 && !onPerimeter && LotSides.StreetFacing(edge, Streets, blockers, 20d) is { } facing)
            {
                found.Add((0d, facing, null));
                street = true;
            }

            // The perimeter side's index, as an invariant-culture string, keys PerimeterNeighbors.
            // An empty or missing entry falls back to a fixed localized text.
            if (found.Count == 0)
                for (int side = 0; side < perimeter.Count; side++)
                    if (LotSides.Overlap(edge, perimeter[side]) > 0d)
                    {
                        var neighbor = Settings.PerimeterNeighbors.GetValueOrDefault(side.ToString(CultureInfo.InvariantCulture));
                        found.Add((0d, !string.IsNullOrEmpty(neighbor) ? neighbor : Strings.GetString8764(), null));
                        break;
                    }

            // Sorting by position lists the neighbours in order from the edge's start to its end.
            // Hits from the fallbacks all sit at 0.
            var computed = Join(found.OrderBy(item => item.At).ToList());
            // Text written on the lot for this edge, keyed by the edge index as a string and
            // trimmed. Blank text counts as not written.
            var written = lot.Data.Neighbors.GetValueOrDefault(index.ToString(CultureInfo.InvariantCulture))?.Trim();
            bool hasWritten = !string.IsNullOrEmpty(written);
            // LotKeys keeps the keys of neighbouring lots only; area, street and perimeter hits
            // have no lot.
            result.Add(new ReurbSide(index, LotSides.Name(index, edges.Count), edge, hasWritten ? written! : computed, computed,
                hasWritten, street, ReurbSideStatus.Auto, null, Strings.GetString1545())
            {
                Gap = gap,
                GapToAxis = gapToAxis,
                LotKeys = [.. found.Where(item => item.Lot is not null).Select(item => item.Lot!.Key)]
            });
        }
        return result;
    }

    /// <summary>
    /// Signed distance of the point's projection from the edge start along its direction. Example:
    /// start (0,0), direction (1,0), point (3,4) gives 3.
    /// </summary>
    private static double Along(LotEdge edge, Vector3d point) => Seg.Dot2(point - edge.Start, edge.Direction);

    /// <summary>
    /// A street that is not a crossing is named by its street name. Crossings and every other area
    /// use their title.
    /// </summary>
    public static string Facing(ReurbArea area)
    {
        if (!area.IsStreet || area.IsCrossing) return area.Title;
        return area.StreetName;
    }

    /// <summary>Joins the neighbours of one side; consecutive lots of one quadra are listed together.</summary>
    private static string Join(List<(double At, string Name, ReurbLot? Lot)> found)
    {
        if (found.Count == 0) return string.Empty;
        var parts = new List<string>();
        int index = 0;
        while (index < found.Count)
        {
            var first = found[index].Lot;
            if (first is not null)
            {
                // The run starts at the current entry and continues while entries are lots of the
                // same quadra. Any non-lot entry ends it.
                var run = found.Skip(index)
                    .TakeWhile(item => item.Lot is { } other && other.Quadra == first.Quadra)
                    .Select(item => item.Lot!).ToList();
                // A run of one lot falls through and is listed by its plain title.
                if (run.Count > 1)
                {
                    // Drops the first five characters of the title LotTitle builds without a
                    // quadra, keeping the rest for the merged list.
                    var numbers = run.Select(other => ReurbStore.LotTitle(null, other.Number).Substring(5)).ToList();
                    var joined = string.Join(Strings.GetString205(), numbers.Take(numbers.Count - 1)) + Strings.GetString323() + numbers[^1];
                    parts.Add(first.Quadra.Length > 0
                        ? Strings.GetString4264() + joined + Strings.GetString10097() + first.Quadra
                        : Strings.GetString4264() + joined);
                    index += run.Count;
                    continue;
                }
            }
            // Repeated names are added only once, which keeps an area that several hits matched
            // from being listed twice.
            if (!parts.Contains(found[index].Name)) parts.Add(found[index].Name);
            index++;
        }
        // Found is not empty here, and its first entry always adds a part, so parts holds at least
        // one item and parts[0] is valid.
        if (parts.Count != 1)
            return string.Join(Strings.GetString205(), parts.Take(parts.Count - 1)) + Strings.GetString323() + parts[^1];
        return parts[0];
    }

    /// <summary>
    /// Area sides are rebuilt on every call. They try only lots, other areas and the perimeter,
    /// with no street ray or street-facing search, and they never take written overrides.
    /// </summary>
    public IReadOnlyList<ReurbSide> Sides(ReurbArea area)
    {
        var outline = Outline(area);
        if (outline is null) return Array.Empty<ReurbSide>();
        var edges = outline.Edges();
        // Only lots with outlines, so the outline lookup below always succeeds.
        var lots = Lots.Where(lot => lotOutlines.ContainsKey(lot.Polyline.Handle)).ToList();
        var others = Areas.Where(other => other.Polyline.Handle != area.Polyline.Handle && areaOutlines.ContainsKey(other.Polyline.Handle)).ToList();
        var perimeter = NucleusOutline?.Edges() ?? Array.Empty<LotEdge>();
        var result = new List<ReurbSide>();
        for (int index = 0; index < edges.Count; index++)
        {
            var edge = edges[index];
            var found = new List<(double At, string Name, ReurbLot? Lot)>();
            foreach (var lot in lots)
            {
                var box = Box(lotOutlines[lot.Polyline.Handle]);
                if (!Near(edge, box)) continue;
                foreach (var candidate in box.Edges)
                    if (LotSides.Overlap(edge, candidate) > 0d)
                    {
                        found.Add((Along(edge, candidate.Mid), lot.Title, lot));
                        break;
                    }
            }

            foreach (var other in others)
            {
                var box = Box(areaOutlines[other.Polyline.Handle]);
                if (!Near(edge, box)) continue;
                foreach (var candidate in box.Edges)
                    if (LotSides.Overlap(edge, candidate) > 0d)
                    {
                        // Two non-crossing street areas with the same street key are segments of
                        // one street, so the neighbour is named by its title. Using the shared
                        // street name there would repeat the area's own name.
                        bool sameStreet = area.IsStreet && !area.IsCrossing && other.IsStreet && !other.IsCrossing &&
                            ReurbStreets.Key(other) == ReurbStreets.Key(area);
                        found.Add((Along(edge, candidate.Mid), sameStreet ? other.Title : Facing(other), null));
                        break;
                    }
            }

            if (found.Count == 0)
                for (int side = 0; side < perimeter.Count; side++)
                    if (LotSides.Overlap(edge, perimeter[side]) > 0d)
                    {
                        var neighbor = Settings.PerimeterNeighbors.GetValueOrDefault(side.ToString(CultureInfo.InvariantCulture));
                        found.Add((0d, !string.IsNullOrEmpty(neighbor) ? neighbor : Strings.GetString8764(), null));
                        break;
                    }

            var text = Join(found.OrderBy(item => item.At).ToList());
            result.Add(new ReurbSide(index, LotSides.Name(index, edges.Count), edge, text, text, false,
                area.Data.Kind == Strings.GetString3181(), ReurbSideStatus.Auto, null, Strings.GetString1545()));
        }
        return result;
    }

    /// <summary>
    /// The envelope's sides take their text only from the nucleus settings' PerimeterNeighbors,
    /// keyed by side index, with an empty string when unset.
    /// </summary>
    public IReadOnlyList<ReurbSide> NucleusSides()
    {
        var outline = NucleusOutline;
        if (outline is null) return Array.Empty<ReurbSide>();
        var edges = outline.Edges();
        return [.. edges.Select((edge, index) =>
        {
            var key = index.ToString(CultureInfo.InvariantCulture);
            var neighbor = Settings.PerimeterNeighbors.GetValueOrDefault(key) ?? string.Empty;
            var computed = Settings.PerimeterNeighbors.ContainsKey(key) ? neighbor : string.Empty;
            return new ReurbSide(index, LotSides.Name(index, edges.Count), edge, neighbor, computed,
                neighbor.Length > 0 && !string.Equals(neighbor, computed, StringComparison.Ordinal), false,
                ReurbSideStatus.Auto, null, Strings.GetString1545());
        })];
    }

    /// <summary>
    /// Collects data and geometry issues in a single pass over lots, then handles duplicates,
    /// mismatches, perimeter, notices, pairwise overlaps and gaps, holes, parts outside the
    /// envelope, streets and sidewalks. The result puts error issues ahead of warnings.
    /// </summary>
    public List<ReurbIssue> Check()
    {
        var issues = new List<ReurbIssue>();
        var settings = Settings;
        // 0.01 m² expressed in square drawing units, used as the noise floor for overlaps, holes
        // and parts outside the envelope. With MetersPerUnit 0.01 it is 0.01 / 0.0001 = 100 square
        // units.
        double smallest = 0.01 / (MetersPerUnit * MetersPerUnit);
        if (Nucleus is null)
            issues.Add(new ReurbIssue(Strings.GetString3157(), Strings.GetString10098(), 0ul, Vector3d.Zero, false, -1, default, default));

        var shapes = new List<(ulong Handle, string Title, Geometry Shape, LotOutline Outline)>();
        foreach (var lot in Lots)
        {
            var outline = Outline(lot);
            if (outline is null) continue;
            var handle = lot.Polyline.Handle;
            // The lot is densified so arcs become segments before building the polygon for overlay
            // tests.
            Geometry shape = GeometryOps.Polygon(outline.Densify(Tolerance), null);
            if (!shape.IsValid)
            {
                issues.Add(new ReurbIssue(Strings.GetString10099(), lot.Title + Strings.GetString10100(), handle, outline.Centroid, true, -1, default, default));
                // An invalid lot is reported as an error and then repaired, so the overlap, gap
                // and envelope tests below still get a usable shape.
                shape = GeometryOps.Valid(shape);
            }
            shapes.Add((handle, lot.Title, shape, outline));

            // Sides come from ReurbConfrontantBook.SidesOf, which supplies the status and
            // confrontant fields tested below.
            var lotSides = ReurbConfrontantBook.SidesOf(this, lot, null);
            foreach (var side in lotSides)
            {
                // The else-if chain reports at most one issue per side, and the first rule that
                // matches wins. A side shorter than the minimum is reported even when its
                // neighbour is also missing.
                if (Meters(side.Edge.Length) < settings.MinSide)
                {
                    issues.Add(new ReurbIssue(Strings.GetString10101(),
                        $"{lot.Title}{Strings.GetString10102()}{side.Index + 1}{Strings.GetString10103()}{LotGeometry.Meters(Meters(side.Edge.Length))}{Strings.GetString10104()}{LotGeometry.Meters(settings.MinSide)}{Strings.GetString3283()}",
                        handle, side.Edge.Mid, false, -1, default, default));
                }
                else if (side.Status == ReurbSideStatus.Missing || side.Neighbor.Length == 0)
                {
                    issues.Add(new ReurbIssue(Strings.GetString2516(), ReurbMissing.WhereLot(lot, side), handle, side.Edge.Mid, false,
                        side.Index, side.Edge.Start, side.Edge.End));
                }
                else if (side.Status == ReurbSideStatus.Suggested)
                {
                    // Side 0 gets a fixed localized label, and the other sides are numbered from 1
                    // by adding one to the index.
                    var which = side.Index != 0 ? $"{Strings.GetString6040()}{side.Index + 1}" : Strings.GetString3185();
                    issues.Add(new ReurbIssue(Strings.GetString10105(),
                        $"{lot.Title}{Strings.GetString167()}{which}{Strings.GetString170()}{side.GapText}{Strings.GetString10106()}",
                        handle, side.Edge.Mid, false, side.Index, side.Edge.Start, side.Edge.End));
                }
                else if (side.ConfrontantId is { } confrontantId && Nucleus is { } nucleus &&
                         ReurbConfrontantBook.Find(nucleus, confrontantId) is { } confrontant &&
                         confrontant.Kind == Strings.GetString2208() &&
                         (confrontant.Name.Trim().Length == 0 || confrontant.Registration.Trim().Length == 0))
                {
                    issues.Add(new ReurbIssue(Strings.GetString10107(),
                        $"{lot.Title}{Strings.GetString10108()}{side.Index + 1}{Strings.GetString10109()}",
                        handle, side.Edge.Mid, false, -1, default, default));
                }
            }

            // A lot whose front origin matches a particular localized value gets its own issue.
            // Otherwise the first side is expected to face a street.
            if (string.Equals(lot.Data.FrontOrigin, Strings.GetString10110(), StringComparison.Ordinal))
                issues.Add(new ReurbIssue(Strings.GetString10111(), lot.Title + Strings.GetString10112(), handle,
                    lotSides.Count > 0 ? lotSides[0].Edge.Mid : outline.Centroid, false, -1, default, default));
            else if (lotSides.Count > 0 && !lotSides[0].Street)
                issues.Add(new ReurbIssue(Strings.GetString3886(), lot.Title + Strings.GetString10113(), handle,
                    lotSides[0].Edge.Mid, false, -1, default, default));

            // The minimum area is compared in square metres.
            if (SquareMeters(outline.Area) < settings.MinArea)
                issues.Add(new ReurbIssue(Strings.GetString10114(),
                    $"{lot.Title}{Strings.GetString10115()}{LotGeometry.SquareMeters(SquareMeters(outline.Area))}{Strings.GetString3278()}{LotGeometry.SquareMeters(settings.MinArea)}{Strings.GetString1126()}",
                    handle, outline.Centroid, false, -1, default, default));

            // A lot with no occupants is reported unless its use matches one localized value.
            if (lot.Data.Occupants == 0 && lot.Data.Use != Strings.GetString10116())
                issues.Add(new ReurbIssue(Strings.GetString3292(), lot.Title + Strings.GetString10117(), handle, outline.Centroid, false, -1, default, default));

            if (lot.Quadra.Length == 0)
                issues.Add(new ReurbIssue(Strings.GetString10118(), lot.Title + Strings.GetString10119(), handle, outline.Centroid, false, -1, default, default));

            if (lot.Data.Street.Trim().Length == 0)
                issues.Add(new ReurbIssue(Strings.GetString10120(), lot.Title + Strings.GetString10121(), handle, outline.Centroid, false, -1, default, default));
        }

        // Each key shared by two or more lots is reported once, as an error, at the first such
        // lot.
        foreach (var group in Lots.GroupBy(candidate => candidate.Key).Where(candidates => candidates.Count() > 1))
        {
            var first = group.First();
            issues.Add(new ReurbIssue(Strings.GetString2758(),
                $"{first.Title}{Strings.GetString10122()}{group.Count()}{Strings.GetString4334()}",
                first.Polyline.Handle, Outline(first)?.Centroid ?? Vector3d.Zero, true, -1, default, default));
        }

        foreach (var (lot, sideIndex, neighbor) in ReurbConfrontantBook.Mismatches(this))
        {
            // Positions fall back from the mismatched side's midpoint to the lot centroid to the
            // origin when the lot has no outline.
            var at = Outline(lot)?.Edge(sideIndex).Mid ?? Outline(lot)?.Centroid ?? Vector3d.Zero;
            issues.Add(new ReurbIssue(Strings.GetString10123(),
                $"{lot.Title}{Strings.GetString10124()}{neighbor.Title}{Strings.GetString10125()}{neighbor.Title}{Strings.GetString10126()}",
                lot.Polyline.Handle, at, false, -1, default, default));
        }

        // Perimeter sides are checked only through ReurbMissing.IsMissing. Sides with no nucleus
        // outline produce none.
        var perimeter = ReurbConfrontantBook.PerimeterOf(this, null);
        foreach (var side in perimeter)
            if (ReurbMissing.IsMissing(side))
                issues.Add(new ReurbIssue(Strings.GetString10127(), ReurbMissing.WherePerimeter(side.Index, perimeter.Count),
                    NucleusPolyline?.Handle ?? 0ul, side.Edge.Mid, false, side.Index, side.Edge.Start, side.Edge.End));

        // Only notices whose status equals one localized value are reported.
        foreach (var item in ReurbNotices.List(this, null))
        {
            if (item.Notice.Status != Strings.GetString10128()) continue;
            var nucleusOutline = NucleusOutline;
            // The issue is placed at the first listed side when that index exists on the envelope,
            // otherwise at the envelope centroid or the origin.
            var at = nucleusOutline is not null && item.SideIndices.Count > 0 && item.SideIndices[0] < nucleusOutline.Edges().Count
                ? nucleusOutline.Edges()[item.SideIndices[0]].Mid
                : NucleusOutline?.Centroid ?? Vector3d.Zero;
            issues.Add(new ReurbIssue(Strings.GetString10129(),
                $"{Strings.GetString10130()}{item.Confrontant.Name}{Strings.GetString2540()}{item.Span}{Strings.GetString10131()}",
                NucleusPolyline?.Handle ?? 0ul, at, false, -1, default, default));
        }

        // Areas are added after the lot loop, so the pairwise tests below cover lot–lot, lot–area
        // and area–area pairs. Area shapes are repaired without reporting their validity.
        foreach (var area in Areas)
            if (Outline(area) is { } outline)
                shapes.Add((area.Polyline.Handle, area.Title, GeometryOps.Valid(GeometryOps.Polygon(outline.Densify(Tolerance), null)), outline));

        // Gap tolerance converted from metres to drawing units.
        double gapTolerance = settings.GapTolerance / MetersPerUnit;
        var streetHandles = Areas.Where(candidate => candidate.IsStreet).Select(candidate => candidate.Polyline.Handle).ToHashSet();
        // Every unordered pair is tested once. The first envelope is widened by the gap tolerance,
        // so pairs that are close but not touching still reach the gap test.
        for (int left = 0; left < shapes.Count; left++)
        {
            for (int right = left + 1; right < shapes.Count; right++)
            {
                var first = shapes[left];
                var second = shapes[right];
                var envelope = first.Shape.EnvelopeInternal.Copy();
                envelope.ExpandBy(gapTolerance);
                if (!envelope.Intersects(second.Shape.EnvelopeInternal)) continue;
                var overlap = GeometryOps.Overlay(first.Shape, second.Shape, SpatialFunction.Intersection);
                // Pairs overlapping above the noise floor are errors. Overlaps between two streets
                // use a separate kind and text.
                if (overlap.Area > smallest)
                {
                    var center = overlap.Centroid.Coordinate;
                    bool bothStreets = streetHandles.Contains(first.Handle) && streetHandles.Contains(second.Handle);
                    var text = bothStreets
                        ? $"{first.Title}{Strings.GetString323()}{second.Title}{Strings.GetString10132()}{LotGeometry.SquareMeters(SquareMeters(overlap.Area))}{Strings.GetString10133()}"
                        : $"{first.Title}{Strings.GetString323()}{second.Title}{Strings.GetString10132()}{LotGeometry.SquareMeters(SquareMeters(overlap.Area))}{Strings.GetString165()}";
                    issues.Add(new ReurbIssue(bothStreets ? Strings.GetString10134() : Strings.GetString4263(), text, first.Handle,
                        new Vector3d(center.X, center.Y, 0d), true, -1, default, default));
                }
                else
                {
                    var (from, to, distance) = GeometryOps.Nearest(first.Shape, second.Shape);
                    // Gaps under 1 mm count as touching. Larger gaps up to the tolerance are
                    // reported in centimetres: with MetersPerUnit 1, a distance of 0.03 shows as 3
                    // cm.
                    if (distance > 0.001 / MetersPerUnit && distance <= gapTolerance)
                        issues.Add(new ReurbIssue(Strings.GetString10135(),
                            $"{Strings.GetString10136()}{LotGeometry.Meters(Meters(distance) * 100d)}{Strings.GetString10137()}{first.Title}{Strings.GetString323()}{second.Title}{Strings.GetString165()}",
                            first.Handle, (from + to) * 0.5, false, -1, default, default));
                }
            }
        }

        // Holes in the union of all shapes reveal slivers that the pairwise test misses.
        if (shapes.Count > 1)
        {
            var union = GeometryOps.Union(shapes.Select(shape => shape.Shape));
            foreach (var region in GeometryOps.Regions(union))
            {
                foreach (var hole in region.Holes)
                {
                    double holeArea = Math.Abs(GeometryOps.SignedArea(hole));
                    double holePerimeter = hole.Select((point, k) => Seg.Dist(point, hole[(k + 1) % hole.Count])).Sum();
                    // Mean width estimated as twice the area over the perimeter. A strip 0.02 wide
                    // and 10 long has area 0.2 and perimeter 20.04, giving about 0.02.
                    double width = holePerimeter > 0d ? 2d * holeArea / holePerimeter : 0d;
                    if (holeArea > smallest && width <= gapTolerance)
                    {
                        var spot = LotGeometry.Centroid(hole);
                        // A hole is skipped when a gap issue already lies within ten gap
                        // tolerances of its centroid, so one sliver is not reported twice.
                        if (!issues.Any(issue => issue.Kind == Strings.GetString10135() && Seg.Dist(issue.At, spot) < gapTolerance * 10d))
                            issues.Add(new ReurbIssue(Strings.GetString10135(),
                                Strings.GetString10136() + LotGeometry.SquareMeters(SquareMeters(holeArea)) + Strings.GetString10138(),
                                0ul, spot, false, -1, default, default));
                    }
                }
            }
        }

        if (NucleusOutline is { } envelopeOutline)
        {
            var envelopeShape = GeometryOps.Valid(GeometryOps.Polygon(envelopeOutline.Densify(Tolerance), null));
            foreach (var shape in shapes)
            {
                // Any part of a lot or area outside the repaired envelope beyond the noise floor
                // is an error.
                var outside = GeometryOps.Overlay(shape.Shape, envelopeShape, SpatialFunction.Difference);
                if (outside.Area > smallest)
                {
                    var center = outside.Centroid.Coordinate;
                    issues.Add(new ReurbIssue(Strings.GetString10139(),
                        shape.Title + Strings.GetString167() + LotGeometry.SquareMeters(SquareMeters(outside.Area)) + Strings.GetString10140(),
                        shape.Handle, new Vector3d(center.X, center.Y, 0d), true, -1, default, default));
                }
            }
        }

        if (ReurbStreetGenerator.IsStale(Document))
            issues.Add(new ReurbIssue(Strings.GetString10141(), Strings.GetString10142(), NucleusPolyline?.Handle ?? 0ul,
                NucleusOutline?.Centroid ?? Vector3d.Zero, false, -1, default, default));

        // One issue per street key among provisional axes that have points.
        foreach (var axis in Axes.Where(candidate => candidate.Data.Provisional && candidate.Points.Count > 0)
                     .GroupBy(candidate => candidate.Key).Select(candidates => candidates.First()))
        {
            var street = Areas.FirstOrDefault(candidate => candidate.IsStreet && !candidate.IsCrossing && ReurbStreets.Key(candidate) == axis.Key);
            var streetOutline = street is not null ? Outline(street) : null;
            issues.Add(new ReurbIssue(Strings.GetString10143(), axis.Name + Strings.GetString10144(),
                street?.Polyline.Handle ?? axis.Entity.Handle,
                streetOutline is not null ? streetOutline.Pole().Item1 : axis.Points[axis.Points.Count / 2],
                false, -1, default, default));
        }

        // Voids are looked for only when some area was generated.
        if (Areas.Any(candidate => candidate.Data.Generated))
            foreach (var emptySpace in ReurbStreetGenerator.Voids(this))
                issues.Add(new ReurbIssue(Strings.GetString10145(), ReurbStreetGenerator.VoidText(this, emptySpace),
                    NucleusPolyline?.Handle ?? 0ul, emptySpace.At, false, -1, default, default));

        if (Curbs.Count > 0 || Areas.Any(candidate => candidate.Data.Generated))
            issues.AddRange(ReurbSidewalks.Check(this));

        if (Areas.Any(candidate => candidate.IsStreet) || ReurbStore.Crossings(Document).Count > 0)
            issues.AddRange(ReurbStreets.Check(this));

        // OrderByDescending is stable, so errors come first and each group keeps the order in
        // which its issues were found.
        return issues.OrderByDescending(issue => issue.Error).ToList();
    }

    /// <summary>
    /// Percentages are taken against the nucleus area and are 0 when there is no nucleus. Rows are
    /// grouped by localized group labels, and Level 1 marks detail rows.
    /// </summary>
    public List<ReurbAreaRow> AreaTable(bool streets = true)
    {
        double siteArea = NucleusOutline is { } nucleus ? SquareMeters(nucleus.Area) : 0d;
        double Percent(double value) => siteArea > 0d ? value / siteArea * 100d : 0d;

        var rows = new List<ReurbAreaRow>();
        // Lots without an outline are left out of every row and count.
        var lots = Lots.Where(lot => Outline(lot) is not null).ToList();
        // A row appears only for uses that have lots. Lots whose use is not in the list count only
        // in the total below.
        foreach (var use in ReurbLists.Uses)
        {
            var matching = lots.Where(lot => lot.Data.Use == use.Key).ToList();
            if (matching.Count > 0)
            {
                double total = matching.Sum(LotArea);
                rows.Add(new ReurbAreaRow(Strings.GetString10146(), use.Label, matching.Count, total, Percent(total), 0));
            }
        }

        foreach (var modality in ReurbLists.LotModalities)
        {
            var matching = lots.Where(lot => lot.Data.Modality == modality.Key).ToList();
            if (matching.Count > 0)
            {
                double total = matching.Sum(LotArea);
                rows.Add(new ReurbAreaRow(Strings.GetString10147(), modality.Label, matching.Count, total, Percent(total), 0));
            }
        }

        double lotsArea = lots.Sum(LotArea);
        rows.Add(new ReurbAreaRow(Strings.GetString5694(), Strings.GetString10148(), lots.Count, lotsArea, Percent(lotsArea), 0));

        // Only the area-kind rows add to publicArea. The street rows are shown but are not added
        // to the occupied total.
        double publicArea = 0d;
        if (streets)
        {
            // Streets are grouped into vias by ReurbStreets.Map. Each via gives a row, optional
            // roadway and sidewalk detail rows, and per-segment rows when it has more than one
            // segment.
            var map = ReurbStreets.Map(this);
            foreach (var via in map.Vias)
            {
                rows.Add(new ReurbAreaRow(Strings.GetString10149(), via.Name, via.Segments.Count, via.Area, Percent(via.Area), 0));
                // Roadway and sidewalk rows are marked Info at level 1, and their labels differ
                // when the split is estimated.
                if (ReurbSidewalks.Roadway(this, via) is { } roadway)
                {
                    rows.Add(new ReurbAreaRow(Strings.GetString10149(), roadway.Estimated ? Strings.GetString10150() : Strings.GetString3258(),
                        0, roadway.Roadway, Percent(roadway.Roadway), 1) { Info = true });
                    rows.Add(new ReurbAreaRow(Strings.GetString10149(), roadway.Estimated ? Strings.GetString10152() : Strings.GetString10151(),
                        0, roadway.Sidewalks, Percent(roadway.Sidewalks), 1) { Info = true });
                }
                if (via.Segments.Count > 1)
                {
                    foreach (var segment in via.Segments)
                    {
                        double total = PublicArea(segment);
                        rows.Add(new ReurbAreaRow(Strings.GetString10149(), segment.Segment?.Name ?? Strings.GetString2319(), 1, total, Percent(total), 1));
                    }
                }
            }

            if (map.Unnamed.Count > 0)
            {
                double total = map.Unnamed.Sum(PublicArea);
                rows.Add(new ReurbAreaRow(Strings.GetString10149(), Strings.GetString10153(), map.Unnamed.Count, total, Percent(total), 0));
            }

            var crossings = Areas.Where(candidate => candidate.IsCrossing && Outline(candidate) is not null).ToList();
            if (crossings.Count > 0)
            {
                double total = crossings.Sum(PublicArea);
                rows.Add(new ReurbAreaRow(Strings.GetString10149(), Strings.GetString10154(), crossings.Count, total, Percent(total), 0));
            }
        }

        foreach (var kind in ReurbLists.AreaKinds)
        {
            var matching = Areas.Where(candidate => candidate.Data.Kind == kind.Key && Outline(candidate) is not null).ToList();
            if (matching.Count > 0)
            {
                double total = matching.Sum(candidate => SquareMeters(Outline(candidate)!.Area));
                publicArea += total;
                rows.Add(new ReurbAreaRow(Strings.GetString5695(), kind.Label, matching.Count, total, Percent(total), 0));
            }
        }

        // The count is every area, including areas without outlines or with kinds not in the list,
        // while the area sum covers only the listed kinds.
        rows.Add(new ReurbAreaRow(Strings.GetString5695(), Strings.GetString10155(), Areas.Count, publicArea, Percent(publicArea), 0));
        double occupied = lotsArea + publicArea;
        rows.Add(new ReurbAreaRow(Strings.GetString10156(), Strings.GetString10157(), lots.Count + Areas.Count, occupied, Percent(occupied), 0));
        rows.Add(new ReurbAreaRow(Strings.GetString10156(), Strings.GetString10158(), 1, siteArea, siteArea > 0d ? 100 : 0, 0));
        // Unoccupied area is the site minus lots and public areas; it goes negative when they
        // exceed the site area.
        rows.Add(new ReurbAreaRow(Strings.GetString10156(), Strings.GetString10159(), 0, siteArea - occupied, Percent(siteArea - occupied), 0));
        // Built area is counted only through lots, using the centroid rule of BuiltArea. The row
        // count is all buildings.
        double built = lots.Sum(BuiltArea);
        if (built > 0d)
            rows.Add(new ReurbAreaRow(Strings.GetString10160(), Strings.GetString10161(), Buildings.Count, built, Percent(built), 0));
        return rows;
    }

    /// <summary>
    /// Crossing outlines are read once. Crossings whose polyline cannot be read are dropped.
    /// </summary>
    public IReadOnlyList<LotOutline> CrossingOutlines =>
        crossingOutlines ??= ReurbStore.Crossings(Document)
            .Select(crossing => LotOutline.FromPolyline(crossing.Item1, Tolerance))
            .OfType<LotOutline>()
            .ToList();

    /// <summary>Where a street's name goes and how much room it has, away from the crossings drawn inside it.</summary>
    public (Vector3d, double) StreetLabelSpot(ReurbArea area)
    {
        var outline = Outline(area);
        if (outline is null) return (Vector3d.Zero, 0d);
        var points = outline.Densify(Tolerance);
        // A crossing counts for this street when its centroid falls inside the street outline.
        var crossings = CrossingOutlines.Where(crossing => outline.Contains(crossing.Centroid)).ToList();
        if (crossings.Count == 0)
            return (outline.Pole().Item1, LotGeometry.MinimumRectangle(points).Item2);
        // The crossings are cut out of the street, and the label goes in the largest piece left.
        var remainder = GeometryOps.Cut(GeometryOps.Valid(GeometryOps.Polygon(points, null)),
            GeometryOps.Union(crossings.Select(crossing => GeometryOps.Polygon(crossing.Densify(Tolerance), null))),
            SpatialFunction.Difference);
        var largest = GeometryOps.Regions(remainder).OrderByDescending(region => region.Area).FirstOrDefault();
        // The pole's precision scales with the piece's size, with a floor of 0.001: a piece of
        // area 400 gives 20 / 200 = 0.1.
        if (largest is not null)
            return (LotGeometry.Pole(largest.Shell, Math.Max(0.001, Math.Sqrt(largest.Area) / 200d)).Item1,
                LotGeometry.MinimumRectangle(largest.Shell).Item2);
        // The cut left nothing, so the whole outline is used.
        return (outline.Pole().Item1, LotGeometry.MinimumRectangle(points).Item2);
    }

    /// <summary>
    /// Uses the full street name when the caller's measure of it fits the room, otherwise the short
    /// form from ReurbStreetKinds.
    /// </summary>
    public static string StreetLabel(ReurbArea area, double room, Func<string, double> measure)
    {
        var name = area.StreetName;
        return measure(name) <= room ? name : ReurbStreetKinds.Short(name);
    }

    /// <summary>The area table for the plan sheet, shortened when there are too many street rows.</summary>
    public List<ReurbAreaRow> PlanAreaTable()
    {
        // More than 16 street rows drops the street detail rows. If the level-0 street rows alone
        // still exceed 16, the table is rebuilt without streets.
        var rows = AreaTable(true);
        if (rows.Count(row => row.Group == Strings.GetString10149()) <= 16) return rows;
        var compact = rows.Where(row => row.Group != Strings.GetString10149() || row.Level == 0).ToList();
        if (compact.Count(row => row.Group == Strings.GetString10149()) > 16) return AreaTable(false);
        return compact;
    }

    public IReadOnlyList<ReurbRegistrationHit> RegistrationHits() => CollectHits(out _);

    /// <summary>
    /// Covered is the union of the overlaps, so land where parcels overlap counts once. Example:
    /// nucleus 1000 m² and two parcels with 300 m² each inside, overlapping by 100 m², give hit
    /// area 600, covered 500, uncovered 500 and 100 counted twice.
    /// </summary>
    public ReurbRegistrationReport RegistrationReport()
    {
        var hits = CollectHits(out var overlaps);
        double nucleusArea = NucleusOutline is { } nucleus ? SquareMeters(nucleus.Area) : 0d;
        double hitArea = hits.Sum(hit => hit.HitArea);
        double covered = overlaps.Count == 0 ? 0d : SquareMeters(GeometryOps.Union(overlaps).Area);
        return new ReurbRegistrationReport(hits, nucleusArea, hitArea, covered,
            Math.Max(0d, nucleusArea - covered), Math.Max(0d, hitArea - covered));
    }

    private List<ReurbRegistrationHit> CollectHits(out List<Geometry> overlaps)
    {
        overlaps = new List<Geometry>();
        // The envelope is repaired once and shared by all parcels. Without a nucleus every parcel
        // gets zero area inside.
        var nucleus = NucleusOutline is { } outline ? GeometryOps.Valid(GeometryOps.Polygon(outline.Densify(Tolerance), null)) : null;
        var hits = new List<ReurbRegistrationHit>();
        // Parcels are taken in natural order of their registration number, and that order carries
        // through to the report.
        foreach (var registration in Registrations.OrderBy(candidate => candidate.Data.Registration, NaturalComparer.Instance))
        {
            var shape = Outline(registration);
            if (shape is null) continue;
            // The default marker is the parcel's pole. A parcel that overlaps the nucleus gets the
            // interior point of the overlap instead.
            var at = shape.Pole().Item1;
            double inside = 0d;
            if (nucleus is not null)
            {
                var polygon = GeometryOps.Valid(GeometryOps.Polygon(shape.Densify(Tolerance), null));
                if (polygon.EnvelopeInternal.Intersects(nucleus.EnvelopeInternal))
                {
                    var overlap = GeometryOps.Overlay(polygon, nucleus, SpatialFunction.Intersection);
                    if (!overlap.IsEmpty && overlap.Area > 0d)
                    {
                        inside = SquareMeters(overlap.Area);
                        var point = overlap.InteriorPoint;
                        at = new Vector3d(point.X, point.Y, 0d);
                        overlaps.Add(overlap);
                    }
                }
            }
            // Each hit records the parcel's full area and the part inside the nucleus, both in
            // square metres.
            hits.Add(new ReurbRegistrationHit(registration, SquareMeters(shape.Area), inside, at));
        }
        return hits;
    }

    /// <summary>
    /// Axes are read once from the document.
    /// </summary>
    public IReadOnlyList<ReurbAxis> Axes => axes ??= ReurbAxes.All(Document);

    public IReadOnlyList<(Vector3d A, Vector3d B)> Curbs
    {
        get
        {
            if (curbs is null)
            {
                curbs = new List<(Vector3d A, Vector3d B)>();
                // Each curb polyline becomes its consecutive point pairs. A curb with fewer than
                // two points adds nothing.
                foreach (var curb in ReurbAxes.Curbs(Document))
                    for (int k = 0; k + 1 < curb.Count; k++)
                        curbs.Add((curb[k], curb[k + 1]));
            }
            return curbs;
        }
    }

    /// <summary>Segments of the named street outlines and of the registered axes that no street outline carries.</summary>
    private List<(Vector3d From, Vector3d To, string Name, bool Axis)> StreetSegments()
    {
        // Named, non-crossing street outlines contribute closed loops of densified segments.
        // Registered axes contribute only when no such outline already carries their key.
        if (streetSegments is not null) return streetSegments;
        streetSegments = new List<(Vector3d From, Vector3d To, string Name, bool Axis)>();
        var usedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var area in Areas.Where(candidate => candidate.IsStreet && !candidate.IsCrossing && candidate.Data.Name.Trim().Length > 0))
        {
            if (!areaOutlines.TryGetValue(area.Polyline.Handle, out var outline)) continue;
            usedKeys.Add(ReurbStreets.Key(area));
            var points = outline.Densify(Tolerance);
            // The modulo closes the loop from the last point back to the first.
            for (int k = 0; k < points.Count; k++)
                streetSegments.Add((points[k], points[(k + 1) % points.Count], area.StreetName, false));
        }
        foreach (var axis in Axes.Where(candidate => candidate.Registered && candidate.Name.Length > 0 && !usedKeys.Contains(candidate.Key)))
            for (int k = 0; k + 1 < axis.Points.Count; k++)
                streetSegments.Add((axis.Points[k], axis.Points[k + 1], axis.Name, true));
        return streetSegments;
    }

    /// <summary>Segments of every lot and every area that is not a street, each with its owner.</summary>
    private List<(Vector3d From, Vector3d To, ulong Owner)> BlockerSegments()
    {
        // Owners are the polyline handles, so StreetAcross can ignore the lot whose edge casts the
        // ray. Street areas are not blockers.
        if (blockerSegments is not null) return blockerSegments;
        blockerSegments = new List<(Vector3d From, Vector3d To, ulong Owner)>();
        foreach (var (handle, outline) in lotOutlines)
        {
            var points = outline.Densify(Tolerance);
            for (int k = 0; k < points.Count; k++)
                blockerSegments.Add((points[k], points[(k + 1) % points.Count], handle));
        }
        foreach (var area in Areas.Where(candidate => !candidate.IsStreet))
        {
            if (!areaOutlines.TryGetValue(area.Polyline.Handle, out var outline)) continue;
            var points = outline.Densify(Tolerance);
            for (int k = 0; k < points.Count; k++)
                blockerSegments.Add((points[k], points[(k + 1) % points.Count], area.Polyline.Handle));
        }
        return blockerSegments;
    }

    /// <summary>Distance along the ray from <paramref name="origin"/> to the segment, or null when it misses.</summary>
    internal static double? RayIntersection(Vector3d origin, Vector3d direction, Vector3d from, Vector3d to)
    {
        var segment = to - from;
        double denominator = direction.X * segment.Y - direction.Y * segment.X;
        if (Math.Abs(denominator) < 1e-12) return null;
        var offset = from - origin;
        double distance = (offset.X * segment.Y - offset.Y * segment.X) / denominator;
        double along = (offset.X * direction.Y - offset.Y * direction.X) / denominator;
        // The negated comparisons also reject NaN results.
        if (!(distance >= 0d) || !(along >= -1e-09) || !(along <= 1.000000001)) return null;
        return distance;
    }

    /// <summary>The nearest way straight off the edge, outward, within reach and with no lot or area in between.</summary>
    private (string Name, double Distance, bool Axis)? StreetAcross(LotEdge edge, ulong owner)
    {
        var segments = StreetSegments();
        // With no street segments, or with edges shorter than 0.05 drawing units, no ray is cast.
        if (segments.Count == 0 || edge.Length < 0.05) return null;
        // Reach defaults to 30 m when the setting is not positive, converted to drawing units.
        double reach = (Settings.StreetReach > 0d ? Settings.StreetReach : 30d) / MetersPerUnit;
        var inward = LotSides.Inward(edge);
        var outward = new Vector3d(-inward.X, -inward.Y, 0d);
        var blockers = BlockerSegments();
        var hits = new List<(string Name, double Distance, bool Axis)?>();
        // Rays start 1 cm outside the edge, and that step is added back so distances are measured
        // from the edge itself.
        double step = 0.01 / MetersPerUnit;
        // Rays are cast from the middle of the edge and from points 15 % and 85 % along it.
        foreach (double t in new[] { 0.5, 0.15, 0.85 })
        {
            var origin = edge.PointAt(t) + outward * step;
            (string Name, double Distance, bool Axis)? nearest = null;
            foreach (var (from, to, name, axis) in segments)
            {
                if (RayIntersection(origin, outward, from, to) is { } distance && distance + step <= reach &&
                    (nearest is null || distance + step < nearest.Value.Distance))
                    nearest = (name, distance + step, axis);
            }
            if (nearest is { } street)
            {
                foreach (var (from, to, blocker) in blockers)
                {
                    // Any other lot or non-street area crossed before the street cancels this
                    // sample.
                    if (blocker != owner && RayIntersection(origin, outward, from, to) is { } distance && distance + step < street.Distance)
                    {
                        nearest = null;
                        break;
                    }
                }
            }
            hits.Add(nearest);
        }
        // The middle ray's hit wins. Otherwise both outer rays must reach a way with the same
        // name, and the shorter distance is used.
        if (hits[0] is { } middle) return middle;
        if (hits[1] is { } near && hits[2] is { } far && near.Name == far.Name)
            return (near.Name, Math.Min(near.Distance, far.Distance), near.Axis);
        return null;
    }

    /// <summary>Whether the edge runs along the outline at a quarter, half and three quarters of its length.</summary>
    private bool LiesAlong(LotEdge edge, LotOutline outline)
    {
        // An arc edge lies along the outline when all three sample points are within 2 cm, in
        // drawing units, of one of the densified outline's segments.
        double reach = 0.02 / MetersPerUnit;
        var points = outline.Densify(Tolerance);
        foreach (double t in new[] { 0.25, 0.5, 0.75 })
        {
            var point = edge.PointAt(t);
            bool near = false;
            for (int k = 0; k < points.Count && !near; k++)
                near = LotGeometry.DistanceToSegment(point, points[k], points[(k + 1) % points.Count]) <= reach;
            if (!near) return false;
        }
        return true;
    }
}
