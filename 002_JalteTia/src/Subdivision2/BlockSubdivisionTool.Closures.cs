/*
 * Helper classes that carry captured state for predicates and projections over lot polygons, block
 * inserts, dimensions, attributes and measured text, with methods shaped to be passed as
 * delegates, as several are within this file. Callers set the public fields first and then hand a
 * method to a query. Some classes lean on one another: LotBuilder.IsValidLot creates a
 * LotHoleFilter that points back at the builder, EntityMeasureProjector creates an
 * AttributeMeasureProjector, and LineMatchFilter reads the tolerance through NearestCentreFilter
 * from an EntityMeasureProjector. Containment tests mostly use NetTopologySuite polygons, while
 * measured text bounds arrive as vertex lists from AreaLabelTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Dimension = JalteTia.Core.Entities.Dimension;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    private sealed partial class DrawingOptions
    {
        internal double MeasureWidth(string text)
        {
            // Measures with the session's text measurer at TextHeight; a null Style or a width
            // factor of zero or less falls back to 1, so 0.8 is used as is and 0 becomes 1.
            return Session.TextMeasurer.MeasureWidth(text, Style, TextHeight, Style?.WidthFactor > 0 ? Style.WidthFactor : 1);
        }

        internal double MeasureWidth(string[] row)
        {
            // Only the sixth cell of the row is measured, so the row must hold at least six
            // entries or indexing throws.
            return Session.TextMeasurer.MeasureWidth(row[5], Style, TextHeight, Style?.WidthFactor > 0 ? Style.WidthFactor : 1);
        }
    }

    private sealed class FrontageFilter
    {
        public bool RequireOmitted;
        public Func<((string, bool, LotRecord), Polyline, List<Vector3d>), bool> LotPredicate;

        internal bool Accepts(((string, bool, LotRecord), Polyline, List<Vector3d>) r)
        {
            // With RequireOmitted false every record passes; otherwise a record passes when its
            // flag is false or its LotRecord lists at least one omitted entry. A null LotRecord
            // makes the lifted comparison false, so a flagged record without one is rejected.
            return !RequireOmitted || !r.Item1.Item2 || r.Item1.Item3?.Omitted.Count > 0;
        }
    }

    private sealed class InsertBlockFilter
    {
        public Polygon Outline;
        public Insert Insert;

        internal bool IsInsideOutline(Insert insert)
        {
            // The block name is compared ignoring case. Under NetTopologySuite's Contains, an
            // insertion point lying exactly on the outline's edge is not inside.
            return string.Equals(insert.Block?.Name, StringTable.LU(), StringComparison.OrdinalIgnoreCase)
                && Outline.Contains(GeometryOps.Point(insert.InsertPoint));
        }

        /// <summary>
        /// Returns the trimmed value of the first attribute whose tag matches, or null when Insert
        /// is null, nothing matches, or that attribute is hidden or blank. A later visible
        /// attribute with the same tag is never reached.
        /// </summary>
        internal string ReadAttributeText(string tag)
        {
            var filter = new AttributeTagFilter { TagName = tag };
            var attribute = Insert?.Attributes.FirstOrDefault(filter.MatchesTag);
            if (attribute == null || attribute.IsHidden || string.IsNullOrWhiteSpace(attribute.Value))
                return null;
            return attribute.Value.Trim();
        }
    }

    private sealed class AttributeTagFilter
    {
        public string TagName;

        internal bool MatchesTag(AttributeReference attribute)
        {
            return string.Equals(attribute.Tag, TagName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class InsertNearPolygonFilter
    {
        public Polygon Outline;

        internal bool IsInsideOutline(Insert insert)
        {
            return string.Equals(insert.Block?.Name, StringTable.LU(), StringComparison.OrdinalIgnoreCase)
                && Outline.Contains(GeometryOps.Point(insert.InsertPoint));
        }

        internal bool IsNearFrontage((Polyline, LotRecord) x)
        {
            var quadra = x.Item2.Quadra;
            // Lots with no quadra value are dropped. A front point inside the outline has distance
            // 0 and passes, as does one within 0.05 units outside it.
            return !string.IsNullOrEmpty(quadra) && Outline.Distance(GeometryOps.Point(x.Item2.Front)) < 0.05;
        }
    }

    private sealed class PolylineInsideFilter
    {
        public Polygon Boundary;
        public JsonArray JsonEntries;
        public BlockDefinition Block;
        public Func<Insert, bool> InsertMatchesBlock;

        internal bool IsInsideBoundary((Polyline, List<Vector3d>, Polygon) l)
        {
            // A null Boundary accepts everything. InteriorPoint always lies inside the lot
            // polygon, so a concave lot is judged by a point within it rather than by a centroid
            // that may fall outside.
            return Boundary == null || Boundary.Contains(l.Item3.InteriorPoint);
        }

        internal bool IsInsideBoundary((Polyline, Polygon) q)
        {
            return Boundary == null || Boundary.Contains(q.Item2.InteriorPoint);
        }

        /// <summary>
        /// Appends one JSON object to JsonEntries, which must already be set, holding kind, entity
        /// list, status and note under keys from StringTable, plus a centroid when vertices can be
        /// found.
        /// </summary>
        internal void AddLotJson(string kind, IEnumerable<Entity> entities, string status, string note)
        {
            // Materialised once so the entities are enumerated a single time for both the array
            // and the vertex search.
            var list = entities.ToList();
            var entry = new JsonObject
            {
                [StringTable.ln()] = kind,
                [StringTable.GetString244()] = BlockSubdivisionTool.ToJsonArray(list),
                [StringTable.GetString181()] = status,
                [StringTable.mU()] = note,
            };
            // OfType drops entities whose vertices resolve to null. Only the first non-null list
            // is used, so if it has two points no centroid is written, even when a later entity
            // has three.
            var vertices = list.Select(DelegateCache.Instance.GetVertices).OfType<List<Vector3d>>().FirstOrDefault();
            if (vertices != null && vertices.Count >= 3)
                entry[StringTable.EI()] = JsonExtensions.ToJsonArray(PolygonMath.Centroid(vertices));
            JsonEntries.Add(entry);
        }

        internal bool IsBlockInstance(Insert insert)
        {
            // Identity comparison: an insert of a different definition with the same name does not
            // match.
            return ReferenceEquals(insert.Block, Block);
        }
    }

    private sealed class ParcelEntry
    {
        public Polygon Polygon;

        internal bool ContainsBufferedPoint((Polyline, Polygon) q)
        {
            // The 0.001 buffer lets an interior point lying on, or a hair outside, the candidate's
            // edge still count as contained.
            return q.Item2.Buffer(0.001).Contains(Polygon.InteriorPoint);
        }
    }

    private sealed class DepthCheck
    {
        public Vector3d Axis;

        internal double ProjectOnAxis(Vector3d point)
        {
            // The dot product with Axis gives each point's position along that direction, so
            // sorting by it orders points along the axis.
            return Subdivision.Dot(point, Axis);
        }

        internal double ProjectOnAxisAlt(Vector3d point)
        {
            return Subdivision.Dot(point, Axis);
        }
    }

    private sealed class InsertEntry
    {
        public Point Point;

        internal bool ContainsPoint((Polyline, List<Vector3d>, Polygon) l)
        {
            // A point on the polygon's boundary is not contained.
            return l.Item3.Contains(Point);
        }
    }

    private sealed class BufferedPolygonFilter
    {
        public Polygon Polygon;

        internal bool ContainsBufferedPoint((Polyline, List<Vector3d>, Polygon) l)
        {
            // The 0.001 buffer is rebuilt on every call.
            return Polygon.Buffer(0.001).Contains(l.Item3.InteriorPoint);
        }
    }

    private sealed class LotBuilder
    {
        public Layer Layer;
        public TextStyle Style;
        public Document Document;
        public ITextMeasurer Measurer;
        public Envelope Envelope;
        public List<Vector3d> Vertices;
        public double Tolerance;
        public PlanarRegion Region;
        public List<Geometry> Obstacles;
        public double Rotation;
        public Polygon Boundary;
        public double Clearance;
        public Envelope ClipEnvelope;
        public List<double> Offsets;
        public Vector3d Origin;
        public Func<Vector3d, int, (Vector3d, Vector3d)> EdgeSelector;
        public Func<Geometry, bool> GeometryFilter;
        public Func<double, IEnumerable<(double, double)>> RangeSelector;
        public Func<Coordinate, double> CoordinateDistance;

        internal MText CreateNote(string text, Vector3d position, double height, double rotation)
        {
            // Centred on the position, with a drawing-background mask scaled 1.3 behind the text.
            return new MText(Layer, text, position, height)
            {
                Attachment = MTextAttachment.MiddleCenter,
                Rotation = rotation,
                Style = Style,
                Background = MTextBackground.DrawingBackground,
                BackgroundScale = 1.3,
            };
        }

        internal List<Vector3d> GetVertices(Entity entity)
        {
            return AreaLabelTools.MeasureEntityBounds(Document, Measurer, entity);
        }

        internal bool IntersectsClip(Geometry geometry)
        {
            return geometry.EnvelopeInternal.Intersects(Envelope);
        }

        /// <summary>
        /// Accepts a note only when its bounds can be measured, the bounds offset by Tolerance are
        /// disjoint from Vertices, no existing hole in Region overlaps them, and no obstacle
        /// intersects them. Unmeasurable text returns false.
        /// </summary>
        internal bool IsValidLot(MText text)
        {
            // The back-reference lets IsNotDuplicate read Builder.Tolerance.
            var hole = new LotHoleFilter { Builder = this };
            hole.Vertices = AreaLabelTools.MeasureEntityBounds(Document, Measurer, text);
            if (hole.Vertices != null
                && PolygonMath.AreDisjoint(Vertices, OffsetQuad(hole.Vertices, Tolerance))
                && Region.Holes.TrueForAll(hole.IsNotDuplicate))
            {
                // The polygon is only built once the cheaper vertex checks have passed.
                hole.Polygon = GeometryOps.Polygon(OffsetQuad(hole.Vertices, Tolerance), null);
                return !Obstacles.Exists(hole.IntersectsPolygon);
            }
            return false;
        }

        internal (Vector3d, Vector3d) EdgeAt(Vector3d start, int index)
        {
            // The start is taken as given, not read from Vertices. The end wraps, so with four
            // vertices index 3 pairs with Vertices[0] and closes the ring.
            return (start, Vertices[(index + 1) % Vertices.Count]);
        }

        internal double ProjectRotated(Vector3d point)
        {
            // Projects onto the unit direction at angle Rotation in radians: Rotation 0 yields X,
            // and π/2 yields Y.
            return point.X * Math.Cos(Rotation) + point.Y * Math.Sin(Rotation);
        }

        internal bool IsNearBoundary(Geometry geometry)
        {
            // An envelope overlap alone is enough. Geometry outside the envelope still passes when
            // its true distance to Boundary is under Clearance.
            return geometry.EnvelopeInternal.Intersects(Envelope) || geometry.Distance(Boundary) < Clearance;
        }

        internal bool IntersectsBoundary(Geometry geometry)
        {
            return geometry.Intersects(Boundary);
        }

        internal Geometry ComputeExtentGeometry(Entity entity)
        {
            // Non-insert entities become line geometry, while inserts are reduced to the rectangle
            // of their computed extents.
            if (!(entity is Insert))
                return CoordinateTransformTool.ToLineGeometry(entity);
            return BoundsToPolygon(Document.ComputeExtents(new SingleItemSequence<Entity>(entity), new GeometryContext(Document, Measurer)));
        }

        internal bool IntersectsEnvelope(Geometry geometry)
        {
            return geometry.EnvelopeInternal.Intersects(ClipEnvelope);
        }

        internal List<Vector3d> GetAttributeVertices(AttributeReference attribute)
        {
            return AreaLabelTools.MeasureEntityBounds(Document, Measurer, attribute);
        }

        internal (Vector3d, Vector3d) EdgeAtAlt(Vector3d start, int index)
        {
            return (start, Vertices[(index + 1) % Vertices.Count]);
        }

        internal IEnumerable<(double, double)> OffsetRange(double value)
        {
            var pair = new ParamPairProjector { Start = value };
            // Lazy pairing of value with each offset: value 2 and offsets [0.5, 1] give (2, 0.5)
            // and (2, 1). Offsets is read when the result is enumerated.
            return Offsets.Select(pair.MakePair);
        }

        internal double SquaredDistance(Coordinate coordinate)
        {
            // Squared planar distance from Origin, ignoring Z. It ranks points the same as true
            // distance without the square root.
            return (coordinate.X - Origin.X) * (coordinate.X - Origin.X) + (coordinate.Y - Origin.Y) * (coordinate.Y - Origin.Y);
        }
    }

    private sealed class LotHoleFilter
    {
        public List<Vector3d> Vertices;
        public Polygon Polygon;
        public LotBuilder Builder;

        internal bool IsNotDuplicate(List<Vector3d> hole)
        {
            // OffsetQuad is recomputed for every hole tested. A hole passes when it does not
            // overlap the offset label within 1e-09.
            return !PolygonMath.ConvexPolygonsOverlap(hole, OffsetQuad(Vertices, Builder.Tolerance), 1e-09);
        }

        internal bool IntersectsPolygon(Geometry geometry)
        {
            return geometry.Intersects(Polygon);
        }
    }

    private sealed class ParamPairProjector
    {
        public double Start;

        internal (double, double) MakePair(double value)
        {
            return (Start, value);
        }
    }

    private sealed class HolderContext
    {
        public Polygon Polygon;

        internal bool IntersectsPolygon(Geometry geometry)
        {
            return geometry.Intersects(Polygon);
        }

        internal bool IntersectsPolygonAlt(Geometry geometry)
        {
            return geometry.Intersects(Polygon);
        }

        internal bool IntersectsPolygonOther(Geometry geometry)
        {
            return geometry.Intersects(Polygon);
        }
    }

    private sealed class PlanarRegionFilter
    {
        public Polygon Polygon;
        public List<Geometry> Obstacles;

        internal bool Intersects2(Geometry geometry)
        {
            return Polygon.Intersects(geometry);
        }

        internal bool IntersectsAlt(Geometry geometry)
        {
            return geometry.Intersects(Polygon);
        }

        internal bool IsUsableRegion(PlanarRegion region)
        {
            var overlap = new ShellOverlapFilter { Region = region };
            // A usable region has an area above 1 square unit, no holes, and no obstacle
            // overlapping its shell.
            return overlap.Region.Area > 1 && overlap.Region.Holes.Count == 0 && !Obstacles.Exists(overlap.OverlapsShell);
        }
    }

    private sealed class ShellOverlapFilter
    {
        public PlanarRegion Region;

        internal bool OverlapsShell(Geometry geometry)
        {
            // The shell polygon is rebuilt for each obstacle tested.
            return SafeIntersects(geometry, GeometryOps.Polygon(Region.Shell, null));
        }
    }

    private sealed class PolygonClipContext
    {
        public Geometry Geometry;

        internal bool ContainsCentre(Polyline polyline)
        {
            // Rebuilds the polyline's closed vertices into a polygon and tests whether its
            // interior point lies inside Geometry.
            return Geometry.Contains(BuildValidPolygon(ReadClosedVertices(polyline)).InteriorPoint);
        }
    }

    private sealed class EntityMeasureProjector
    {
        public Document Document;
        public MeasureContext Context;
        public bool SkipFilter;
        public double Tolerance;
        public Func<(Polyline, Polygon), bool> PolylinePredicate;

        internal (Entity, string, List<Vector3d>) MeasureEntity(Entity entity)
        {
            // The measured bounds may be null, and consumers that take a centroid of Item3 need it
            // non-null.
            return (entity, GetTextContent(entity), AreaLabelTools.MeasureEntityBounds(Document, Context.Measurer, entity));
        }

        internal IEnumerable<(Entity, List<Vector3d>)> MeasureAttributes(Insert insert)
        {
            // Only attributes with a visible value are measured, and each result pairs the owning
            // Insert, not the attribute, with that attribute's bounds.
            var projector = new AttributeMeasureProjector { Context = this, Insert = insert };
            return projector.Insert.Attributes
                .Where(DelegateCache.Instance.HasVisibleValue)
                .Select(projector.MeasureAttribute);
        }

        internal bool IsNotSkipped((Polyline, Polygon) entry)
        {
            // Gives the same answer for every entry, decided only by SkipFilter.
            return !SkipFilter;
        }
    }

    private sealed class LotContext
    {
        public Polygon Polygon;

        internal bool ContainsBufferedPoint((Polyline, Polygon) x)
        {
            return x.Item2.Buffer(0.001).Contains(Polygon.InteriorPoint);
        }

        internal bool IsNearPolygon(Geometry geometry)
        {
            // Distance is 0 for touching or overlapping geometry, so those pass along with
            // anything within 0.05 units.
            return Polygon.Distance(geometry) < 0.05;
        }
    }

    private sealed class NearestCentreFilter
    {
        public string Key;
        public Geometry Geometry;
        public EntityMeasureProjector Context;

        internal double CentreDistance((Entity, string, List<Vector3d>) t)
        {
            // Distance from Geometry to the centroid of the measured bounds, which is 0 when the
            // centroid lies inside it.
            return Geometry.Distance(GeometryOps.Point(PolygonMath.Centroid(t.Item3)));
        }
    }

    private sealed class LineMatchFilter
    {
        public string Prefix;
        public List<Vector3d> Vertices;
        public (Entity, string, List<Vector3d>) Tuple;
        public NearestCentreFilter Lookup;

        internal bool MatchesLabel((Entity, string, List<Vector3d>) t)
        {
            // Both Prefix and the label text stored under Lookup.Key must appear, compared
            // ordinally and so case-sensitively.
            return t.Item2.Contains(Prefix, StringComparison.Ordinal)
                && t.Item2.Contains(LabelTexts[Lookup.Key], StringComparison.Ordinal);
        }

        internal bool MatchesEdge(Line line)
        {
            // Because && binds tighter than ||, a line matches when either end lies in Vertices
            // and the other end lies in the label bounds offset by twice the tolerance.
            return PolygonMath.IsPointInPolygon(Vertices, line.Start)
                    && PolygonMath.IsPointInPolygon(OffsetQuad(Tuple.Item3, Lookup.Context.Tolerance * 2), line.End)
                || PolygonMath.IsPointInPolygon(Vertices, line.End)
                    && PolygonMath.IsPointInPolygon(OffsetQuad(Tuple.Item3, Lookup.Context.Tolerance * 2), line.Start);
        }
    }

    private sealed class DimensionFilter
    {
        public Vector3d Direction;
        public Geometry Geometry;
        public Func<Dimension, (double, double)> Measure;

        internal bool IsAlignedDimension(Dimension dimension)
        {
            // The 1e-06 length floor keeps the normalising division from blowing up on zero-length
            // dimensions.
            var span = dimension.SecondPoint - dimension.FirstPoint;
            // within 3 degrees of the direction
            return span.Length > 1e-06
                && Math.Abs(Subdivision.Dot(span * (1 / span.Length), Direction)) > Math.Cos(0.05235987755982988)
                && Geometry.Contains(GeometryOps.Point((dimension.FirstPoint + dimension.SecondPoint) * 0.5));
        }

        internal (double, double) MeasureDimension(Dimension dimension)
        {
            // Returns the length rounded to two decimals and a position bucket: the midpoint's
            // projection on Direction divided by half the length, but by at least 0.5.
            var length = (dimension.SecondPoint - dimension.FirstPoint).Length;
            var middle = (dimension.FirstPoint + dimension.SecondPoint) * 0.5;
            // For example, length 10 with projection 23 gives 23 / 5 = 4.6, which rounds to 5.
            // Length 0.6 divides by 0.5, not 0.3. Math.Round rounds halves to even, so 4.5 becomes
            // 4.
            return (Math.Round(length, 2), Math.Round(Subdivision.Dot(middle, Direction) / Math.Max(0.5, length / 2)));
        }
    }

    private sealed class BlockContext
    {
        public List<(Vector3d, Vector3d, bool)> Segments;
        public Geometry Geometry;
        public Vector3d Axis;

        internal bool IsLongSegmentNearGeometry(int index)
        {
            // Only segments flagged in Item3 are considered. They must be longer than 0.3,
            // Geometry must be non-empty, and the segment midpoint must lie within 0.05 of
            // Geometry.
            if (Segments[index].Item3)
            {
                if ((Segments[index].Item2 - Segments[index].Item1).Length > 0.3 && !Geometry.IsEmpty)
                    return Geometry.Distance(GeometryOps.Point((Segments[index].Item1 + Segments[index].Item2) * 0.5)) < 0.05;
            }
            return false;
        }

        internal double ProjectOnAxis(Vector3d point)
        {
            return Subdivision.Dot(point, Axis);
        }

        internal double ProjectOnAxisAlt(Vector3d point)
        {
            return Subdivision.Dot(point, Axis);
        }
    }

    private sealed class ParcelContext2
    {
        public Polygon Polygon;

        internal bool Intersects3(Geometry geometry)
        {
            return SafeIntersects(geometry, Polygon);
        }
    }

    private sealed class AttributeMeasureProjector
    {
        public Insert Insert;
        public EntityMeasureProjector Context;

        internal (Entity, List<Vector3d>) MeasureAttribute(AttributeReference attribute)
        {
            return (Insert, AreaLabelTools.MeasureEntityBounds(Context.Document, Context.Context.Measurer, attribute));
        }
    }

    private sealed class InsertContainsFilter
    {
        public Polygon Polygon;

        internal bool ContainsInsertPoint(Insert insert)
        {
            // An insertion point on the polygon's boundary is not contained.
            return Polygon.Contains(GeometryOps.Point(insert.InsertPoint));
        }
    }

    private sealed partial class PolygonFilter
    {
        public Polygon Boundary;
        public Polyline Polyline;

        internal bool ContainsCentre((Entity, string, List<Vector3d>) t)
        {
            // Tests the centroid of the measured bounds, so Item3 must hold vertices.
            return Boundary.Contains(GeometryOps.Point(PolygonMath.Centroid(t.Item3)));
        }

        internal bool MatchesQuadraHandle((Entity, string, List<Vector3d>) t)
        {
            // Matches when the entity carries a quadra record whose outline handle equals this
            // polyline's handle; entities without a record are rejected.
            var quadra = QuadraRecord.Of(t.Item1);
            return quadra is not null && quadra.Outline == Polyline.Handle;
        }
    }
}
