using System.Globalization;
using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Raster;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Raster;
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The modelled ground: creates and refreshes the <c>UMB_SUPERFICIE</c> block that
/// holds a surface, caches its build, and follows the survey it came from.
/// </summary>
public static partial class TerrainSurfaces
{
	/// <summary>The app-data tag: a surface is an insert carrying its definition under this name.</summary>
	public const string RecordName = "UMB_SUPERFICIE";

	public const string PackRecord = "UMB_SUPERFICIE_PONTOS";

	public const string FaceRecord = "UMB_SUPERFICIE_FACES";

	public const string BlockPrefix = "UMB_SUPERFICIE$";

	public const string SurfaceLayer = "UMB-SUPERFICIE";

	public const string BorderLayer = "UMB-SUPERFICIE-BORDA";

	public const string TriangleLayer = "UMB-SUPERFICIE-TRIANGULOS";

	public const string PointLayer = "UMB-SUPERFICIE-PONTOS";

	/// <summary>Drawn triangles beyond this many and the picture is worthless and the repaint slow.</summary>
	public const long MaxDrawnTriangles = 250_000;

	/// <summary>
	/// The largest survey a surface is rebuilt from automatically; past it the surface
	/// is only marked out of date.
	/// </summary>
	public const int InlineRebuildPoints = 30_000;

	/// <summary>The most nodes a requested grid may have.</summary>
	public const long MaxResampledNodes = 64_000_000;

	static int reactorRegistered;

	public static TerrainDefinition Read(Entity e) => e is Insert i && i.GetAppData(RecordName) is { } json ? TerrainDefinition.FromJson(json) : null;

	public static bool IsSurface(Entity e) => e is Insert i && i.GetAppData(RecordName) is not null;

	/// <summary>Every surface in <paramref name="d"/>, in model order.</summary>
	public static IEnumerable<TerrainSurface> All(Document d)
	{
		foreach (Entity e in d.ModelSpace.Entities)
		{
			if (e is Insert i)
			{
				TerrainDefinition def = Read(i);
				if (def is { })
				{
					yield return new TerrainSurface(i, def);
				}
			}
		}
	}

	/// <summary>The surface called <paramref name="name"/> (case-insensitively), or null.</summary>
	public static TerrainSurface Find(Document d, string name) => string.IsNullOrWhiteSpace(name) ? null : All(d).FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// A surface name nothing here has taken: <paramref name="wanted"/> if free, else a
	/// numbered variant of it.
	/// </summary>
	public static string UniqueName(Document d, string wanted = null)
	{
		var used = All(d).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (!string.IsNullOrWhiteSpace(wanted) && !used.Contains(wanted.Trim()))
		{
			return wanted.Trim();
		}
		string prefix = string.IsNullOrWhiteSpace(wanted) ? "MT" : wanted.Trim();
		int n = string.IsNullOrWhiteSpace(wanted) ? 1 : 2;
		while (true)
		{
			string candidate = string.IsNullOrWhiteSpace(wanted) ? $"{prefix}_{n}" : $"{prefix}{StringTable.GetString1043()}{n}{StringTable.GetString922()}";
			if (!used.Contains(candidate))
			{
				return candidate;
			}
			n++;
		}
	}

	/// <summary>
	/// A surveyor's point description that is one point: the code, upper-cased.
	/// <c>MT CERCA DO PT PL 02</c> is <c>MT</c>.
	/// </summary>
	public static string CodeOf(string description)
	{
		string text = (description ?? string.Empty).Trim();
		int cut = text.IndexOfAny([' ', '\t', ';', ',']);
		return (cut < 0 ? text : text[..cut]).ToUpperInvariant();
	}

	/// <summary>
	/// The points a survey source names: compact point groups, survey point blocks
	/// filtered by handle, group, layer and code, and optionally plain CAD points.
	/// </summary>
	public static List<SurfacePoint> Gather(Document d, TerrainPointSource source, out int withoutElevation)
	{
		withoutElevation = 0;
		var codes = source.Codes.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToHashSet();
		var excluded = source.ExcludeCodes.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToHashSet();
		var layers = source.Layers.Where(l => !string.IsNullOrWhiteSpace(l)).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Handles are hexadecimal; one that does not parse becomes 0 and is then dropped, so a
		// list of only bad handles filters nothing.
		var handles = source.Handles.Select(h => ulong.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong v) ? v : 0UL).Where(h => h != 0).ToHashSet();
		var groups = source.Groups.Select(g => g.Trim()).Where(g => g.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// No groups, or the all-points group, lets every survey point block through; compact
		// groups are read only when some group is named.
		bool everyGroup = groups.Count == 0 || groups.Contains(PointGroups.AllName);
		var points = new List<SurfacePoint>();
		if (groups.Count > 0)
		{
			points.AddRange(PointGroups.CompactPointsOf(d, groups));
		}
		foreach ((Insert i, SurveyPoint p) in PointSurvey.Points(d))
		{
			if (handles.Count > 0 && !handles.Contains(i.Handle))
			{
				continue;
			}
			if (!everyGroup && !groups.Contains(p.Group))
			{
				continue;
			}
			if (layers.Count > 0 && !layers.Contains(i.Layer.Name))
			{
				continue;
			}
			string code = CodeOf(p.Description);
			// The exclude list beats the include list: a code in both is dropped.
			if (codes.Count > 0 && !codes.Contains(code) || excluded.Contains(code))
			{
				continue;
			}
			// A survey point's own elevation wins; the insert Z is used only when nonzero, so a
			// point sitting exactly at Z 0 with no elevation is counted as without elevation.
			double? z = p.Elevation ?? (Math.Abs(i.InsertPoint.Z) > 0 ? (double?)i.InsertPoint.Z : null);
			if (z is null || !double.IsFinite(z.Value))
			{
				withoutElevation++;
				continue;
			}
			points.Add(new SurfacePoint(i.InsertPoint.X, i.InsertPoint.Y, z.Value));
		}
		if (source.CadPoints)
		{
			foreach (Point point in d.ModelSpace.Entities.OfType<Point>())
			{
				if (handles.Count > 0 && !handles.Contains(point.Handle))
				{
					continue;
				}
				if (layers.Count > 0 && !layers.Contains(point.Layer.Name))
				{
					continue;
				}
				points.Add(new SurfacePoint(point.Location.X, point.Location.Y, point.Location.Z));
			}
		}
		return points;
	}

	/// <summary>
	/// The points embedded in <paramref name="insert"/>, in the order they were stored.
	/// The unpacked points are kept beside the pack they came from, so an unchanged pack
	/// is not decoded again.
	/// </summary>
	public static List<SurfacePoint> Embedded(Insert insert)
	{
		string packed = insert.GetAppData(PackRecord);
		if (string.IsNullOrEmpty(packed))
		{
			return [];
		}
		// The hit is tested by reference, not by content, so an equal pack stored again as a new
		// string is decoded once more.
		if (packedPoints.TryGetValue(insert, out PackedPointsCache cached) && ReferenceEquals(cached.Packed, packed))
		{
			// A copy is handed out so callers cannot alter the cached list.
			return cached.Points.ToList();
		}
		List<SurfacePoint> points = TerrainPointPack.Unpack(packed);
		packedPoints.AddOrUpdate(insert, new PackedPointsCache(packed, [.. points]));
		return points;
	}

	/// <summary>
	/// The inputs a build is a function of: the definition without its presentation,
	/// the host surface of a cut, the embedded packs, the drawing's path and the live
	/// survey points.
	/// </summary>
	static string Signature(Document d, Insert insert, TerrainDefinition def, IReadOnlyList<SurfacePoint> live)
	{
		var hash = new HashCode();
		// Presentation fields are reset to fixed values before hashing, so restyling or renaming a
		// surface keeps its cached build.
		hash.Add((def with { Name = string.Empty, Description = string.Empty, Style = new TerrainStyle(), Labels = new TerrainLabels(), Analysis = new TerrainAnalysis(), Reference = new TerrainReference(), OutOfDate = false, AutoRebuild = true }).ToJson());
		string host = def.CarvedFrom;
		if (host is not null)
		{
			TerrainSurface hostSurface = Find(d, host);
			// A surface naming itself as its host is skipped here, so the signature does not
			// recurse into itself.
			if (hostSurface is not null && !ReferenceEquals(hostSurface.Insert, insert))
			{
				// The host's build is hashed by object identity; the host's cache hands back the
				// same object until the host itself changes, so a rebuilt host changes this
				// signature.
				hash.Add(RuntimeHelpers.GetHashCode(Model(d, hostSurface.Insert)));
			}
			hash.Add(TerrainDrainage.DitchesKey(d, host));
		}
		hash.Add(insert.GetAppData(PackRecord)?.Length ?? 0);
		hash.Add(insert.GetAppData(PackRecord)?.GetHashCode(StringComparison.Ordinal) ?? 0);
		hash.Add(insert.GetAppData(FaceRecord)?.GetHashCode(StringComparison.Ordinal) ?? 0);
		hash.Add(d.FilePath);
		if (live is not null)
		{
			foreach (SurfacePoint p in live)
			{
				hash.Add(p);
			}
		}
		// The live point count is appended, with -1 for no live survey, so a hash collision alone
		// between a survey and a non-survey build still gives different signatures.
		return hash.ToHashCode().ToString(CultureInfo.InvariantCulture) + StringTable.SignatureSeparator() + (live is not null ? live.Count : -1).ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Builds a surface's model once per document state and answers from the cache
	/// while the signature stays the same.
	/// </summary>
	public static TerrainBuild Model(Document d, Insert insert)
	{
		TerrainDefinition def = Read(insert) ?? throw new InvalidOperationException("Not a terrain surface.");
		// Only survey surfaces with a point source gather live points; grids and cuts pass null.
		List<SurfacePoint> live = def.Kind == TerrainKind.Survey && def.Points is { } source
			? Gather(d, source, out _)
			: null;
		string signature = Signature(d, insert, def, live);
		if (builds.TryGetValue(insert, out SurfaceBuildCache hit) && hit.Signature == signature)
		{
			return hit.Build;
		}
		TerrainBuild build = Build(d, insert, def);
		builds.AddOrUpdate(insert, new SurfaceBuildCache(signature, build));
		return build;
	}

	/// <summary>Drops a surface's cached build.</summary>
	public static void Forget(Insert insert) => builds.Remove(insert);

	static TerrainBuild Build(Document d, Insert insert, TerrainDefinition def)
	{
		var warnings = new List<string>();
		string host = def.CarvedFrom;
		if (host is not null)
		{
			TerrainSurface hostSurface = Find(d, host);
			// A surface cut from itself is treated as having no host, which stops endless
			// recursion through Model.
			if (hostSurface is null || ReferenceEquals(hostSurface.Insert, insert))
			{
				return new TerrainBuild(null, [$"The surface it was cut from, '{host}', is gone."], 0);
			}
			TerrainBuild hostBuild = Model(d, hostSurface.Insert);
			// The cut keeps the host's warnings and source count but carves with the ditches
			// current now.
			return hostBuild.Model is ISurfaceModel h
				? new TerrainBuild(new CarvedSurfaceModel(h, new DitchCarver(TerrainDrainage.Ditches(d, host))), hostBuild.Warnings, hostBuild.SourcePoints)
				: new TerrainBuild(null, [.. hostBuild.Warnings, $"The surface it was cut from, '{host}', did not build."], 0);
		}
		// A grid is drawn off its own raster.
		if (def.Kind == TerrainKind.Grid)
		{
			if (def.Raster is not { } stored)
			{
				return new TerrainBuild(null, ["The grid has no height model."], 0);
			}
			try
			{
				GridModel model = OpenGrid(d, stored, warnings);
				// The node count of the grid stands for its source points, which feeds the inline
				// rebuild limit.
				return new TerrainBuild(model, warnings, model.Columns * model.Rows);
			}
			catch (Exception x) when (x is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
			{
				return new TerrainBuild(null, [$"Could not open the grid {stored.Path}: {x.Message}"], 0);
			}
		}

		// The survey's own points first, then the block's embedded ones.
		var points = new List<SurfacePoint>();
		if (def.Points is { } survey)
		{
			points.AddRange(Gather(d, survey, out int unusable));
			if (unusable > 0)
			{
				warnings.Add($"{unusable}{StringTable.ElevationlessPointsNote()}");
			}
		}
		List<SurfacePoint> embedded = Embedded(insert);
		var holes = TerrainFacePack.Unpack(insert.GetAppData(FaceRecord));
		// Faces with no gathered points describe a finished mesh, so the embedded vertices and
		// faces are taken as they are, without retriangulating.
		if (holes.Count > 0 && points.Count == 0)
		{
			// Stored faces with nothing else to triangulate against are used as they are.
			TinModel direct = TerrainEdits.BuildTin(embedded, holes, def);
			return new TerrainBuild(direct, warnings, embedded.Count);
		}
		points.AddRange(embedded);
		if (holes.Count > 0 && def.Breaklines.Count > 0)
		{
			warnings.Add("Edited faces are viewed with the cached design vertices. Move or recompute the breaklines to refresh the full drape.");
		}
		// Point-kind breaklines are left out of the count of breakline vertices.
		int breaklinePoints = def.Breaklines.Where(b => b.Kind != TerrainBreakline.PointsKind).Sum(b => b.VertexCount);
		// Breakline vertices count toward the three needed for a triangle, so two points plus a
		// two-vertex line may still build.
		if (points.Count + breaklinePoints < 3)
		{
			return new TerrainBuild(null, [.. warnings, "No points in the survey or the block to build from."], points.Count);
		}
		TinModel tin = TerrainEdits.BuildTin(points, def);
		warnings.AddRange(tin.Warnings.Select(w => w.Text));
		return new TerrainBuild(tin, warnings, points.Count + breaklinePoints);
	}

	/// <summary>
	/// The path <paramref name="path"/> resolves to on this machine now: itself if it
	/// exists, else next to the drawing.
	/// </summary>
	public static string ResolvePath(Document d, string path)
	{
		if (Path.IsPathRooted(path) && File.Exists(path))
		{
			return path;
		}
		string folder = string.IsNullOrEmpty(d.FilePath) ? null : Path.GetDirectoryName(d.FilePath);
		if (folder is not null)
		{
			// A rooted path that is missing is retried by its file name alone in the drawing's
			// folder; a relative one is taken against that folder.
			string beside = Path.Combine(folder, Path.IsPathRooted(path) ? Path.GetFileName(path) : path);
			if (File.Exists(beside))
			{
				return beside;
			}
		}
		return path;
	}

	/// <summary>
	/// The projected system and location a geographic raster is placed in: the UTM zone
	/// of its centre. Null for a raster with no system or a projected one.
	/// </summary>
	public static (CoordinateSystem System, GeoLocation Location)? AutoSystem(OrthoImageInfo info)
	{
		CoordinateSystem from = info.System;
		if (from is null || !from.IsGeographic)
		{
			return null;
		}
		(double centreLon, double centreLat) = info.Transform.Apply(info.Width / 2.0, info.Height / 2.0);
		(double lat, double lon) = from.ToLatLong(centreLon, centreLat);
		if (!double.IsFinite(lat) || !double.IsFinite(lon))
		{
			return null;
		}
		// SIRGAS UTM is chosen from the longitude zone and hemisphere; 31984 is used when no code
		// comes back.
		int code = PointCoordinates.SirgasUtm(PointCoordinates.Zone(lon), lat < 0) ?? 31984;
		CoordinateSystem to = CoordinateSystems.Find(code);
		(double planE, double planN) = to.FromLatLong(lat, lon);
		return (to, OrthoPlacement.AssignSystem(to, planE, planN));
	}

	/// <summary>Bilinear read of a DEM at a fractional image position. NaN off the raster.</summary>
	static float Bilinear(IDemSource source, double x, double y)
	{
		// Positions past the last row or column are off the raster, so the edge itself is
		// readable.
		if (x < 0 || y < 0 || x > source.Width - 1 || y > source.Height - 1)
		{
			return float.NaN;
		}
		// Clamping to Width-2 and Height-2 keeps x0+1 and y0+1 inside, so at the last column dx
		// becomes 1 and the read takes the right-hand sample; e.g. x=9 on width 10 gives x0=8,
		// dx=1. A raster one pixel wide or tall gives a negative index.
		int x0 = Math.Min((int)x, source.Width - 2);
		int y0 = Math.Min((int)y, source.Height - 2);
		double dx = x - x0, dy = y - y0;
		float a = source.Value(x0, y0), b = source.Value(x0 + 1, y0), c = source.Value(x0, y0 + 1), d = source.Value(x0 + 1, y0 + 1);
		return (float)(a * (1 - dx) * (1 - dy) + b * dx * (1 - dy) + c * (1 - dx) * dy + d * dx * dy);
	}

	static Insert AddSurfaceInsert(EditorSession s, Transaction tr, TerrainDefinition def, PackedSource packed)
	{
		Document d = s.Document;
		// A default reference on a new surface is filled with a suggested sheet; cut surfaces keep
		// theirs.
		if (def.Reference == new TerrainReference() && def.CarvedFrom is null)
		{
			def = def with { Reference = TerrainSheet.Suggest(d, def, DateTime.Now) };
		}
		Layer layer = PointSurvey.EnsureLayer(d, tr, StringTable.SurfaceInsertLayer(), 7);
		// Each block gets a fresh GUID-based name, so a rebuild never overwrites the block the
		// insert still shows until it is swapped in.
		var block = new BlockDefinition(StringTable.SurfaceBlockPrefix() + Guid.NewGuid().ToString(StringTable.GuidFormat())[..12]) { Description = StringTable.SurfaceBlockDescription() + def.Name };
		Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, block);
		var insert = new Insert(layer, block, Vector3d.Zero);
		insert.SetAppData(RecordName, def.ToJson());
		SetEmbedded(insert, packed);
		if (packed.Faces is not null)
		{
			insert.SetAppData(FaceRecord, packed.Faces);
		}
		tr.Add(insert, d.ModelSpace);
		return insert;
	}

	/// <summary>Stores the packed points on <paramref name="insert"/> and remembers their unpacked form.</summary>
	public static void SetEmbedded(Insert insert, PackedSource packed)
	{
		if (packed.Points is null)
		{
			return;
		}
		insert.SetAppData(PackRecord, packed.Points);
		if (packed.Unpacked is not null)
		{
			// The value is read back after storing so the cache is keyed by the very string
			// instance the insert holds, which the reference test in Embedded needs.
			string stored = insert.GetAppData(PackRecord);
			if (stored is not null)
			{
				packedPoints.AddOrUpdate(insert, new PackedPointsCache(stored, packed.Unpacked));
			}
		}
	}

	public static Insert Create(EditorSession s, Transaction tr, TerrainDefinition def, IReadOnlyList<SurfacePoint> embedded = null, IReadOnlyList<(int, int, int)> faces = null)
	{
		EngineeringSeal.Require(StringTable.SurfaceFeature());
		Insert insert = AddSurfaceInsert(s, tr, def, PackedSource.Pack(embedded, faces));
		Regenerate(s, tr, insert);
		return insert;
	}

	/// <summary>
	/// Creates a surface, packing large point or face sets as long work before the
	/// block is built.
	/// </summary>
	public static async Task<Insert> CreateAsync(EditorSession s, Transaction tr, TerrainDefinition def, IReadOnlyList<SurfacePoint> embedded = null, IReadOnlyList<(int, int, int)> faces = null, string title = "Montando a superfície")
	{
		EngineeringSeal.Require(StringTable.SurfaceFeature());
		// Only sets over 20,000 points or faces are packed as long work; smaller ones are packed
		// inline.
		PackedSource packed = (embedded is not null && embedded.Count > 20000) || (faces is not null && faces.Count > 20000)
			? await s.WorkAsync(title, _ => PackedSource.Pack(embedded, faces), false)
			: PackedSource.Pack(embedded, faces);
		Insert insert = AddSurfaceInsert(s, tr, def, packed);
		await RegenerateAsync(s, tr, insert, title);
		return insert;
	}

	public static void Update(EditorSession s, Transaction tr, Insert insert, TerrainDefinition def)
	{
		tr.Modify(insert, s.Document.ModelSpace);
		insert.SetAppData(RecordName, def.ToJson());
		Regenerate(s, tr, insert);
	}

	public static Task<TerrainBuild> UpdateAsync(EditorSession s, Transaction tr, Insert insert, TerrainDefinition def, string title = "Atualizando a superfície")
	{
		tr.Modify(insert, s.Document.ModelSpace);
		insert.SetAppData(RecordName, def.ToJson());
		return RegenerateAsync(s, tr, insert, title);
	}

	/// <summary>Builds the model and fills a new block for it, without touching the drawing's insert.</summary>
	static SurfaceBuildPlan PlanRebuild(EditorSession s, Transaction tr, Insert insert, TerrainDefinition def)
	{
		Document d = s.Document;
		var layers = new TerrainContours.PendingLayers();
		using (TerrainContours.BeginLayerScope(layers))
		{
			TerrainBuild build = Model(d, insert);
			// An interval of zero or less asks for one worked out from the built model.
			if (def.Style.Interval <= 0 && build.Model is { } intervalModel)
			{
				def = def with { Style = def.Style with { Interval = TerrainContours.Interval(s, def, intervalModel) } };
			}
			var block = new BlockDefinition(StringTable.SurfaceBlockPrefix() + Guid.NewGuid().ToString(StringTable.GuidFormat())[..12]) { Description = StringTable.SurfaceBlockDescription() + def.Name };
			var scales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
			var notes = new List<string>();
			if (build.Model is { } fillModel)
			{
				TerrainDisplay.Fill(s, tr, block, def, fillModel, scales, notes);
			}
			// Cancellation is checked after the heaviest fill step, before contour scales and
			// profile views.
			LongWork.ThrowIfCancelled();
			if (build.Model is { } contourModel && def.Style.ShowContours)
			{
				double minorScale = TerrainContours.MinorMinScale(s, def, contourModel);
				if (minorScale > 0)
				{
					scales[StringTable.MinorContourScaleKey()] = minorScale;
				}
			}
			// Profile views are rebuilt only when the model changed since this surface was last
			// drawn.
			bool sameModel = build.Model is not null && drawnModels.TryGetValue(insert, out object drawn) && ReferenceEquals(drawn, build.Model);
			var views = new List<TerrainProfiles.TerrainProfileRecord>();
			if (!sameModel)
			{
				LongWork.Step(StringTable.ProfilesStepText(), double.NaN);
				views = TerrainProfiles.BuildViewsForSurface(s, tr, def.Name);
			}
			return new SurfaceBuildPlan(def, build, block, scales, layers, views, notes);
		}
	}

	/// <summary>Puts a planned block in place of the surface's current one.</summary>
	static TerrainBuild ApplyPlan(EditorSession s, Transaction tr, Insert insert, SurfaceBuildPlan plan)
	{
		Document d = s.Document;
		plan.Layers.CommitLayers(d, tr);
		// Block entities get handles here, inside the transaction on the editor side, rather than
		// while planning in long work.
		foreach (Entity e in plan.Block.Entities)
		{
			e.Handle = d.AllocateHandle();
		}
		TerrainProfiles.SanitizeBlockText(plan.Block);
		Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, plan.Block);
		tr.Modify(insert, d.ModelSpace);
		insert.Block = plan.Block;
		insert.SetAppData(RecordName, plan.Definition.ToJson());
		insert.SetAppData(StringTable.ScalesRecord(), plan.Scales.Count > 0
			? string.Join(';', plan.Scales
				.OrderBy(kv => kv.Key == StringTable.MinorContourScaleKey() ? 0 : 1)
				.ThenBy(kv => kv.Key, StringComparer.Ordinal)
				.Select(kv => kv.Key + StringTable.ScaleSeparator() + kv.Value.ToString(StringTable.GetString118(), CultureInfo.InvariantCulture)))
			: null);
		foreach (string note in plan.Notes.Distinct())
		{
			s.WriteLine(note);
		}
		// The block just replaced is now unused and is removed here, with an undo record.
		RemoveOrphanBlocks(d, tr);
		TerrainProfiles.RebuildViews(s, tr, plan.Views);
		if (plan.Build.Model is { } model)
		{
			drawnModels.AddOrUpdate(insert, model);
		}
		else
		{
			drawnModels.Remove(insert);
		}
		TerrainSheet.Follow(s, tr);
		return plan.Build;
	}

	public static TerrainBuild Regenerate(EditorSession s, Transaction tr, Insert insert) => ApplyPlan(s, tr, insert, PlanRebuild(s, tr, insert, Read(insert)));

	/// <summary>Rebuilds the surface as long work and applies the result to the drawing.</summary>
	public static async Task<TerrainBuild> RegenerateAsync(EditorSession s, Transaction tr, Insert insert, string title = "Montando a superfície")
	{
		TerrainDefinition def = Read(insert);
		// Planning runs as long work and may be cancelled; the drawing is changed only in
		// ApplyPlan, after it returns.
		SurfaceBuildPlan plan = await s.WorkAsync(title, _ => PlanRebuild(s, tr, insert, def), true);
		return ApplyPlan(s, tr, insert, plan);
	}

	/// <summary>Removes surface blocks no model-space insert uses any more, undoably.</summary>
	internal static void RemoveOrphanBlocks(Document d, Transaction tr)
	{
		HashSet<BlockDefinition> used = d.ModelSpace.Entities.OfType<Insert>().Select(i => i.Block).ToHashSet();
		foreach (BlockDefinition block in d.Blocks.Where(b => b.Name.StartsWith(StringTable.SurfaceBlockPrefix(), StringComparison.Ordinal) && !used.Contains(b)).ToList())
		{
			d.Blocks.Remove(block);
			// The removal is recorded so undo puts the block back and redo removes it again.
			tr.Record(() => d.Blocks.Add(block), () => d.Blocks.Remove(block), false);
		}
	}

	/// <summary>Hooks the surface, drainage and profile followers into every commit, once per process.</summary>
	public static void EnsureReactor()
	{
		TerrainCommands.EnsureRegistered();
		// The exchange makes registration happen once even when called from several threads.
		if (Interlocked.Exchange(ref reactorRegistered, 1) == 0)
		{
			EditorSession.Committing += Follow;
			EditorSession.Committing += TerrainDrainage.Follow;
			EditorSession.Committing += TerrainProfiles.Follow;
		}
	}

	/// <summary>
	/// Refreshes or flags a surface whose breaklines were touched. False when none of
	/// its breaklines is among <paramref name="touched"/>.
	/// </summary>
	static bool FollowBreaklines(Transaction tr, EditorSession s, TerrainSurface surface, HashSet<ulong> touched)
	{
		TerrainDefinition def = surface.Definition;
		bool affected = TerrainBreaklines.Handles(def).Any(h => ulong.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong v) && touched.Contains(v));
		if (!affected)
		{
			return false;
		}
		// Size comes from the last cached build; a surface never built counts as small and
		// rebuilds inline.
		bool large = builds.TryGetValue(surface.Insert, out SurfaceBuildCache cached) && cached.Build.SourcePoints > InlineRebuildPoints;
		if (def.AutoRebuild && !large)
		{
			TerrainDefinition refreshed = TerrainBreaklines.Refresh(s.Document, def);
			// Refresh returns the same definition when nothing changed, so no update is made then.
			if (!ReferenceEquals(refreshed, def))
			{
				Update(s, tr, surface.Insert, refreshed);
			}
		}
		else if (!def.OutOfDate)
		{
			tr.Modify(surface.Insert, s.Document.ModelSpace);
			surface.Insert.SetAppData(RecordName, (def with { OutOfDate = true }).ToJson());
			s.WriteLine(StringTable.SurfacePrefixNote() + surface.Name + StringTable.BreaklinesOutOfDateNote());
		}
		return true;
	}

	static bool IsPointSource(Entity e) => e is Insert i && (i.GetAppData(StringTable.SurveyPointRecord()) is not null || PointGroups.IsCompact(i)) || e is Point;

	/// <summary>
	/// After a commit that added or touched survey points or breaklines, rebuilds the
	/// surfaces that depend on them, or marks them out of date.
	/// </summary>
	public static void Follow(Transaction tr, EditorSession s)
	{
		bool pointsChanged = tr.AddedEntities.Any(IsPointSource) || tr.TouchedEntities.Any(IsPointSource);
		HashSet<ulong> touchedLines = tr.TouchedEntities.Where(TerrainBreaklines.IsLinear).Select(e => e.Handle).ToHashSet();
		if (!pointsChanged && touchedLines.Count == 0)
		{
			return;
		}
		foreach (TerrainSurface surface in All(s.Document).ToList())
		{
			// Surfaces created in this same commit are already built from current points.
			if (tr.AddedEntities.Contains<Entity>(surface.Insert))
			{
				continue;
			}
			// A surface handled for its breaklines is not rebuilt again for points in the same
			// commit.
			if (touchedLines.Count > 0 && FollowBreaklines(tr, s, surface, touchedLines))
			{
				continue;
			}
			if (!pointsChanged || surface.Definition.Kind != TerrainKind.Survey || surface.Definition.Points is null)
			{
				continue;
			}
			// Surfaces over the inline limit, or with auto rebuild off, are only flagged out of
			// date, and only large ones get a note.
			bool large = builds.TryGetValue(surface.Insert, out SurfaceBuildCache cached) && cached.Build.SourcePoints > InlineRebuildPoints;
			if (surface.Definition.AutoRebuild && !large)
			{
				Regenerate(s, tr, surface.Insert);
			}
			else if (!surface.Definition.OutOfDate)
			{
				tr.Modify(surface.Insert, s.Document.ModelSpace);
				surface.Insert.SetAppData(RecordName, (surface.Definition with { OutOfDate = true }).ToJson());
				if (large)
				{
					s.WriteLine(StringTable.SurfacePrefixNote() + surface.Name + StringTable.LargeSurfaceOutOfDateNote());
				}
			}
		}
	}

	/// <summary>The last build of each surface, weakly held, under the signature it was built for.</summary>
	static readonly ConditionalWeakTable<Insert, SurfaceBuildCache> builds = [];

	/// <summary>The decoded embedded points of each surface, weakly held beside the pack they came from.</summary>
	static readonly ConditionalWeakTable<Insert, PackedPointsCache> packedPoints = [];

	/// <summary>The model each surface's block was last drawn from.</summary>
	static readonly ConditionalWeakTable<Insert, object> drawnModels = [];

	sealed class SurfaceBuildCache
	{
		public SurfaceBuildCache(string signature, TerrainBuild build)
		{
			Signature = signature;
			Build = build;
		}

		public string Signature { get; }

		public TerrainBuild Build { get; }
	}

	/// <summary>The packed points and faces a surface stores, with the points they were packed from.</summary>
	public sealed record PackedSource(string Points, IReadOnlyList<SurfacePoint> Unpacked, string Faces)
	{
		public static PackedSource Pack(IReadOnlyList<SurfacePoint> embedded, IReadOnlyList<(int, int, int)> faces = null)
		{
			if (embedded is not null && embedded.Count > 0)
			{
				LongWork.Step("Recomputing the cloud points used by this surface's mesh...", double.NaN);
			}
			return new(embedded is not null && embedded.Count > 0 ? TerrainPointPack.Pack(embedded) : null, embedded, faces is not null && faces.Count > 0 ? TerrainFacePack.Pack(faces) : null);
		}
	}

	sealed record PackedPointsCache(string Packed, IReadOnlyList<SurfacePoint> Points);

	sealed record SurfaceBuildPlan(TerrainDefinition Definition, TerrainBuild Build, BlockDefinition Block, Dictionary<string, double> Scales, TerrainContours.PendingLayers Layers, List<TerrainProfiles.TerrainProfileRecord> Views, List<string> Notes);
}
