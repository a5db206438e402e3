/*
 * Small helper classes whose methods are passed as predicates, key selectors and scores to LINQ
 * queries and List.Exists calls in the polyline subdivision tools. Each helper keeps what its
 * query needs in public fields that the caller fills before passing the method: a region, a
 * reference parcel, a target geometry or the planning rules. AllocationContext is the shared hub.
 * It carries the document, the rules, the candidate polygons and streets, the set of processed
 * entities and a JSON result log. Its ApplyToolAsync and SplitEntity methods edit the document
 * inside transactions and add each touched entity to that set. Several helpers reach back to it
 * through an Owner field to read the rules and the processed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using Point = NetTopologySuite.Geometries.Point;

namespace Subdivision2;

internal static partial class PolylineTools
{
    private sealed partial class CandidateScope
    {
        /// <summary>
        /// Keeps a pair only when its polyline is not the candidate parcel, compared by reference
        /// and not by shape, and is not already among the used entities of the containment test's
        /// parcel lookup.
        /// </summary>
        internal bool IsNotSourceOrPlotted((Polyline, Polygon) l)
        {
            return !ReferenceEquals(l.Item1, CandidateParcel) && !ContainmentTest.ParcelLookup.UsedEntities.Contains(l.Item1);
        }
    }

    private sealed class CandidateShape
    {
        public Polygon Reference;

        /// <summary>
        /// Pairs the polyline with the Length of its polygon's intersection with Reference. When
        /// the two polygons only share an edge, the intersection is a line and this is the shared
        /// edge length. When they overlap in area, it is the perimeter of the overlap.
        /// </summary>
        internal (Polyline, double) IntersectionArea((Polyline, Polygon) l)
        {
            return (l.Item1, l.Item2.Intersection(Reference).Length);
        }
    }

    private sealed class OverlapContext
    {
        public Polygon Region;

        internal bool ContainsInteriorPoint((Polyline, Geometry, List<Vector3d>) l)
        {
            // Growing Region by 0.001 lets an interior point lying within 0.001 of the boundary
            // still count as contained. The buffer is rebuilt on every call.
            return Region.Buffer(0.001).Contains(l.Item2.InteriorPoint);
        }
    }

    private sealed class ExcludedEntityFilter
    {
        public HashSet<Entity> ExcludedEntities;
        public Func<Entity, bool> Predicate;

        internal bool IsNotExcluded(Entity entity)
        {
            return !ExcludedEntities.Contains(entity);
        }
    }

    private sealed class PolygonContainsFilter
    {
        public Polygon Region;

        internal bool ContainsPolylineInterior(Polyline polyline)
        {
            // Rebuilds a valid polygon from the polyline's closed vertices on each call and tests
            // its interior point, which lies inside that polygon. Unlike IsInRegionAndUnique,
            // Region is not buffered here.
            return Region.Contains(BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline)).InteriorPoint);
        }
    }

    private sealed class PlanningArgs
    {
        public Polygon Region;
        public List<Geometry> ExistingGeometries;
        public HashSet<Entity> ExcludedEntities;

        /// <summary>
        /// Accepts a polyline when its rebuilt polygon's interior point lies inside Region grown by
        /// 0.001 and inside none of ExistingGeometries, so an outline over an existing one is
        /// rejected. The point is stored in a PointContainmentTest so that its ContainsPoint can
        /// serve as the Exists predicate.
        /// </summary>
        internal bool IsInRegionAndUnique(Polyline polyline)
        {
            PointContainmentTest test = new PointContainmentTest();
            test.Point = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline)).InteriorPoint;
            return Region.Buffer(0.001).Contains(test.Point) && !ExistingGeometries.Exists(test.ContainsPoint);
        }

        internal bool IsNotExcluded(Entity entity)
        {
            return !ExcludedEntities.Contains(entity);
        }
    }

    private sealed class PointContainmentTest
    {
        public Point Point;

        internal bool ContainsPoint(Geometry geometry)
        {
            return geometry.Contains(Point);
        }
    }

    /// <summary>
    /// The document to edit and the tool context whose UndoName labels each transaction. It also
    /// holds the rules, the candidate polygons, the named streets and ProcessedEntities, which
    /// later filters consult to skip handled entities. The four Func fields hold caller-supplied
    /// selection and rejection predicates and scores.
    /// </summary>
    private sealed class AllocationContext
    {
        public Polygon Outline;
        public ToolContext Tool2;
        public Func<string, ToolDefinition> ToolLookup;
        public string Label;
        public Document Document;
        public HashSet<Entity> ProcessedEntities;
        public JsonArray ResultLog;
        public PlanningParameters Rules;
        public List<Polygon> Polygons;
        public List<(string, Entity, Geometry)> Streets;
        public Func<(Entity, Polygon), bool> SelectFilter;
        public Func<(Entity, Polygon), double> SelectScore;
        public Func<(Entity, Polygon), bool> RejectFilter;
        public Func<(Entity, Polygon), double> RejectScore;

        internal bool ContainsInterior((Entity, Polygon) q)
        {
            return Outline.Contains(q.Item2.InteriorPoint);
        }

        /// <summary>
        /// Runs the tool named by StringTable.eh() through ApplyStyleAsync. The arguments carry
        /// this context's Label and a one-element array that pairs the entity's handle, as an
        /// invariant string, with the given label. Only after that call completes does the method
        /// erase the entity, mark it processed and log the label with the entity's measure,
        /// formatted by FormatNumber with 2.
        /// </summary>
        internal async Task ApplyToolAsync(Entity entity, string label)
        {
            string toolName = StringTable.eh();
            JsonObject args = new JsonObject { [StringTable.GetString1031()] = Label };
            args[StringTable.akm()] = new JsonArray(new JsonObject
            {
                [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(entity.Handle),
                [StringTable.Un()] = label,
            });
            // ConfigureAwait(true) resumes on the captured context, so the transaction below
            // starts on the same context the call began on.
            await ApplyStyleAsync(Tool2, ToolLookup, toolName, args).ConfigureAwait(true);
            using (Transaction transaction = Document.StartTransaction(Tool2.UndoName))
            {
                transaction.Erase(entity, null);
                transaction.Commit();
                // Added after Commit, so an entity is marked processed only once its erase has
                // been committed; if Commit throws, the set is left unchanged.
                ProcessedEntities.Add(entity);
                ResultLog.Add(new JsonObject
                {
                    [StringTable.ln()] = label,
                    [StringTable.GetString32()] = BlockSubdivisionTool.FormatNumber(BlockSubdivisionTool.GetEntityMeasure(entity), 2),
                });
            }
        }

        /// <summary>
        /// Asks Subdivision.CutByArea for a two-part cut of region by area and replaces entity with
        /// both parts as closed polylines. It returns the polyline built from the first part, or
        /// null when no acceptable cut exists, in which case the document is left untouched.
        /// </summary>
        internal Entity? SplitEntity(Entity entity, Polygon region, double area, Geometry reference)
        {
            EntityArcPair pair = default;
            pair.Entity = entity;
            Vector3d direction = Subdivision.MainDirection(region);
            // Raises the requested area to at least twice FrontMin times the region's span across
            // the main direction. For example, FrontMin 10 and a span of 30 give a floor of 600,
            // so a request of 450 becomes 600.
            area = Math.Max(area, 2d * Rules.FrontMin * Subdivision.Span(region, Subdivision.Perp(direction)));
            // Keeps the main direction when the reference centroid projects no further along it
            // than the region centroid, and reverses it otherwise. For example, projections of 5
            // against 8 keep it, while 9 against 8 reverse it.
            Vector3d cutDirection = Subdivision.Dot(new Vector3d(reference.Centroid.X, reference.Centroid.Y, 0d), direction)
                <= Subdivision.Dot(new Vector3d(region.Centroid.X, region.Centroid.Y, 0d), direction) ? direction : direction * -1d;
            // Fails when CutByArea yields null, when either part is not exactly one region without
            // holes, or when the second part is under twice AreaMin. With AreaMin 200, a second
            // part of 350 is rejected.
            if (Subdivision.CutByArea(region, cutDirection, area) is not { } cut
                || GeometryOps.Regions(cut.Item1) is not [{ Holes.Count: 0 } first]
                || GeometryOps.Regions(cut.Item2) is not [{ Holes.Count: 0 } second]
                || second.Area < 2d * Rules.AreaMin)
            {
                return null;
            }

            // Corner arcs are read from the original polyline before it is erased, so
            // BuildClosedPolyline can reuse them through the shared ref pair. Other entity types
            // get an empty arc list.
            pair.Arcs = pair.Entity is Polyline polyline ? Subdivision.Arcs(polyline.Vertices) : new List<CornerArc>();
            using Transaction transaction = Document.StartTransaction(Tool2.UndoName);
            transaction.Erase(pair.Entity, null);
            // The second part is added first, and the first part is kept to be returned as the
            // remainder. Both are built from the same pair, which holds the original entity and
            // its arcs.
            transaction.Add(BuildClosedPolyline(second.Shell.ToList(), ref pair), null);
            Polyline remainder = BuildClosedPolyline(first.Shell.ToList(), ref pair);
            transaction.Add(remainder, null);
            transaction.Commit();
            ProcessedEntities.Add(pair.Entity);
            return remainder;
        }

        /// <summary>
        /// Keeps regions of at least 0.7 times MedianArea(list) that lie farther than Rules.Depth
        /// from the outline's edge. If MedianArea gives 500, areas of 350 or more pass.
        /// </summary>
        internal List<(Entity, Polygon)> FilterSmallRegions(List<(Entity, Polygon)> list)
        {
            AreaAndInsetFilter filter = new AreaAndInsetFilter();
            filter.Owner = this;
            filter.MinArea = MedianArea(list);
            List<(Entity, Polygon)> large = list.Where(filter.IsLargeAndInset).ToList();
            // With three or fewer survivors, including an empty list, the filter is dropped and
            // the input is returned unchanged.
            if (large.Count < 4)
            {
                return list;
            }
            return large;
        }

        /// <summary>
        /// IsNotProcessed, IsNotYetProcessed, IsPending, IsRemaining and IsUnclaimed all test that
        /// the entity is absent from ProcessedEntities. Their answers change as ApplyToolAsync and
        /// SplitEntity add entities.
        /// </summary>
        internal bool IsNotProcessed((Entity, Polygon) q)
        {
            return !ProcessedEntities.Contains(q.Item1);
        }

        /// <summary>
        /// Scans the current space in order and returns the first entity with this handle, or null
        /// when none matches.
        /// </summary>
        internal Entity? FindEntityByHandle(ulong handle)
        {
            HandleMatcher matcher = new HandleMatcher();
            matcher.Handle = handle;
            return Document.CurrentSpace.Entities.FirstOrDefault(matcher.HasHandle);
        }

        internal bool IsNotYetProcessed((Entity, Polygon) q)
        {
            return !ProcessedEntities.Contains(q.Item1);
        }

        internal bool IsPending((Entity, Polygon) q)
        {
            return !ProcessedEntities.Contains(q.Item1);
        }

        /// <summary>
        /// Gives the smallest distance from q's polygon to any entry of Polygons; Enumerable.Min
        /// throws when Polygons is empty.
        /// </summary>
        internal double MinDistanceToPolygons((Entity, Polygon) q)
        {
            PolygonDistanceSelector selector = new PolygonDistanceSelector();
            selector.Reference = q;
            return Polygons.Min(selector.DistanceToReferenceArea);
        }

        internal bool IsRemaining((Entity, Polygon) q)
        {
            return !ProcessedEntities.Contains(q.Item1);
        }

        internal bool IsUnclaimed((Entity, Polygon) q)
        {
            return !ProcessedEntities.Contains(q.Item1);
        }

        internal double DistanceToOutlineCentroid((Entity, Polygon) q)
        {
            // Is zero when the outline's centroid lies in or on q's polygon.
            return q.Item2.Distance(Outline.Centroid);
        }
    }

    private sealed class ReferenceDistanceSelector
    {
        public (Entity, Polygon) Reference;

        internal double DistanceToReference((Entity, Polygon) t)
        {
            return t.Item2.Distance(Reference.Item2);
        }
    }

    private sealed class AnchorDistanceSelector
    {
        public (Entity, Polygon) Anchor;

        internal double DistanceToAnchor((Entity, Polygon) t)
        {
            return t.Item2.Distance(Anchor.Item2);
        }
    }

    private sealed class TargetDistanceSelector
    {
        public Geometry Target;

        internal double DistanceToTarget((Entity, Polygon) q)
        {
            return q.Item2.Distance(Target);
        }
    }

    private sealed class AreaCalculator
    {
        public Geometry Street;
        public AllocationContext Owner;

        /// <summary>
        /// A candidate qualifies only while unprocessed, and then if it is closer than Rules.Depth
        /// to Street or closer than StreetWidth to any street whose name equals StringTable.aMF().
        /// </summary>
        internal bool IsFrontageCandidate((Entity, Polygon) q)
        {
            NamedStreetMatch match = new NamedStreetMatch();
            match.Parent = this;
            match.Candidate = q;
            return !Owner.ProcessedEntities.Contains(match.Candidate.Item1)
                && (match.Candidate.Item2.Distance(Street) < Owner.Rules.Depth || Owner.Streets.Any(match.IsNearNamedStreet));
        }
    }

    private sealed class NamedStreetMatch
    {
        public (Entity, Polygon) Candidate;
        public AreaCalculator Parent;

        internal bool IsNearNamedStreet((string, Entity, Geometry) z)
        {
            return z.Item1 == StringTable.aMF() && Candidate.Item2.Distance(z.Item3) < Parent.Owner.Rules.StreetWidth;
        }
    }

    private sealed class AreaAndInsetFilter
    {
        public double MinArea;
        public AllocationContext Owner;

        internal bool IsLargeAndInset((Entity, Polygon) q)
        {
            // Measures to Outline.Boundary rather than Outline, so a region inside the outline is
            // measured against its gap to the edge instead of giving zero.
            return q.Item2.Area >= 0.7 * MinArea && q.Item2.Distance(Owner.Outline.Boundary) > Owner.Rules.Depth;
        }
    }

    private sealed class AxisProjector
    {
        public Vector3d Origin;
        public Vector3d Direction;
        public Vector3d Axis;
        public (Entity, Polygon) Reference;
        public AllocationContext Owner;

        /// <summary>
        /// Both projections take the polygon centroid relative to Origin and dot it with Direction
        /// or Axis respectively, giving coordinates in a local frame.
        /// </summary>
        internal double ProjectOntoDirection(Polygon polygon)
        {
            return Subdivision.Dot(new Vector3d(polygon.Centroid.X, polygon.Centroid.Y, 0d) - Origin, Direction);
        }

        internal double ProjectOntoAxis(Polygon polygon)
        {
            return Subdivision.Dot(new Vector3d(polygon.Centroid.X, polygon.Centroid.Y, 0d) - Origin, Axis);
        }

        internal double AbsDirectionalOffset((Entity, Polygon) q)
        {
            return Math.Abs(ProjectOntoDirection(q.Item2));
        }

        internal bool IsAlignedWithReference((Entity, Polygon) q)
        {
            // Treats q as aligned when its projection along Direction and that of Reference differ
            // by less than Rules.Depth. For example, 12 and 20 with Depth 10 align.
            return Math.Abs(ProjectOntoDirection(q.Item2) - ProjectOntoDirection(Reference.Item2)) < Owner.Rules.Depth;
        }

        internal double AbsAxisOffset((Entity, Polygon) q)
        {
            return Math.Abs(ProjectOntoAxis(q.Item2));
        }
    }

    private sealed class AreaDistanceFilter
    {
        public Geometry Other;
        public double MinArea;
        public AllocationContext Owner;

        internal double DistanceToOther((Entity, Polygon) q)
        {
            return q.Item2.Distance(Other);
        }

        internal bool HasMinArea((Entity, Polygon) q)
        {
            return q.Item2.Area >= MinArea;
        }

        internal double DistanceToOtherSelector((Entity, Polygon) q)
        {
            return q.Item2.Distance(Other);
        }
    }

    private sealed class HandleMatcher
    {
        public ulong Handle;

        internal bool HasHandle(Entity entity)
        {
            return entity.Handle == Handle;
        }
    }

    private sealed class PolygonDistanceSelector
    {
        public (Entity, Polygon) Reference;

        internal double DistanceToReferenceArea(Polygon polygon)
        {
            return polygon.Distance(Reference.Item2);
        }
    }

    private sealed class GridCell
    {
        public double MinArea;
        public (Entity, Polygon) Reference;
        public AreaDistanceFilter Owner;

        internal bool IsUnprocessedAndLarge((Entity, Polygon) q)
        {
            // Requires an area strictly above 1.3 times MinArea. Owner.Owner reaches the
            // AllocationContext through the AreaDistanceFilter.
            return !Owner.Owner.ProcessedEntities.Contains(q.Item1) && q.Item2.Area > MinArea * 1.3;
        }

        internal double StreetWidthsAway((Entity, Polygon) q)
        {
            // Counts the distance in street widths, with the width clamped to at least 1 so that a
            // zero width cannot divide by zero. A distance of 25 with StreetWidth 10 gives 2.5,
            // which Math.Round rounds to even, giving 2.
            return Math.Round(q.Item2.Distance(Reference.Item2) / Math.Max(1d, Owner.Owner.Rules.StreetWidth));
        }
    }

    private sealed class ClusterSplitter
    {
        public Geometry Target;
        public List<(Entity, Polygon)> Candidates;
        public AllocationContext Owner;
        public Func<(Entity, Polygon), double> NearestDistance;
        public Func<(Entity, Polygon), bool> UnclaimedFilter;
        public Func<(Entity, Polygon), double> RemainingDistance;
        public Predicate<(Entity, Polygon)> ClaimedPredicate;
        public Func<(Entity, Polygon), bool> ClaimedFilter;
        public Func<(Entity, Polygon), double> ScoreDistance;

        internal double TargetDistance((Entity, Polygon) q)
        {
            return q.Item2.Distance(Target);
        }

        internal double TargetDistanceSecondary((Entity, Polygon) q)
        {
            return q.Item2.Distance(Target);
        }

        internal bool IsNotCandidate((Entity, Polygon) q)
        {
            // Contains compares tuples item by item with their default equality, so q matches only
            // when both its entity and its polygon equal those of a listed pair.
            return !Candidates.Contains(q);
        }

        internal double MinDistanceToCandidates((Entity, Polygon) q)
        {
            ReferenceDistanceSelector selector = new ReferenceDistanceSelector();
            selector.Reference = q;
            // Gives the distance to the nearest member of Candidates; Min throws when Candidates
            // is empty.
            return Candidates.Min(selector.DistanceToReference);
        }

        internal bool IsNotCandidateAgain((Entity, Polygon) q)
        {
            return !Candidates.Contains(q);
        }

        internal double TargetDistanceTertiary((Entity, Polygon) q)
        {
            return q.Item2.Distance(Target);
        }

        internal bool IsNotCandidateOnce((Entity, Polygon) q)
        {
            return !Candidates.Contains(q);
        }

        internal double MinDistanceToCandidatesAgain((Entity, Polygon) q)
        {
            AnchorDistanceSelector selector = new AnchorDistanceSelector();
            selector.Anchor = q;
            return Candidates.Min(selector.DistanceToAnchor);
        }
    }

    private sealed partial class ClusterItemContext
    {
        public Polygon Boundary;
        public ClusterSplitter Owner;

        internal bool IsCloseUnclaimedFrontage((Entity, Polygon) q)
        {
            // Accepts a pair that is not already a candidate and lies closer to Boundary than
            // three street widths. With StreetWidth 8, distances below 24 pass.
            return !Owner.Candidates.Contains(q) && q.Item2.Distance(Boundary) < 3d * Owner.Owner.Rules.StreetWidth;
        }
    }
}
