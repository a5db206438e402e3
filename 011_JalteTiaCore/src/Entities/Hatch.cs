using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// Hatching or gradient fill. Holds the boundary loops and the pattern parameters.
///
/// The boundary is a set of CurvePath loops. Depending on the settings, the fill is
/// a plain area, a background mask, the regenerated pattern stroke lines, or a
/// gradient run.
/// </summary>
public sealed class Hatch : Entity
{
	public Hatch(Layer layer) : base(layer)
	{
	}

	/// <summary>Hatch boundary loops as curve paths, in OCS.</summary>
	public List<CurvePath> Loops { get; private set; } = [];

	/// <summary>True for a solid fill (no pattern).</summary>
	public bool IsSolid { get; set; }

	/// <summary>Pattern name (e.g. "ANSI31"), or "SOLID".</summary>
	public string PatternName { get; set; } = DefaultPatternName.Raw();

	/// <summary>Pattern angle in degrees.</summary>
	public double PatternAngle { get; set; }

	/// <summary>Pattern scale.</summary>
	public double PatternScale { get; set; } = 1.0;

	/// <summary>How the pattern was defined (predefined, user, custom).</summary>
	public HatchPatternType PatternType { get; set; } = HatchPatternType.Predefined;

	/// <summary>Double-mode flag (cross hatch).</summary>
	public bool IsDouble { get; set; }

	/// <summary>Island detection style.</summary>
	public HatchStyle Style { get; set; } = HatchStyle.Normal;

	/// <summary>
	/// Hatch pattern lines (compiled from the pattern table or user angle/spacing).
	/// Offsets are in OCS relative to <see cref="PatternOrigin"/>; angles are radians.
	/// </summary>
	public List<HatchPatternLine> PatternLines { get; private set; } = [];

	/// <summary>
	/// Pattern origin in OCS. Rebuilt pattern lines are offset by this point.
	/// </summary>
	public Vector3d PatternOrigin { get; set; } = Vector3d.Zero;

	/// <summary>Gradient fill data, when this hatch is a gradient.</summary>
	public HatchGradient? Gradient { get; set; }

	/// <summary>
	/// Background color painted inside the boundary behind the pattern (the DXF
	/// BackgroundFill color). Null when the hatch draws no background mask.
	/// </summary>
	public CadColor? BackgroundColor { get; set; }

	/// <summary>True for an associative hatch (host-specific flag).</summary>
	public bool IsAssociative { get; set; }

	/// <summary>
	/// Child boundary objects of an associative hatch (host-specific). The Core does
	/// not interpret them, it preserves them through adapters.
	/// </summary>
	public List<Entity> BoundaryObjects { get; private set; } = [];

	/// <summary>
	/// Source boundary seed points (host-specific, used to reacquire an associative
	/// boundary). Preserved through adapters as-is.
	/// </summary>
	public List<Vector3d> SeedPoints { get; private set; } = [];

	/// <summary>True after the boundary loops were replaced through <see cref="SetLoops"/>.</summary>
	public bool LoopsRebuilt { get; set; }

	/// <summary>Extrusion direction of the hatch plane.</summary>
	public Vector3d Normal { get; set; } = Vector3d.UnitZ;

	/// <summary>Accumulated transform applied since the hatch was read.</summary>
	public Matrix3d SourceTransform { get; set; } = Matrix3d.Identity;

	/// <summary>Reset the boundary loops (sets the rebuilt flag and clears the segment cache).</summary>
	public void SetLoops(IEnumerable<CurvePath> loops)
	{
		// The loops are copied, so later changes to the caller's sequence do not reach this hatch.
		Loops = loops.ToList();
		LoopsRebuilt = true;
		_segmentCache = null;
	}

	/// <summary>Reset the pattern lines (clears the segment cache).</summary>
	public void SetPatternLines(IEnumerable<HatchPatternLine> lines)
	{
		PatternLines = lines.ToList();
		_segmentCache = null;
	}

	/// <summary>
	/// Regenerate <see cref="PatternLines"/> from the current pattern setting with the
	/// library's style; clears them for solid fills and gradients. Returns false when
	/// the pattern resolves to nothing.
	/// </summary>
	public bool RebuildPattern(HatchPatternLibrary library, bool metric)
	{
		// Solid and gradient fills report success with no lines. BuildGeometry returns before
		// asking for segments in those cases.
		if (IsSolid || Gradient is not null)
		{
			SetPatternLines([]);
			return true;
		}

		List<HatchPatternLine> lines;
		if (PatternType == HatchPatternType.UserDefined)
		{
			lines = HatchPatternDefinition.UserDefined(PatternAngle, PatternScale, IsDouble);
		}
		else
		{
			(HatchPatternDefinition? definition, double style) = library.Resolve(PatternName, metric);
			if (definition is null)
			{
				// An unresolved pattern returns false and leaves the existing PatternLines and
				// cache untouched.
				return false;
			}

			lines = definition.Build(PatternScale, PatternAngle, style);
		}

		// The lines are built relative to the origin and then shifted by PatternOrigin.
		SetPatternLines(lines.Select(PositionLine));
		return true;
	}

	public override string DxfName => "HATCH";
	public override string DisplayName => "Hatch";

	/// <summary>
	/// Sink fills: the gradient run for gradient hatches, a flat solid, the background
	/// mask, or the regenerated pattern stroke lines. Loops are filtered by the
	/// island-detection style first. The OCS fill is mapped to world with one matrix.
	/// </summary>
	public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
	{
		if (Loops.Count == 0)
		{
			return;
		}

		// The loops are first mapped from OCS to the world of this Normal, then by the caller's
		// toWorld.
		Matrix3d ocsToWorldMatrix = toWorld * Ocs.ToWorld(Normal);
		List<CurvePath> areaLoops = FillLoops().Select(loop => loop.Transform(ocsToWorldMatrix)).ToList();

		if (Gradient is HatchGradient gradient)
		{
			sink.AddGradient(new GradientRun(areaLoops, gradient, ocsToWorldMatrix));
			return;
		}

		if (IsSolid)
		{
			sink.AddFill(areaLoops, FillKind.Solid);
			return;
		}

		// The mask goes to the sink before the strokes, so the pattern is drawn over the
		// background.
		if (BackgroundColor is CadColor background)
		{
			sink.AddMask(areaLoops, background);
		}

		IReadOnlyList<(Vector3d Start, Vector3d End)>? segments = PatternSegments();
		// When there are no pattern lines, or regeneration failed, only a placeholder area is
		// emitted and no strokes.
		if (segments is null)
		{
			sink.AddFill(areaLoops, FillKind.PatternPlaceholder);
			return;
		}

		sink.AddFill(areaLoops, FillKind.AreaOnly);
		foreach ((Vector3d deducedStart, Vector3d deducedEnd) in segments)
		{
			CurvePath segment = new(ocsToWorldMatrix.Transform(deducedStart));
			segment.LineTo(ocsToWorldMatrix.Transform(deducedEnd));
			// Pattern strokes are emitted with zero width.
			sink.AddPath(segment, 0.0);
		}
	}

	/// <summary>
	/// Pattern stroke segments in OCS, regenerated from the pattern lines and this
	/// boundary (cached until the inputs change). Null when the regeneration fails.
	/// </summary>
	public IReadOnlyList<(Vector3d Start, Vector3d End)>? PatternSegments()
	{
		if (PatternLines.Count == 0)
		{
			return null;
		}

		PatternSegmentCache? cache = _segmentCache;
		// Loops and PatternLines are compared by reference, so only SetLoops, SetPatternLines,
		// TransformBy and CloneCollections invalidate the cache. The count check also catches
		// loops added to or removed from the public list in place. Loops edited in place at the
		// same count are not detected.
		if (cache is not null
			&& ReferenceEquals(cache.Loops, Loops)
			&& cache.LoopCount == Loops.Count
			&& ReferenceEquals(cache.Lines, PatternLines)
			&& cache.Style == Style)
		{
			return cache.Segments;
		}

		List<IReadOnlyList<Vector3d>> polygons = HatchFiller.Flatten(FillLoops());
		List<(Vector3d Start, Vector3d End)> produced = [];
		double tolerance = Tolerance();
		// Zero-length strokes (pattern dots) get a tiny length so they still draw.
		bool regenerated = HatchFiller.TryGenerate(
			polygons,
			PatternLines,
			(start, end) =>
			{
				if (start.IsAlmostEqualTo(end, 1e-12))
				{
					// A pattern dot is stretched along OCS X by the drawing-scaled tolerance. With
					// a boundary diagonal of 100 it becomes a stroke 0.001 long.
					end = start + new Vector3d(tolerance, 0.0, 0.0);
				}

				produced.Add((start, end));
			},
			1_000_000,
			2_000_000);
		List<(Vector3d Start, Vector3d End)>? segments = regenerated ? produced : null;

		// A failed regeneration is cached too (Segments null), so it is not retried until an input
		// changes.
		_segmentCache = new PatternSegmentCache(Loops, Loops.Count, PatternLines, Style, segments);
		return segments;
	}

	/// <summary>
	/// The boundary loops the fill is built from. Under the Normal style all loops
	/// count; under Outer, loops nested two or more deep are dropped; under Ignore,
	/// only the outermost loops are kept.
	/// </summary>
	public IReadOnlyList<CurvePath> FillLoops()
	{
		// With fewer than two loops there is no nesting to resolve, and the same list instance is
		// returned.
		if (Style == HatchStyle.Normal || Loops.Count < 2)
		{
			return Loops;
		}

		// Depth 0 is an outermost loop. Outer keeps depths 0 and 1, and Ignore keeps depth 0 only.
		int maximumDepth = Style == HatchStyle.Outer ? 1 : 0;

		// One flattening tolerance for all the containment work, scaled to the drawing.
		BoundingBox3d allExtents = BoundingBox3d.Empty;
		foreach (CurvePath loop in Loops)
		{
			allExtents = allExtents.Union(loop.GetExtents());
		}

		// The tolerance is 1e-4 of the extents diagonal, floored at 1e-9. A 100-unit diagonal
		// gives 0.01. The fixed value applies when the loops have no extents.
		double flattenTolerance = allExtents.IsEmpty
			? 1e-6
			: Math.Max((allExtents.Max - allExtents.Min).Length * 1e-4, 1e-9);
		List<List<Vector3d>> polygons = Loops.Select(loop => loop.Flatten(flattenTolerance)).ToList();
		List<CurvePath> kept = [];
		for (int index = 0; index < Loops.Count; index++)
		{
			int depth = 0;
			// The scan stops as soon as depth exceeds the limit, because the loop is dropped
			// whatever the remaining loops say.
			for (int other = 0; other < Loops.Count && depth <= maximumDepth; other++)
			{
				// A loop that flattens to no points keeps depth 0 and is always kept.
				if (other == index || polygons[index].Count == 0)
				{
					continue;
				}

				// Nesting depth counts the loops that contain this loop's first flattened vertex.
				// Only that one point is tested, so a loop that merely touches or crosses another
				// can be misjudged.
				if (PointInside(polygons[other], polygons[index][0]))
				{
					depth++;
				}
			}

			if (depth <= maximumDepth)
			{
				kept.Add(Loops[index]);
			}
		}

		return kept;
	}

	private static bool PointInside(List<Vector3d> polygon, Vector3d point)
	{
		bool inside = false;
		int count = polygon.Count;
		for (int index = 0, previous = count - 1; index < count; previous = index++)
		{
			Vector3d current = polygon[index];
			Vector3d prior = polygon[previous];
			// This is an even-odd ray cast towards +X. The Y-straddle test guarantees prior.Y !=
			// current.Y, so the division never divides by zero. Horizontal edges are skipped.
			if ((current.Y > point.Y) != (prior.Y > point.Y)
				&& point.X < (prior.X - current.X) * (point.Y - current.Y) / (prior.Y - current.Y) + current.X)
			{
				inside = !inside;
			}
		}

		return inside;
	}

	private double Tolerance()
	{
		BoundingBox3d extents = BoundingBox3d.Empty;
		foreach (CurvePath loop in Loops)
		{
			extents = extents.Union(loop.GetExtents());
		}

		if (!extents.IsEmpty)
		{
			// Strokes use 1e-5 of the diagonal, ten times finer than the containment flattening. A
			// 100-unit diagonal gives 0.001.
			return Math.Max((extents.Max - extents.Min).Length * 1e-5, 1e-9);
		}

		return 1e-6;
	}

	protected override void CloneCollections()
	{
		// The collections are copied so the clone stops sharing the lists. The cache is dropped
		// because it is keyed on the old list references.
		List<CurvePath> loops = this.Loops.ToList();
		List<HatchPatternLine> patternLines = PatternLines.ToList();
		List<Entity> boundary = BoundaryObjects.ToList();
		List<Vector3d> seeds = SeedPoints.ToList();
		Loops = loops;
		PatternLines = patternLines;
		BoundaryObjects = boundary;
		SeedPoints = seeds;
		_segmentCache = null;
	}

	public override void TransformBy(Matrix3d m)
	{
		Vector3d newNormal = PlanarTransform.TransformNormal(Normal, m);
		// The new normal is computed, and the OCS-to-OCS matrix built, from the old Normal before
		// it is overwritten below. Assigning Normal first would map the loops from the wrong
		// plane.
		Matrix3d ocs = PlanarTransform.OcsToOcs(Normal, m, newNormal);
		double uniform = PlanarTransform.UniformScale(m);

		// All new collections are built before any property is assigned.
		List<CurvePath> loops = this.Loops.Select(loop => loop.Transform(ocs)).ToList();
		List<HatchPatternLine> patternLines = this.PatternLines.Select(line => line.Transform(ocs, uniform)).ToList();
		List<Vector3d> seeds = this.SeedPoints.Select(ocs.Transform).ToList();
		// PatternOrigin is transformed along with PatternLines, because RebuildPattern offsets
		// freshly built lines by it.
		Vector3d patternOrigin = ocs.Transform(PatternOrigin);

		Loops = loops;
		PatternLines = patternLines;
		SeedPoints = seeds;
		PatternOrigin = patternOrigin;
		PatternAngle = PlanarTransform.TransformAngle(PatternAngle, ocs);
		// A non-uniform transform changes the scale only by the factor UniformScale reports.
		PatternScale *= uniform;
		Normal = newNormal;
		// The new transform multiplies on the left, so it applies after everything accumulated so
		// far.
		SourceTransform = m * SourceTransform;
		_segmentCache = null;
	}

	public override IEnumerable<Vector3d> GetGripPoints()
	{
		Matrix3d toWorld = Ocs.ToWorld(Normal);
		BoundingBox3d extents = BoundingBox3d.Empty;
		foreach (CurvePath loop in Loops)
		{
			extents = extents.Union(loop.Transform(toWorld).GetExtents());
		}

		// A hatch has at most one grip, at the centre of its world extents. It has none when the
		// loops have no extents.
		return extents.IsEmpty ? [] : [extents.Center];
	}

	private HatchPatternLine PositionLine(HatchPatternLine line) => line with { Origin = line.Origin + PatternOrigin };

	public override IEnumerable<EntityProperty> GetProperties()
	{
		string type = Gradient is not null
			? "Gradient"
			: PatternType switch
			{
				HatchPatternType.UserDefined => "User defined",
				HatchPatternType.Custom => "Custom",
				_ => "Predefined",
			};
		List<EntityProperty> properties =
		[
			new EntityProperty("Misc", "Type", type),
		];
		properties.AddRange(FillProperties());
		properties.Add(new EntityProperty("Geometry", "Area Count", Loops.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		return properties;
	}

	/// <summary>The fill rows: pattern, angle, scale or spacing, double flag, style, associativity.</summary>
	private IEnumerable<EntityProperty> FillProperties()
	{
		yield return new EntityProperty("Misc", "Pattern",
			Gradient?.Name ?? (PatternType == HatchPatternType.UserDefined ? "User defined" : PatternName));

		// Solid fills show no angle unless they are gradients. Gradients report the gradient
		// angle.
		if (!IsSolid || Gradient is not null)
		{
			yield return new EntityProperty("Misc", "Angle", Deg(Gradient?.Angle ?? PatternAngle));
		}

		if (!IsSolid && Gradient is null)
		{
			yield return new EntityProperty("Misc",
				PatternType == HatchPatternType.UserDefined ? "Spacing" : "Scale",
				F(PatternScale));
			if (PatternType == HatchPatternType.UserDefined)
			{
				yield return new EntityProperty("Misc", "Double", IsDouble ? "Yes" : "No");
			}
		}

		string style = Style switch
		{
			HatchStyle.Outer => "\u2116 2 (A)",
			HatchStyle.Ignore => "\u2116 3 (C)",
			_ => "\u2116 1 (B)",
		};
		yield return new EntityProperty("Misc", "Hatch Style", style);

		yield return new EntityProperty("Misc", "Associative", IsAssociative ? "Yes" : "No");
	}

	/// <summary>Cached pattern-stroke regeneration result and the inputs it keyed on.</summary>
	private PatternSegmentCache? _segmentCache;

	/// <summary>
	/// Regenerated pattern strokes keyed on the boundary (the loop list reference and
	/// its count), the pattern line list, and the style.
	/// </summary>
	private sealed record PatternSegmentCache(
		List<CurvePath> Loops,
		int LoopCount,
		List<HatchPatternLine> Lines,
		HatchStyle Style,
		List<(Vector3d Start, Vector3d End)>? Segments);
}
