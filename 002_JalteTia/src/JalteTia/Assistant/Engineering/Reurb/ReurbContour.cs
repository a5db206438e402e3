using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb
{
    /// <summary>
    /// C) Confrontantes por contorno do núcleo. The gap is one edge or a run of consecutive
    /// edges, so a neighbour gets one block covering the whole shared span, with its real
    /// total extent, instead of the same segment filed once per unit.
    /// Deterministic: the contour, block geometry and existing descriptions are identical
    /// across operations, so a rerun suggests only what genuinely remains.
    /// </summary>
    public static class ReurbContour
    {
        /// <summary>
        /// Source tag written on confrontants suggested while completing the contour.
        /// </summary>
        public const string Source = "completar o contorno";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>Sides with no confrontant, in contour order.</summary>
        public static List<int> Free(ReurbContext c, ReurbNucleus nucleus = null)
            => ReurbConfrontantBook.PerimeterOf(c, nucleus).Where(ReurbMissing.IsMissing)
                .Select(x => x.Index).ToList();

        /// <summary>Length of a set of contour sides, in meters. A run's extent is the sum of
        /// its members — the point of this is that it is the block's whole span.</summary>
        public static double Meters(ReurbContext c, IEnumerable<int> sides)
        {
            // A nucleus with no outline has no edges, so every side index is skipped and the
            // length is zero.
            var edges = c.NucleusOutline?.Edges() ?? Array.Empty<LotEdge>();
            // Indices outside the edge list are ignored rather than thrown on; edge lengths are in
            // drawing units and converted per side.
            return sides.Where(i => i >= 0 && i < edges.Count)
                        .Sum(i => c.Meters(edges[i].Length));
        }

        /// <summary>The consecutive run from <paramref name="first"/> to <paramref name="last"/>
        /// going up the sides. Length-one runs (first == last) are one side.</summary>
        public static List<int> Range(int count, int first, int last)
        {
            var sides = new List<int>();
            if (count <= 0) return sides;
            // Normalises negative or oversized indices into 0..count-1, so first = -1 with count =
            // 5 becomes 4.
            first = ((first % count) + count) % count;
            last = ((last % count) + count) % count;
            for (var i = first; ; i = (i + 1) % count)
            {
                sides.Add(i);
                // The count cap stops the loop after one full turn; a run whose last precedes
                // first wraps, e.g. count 5, first 3, last 1 gives 3, 4, 0, 1.
                if (i == last || sides.Count >= count) break;
            }
            return sides;
        }

        /// <summary>Human span for a run of cyclic-indexed edge positions.</summary>
        public static string Span(IReadOnlyList<int> sides, int count)
        {
            if (sides.Count == 0 || count <= 0) return string.Empty;
            // The end label is the far vertex of the last side, one past it and wrapped; sides 3,
            // 4 of a five-sided contour read "lados 4–5" and side 4 alone reads "lados 5–1".
            return "lados " + (sides[0] + 1).ToString(Invariant) + "–"
                 + (((sides[sides.Count - 1] + 1) % count) + 1).ToString(Invariant);
        }

        /// <summary>
        /// A confrontant standing for the remaining land of a registration.
        /// <paramref name="registration"/> and <paramref name="office"/> are taken trimmed.
        /// </summary>
        public static ReurbConfrontant Remaining(string registration, string office = "")
            => new()
            {
                Kind = ReurbConfrontant.KindRemaining,
                Name = ReurbConfrontantSuggest.Remaining,
                Registration = registration.Trim(),
                Office = office.Trim(),
                Source = ReurbConfrontantSuggest.RemainingSource,
                Notice = new ReurbNotice { Status = ReurbNotice.Pending },
            };

        /// <summary>
        /// The nucleus's own registrations first, then those of the context's registrations.
        /// Trimmed, non-empty, folded, distinct, in order.
        /// </summary>
        public static List<string> Registrations(ReurbContext c, ReurbNucleus nucleus = null)
        {
            // An explicit nucleus overrides the context's own.
            var n = nucleus ?? c.Nucleus;
            return (n?.Registrations ?? new List<string>())
                .Concat(c.Registrations.Select(r => r.Data.Registration))
                .Select(s => s.Trim()).Where(s => s.Length > 0).Select(ReurbLists.Fold)
                .GroupBy(s => s).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Returns the existing entry whose classification matches, or adds a copy of the
        /// wanted one. A copy whose id is already taken gets a fresh id.
        /// </summary>
        public static ReurbConfrontant Ensure(ReurbNucleus n, ReurbConfrontant wanted)
        {
            var existing = n.Book.FirstOrDefault(e =>
                e.Kind == wanted.Kind
                && ReurbLists.Fold(e.Name) == ReurbLists.Fold(wanted.Name)
                && ReurbLists.Fold(e.Registration) == ReurbLists.Fold(wanted.Registration)
                && ReurbLists.Fold(e.Agency) == ReurbLists.Fold(wanted.Agency)
                && ReurbLists.Fold(e.WaterName) == ReurbLists.Fold(wanted.WaterName));
            if (existing is not null) return existing;
            var entry = wanted.Clone();
            // Clone keeps the id, so a copy of an entry already in the book would otherwise share
            // its id.
            if (n.Book.Any(e => e.Id == entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            n.Book.Add(entry);
            return entry;
        }

        /// <summary>
        /// Files one confrontant against a set of contour sides, linking each distinct side
        /// plainly once. Returns the number of sides linked.
        /// </summary>
        public static int Apply(ReurbNucleus n, IEnumerable<int> sides, ReurbConfrontant confrontant)
        {
            // Duplicate side indices are collapsed so each side is linked once and the returned
            // count matches.
            var a = sides.Distinct().ToList();
            // An empty set returns early, so no confrontant entry is added to the book.
            if (a.Count == 0) return 0;
            var entry = Ensure(n, confrontant);
            ReurbConfrontantBook.LinkPerimeter(n, a,
                new ReurbSideLink { Mode = ReurbCopy.Mode.Confrontante, Id = entry.Id });
            return a.Count;
        }

        /// <summary>
        /// Applies the confirmed blocks — every run left with a suggestion. One entry and
        /// one link set per block, not per segment.
        /// </summary>
        public static int Confirm(ReurbNucleus n, IEnumerable<ReurbStretch> stretches)
            => stretches.Where(r => r.Suggestion is not null)
                        .Sum(r => Apply(n, r.Sides, r.Suggestion!));

        /// <summary>
        /// The free boundary as self-contained blocks, ordered by their first side.
        /// Inspection only — where <see cref="Free"/> counts sides, this counts what a
        /// decision is asked about. A side's run identity is its suggestion.
        /// </summary>
        public static List<ReurbStretch> Stretches(ReurbContext c, ReurbNucleus nucleus = null)
        {
            var sides = ReurbConfrontantBook.PerimeterOf(c, nucleus);
            var count = sides.Count;
            if (count == 0) return new List<ReurbStretch>();

            // keyed by the suggestion's content: an identical suggestion is the same run,
            // and a different one breaks it; sides with no suggestion share a key of their own.
            var locator = new EdgeNeighbourLocator(c);
            // Entries stay null for sides that already have a confrontant; a null key marks them
            // as outside every run.
            var suggestion = new ReurbConfrontant[count];
            var key = new string[count];
            for (var i = 0; i < count; i++)
                if (ReurbMissing.IsMissing(sides[i]))
                {
                    suggestion[i] = locator.FindNeighbour(sides[i].Edge);
                    // Unsuggested free sides get one shared placeholder key, so a stretch of them
                    // groups into a single block with no suggestion.
                    key[i] = suggestion[i] is null ? Localization.StringTable.GetString310() : string.Join('|',
                        suggestion[i]!.Kind, ReurbLists.Fold(suggestion[i]!.Name),
                        ReurbLists.Fold(suggestion[i]!.Registration),
                        ReurbLists.Fold(suggestion[i]!.Agency),
                        ReurbLists.Fold(suggestion[i]!.WaterName));
                }

            // start from a boundary, never from a run: walking from a run's first side and
            // following its key back would undercount one that wraps past the final side.
            var start = Enumerable.Range(0, count).FirstOrDefault(i =>
                key[i] is not null && key[(i - 1 + count) % count] != key[i], -1);
            // No boundary means every side has the same key: one run covering the whole contour
            // starting at 0, or nothing free at all.
            if (start < 0) start = key[0] is null ? -1 : 0;
            var blocks = new List<ReurbStretch>();
            if (start < 0) return blocks;

            // done counts visited sides, so the walk makes exactly one turn even when the last run
            // wraps back to start.
            var done = 0;
            var i2 = start;
            while (done < count)
            {
                // Sides that already have a confrontant are stepped over without opening a block.
                if (key[i2] is null) { i2 = (i2 + 1) % count; done++; continue; }
                var run = new List<int> { i2 };
                var j = (i2 + 1) % count;
                done++;
                // A run stops on the first differing key, including a null one, so a run never
                // bridges a side already described.
                while (done < count && key[j] == key[i2])
                {
                    run.Add(j);
                    j = (j + 1) % count;
                    done++;
                }
                blocks.Add(new ReurbStretch(run, Meters(c, run), suggestion[i2], Span(run, count)));
                i2 = j;
            }
            // Walking began at a boundary, not at side 0; re-sorting restores contour order, and a
            // wrapped run sorts by its first side.
            return blocks.OrderBy(b => b.Sides[0]).ToList();
        }

        /// <summary>
        /// Gaps along lot edges of the given quadra that have no confrontant.
        /// Inspection only — nothing is asked.
        /// </summary>
        public static List<ReurbQuadraGap> QuadraGaps(ReurbContext c, string quadra)
            => c.Ordered().Where(l => ReurbQuadras.Same(l.Quadra, quadra))
                .SelectMany(l => ReurbConfrontantBook.SidesOf(c, l)
                    .Where(x => ReurbMissing.IsMissing(c, x))
                    .Select(x => new ReurbQuadraGap(l, x.Index, c.Meters(x.Edge.Length))))
                .ToList();

        /// <summary>
        /// Looks outside a contour edge for what lies along it: road or water lines first,
        /// then closed parcels drawn outside the REURB data, then registration outlines.
        /// </summary>
        private sealed class EdgeNeighbourLocator
        {
            private readonly ReurbContext context;
            private readonly double reach;
            private readonly double probe;
            private readonly List<(Entity Entity, List<Vector3d> Points, bool Road)> lines = new();
            private readonly List<(Polyline Polyline, LotOutline Outline, List<Vector3d> Ring)> parcels = new();
            private readonly List<(ReurbRegistration Registration, List<Vector3d> Ring)> registrations = new();

            public EdgeNeighbourLocator(ReurbContext c)
            {
                context = c;
                // 1.5 m tolerance from the edge midpoint to a road or water line, expressed in
                // drawing units.
                reach = 1.5 / c.MetersPerUnit;
                // 1 m step off the edge used to test which side of it a parcel or registration
                // lies on.
                probe = 1d / c.MetersPerUnit;
                var document = c.Document;
                // Entities belonging to the REURB data itself are collected so a nucleus is never
                // suggested as its own neighbour.
                var own = new HashSet<ulong>(c.Lots.Select(l => l.Polyline.Handle)
                    .Concat(c.Areas.Select(a => a.Polyline.Handle))
                    .Concat(c.Registrations.Select(r => r.Polyline.Handle)));
                if (c.NucleusPolyline is { } nucleusPolyline) own.Add(nucleusPolyline.Handle);

                foreach (var entity in document.ModelSpace.Entities)
                {
                    // Hidden, frozen and prefix-excluded layers are skipped.
                    if (!entity.Layer.IsOn || entity.Layer.IsFrozen || own.Contains(entity.Handle)
                        || entity.Layer.Name.StartsWith(Localization.StringTable.ExcludedLayerPrefix(),
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    var road = ReurbConfrontantSuggest.IsRoadLayer(entity.Layer.Name);
                    // Road takes precedence when a layer name matches both tests.
                    var water = !road && ReurbConfrontantSuggest.IsWaterLayer(entity.Layer.Name);
                    if (road || water)
                    {
                        if (entity is Line line)
                            lines.Add((entity, new List<Vector3d> { line.Start, line.End }, road));
                        else if (entity is Polyline open && open.Vertices.Count >= 2)
                        {
                            var points = open.Vertices.Select(v => v.Location).ToList();
                            // A closed line is given its closing segment so distance checks cover
                            // all sides.
                            if (open.IsClosed) points.Add(points[0]);
                            lines.Add((entity, points, road));
                        }
                    }
                    else if (entity is Polyline closed && closed.IsClosed
                             && closed.GetAppData(Localization.StringTable.OwnedAppDataKey()) == null
                             && LotRecord.Of(closed) == null)
                    {
                        // Parcels carrying REURB app data or a lot record are left out, so only
                        // foreign closed outlines become parcel neighbours.
                        var outline = LotOutline.FromPolyline(closed, 0.01);
                        if (outline != null)
                            parcels.Add((closed, outline.Clockwise(), outline.Densify(0.01)));
                    }
                }

                foreach (var registration in c.Registrations)
                {
                    var outline = c.Outline(registration);
                    if (outline != null) registrations.Add((registration, outline.Densify(0.01)));
                }
            }

            public ReurbConfrontant FindNeighbour(LotEdge edge)
            {
                // Inward is negated so the probe point lands outside the contour.
                var outward = -LotSides.Inward(edge);
                var mid = edge.Mid;
                var outside = mid + outward * probe;

                // Lines are tried first, so a road or watercourse wins over any parcel or
                // registration along the same edge.
                foreach (var (entity, points, _) in lines)
                    for (var i = 0; i + 1 < points.Count; i++)
                        if (LotGeometry.DistanceToSegment(mid, points[i], points[i + 1]) <= reach)
                            return WithNotice(ReurbConfrontantSuggest.FromEntity(context.Document, entity));

                foreach (var (polyline, outline, ring) in parcels)
                {
                    // A parcel counts if it shares part of the edge or contains the outside probe
                    // point.
                    if (!outline.Edges().Any(e => LotSides.Overlap(edge, e) > 0d)
                        && !LotGeometry.Contains(ring, outside))
                        continue;
                    // A parcel that also covers the inside probe point encloses the edge instead
                    // of bordering it, so it is passed over.
                    if (LotGeometry.Contains(ring, mid - outward * probe)) continue;
                    var suggestion = ReurbConfrontantSuggest.FromEntity(context.Document, polyline);
                    // A parcel with neither name nor registration gives nothing usable, and the
                    // search moves on.
                    if (suggestion != null
                        && (suggestion.Name.Trim().Length > 0 || suggestion.Registration.Trim().Length > 0))
                        return WithNotice(suggestion);
                }

                foreach (var (registration, ring) in registrations)
                    if (LotGeometry.Contains(ring, outside))
                        return Remaining(registration.Data.Registration, registration.Data.Office);

                return null;
            }

            private static ReurbConfrontant WithNotice(ReurbConfrontant confrontant)
            {
                // An existing notice is kept; only a missing one is set to awaited, and the object
                // passed in is changed directly.
                if (confrontant != null && confrontant.Notice == null)
                    confrontant.Notice = new ReurbNotice { Status = ReurbNotice.Pending };
                return confrontant;
            }
        }
    }
}
