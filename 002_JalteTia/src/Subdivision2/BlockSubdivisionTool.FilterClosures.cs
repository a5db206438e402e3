/*
 * Small capture classes hand state to LINQ-style queries over drawing entities, polygons and
 * report rows. A caller fills the public fields, then passes an instance method as a predicate,
 * selector or key to calls such as Where, Any, Exists, Max or Sum. The methods read those fields
 * on every call, so the fields must be set before the query runs, and changing them part-way
 * alters later results. Some classes chain: StreetProximityFilter builds a StreetLabelMatcher per
 * polygon, LayerEntityMatcher fills a MatchContext per entity, UnclaimedPolylineFilter reads the
 * polyline set held by a CentroidBandKey, and AreaSummaryBuilder combines DescriptionMatcher with
 * DelegateCache.Instance. DelegateCache itself holds stateless filters and projections over the
 * tuples used for labels, points and dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using Dimension = JalteTia.Core.Entities.Dimension;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
	private sealed partial class DelegateCache
	{
		/// <summary>
		/// Area selector for (polyline, points, polygon) triples; it reads only the polygon, so the
		/// point list does not affect the result.
		/// </summary>
		internal double GetPolygonArea((Polyline ln, List<Vector3d> pts, Polygon poly) l)
		{
			return l.poly.Area;
		}

		internal double GetPolygonArea((Polyline ln, Polygon poly) x)
		{
			return x.poly.Area;
		}

		/// <summary>
		/// Returns the first, unnamed element, the label string; the entity and geometry are
		/// ignored.
		/// </summary>
		internal string GetLabelText((string, Entity ln, Geometry) z)
		{
			return z.Item1;
		}

		internal Geometry GetLabelGeometry((string, Entity ln, Geometry geom) z)
		{
			return z.geom;
		}

		/// <summary>
		/// Keeps only Text or MText whose layer is both thawed and switched on; a thawed layer that
		/// is off still fails.
		/// </summary>
		internal bool IsVisibleTextEntity2(Entity ln)
		{
			return (ln is Text || ln is MText) && !ln.Layer.IsFrozen && ln.Layer.IsOn;
		}

		/// <summary>
		/// Drops tuples whose point list is null, so later selectors can read the points without
		/// their own null check.
		/// </summary>
		internal bool HasPoints((Entity Ln, string Lbl, List<Vector3d> Pts) x)
		{
			return x.Pts != null;
		}

		/// <summary>
		/// Only renames the tuple elements to the lower-case shape later selectors expect; the
		/// values pass through unchanged.
		/// </summary>
		internal (Entity ln, string lbl, List<Vector3d> pts) AsLabelTuple((Entity Ln, string Lbl, List<Vector3d> Pts) x)
		{
			return (x.Ln, x.Lbl, x.Pts);
		}

		internal bool IsLotBlockInsert(Insert ln)
		{
			// The null-conditional on Block means an insert without a block reaches the comparison
			// with a null name instead of throwing; the match ignores case.
			return string.Equals(ln.Block?.Name, StringTable.LotBlockName(), StringComparison.OrdinalIgnoreCase);
		}

		internal bool HasVisibleValue(AttributeReference ln)
		{
			// Hidden attributes are rejected first; a visible one passes only if its text has a
			// non-whitespace character, so a value of spaces fails.
			if (!ln.IsHidden)
			{
				return !string.IsNullOrWhiteSpace(((Text)ln).Value);
			}
			return false;
		}

		internal (Entity ln, List<Vector3d> pts) WithoutLabel((Entity Ln, string Lbl, List<Vector3d> Pts) t)
		{
			return (t.Ln, t.Pts);
		}

		internal bool HasPoints((Entity ln, List<Vector3d> pts) x)
		{
			return x.pts != null;
		}

		internal (Entity ln, List<Vector3d> pts) AsPointTuple((Entity ln, List<Vector3d> pts) x)
		{
			return (x.ln, x.pts);
		}

		/// <summary>
		/// Accepts a key only when it is present and its second element equals
		/// StringTable.LotEntryKind() under ordinal, case-sensitive string equality.
		/// </summary>
		internal bool HasMatchingKey((ulong, string, string)? l)
		{
			return l.HasValue && l.GetValueOrDefault().Item2 == StringTable.LotEntryKind();
		}

		/// <summary>
		/// Reads Value without a HasValue check, so it must run after HasMatchingKey has removed
		/// the nulls; a null here throws InvalidOperationException.
		/// </summary>
		internal ulong GetKeyHandle((ulong, string, string)? l)
		{
			return l.Value.Item1;
		}

		/// <summary>
		/// Ordinal, case-sensitive prefix test against StringTable.QuadraPrefix().
		/// </summary>
		internal bool HasLabelPrefix((Entity ln, string lbl, List<Vector3d> pts) t)
		{
			return t.lbl.StartsWith(StringTable.QuadraPrefix(), StringComparison.Ordinal);
		}

		internal Entity LabelEntity((Entity ln, string lbl, List<Vector3d> pts) t)
		{
			return t.ln;
		}

		/// <summary>
		/// Atan2 of the segment's rise and run gives its direction from +X, counter-clockwise,
		/// between -180 and 180 degrees; for example a=(0,0), b=(0,1) gives 90 and b=(-1,0) gives
		/// 180. The bool element is ignored.
		/// </summary>
		internal double SegmentAngleDegrees((Vector3d a, Vector3d b, bool) s)
		{
			return Math.Atan2(s.b.Y - s.a.Y, s.b.X - s.a.X) * 180.0 / Math.PI;
		}

		internal Entity PointsEntity((Entity ln, List<Vector3d> pts) x)
		{
			return x.ln;
		}

		/// <summary>
		/// Prefixed labels are rejected without consulting LotRecord; the others pass only when
		/// LotRecord.Label finds no value for the entity.
		/// </summary>
		internal bool IsUnlabeledEntity((Entity ln, string lbl, List<Vector3d> pts) t)
		{
			if (!t.lbl.StartsWith(StringTable.QuadraPrefix(), StringComparison.Ordinal))
			{
				return !LotRecord.Label(t.ln).HasValue;
			}
			return false;
		}

		/// <summary>
		/// MText passes only when its Background equals the default value of its type; every other
		/// entity type passes.
		/// </summary>
		internal bool IsUnmaskedText((Entity ln, string lbl, List<Vector3d> pts) t)
		{
			MText mText = t.ln as MText;
			if (mText != null)
			{
				return mText.Background == default;
			}
			return true;
		}

		/// <summary>
		/// Only rotated and aligned dimensions count as linear here; every other DimensionType is
		/// dropped.
		/// </summary>
		internal bool IsLinearDimension(Dimension ln)
		{
			DimensionType type = ln.Type;
			return type == DimensionType.Rotated || type == DimensionType.Aligned;
		}

		/// <summary>
		/// Keeps only the groups of dimensions that share a key and have at least two members.
		/// </summary>
		internal bool CountGroup(IGrouping<(double, double), Dimension> g)
		{
			return g.Count() > 1;
		}
	}

	private sealed class LayerFilterContext
	{
		public string layerName;

		/// <summary>
		/// The cheap case-insensitive layer check runs first; only then is the polyline
		/// tessellated, and it passes when that yields at least three vertices, the fewest that can
		/// bound an area.
		/// </summary>
		internal bool MatchesLayerWithVertices(Polyline ag)
		{
			if (string.Equals(ag.Layer.Name, layerName, StringComparison.OrdinalIgnoreCase))
			{
				List<Vector3d> checked2 = PolygonMath.TessellateEntity(ag);
				if (checked2 != null)
				{
					return checked2.Count >= 3;
				}
			}
			return false;
		}
	}

	private sealed class BoundaryContext
	{
		public Polygon targetPolygon;

		public Func<Geometry, bool> predicate;

		/// <summary>
		/// InteriorPoint always lies inside targetPolygon, even for shapes whose centroid falls
		/// outside, such as an L. Testing that point gives a quick way to find the polygon that
		/// holds the target.
		/// </summary>
		internal bool ContainsInteriorPoint(Polygon ag)
		{
			return ag.Contains(targetPolygon.InteriorPoint);
		}

		/// <summary>
		/// Compares bounding envelopes only, so it can pass geometries that do not actually touch
		/// targetPolygon; it serves as a cheap prefilter.
		/// </summary>
		internal bool EnvelopeIntersects(Geometry ag)
		{
			return ag.EnvelopeInternal.Intersects(targetPolygon.EnvelopeInternal);
		}
	}

	private sealed class AttributeLookupContext
	{
		public string tagName;

		internal bool HasMatchingTag(AttributeDefinition ag)
		{
			return string.Equals(ag.Tag, tagName, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class BlockBuildState
	{
		public Document document;

		public BlockDefinition originalBlock;

		public BlockDefinition replacementBlock;

		/// <summary>
		/// Removes the original before adding the replacement; RestoreOriginalBlock runs the mirror
		/// steps, so calling both in turn restores the collection's membership.
		/// </summary>
		internal void ApplyReplacementBlock()
		{
			document.Blocks.Remove(originalBlock);
			document.Blocks.Add(replacementBlock);
		}

		internal void RestoreOriginalBlock()
		{
			document.Blocks.Remove(replacementBlock);
			document.Blocks.Add(originalBlock);
		}
	}

	private sealed class AnnotationField
	{
		public string expectedKey;

		/// <summary>
		/// Matches a field by its label alone, with ordinal equality; the value is not examined.
		/// </summary>
		internal bool FirstItemEquals((string Label, string Value) f)
		{
			return f.Label == expectedKey;
		}
	}

	private sealed class ReportContext
	{
		public PlanningParameters streetSettings;

		public double unitArea;

		/// <summary>
		/// Turns each street polyline's points into a LineString paired with the full StreetWidth;
		/// the bool element is ignored.
		/// </summary>
		internal (LineString, double) BuildStreetLine((List<Vector3d> Points, bool) s)
		{
			return (GeometryOps.Line(s.Points), streetSettings.StreetWidth);
		}

		/// <summary>
		/// Counts whole units that fit in the polygon's area, rounding down; for example, area 950
		/// with unitArea 300 gives floor(3.17) = 3.
		/// </summary>
		internal int CountFullUnits(Polygon r)
		{
			return (int)Math.Floor(r.Area / unitArea);
		}
	}

	private sealed class StreetProximityFilter
	{
		public Geometry streetGeometry;

		public PlanningParameters settings;

		public List<(string Label, Entity Ln, Geometry Geom)> streetFeatures;

		/// <summary>
		/// A polygon passes if it lies closer than settings.Depth to streetGeometry, or else if any
		/// street feature is near it. Any stops at the first hit. A new StreetLabelMatcher per
		/// polygon carries the candidate together with this filter's settings.
		/// </summary>
		internal bool IsNearStreetOrLabel(Polygon r)
		{
			StreetLabelMatcher matcher = new StreetLabelMatcher();
			matcher.owner = this;
			matcher.candidatePolygon = r;
			return matcher.candidatePolygon.Distance(streetGeometry) < settings.Depth || streetFeatures.Any(matcher.IsNearbyStreetLabel);
		}
	}

	private sealed class StreetLabelMatcher
	{
		public Polygon candidatePolygon;

		public StreetProximityFilter owner;

		/// <summary>
		/// Only features labelled StringTable.StreetLabel() count, and their distance is compared
		/// with StreetWidth rather than with Depth.
		/// </summary>
		internal bool IsNearbyStreetLabel((string Label, Entity Ln, Geometry Geom) z)
		{
			if (z.Label == StringTable.StreetLabel())
			{
				return candidatePolygon.Distance(z.Geom) < owner.settings.StreetWidth;
			}
			return false;
		}
	}

	private sealed class StreetLineBuffer
	{
		public PlanningParameters settings;

		internal (LineString geom, double width) BuildStreetBuffer((List<Vector3d> Points, bool) s)
		{
			return (GeometryOps.Line(s.Points), settings.StreetWidth);
		}
	}

	private sealed class HalfWidthBuffer
	{
		public PlanningParameters settings;

		public Func<Geometry, Geometry> bufferFunc;

		/// <summary>
		/// Buffers by half the street width, so a centre line becomes a band of full StreetWidth;
		/// for example, a width of 12 gives 6 on each side.
		/// </summary>
		internal Geometry BufferByHalfWidth(Geometry g)
		{
			return g.Buffer(settings.StreetWidth / 2.0);
		}
	}

	private sealed class IndexDifferenceCheck
	{
		public int excludedIndex;

		/// <summary>
		/// Fits the Where overload that also passes an index: it keeps every position except
		/// excludedIndex, and the geometry argument is not read.
		/// </summary>
		internal bool IsNotExcludedIndex(Geometry areas, int i)
		{
			return i != excludedIndex;
		}
	}

	private sealed class LotAreaFilter
	{
		public Polygon lotBoundary;

		public double minArea;

		/// <summary>
		/// Three gates in order: the layer name equals StringTable.LotBoundaryLayer() ignoring
		/// case, the entity is a Line, Polyline or Arc, and only then is it converted to line
		/// geometry and tested against lotBoundary. Other entity types never reach the conversion.
		/// </summary>
		internal bool IsInLotBoundaryLayer(Entity ln)
		{
			if (!string.Equals(ln.Layer.Name, StringTable.LotBoundaryLayer(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (!(ln is Line) && !(ln is Polyline) && !(ln is Arc))
			{
				return false;
			}
			return CoordinateTransformTool.ToLineGeometry(ln).Intersects(lotBoundary);
		}

		internal bool IntersectsLot(Geometry g)
		{
			return g.Intersects(lotBoundary);
		}

		/// <summary>
		/// The bound is inclusive, so an area exactly equal to minArea passes.
		/// </summary>
		internal bool HasMinimumArea(Polygon r)
		{
			return r.Area >= minArea;
		}

		/// <summary>
		/// Selects small pieces without slivers: the area must be under minArea yet above 0.001.
		/// With minArea 100, an area of 50 passes, while 100 and 0.0005 fail.
		/// </summary>
		internal bool IsSmallButNonEmpty(Polygon r)
		{
			if (r.Area < minArea)
			{
				return r.Area > 0.001;
			}
			return false;
		}
	}

	/// <summary>
	/// The vertices are treated as a closed ring; the wrap-around index arithmetic assumes
	/// vertexCount equals vertices.Count.
	/// </summary>
	private sealed class FilletContext
	{
		public Geometry boundaryGeometry;

		public List<Vector3d> vertices;

		public int vertexCount;

		/// <summary>
		/// An edge counts as lying on the boundary when its midpoint is within 0.001 of
		/// boundaryGeometry; only the midpoint is tested.
		/// </summary>
		internal bool IsMidpointOnBoundary(Vector3d a, Vector3d b)
		{
			return boundaryGeometry.Distance(GeometryOps.Point((a + b) * 0.5)) < 0.001;
		}

		/// <summary>
		/// Checks both edges that meet at vertex i, wrapping at the ends. With 5 vertices, i=0
		/// takes index 4 as its previous vertex and i=4 takes index 0 as its next. The vertex is
		/// flagged only when neither edge's midpoint is on the boundary.
		/// </summary>
		internal bool IsUnsupportedVertex(int i)
		{
			if (!IsMidpointOnBoundary(vertices[(i + vertexCount - 1) % vertexCount], vertices[i]) && !IsMidpointOnBoundary(vertices[i], vertices[(i + 1) % vertexCount]))
			{
				return true;
			}
			return false;
		}
	}

	private sealed class DotProjector
	{
		public Vector3d direction;

		internal double ProjectOntoDirection(Vector3d c)
		{
			return Subdivision.Dot(c, direction);
		}

		internal double ProjectOntoDirectionValue(Vector3d c)
		{
			return Subdivision.Dot(c, direction);
		}
	}

	private sealed class PointDistanceCalculator
	{
		public Vector3d firstDirection;

		public Vector3d secondDirection;

		public Point firstPoint;

		public Point secondPoint;

		/// <summary>
		/// Planar dot products with only the X and Y of a Coordinate; Z is ignored.
		/// </summary>
		internal double DotWithFirstDirection(Coordinate cp)
		{
			return cp.X * firstDirection.X + cp.Y * firstDirection.Y;
		}

		internal double DotWithSecondDirection(Coordinate cp)
		{
			return cp.X * secondDirection.X + cp.Y * secondDirection.Y;
		}

		internal double DistanceToFirstPoint(Geometry mp)
		{
			return mp.Distance(firstPoint);
		}

		internal double DistanceToSecondPoint(Geometry mp)
		{
			return mp.Distance(secondPoint);
		}
	}

	private sealed class CentroidBandKey
	{
		public double bandSize;

		public HashSet<Polyline> usedPolylines;

		/// <summary>
		/// Divides the centroid Y by bandSize and rounds to the nearest integer. With bandSize 10,
		/// Y=24 gives 2 and Y=26 gives 3, and Y=25 gives 2 because Math.Round rounds halves to
		/// even. A zero or negative bandSize falls back to 1E-06.
		/// </summary>
		internal double GetCentroidBand((Entity Source, Polygon Parcel) x)
		{
			return Math.Round(x.Parcel.Centroid.Y / Math.Max(bandSize, 1E-06));
		}
	}

	private sealed class UnclaimedPolylineFilter
	{
		public Polygon lotPolygon;

		public CentroidBandKey bandKey;

		/// <summary>
		/// Polylines already in bandKey.usedPolylines are rejected first. For the rest, the
		/// centroid of the points is tested against lotPolygon grown by 0.001, so a centroid
		/// exactly on the edge still counts. The buffer is rebuilt on every call.
		/// </summary>
		internal bool IsUnclaimedInside((Polyline Ln, List<Vector3d> Pt) l)
		{
			if (!bandKey.usedPolylines.Contains(l.Ln))
			{
				return lotPolygon.Buffer(0.001).Contains(GeometryOps.Point(PolygonCentroid(l.Pt)));
			}
			return false;
		}
	}

	private sealed class ProjectionBandFilter
	{
		public Vector3d axis;

		public double upperBound;

		public double lowerBound;

		public bool includeAll;

		public double threshold;

		public Vector3d normal;

		public Func<Vector3d, double> maxSelector;

		public Func<Vector3d, double> minSelector;

		internal double DotWithAxis(Coordinate cp)
		{
			return cp.X * axis.X + cp.Y * axis.Y;
		}

		/// <summary>
		/// Projects every point onto axis and requires the spread, max minus min, to exceed 75% of
		/// the upperBound-lowerBound range; a range of 0 to 20 needs a spread above 15. Both
		/// selectors are created on the first call and stored for reuse.
		/// </summary>
		internal bool SpansEnoughBand((Polyline Ln, List<Vector3d> Pt) l)
		{
			return l.Pt.Max(maxSelector ?? (maxSelector = ProjectOntoAxis)) - l.Pt.Min(minSelector ?? (minSelector = ProjectOntoAxisValue)) > 0.75 * (upperBound - lowerBound);
		}

		internal double ProjectOntoAxis(Vector3d c)
		{
			return Subdivision.Dot(c, axis);
		}

		internal double ProjectOntoAxisValue(Vector3d c)
		{
			return Subdivision.Dot(c, axis);
		}

		/// <summary>
		/// When includeAll is set, every polyline passes. Otherwise the centroid's position along
		/// axis must be at least threshold. IsBelowThreshold is the strict complement and passes
		/// nothing when includeAll is set, so no polyline satisfies both.
		/// </summary>
		internal bool IsAboveThreshold((Polyline Ln, List<Vector3d> Pt) l)
		{
			if (!includeAll)
			{
				return Subdivision.Dot(PolygonCentroid(l.Pt), axis) >= threshold;
			}
			return true;
		}

		/// <summary>
		/// Gives the centroid's coordinate along normal, scaled by the length of normal.
		/// </summary>
		internal double GetNormalProjection((Polyline Ln, List<Vector3d> Pt) l)
		{
			return Subdivision.Dot(PolygonCentroid(l.Pt), normal);
		}

		internal bool IsBelowThreshold((Polyline Ln, List<Vector3d> Pt) l)
		{
			if (!includeAll)
			{
				return Subdivision.Dot(PolygonCentroid(l.Pt), axis) < threshold;
			}
			return false;
		}

		internal double GetNormalProjectionValue((Polyline Ln, List<Vector3d> Pt) l)
		{
			return Subdivision.Dot(PolygonCentroid(l.Pt), normal);
		}
	}

	private sealed class LayerEntityMatcher
	{
		public List<LabelInput> labelRegions;

		public Layer targetLayer;

		public List<Polygon> lotPolygons;

		/// <summary>
		/// Only entities on targetLayer, compared by reference, can pass, and a null targetLayer
		/// rejects all. Three tests follow in order: a lot block insert whose insertion point lies
		/// inside some lot polygon, a Line whose start lies inside some label region's shell, or an
		/// MText with the prefix whose insertion point lies within 1E-06 of a lot polygon.
		/// </summary>
		internal bool MatchesLayerLabelEntity(Entity ln)
		{
			// One MatchContext per entity holds the cast entity, so the Exists callbacks below can
			// read it.
			MatchContext match = new MatchContext();
			if (targetLayer != null && ln.Layer == targetLayer)
			{
				if ((match.insert = ln as Insert) != null)
				{
					BlockDefinition block = match.insert.Block;
					if (block != null && block.Name == StringTable.LotBlockName() && lotPolygons.Exists(match.ContainsInsertPoint))
					{
						return true;
					}
				}
				match.line = ln as Line;
				if (match.line != null && labelRegions.Exists(match.ContainsLineStart))
				{
					return true;
				}
				match.text = ln as MText;
				if (match.text != null && match.text.Value.StartsWith(StringTable.QuadraPrefix(), StringComparison.Ordinal))
				{
					return lotPolygons.Exists(match.IsNearTextInsert);
				}
				return false;
			}
			return false;
		}
	}

	private sealed class MatchContext
	{
		public Insert insert;

		public Line line;

		public MText text;

		internal bool ContainsInsertPoint(Polygon r)
		{
			return r.Contains(GeometryOps.Point(insert.InsertPoint));
		}

		internal bool ContainsLineStart(LabelInput R)
		{
			// Builds a polygon from the region's Shell on every call before testing the line's
			// start point.
			return GeometryOps.Polygon(R.Shell).Contains(GeometryOps.Point(line.Start));
		}

		internal bool IsNearTextInsert(Polygon r)
		{
			return r.Distance(GeometryOps.Point(text.InsertPoint)) < 1E-06;
		}
	}

	private sealed class NearbyLabelFilter
	{
		public Polygon lotPolygon;

		/// <summary>
		/// Fixed tolerance of 0.05 between the lot and the label geometry.
		/// </summary>
		internal bool IsWithinLabelDistance((string Label, Entity Ln, Geometry Geom) z)
		{
			return lotPolygon.Distance(z.Geom) < 0.05;
		}
	}

	private sealed class ParcelContext
	{
		public Polygon lotPolygon;

		public double totalArea;

		/// <summary>
		/// Turns the closed vertices into a valid polygon and tests one interior point of it, so a
		/// polyline that crosses the lot edge still counts when that point is inside.
		/// </summary>
		internal bool ContainsPolylineInteriorPoint(Polyline L)
		{
			return lotPolygon.Contains(BuildValidPolygon(ReadClosedVertices(L)).InteriorPoint);
		}

		internal bool ContainsPolylineInteriorPointCheck(Polyline L)
		{
			return lotPolygon.Contains(BuildValidPolygon(ReadClosedVertices(L)).InteriorPoint);
		}

		internal double ToPercentOfTotal(double a)
		{
			// The negated test also catches NaN, so a zero, negative or NaN total yields 0 instead
			// of a division. For example, 25 of 200 gives 12.5.
			if (!(totalArea > 0.0))
			{
				return 0.0;
			}
			return 100.0 * a / totalArea;
		}
	}

	private sealed class CategoryMatcher
	{
		public string layerName;

		internal bool HasLayerName((string Label, Entity Ln, Geometry Geom) z)
		{
			return z.Label == layerName;
		}
	}

	private sealed class AreaSummaryBuilder
	{
		public double totalArea;

		public List<AllocationLine> summaryItems;

		internal double ToPercentOfTotalValue(double a)
		{
			if (!(totalArea > 0.0))
			{
				return 0.0;
			}
			return 100.0 * a / totalArea;
		}

		/// <summary>
		/// Sums, through DelegateCache.Instance.RegionAreaOf, the areas of the items whose
		/// description equals d exactly; with no match the sum is 0.
		/// </summary>
		internal double SumAreaByDescription(string d)
		{
			DescriptionMatcher matcher = new DescriptionMatcher();
			matcher.description = d;
			return summaryItems.Where(matcher.HasDescription).Sum(DelegateCache.Instance.RegionAreaOf);
		}

		/// <summary>
		/// Produces one JSON object per line holding the description, the raw numeric area and the
		/// percentage, under key names taken from StringTable.
		/// </summary>
		internal JsonNode BuildSummaryJson(AllocationLine g)
		{
			return new JsonObject
			{
				[StringTable.DescriptionKey()] = g.Description,
				[StringTable.GetString32()] = g.Area,
				[StringTable.PercentKey()] = ToPercentOfTotalValue(g.Area)
			};
		}
	}

	private sealed class DescriptionMatcher
	{
		public string description;

		internal bool HasDescription(AllocationLine g)
		{
			if (g.Description == description)
			{
				return true;
			}
			return false;
		}
	}

	private sealed class ReportContext2
	{
		public double totalArea;

		public Polygon lotPolygon;

		public Document document;

		public Func<(Polyline, List<Vector3d>), int, ((string, bool, LotRecord), Polyline, List<Vector3d>)> labelSelector;

		/// <summary>
		/// Applies the same zero-total rule as ToPercentOfTotal, then formats the result to two
		/// decimals with FormatNumber.
		/// </summary>
		internal string FormatPercent(double a)
		{
			return FormatNumber((totalArea > 0.0) ? (100.0 * a / totalArea) : 0.0, 2);
		}

		internal JsonNode BuildJsonRow(AllocationLine g)
		{
			return new JsonObject
			{
				[StringTable.DescriptionKey()] = g.Description,
				[StringTable.GetString32()] = FormatNumber(g.Area, 2),
				[StringTable.PercentKey()] = FormatPercent(g.Area)
			};
		}

		/// <summary>
		/// Builds three table cells: the upper-cased description, then the area and the percentage,
		/// each formatted to two decimals.
		/// </summary>
		internal string[] BuildStringRow(AllocationLine g)
		{
			return new string[3]
			{
				g.Description.ToUpperInvariant(),
				FormatNumber(g.Area, 2),
				FormatPercent(g.Area)
			};
		}

		internal bool ContainsPolylineInteriorPointForRow(Polyline L)
		{
			return lotPolygon.Contains(BuildValidPolygon(ReadClosedVertices(L)).InteriorPoint);
		}

		/// <summary>
		/// Uses the lot label found for the polygon when there is one; otherwise it joins the
		/// prefix with QuadraName of the index. Holes and Anchor are not read.
		/// </summary>
		internal string BuildLabelText((Entity Ln, Polygon Poly, List<(Polyline Ln, List<Vector3d> Points)> Holes, Vector3d Anchor) g, int i)
		{
			return FindLotLabel(document, g.Poly) ?? (StringTable.QuadraPrefix() + QuadraName(i));
		}

		/// <summary>
		/// Pairs ResolveLot's result with the polyline and its points, in the shape labelSelector
		/// declares.
		/// </summary>
		internal ((string, bool, LotRecord), Polyline, List<Vector3d>) BuildLabelText((Polyline Ln, List<Vector3d> Points) l, int i)
		{
			return (ResolveLot(document, l.Ln, l.Points), l.Ln, l.Points);
		}

		internal string FormatSummaryText(AllocationLine g)
		{
			// Joins the lower-cased description, the area and the percentage with separators from
			// StringTable.
			return g.Description.ToLowerInvariant() + StringTable.GetString170() + FormatNumber(g.Area, 2) + StringTable.AreaUnitSeparator() + FormatPercent(g.Area) + StringTable.PercentSuffix();
		}
	}

	private sealed partial class DrawingOptions
	{
		public EditorSession Session;

		public TextStyle Style;

		public double TextHeight;
	}
}
