/*
 * Provides five write tools for a tool-calling layer: a rectangular grid of closed polylines,
 * strips cut from a closed contour, offset copies of a curve, a road axis with edge curves and a
 * name label, and aligned dimensions on region edges. GetToolDefinitions pairs each JSON argument
 * schema with its handler and a summary lambda. Handlers that create entities validate their
 * arguments first and then add everything inside one transaction named by ctx.UndoName. In the
 * dimension handler, local functions share state that grows as dimensions are committed: the
 * occupied dimension lines, the obstacle outlines and the set of edge keys already seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using CurveFactory = JalteTia.Editor.Geometry.CurveFactory;
using CurveOps = JalteTia.Editor.Geometry.CurveOps;
using DimensionTools = JalteTia.Editor.Commands.DimensionTools;
using EditorSession = JalteTia.Editor.EditorSession;
using ITextMeasurer = JalteTia.Core.Text.ITextMeasurer;
using LineSeg = JalteTia.Editor.Geometry.LineSeg;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;
using PlanarCurve = JalteTia.Editor.Geometry.PlanarCurve;
using ScriptEditorUi = JalteTia.Editor.Scripting.ScriptEditorUi;
using Seg = JalteTia.Editor.Geometry.Seg;

namespace Subdivision2;

internal static class CadToolSet
{
	private const string NoLabelsHint = " Não escreve rótulos: depois cadastre os lotes com label_lots_batch.";

	/// <summary>
	/// Each ToolDefinition carries a name, two description strings, an object schema built from
	/// (name, schema, required) tuples, ToolKind.Write, the handler and a lambda that turns
	/// arguments into a short summary. Because this is a yield iterator, the schemas are rebuilt
	/// every time the sequence is enumerated.
	/// </summary>
	public static IEnumerable<ToolDefinition> GetToolDefinitions()
	{
		// Only the first four tuples are required. The rest are optional, and CreateLotGrid
		// supplies its own defaults for them.
		var gridArgs = new List<(string, JsonObject, bool)>
		{
			(StringTable.yu(), SchemaHelpers.PointSchema(StringTable.cHt()), true),
			(StringTable.Uj(), SchemaHelpers.StringProperty(StringTable.cHU()), true),
			(StringTable.abb(), SchemaHelpers.StringProperty(StringTable.cHu()), true),
			(StringTable.oE(), SchemaHelpers.NumberProperty(StringTable.cHV()), true),
			(StringTable.KQ(), SchemaHelpers.NumberProperty(StringTable.cHv()), false),
			(StringTable.abD(), SchemaHelpers.StringProperty(StringTable.cHW()), false),
			(StringTable.GetString234(), SchemaHelpers.StringProperty(StringTable.cHw()), false),
			(StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.cHX()), false),
			(StringTable.abd(), SchemaHelpers.NumberProperty(StringTable.cHx()), false)
		};
		// The shared area-format arguments are appended so that AreaLabelTools.ReadAreaFormat in
		// the handler can find them.
		gridArgs.AddRange(AreaLabelTools.AreaFormatArgs);
		gridArgs.Add((StringTable.GetString146(), SchemaHelpers.BooleanProperty(StringTable.cHY()), false));
		// The summary multiplies the column argument (default 0) by the row argument (default 1).
		// For example, 3 columns and 2 rows give 6.
		yield return new ToolDefinition(StringTable.EX(), StringTable.cHs(), StringTable.cHT(), SchemaHelpers.BuildObject(gridArgs.ToArray()), ToolKind.Write, CreateLotGrid,
			args => StringTable.CxS() + args.Int(StringTable.oE(), 0) * args.Int(StringTable.KQ(), 1) + StringTable.aaW());

		// Only the entity handle is required. The count and spacing tuples are both optional in
		// the schema, but SplitIntoStrips rejects calls that give both or neither.
		var stripArgs = new List<(string, JsonObject, bool)>
		{
			(StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.cdw()), true),
			(StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.cHz()), false),
			(StringTable.Uj(), SchemaHelpers.StringProperty(StringTable.chA()), false),
			(StringTable.abH(), SchemaHelpers.NumberProperty(StringTable.cha()), false),
			(StringTable.PX(), SchemaHelpers.StringProperty(StringTable.chB()), false),
			(StringTable.vU(), SchemaHelpers.BooleanProperty(StringTable.cEa()), false),
			(StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.cHX()), false)
		};
		stripArgs.AddRange(AreaLabelTools.AreaFormatArgs);
		stripArgs.Add((StringTable.abd(), SchemaHelpers.NumberProperty(StringTable.cHx()), false));
		yield return new ToolDefinition(StringTable.Ey(), StringTable.cHy(), StringTable.cHZ(), SchemaHelpers.BuildObject(stripArgs.ToArray()), ToolKind.Write, SplitIntoStrips,
			args => StringTable.cHQ());

		// The side enum lists the four values that OffsetCurve compares against. Any other value
		// makes it throw.
		var offsetArgs = new List<(string, JsonObject, bool)>
		{
			(StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.chc()), true),
			(StringTable.uj(), SchemaHelpers.StringProperty(StringTable.chD()), true),
			(StringTable.abN(), SchemaHelpers.EnumProperty(StringTable.chd(), new[] { StringTable.abn(), StringTable.aBv(), StringTable.nw(), StringTable.OR() }), false),
			(StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.chE()), false)
		};
		offsetArgs.AddRange(SchemaHelpers.Common);
		yield return new ToolDefinition(StringTable.eA(), StringTable.chb(), StringTable.chC(), SchemaHelpers.BuildObject(offsetArgs.ToArray()), ToolKind.Write, OffsetCurve,
			args => StringTable.abq() + ScriptTools.FormatNumber(args.Double(StringTable.uj())));

		// The schema marks the point list and the existing-axis handle as optional, but DrawRoad
		// requires exactly one of them. The width is the only required argument.
		yield return new ToolDefinition(StringTable.eb(), StringTable.btS(), StringTable.che(), SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
		{
			(StringTable.abr(), SchemaHelpers.PointArraySchema(StringTable.chF()), false),
			(StringTable.Li(), SchemaHelpers.ObjectProperty(StringTable.chf()), false),
			(StringTable.GetString232(), SchemaHelpers.StringProperty(StringTable.chG()), true),
			(StringTable.abW(), SchemaHelpers.BooleanProperty(StringTable.chg()), false),
			(StringTable.abu(), SchemaHelpers.BooleanProperty(StringTable.chH()), false),
			(StringTable.abV(), SchemaHelpers.ObjectProperty(StringTable.chh()), false),
			(StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.chI()), false),
			(StringTable.GetString285(), SchemaHelpers.StringProperty(StringTable.chi()), false),
			(StringTable.GetString266(), SchemaHelpers.ObjectProperty(StringTable.chJ()), false),
			(StringTable.aby(), SchemaHelpers.BooleanProperty(StringTable.chj()), false),
			(StringTable.abs(), SchemaHelpers.ObjectProperty(StringTable.chK()), false),
			(StringTable.abw(), SchemaHelpers.ObjectProperty(StringTable.chk()), false),
			(StringTable.abZ(), SchemaHelpers.ObjectProperty(StringTable.chL()), false)
		}), ToolKind.Write, DrawRoad, args =>
		{
			// A blank name still produces the named summary, because only null falls back to the
			// generic text.
			var name = args.OptionalString(StringTable.GetString246());
			if (name == null)
			{
				return StringTable.cHq();
			}
			return StringTable.cHR() + name;
		});

		// The side enum here has only two values, and these are the two that AddEdgeDimensionsCore
		// accepts.
		var dimensionArgs = new List<(string, JsonObject, bool)>();
		dimensionArgs.AddRange(AreaLabelTools.TargetArgs);
		dimensionArgs.AddRange(DimensionArgs);
		dimensionArgs.Add((StringTable.abN(), SchemaHelpers.EnumProperty(StringTable.chM(), new[] { StringTable.abn(), StringTable.aBv() }), false));
		dimensionArgs.AddRange(SchemaHelpers.Common);
		yield return new ToolDefinition(StringTable.Ev(), StringTable.cHr(), StringTable.chl(), SchemaHelpers.BuildObject(dimensionArgs.ToArray()), ToolKind.Write, AddEdgeDimensions,
			args => StringTable.cHr());
	}

	/// <summary>
	/// This is an expression-bodied property, so every access builds a new array. The four mode
	/// values are the same ones validated in AddEdgeDimensionsCore.
	/// </summary>
	private static (string Name, JsonObject Schema, bool Required)[] DimensionArgs =>
	[
		(StringTable.aBu(), SchemaHelpers.EnumProperty(StringTable.aBV(), new[] { StringTable.aBv(), StringTable.aBW(), StringTable.Yg(), StringTable.aBw() }), false),
		(StringTable.uj(), SchemaHelpers.StringProperty(StringTable.aBX()), false),
		(StringTable.aBx(), SchemaHelpers.ObjectProperty(StringTable.aBY()), false),
		(StringTable.aBy(), SchemaHelpers.StringProperty(StringTable.aBZ()), false),
		(StringTable.aBz(), SchemaHelpers.BooleanProperty(StringTable.abA()), false),
		(StringTable.GetString146(), SchemaHelpers.BooleanProperty(StringTable.aba()), false)
	];

	/// <summary>
	/// Each call creates a session around a new ScriptEditorUi. Callers use it for entity defaults
	/// and for its TextMeasurer.
	/// </summary>
	private static EditorSession OpenSession(ToolContext ctx)
	{
		return ctx.Session(new ScriptEditorUi());
	}

	/// <summary>
	/// Z is forced to 0 for every vertex, and the other vertex values are passed as 0. The polyline
	/// is not added to any transaction, so the caller must add it.
	/// </summary>
	private static Polyline CreateClosedPolyline(Layer layer, IEnumerable<Vector3d> points)
	{
		var polyline = new Polyline(layer, PolylineKind.Lightweight)
		{
			IsClosed = true
		};
		polyline.Vertices.AddRange(points.Select(p => new PolylineVertex(new Vector3d(p.X, p.Y, 0.0), 0.0, 0.0, 0.0)));
		return polyline;
	}

	/// <summary>
	/// The default is handed to args.Int. Any value below 1, including 0 and negatives, throws with
	/// the argument name in the message.
	/// </summary>
	private static int ReadPositiveInt(ToolArgs args, string name, int defaultValue)
	{
		var value = args.Int(name, defaultValue);
		if (value < 1)
		{
			throw new ToolArgumentException(StringTable.GetString103() + name + StringTable.abB());
		}
		return value;
	}

	private static Task<ToolOutcome> CreateLotGrid(ToolContext ctx)
	{
		var args = ctx.Args;
		var origin = args.Point(StringTable.yu());
		var width = args.Double(StringTable.Uj());
		var depth = args.Double(StringTable.abb());
		// Width and depth must both be strictly positive. A zero in either one throws before
		// anything is drawn.
		if (width <= 0 || depth <= 0)
		{
			throw new ToolArgumentException(StringTable.abC());
		}
		var columns = ReadPositiveInt(args, StringTable.oE(), 1);
		var rows = ReadPositiveInt(args, StringTable.KQ(), 1);
		// The product is computed in long so that large counts cannot overflow int before the
		// comparison. The cap is half the per-call entity limit: with a limit of 1000, 20 × 30 =
		// 600 lots is rejected.
		if ((long)columns * (long)rows > ctx.Limits.MaxEntitiesPerCall / 2)
		{
			throw new ToolArgumentException(StringTable.abc() + columns * rows + StringTable.kR());
		}
		// Gap and rotation both default to 0. The rotation is read through AngleRadians, so it is
		// used directly in radians.
		var gap = args.Double(StringTable.abD(), 0.0);
		var rotation = args.AngleRadians(StringTable.GetString234(), 0.0);
		// The start number only affects the numbering reported in the result. The geometry does
		// not depend on it.
		var startNumber = args.Int(StringTable.abd(), 1);
		var lots = new List<Polyline>();
		// The session's entity defaults stay in effect for as long as the transaction that creates
		// the lots is open.
		using (OpenSession(ctx).UseEntityDefaults())
		{
			using (var tx = ctx.Document.StartTransaction(ctx.UndoName))
			{
				var layer = ToolCatalog3.ResolveLayer(ctx, tx, args.OptionalString(StringTable.GetString238()) ?? StringTable.NC());
				for (var row = 0; row < rows; row++)
				{
					for (var column = 0; column < columns; column++)
					{
						// Each lot is offset by whole cells of size plus gap. With origin (0,0),
						// width 10, depth 20 and gap 1, column 2 of row 1 starts at (22,21).
						var x = origin.X + column * (width + gap);
						var y = origin.Y + row * (depth + gap);
						// The corners are listed counterclockwise and then rotated about the grid
						// origin, so the whole grid turns as a block. The Select is lazy and runs
						// when CreateClosedPolyline enumerates it.
						IEnumerable<Vector3d> corners = new Vector3d[]
						{
							new Vector3d(x, y, 0.0),
							new Vector3d(x + width, y, 0.0),
							new Vector3d(x + width, y + depth, 0.0),
							new Vector3d(x, y + depth, 0.0)
						}.Select(p => PolygonMath.RotateAround(p, origin, rotation));
						var lot = CreateClosedPolyline(layer, corners);
						tx.Add(lot, null);
						lots.Add(lot);
					}
				}
				// The commit happens before the result is built, so the handles and vertex
				// locations read below come from the committed lots.
				tx.Commit();
			}
		}
		var format = AreaLabelTools.ReadAreaFormat(args);
		// The bounding box covers every vertex of every rotated lot, so it encloses the grid even
		// when rotation is not 0.
		var points = lots.SelectMany(lot => lot.Vertices.Select(v => v.Location)).ToList();
		var (min, max) = PolygonMath.BoundingBox(points);
		var result = new JsonObject();
		// Every lot is the same rectangle, so a single width × depth area, formatted in the
		// requested unit, describes all of them.
		result[StringTable.GetString181()] = lots.Count + StringTable.abE() + ScriptTools.FormatNumber(width) + StringTable.Lx() + ScriptTools.FormatNumber(depth)
			+ StringTable.abe() + format.FormatConverted(width * depth) + StringTable.GetString170() + format.Unit + StringTable.abF();
		result[StringTable.GetString244()] = JsonExtensions.SelectToJsonArray(lots, lot => JsonExtensions.ToInvariantString(lot.Handle));
		// This is the inclusive number range. A start of 5 with 6 lots gives [5,10].
		result[StringTable.abf()] = new JsonArray((JsonNode)startNumber, (JsonNode)(startNumber + lots.Count - 1));
		result[StringTable.sJ()] = new JsonObject
		{
			[StringTable.GetString946()] = JsonExtensions.ToJsonArray(min),
			[StringTable.GetString950()] = JsonExtensions.ToJsonArray(max)
		};
		// When the flag is set, each lot also reports its number, its handle and its vertex
		// coordinates, in the same row-then-column order in which it was created.
		if (args.Bool(StringTable.GetString146(), false))
		{
			result[StringTable.aAz()] = JsonExtensions.SelectToJsonArray(lots.Select((lot, index) => new JsonObject
			{
				[StringTable.GetString46()] = startNumber + index,
				[StringTable.GetString1046()] = JsonExtensions.ToInvariantString(lot.Handle),
				[StringTable.lX()] = JsonExtensions.SelectToJsonArray(lot.Vertices, vertex => JsonExtensions.ToJsonArray(vertex.Location))
			}), node => node);
		}
		return Task.FromResult(ToolOutcome.Json(result));
	}

	private static Task<ToolOutcome> SplitIntoStrips(ToolContext ctx)
	{
		var args = ctx.Args;
		// The single handle is wrapped in a one-element array so that ToolArgs.Entities resolves
		// it through the normal lookup. The first resolved entity is then used.
		var request = new JsonObject
		{
			[StringTable.GetString244()] = new JsonArray((JsonNode)args.String(StringTable.GetString1046()))
		};
		var source = new ToolArgs(request).Entities(ctx.Document, StringTable.GetString244(), 1)[0];
		// The source is tessellated into a point contour. Entities that cannot be tessellated
		// (null result) throw.
		var contour = PolygonMath.TessellateEntity(source) ?? throw new ToolArgumentException(StringTable.abG());
		// The contour is reversed to positive signed area, so that every later clip and area step
		// starts from the same winding.
		if (PolygonMath.SignedArea(contour) < 0.0)
		{
			contour.Reverse();
		}
		// Exactly one of count and spacing must be given. If both are present or both are absent,
		// the call throws.
		if (args.Has(StringTable.GetString176()) == args.Has(StringTable.Uj()))
		{
			throw new ToolArgumentException(StringTable.abg());
		}
		Vector3d direction;
		double start;
		double extent;
		var angle = args.OptionalDouble(StringTable.PX());
		if (angle.HasValue)
		{
			var degrees = angle.GetValueOrDefault();
			// The angle is in degrees. Start and extent come from the projections of the whole
			// contour: at 90° the direction is (0,1) and the extent is the contour's height.
			direction = new Vector3d(Math.Cos(degrees * Math.PI / 180.0), Math.Sin(degrees * Math.PI / 180.0), 0.0);
			start = contour.Min(p => PolygonMath.Dot(p, direction));
			extent = contour.Max(p => PolygonMath.Dot(p, direction)) - start;
		}
		else
		{
			// Without an explicit index, the longest edge is used, and the last edge wraps back to
			// vertex 0. MaxBy keeps the first edge when lengths tie.
			var edge = args.Has(StringTable.abH())
				? args.Int(StringTable.abH(), 0)
				: Enumerable.Range(0, contour.Count).MaxBy(i => (contour[(i + 1) % contour.Count] - contour[i]).Length);
			if (edge < 0 || edge >= contour.Count)
			{
				throw new ToolArgumentException(StringTable.abh() + (contour.Count - 1) + StringTable.GetString165());
			}
			var edgeVector = contour[(edge + 1) % contour.Count] - contour[edge];
			// The direction is normalized, but start and extent come only from this edge's two
			// endpoints. An edge from (0,0) to (30,0) gives start 0 and extent 30, even if the
			// contour reaches further along that direction.
			direction = edgeVector * (1.0 / edgeVector.Length);
			var first = PolygonMath.Dot(contour[edge], direction);
			var second = PolygonMath.Dot(contour[(edge + 1) % contour.Count], direction);
			start = Math.Min(first, second);
			extent = Math.Abs(second - first);
		}
		var totalArea = PolygonMath.Area(contour);
		var cuts = new List<double>();
		int count;
		if (args.Has(StringTable.GetString176()))
		{
			// Count mode cuts strips of equal area. Each cut is found by bisecting between the
			// lowest and highest projections of the whole contour, not the edge-based start and
			// extent.
			count = ReadPositiveInt(args, StringTable.GetString176(), 1);
			var lowest = contour.Min(p => PolygonMath.Dot(p, direction));
			var highest = contour.Max(p => PolygonMath.Dot(p, direction));
			for (var strip = 1; strip < count; strip++)
			{
				// The targets are cumulative areas. A total of 1200 with count 3 gives targets 400
				// and 800, which produce 2 cuts.
				var target = totalArea * strip / count;
				var low = lowest;
				var high = highest;
				// Eighty halvings shrink the search interval by a factor of 2^80. The search
				// relies on the clipped area growing as the cut moves in the direction.
				for (var iteration = 0; iteration < 80; iteration++)
				{
					var middle = (low + high) / 2.0;
					if (PolygonMath.Area(PolygonMath.ClipByHalfPlane(contour, direction, middle, true)) < target)
					{
						low = middle;
					}
					else
					{
						high = middle;
					}
				}
				cuts.Add((low + high) / 2.0);
			}
		}
		else
		{
			var spacing = args.Double(StringTable.Uj());
			if (spacing <= 0)
			{
				throw new ToolArgumentException(StringTable.abI());
			}
			// The 1E-09 keeps an exact multiple from being lost to rounding, so an extent of
			// 29.9999999999 with spacing 10 still gives 3 strips.
			count = (int)Math.Floor((extent + 1E-09) / spacing);
			// If the extent is shorter than one spacing, the tool returns a warning and creates
			// nothing.
			if (count < 1)
			{
				return Task.FromResult(ToolOutcome.Warning(StringTable.abi() + ScriptTools.FormatNumber(Math.Round(extent, 3)) + StringTable.abJ() + ScriptTools.FormatNumber(spacing) + StringTable.abj(), StringTable.abK()));
			}
			// The cuts split the extent evenly rather than stepping by the spacing. An extent of
			// 35 with spacing 10 gives count 3, with cuts at start + 11.667 and start + 23.333.
			for (var strip = 1; strip < count; strip++)
			{
				cuts.Add(start + extent * strip / count);
			}
		}
		// This cap is checked only after the cuts are found, so in count mode the bisection has
		// already run for an oversized count.
		if (count > ctx.Limits.MaxEntitiesPerCall / 2)
		{
			throw new ToolArgumentException(StringTable.abc() + count + StringTable.kR());
		}
		// Infinite outer bounds let the first and last strips skip one of their two clips.
		var bounds = new List<double> { double.NegativeInfinity };
		bounds.AddRange(cuts);
		bounds.Add(double.PositiveInfinity);
		var pieces = new List<List<Vector3d>>();
		for (var strip = 0; strip < count; strip++)
		{
			var piece = contour;
			if (!double.IsInfinity(bounds[strip]))
			{
				piece = PolygonMath.ClipByHalfPlane(piece, direction, bounds[strip], false);
			}
			if (!double.IsInfinity(bounds[strip + 1]))
			{
				piece = PolygonMath.ClipByHalfPlane(piece, direction, bounds[strip + 1], true);
			}
			// Pieces with fewer than 3 points or with near-zero area are dropped. As a result,
			// fewer pieces than count can be produced.
			if (piece.Count >= 3 && PolygonMath.Area(piece) > 1E-09)
			{
				pieces.Add(piece);
			}
		}
		var created = new List<Polyline>();
		using (var tx = ctx.Document.StartTransaction(ctx.UndoName))
		{
			var layer = ToolCatalog3.ResolveLayer(ctx, tx, args.OptionalString(StringTable.GetString238()) ?? StringTable.NC());
			foreach (var piece in pieces)
			{
				// The layer is assigned after CopyCommon so that the resolved layer is the one
				// kept on each piece.
				var polyline = CurveFactory.CopyCommon<Polyline>(source, CreateClosedPolyline(layer, piece));
				polyline.Layer = layer;
				tx.Add(polyline, null);
				created.Add(polyline);
			}
			// The source is erased in the same transaction unless the keep flag is set.
			if (!args.Bool(StringTable.vU(), false))
			{
				tx.Erase(source, null);
			}
			tx.Commit();
		}
		var format = AreaLabelTools.ReadAreaFormat(args);
		var startNumber = args.Int(StringTable.abd(), 1);
		var result = new JsonObject();
		result[StringTable.GetString181()] = StringTable.abk() + created.Count + StringTable.abL();
		result[StringTable.GetString244()] = JsonExtensions.SelectToJsonArray(created, polyline => JsonExtensions.ToInvariantString(polyline.Handle));
		// Pieces and created polylines are built in the same order, so index i of one matches
		// index i of the other.
		result[StringTable.aAz()] = JsonExtensions.SelectToJsonArray(pieces.Select((piece, index) => new JsonObject
		{
			[StringTable.GetString46()] = startNumber + index,
			[StringTable.GetString1046()] = JsonExtensions.ToInvariantString(created[index].Handle),
			[StringTable.GetString32()] = format.FormatConverted(PolygonMath.Area(piece)),
			[StringTable.aeg()] = format.FormatArea(GetExtentAlong(piece, direction))
		}), node => node);
		// When the source contour is not convex, a note is added to the result.
		if (!PolygonMath.IsConvex(contour))
		{
			result[StringTable.GetString200()] = StringTable.abl();
		}
		return Task.FromResult(ToolOutcome.Json(result));
	}

	/// <summary>
	/// This projects every point onto the axis and returns the spread. Points with x from 2 to 7 on
	/// axis (1,0) give 5. The result is a length only when the axis is a unit vector.
	/// </summary>
	private static double GetExtentAlong(List<Vector3d> points, Vector3d axis)
	{
		return points.Max(p => PolygonMath.Dot(p, axis)) - points.Min(p => PolygonMath.Dot(p, axis));
	}

	private static Task<ToolOutcome> OffsetCurve(ToolContext ctx)
	{
		var args = ctx.Args;
		var request = new JsonObject
		{
			[StringTable.GetString244()] = new JsonArray((JsonNode)args.String(StringTable.GetString1046()))
		};
		var source = new ToolArgs(request).Entities(ctx.Document, StringTable.GetString244(), 1)[0];
		// The source must convert to a PlanarCurve. Otherwise the call throws.
		var curve = PlanarCurve.From(source) ?? throw new ToolArgumentException(StringTable.abM());
		var distance = args.Double(StringTable.uj());
		// The distance must be strictly positive, and the side is chosen separately.
		if (distance <= 0)
		{
			throw new ToolArgumentException(StringTable.abm());
		}
		// When no side is given, closed curves default to the option that depends on winding, and
		// open curves default to the fixed +1 option.
		var side = args.OptionalString(StringTable.abN()) ?? (curve.Closed ? StringTable.abn() : StringTable.nw());
		// For an open curve this sign is only used if a winding-dependent option was requested,
		// and those options throw for open curves anyway.
		var counterClockwise = CurveOps.SignedArea(curve) > 0.0;
		int sign;
		if (side == StringTable.nw())
		{
			sign = 1;
		}
		else if (side == StringTable.OR())
		{
			sign = -1;
		}
		else if (side == StringTable.abn())
		{
			if (!curve.Closed)
			{
				throw new ToolArgumentException(StringTable.abO());
			}
			sign = counterClockwise ? -1 : 1;
		}
		else if (side == StringTable.aBv())
		{
			if (!curve.Closed)
			{
				throw new ToolArgumentException(StringTable.abO());
			}
			sign = counterClockwise ? 1 : -1;
		}
		else
		{
			throw new ToolArgumentException(StringTable.abo());
		}
		// Copies are offset at multiples of the distance, so 3 copies at distance 2 sit at 2, 4
		// and 6.
		var copies = ReadPositiveInt(args, StringTable.GetString176(), 1);
		var created = new List<Entity>();
		using (var tx = ctx.Document.StartTransaction(ctx.UndoName))
		{
			for (var copy = 1; copy <= copies; copy++)
			{
				// If one offset fails, the call throws inside the using block, and the Commit
				// below is never reached.
				var segments = CurveOps.Offset(curve, sign * distance * copy, 0) ?? throw new ToolArgumentException(StringTable.abP() + ScriptTools.FormatNumber(distance * copy) + StringTable.abp());
				// Each new entity is built from the source and its segments, and then gets the
				// common entity properties from the arguments.
				var entity = CurveFactory.Build(source, segments, curve.Closed);
				ToolCatalog3.ApplyEntityProperties(ctx, tx, entity);
				tx.Add(entity, null);
				created.Add(entity);
			}
			tx.Commit();
		}
		var result = new JsonObject();
		string message;
		if (copies != 1)
		{
			message = copies + StringTable.abQ();
		}
		else
		{
			message = StringTable.abq() + ScriptTools.FormatNumber(distance) + StringTable.SZ();
		}
		result[StringTable.GetString181()] = message;
		result[StringTable.GetString244()] = JsonExtensions.SelectToJsonArray(created, entity => JsonExtensions.ToInvariantString(entity.Handle));
		// Area is reported only for a single result, and only when that result can be tessellated.
		if (created.Count == 1)
		{
			var points = PolygonMath.TessellateEntity(created[0]);
			if (points != null)
			{
				result[StringTable.GetString32()] = JsonExtensions.RoundForJson(PolygonMath.Area(points));
			}
		}
		return Task.FromResult(ToolOutcome.Json(result));
	}

	private static Task<ToolOutcome> DrawRoad(ToolContext ctx)
	{
		var args = ctx.Args;
		var document = ctx.Document;
		var width = args.Double(StringTable.GetString232());
		if (width <= 0)
		{
			throw new ToolArgumentException(StringTable.abR());
		}
		// Exactly one of the point list and the existing-axis handle must be present.
		if (args.Has(StringTable.abr()) == args.Has(StringTable.Li()))
		{
			throw new ToolArgumentException(StringTable.abS());
		}
		var session = OpenSession(ctx);
		using (session.UseEntityDefaults())
		{
			using (var tx = document.StartTransaction(ctx.UndoName))
			{
				var layer = ToolCatalog3.ResolveLayer(ctx, tx, args.OptionalString(StringTable.abs()) ?? StringTable.abT());
				Entity axis;
				var existing = args.OptionalString(StringTable.Li());
				// An existing axis must be a Line, Polyline or Arc. It is registered with
				// tx.Modify before its layer is changed.
				if (existing != null)
				{
					var request = new JsonObject
					{
						[StringTable.GetString244()] = new JsonArray((JsonNode)existing)
					};
					axis = new ToolArgs(request).Entities(document, StringTable.GetString244(), 1)[0];
					if (!(axis is Line || axis is Polyline || axis is Arc))
					{
						throw new ToolArgumentException(StringTable.abt());
					}
					tx.Modify(axis, null);
					axis.Layer = layer;
				}
				else
				{
					// A new axis needs at least two points. It becomes an open lightweight
					// polyline with Z set to 0.
					var points = args.Points(StringTable.abr(), 2);
					var polyline = new Polyline(layer, PolylineKind.Lightweight);
					polyline.Vertices.AddRange(points.Select(p => new PolylineVertex(new Vector3d(p.X, p.Y, 0.0), 0.0, 0.0, 0.0)));
					tx.Add(polyline, null);
					axis = polyline;
				}
				var curve = PlanarCurve.From(axis) ?? throw new ToolArgumentException(StringTable.abU());
				// The line type is applied by default, with its scale derived from the road width
				// by ApplyLineType.
				if (args.Bool(StringTable.abu(), true))
				{
					ApplyLineType(ctx, tx, axis, width, args.OptionalString(StringTable.abV()));
				}
				var result = new JsonObject
				{
					[StringTable.abv()] = JsonExtensions.ToInvariantString(axis.Handle)
				};
				// The two edges are offsets of ±width/2 from the axis, so a width of 12 puts them
				// at +6 and -6. Each edge gets its own layer, a fixed line type and a scale of 1.
				if (args.Bool(StringTable.abW(), true))
				{
					var edgeLayer = ToolCatalog3.ResolveLayer(ctx, tx, args.OptionalString(StringTable.abw()) ?? StringTable.abX());
					var edges = new JsonArray();
					foreach (var side in new[] { 1, -1 })
					{
						var segments = CurveOps.Offset(curve, side * width / 2.0, 0) ?? throw new ToolArgumentException(StringTable.abx());
						var edge = CurveFactory.Build(axis, segments, curve.Closed);
						edge.Layer = edgeLayer;
						edge.LineTypeName = StringTable.sB();
						edge.LineTypeScale = 1.0;
						tx.Add(edge, null);
						edges.Add(JsonExtensions.ToInvariantString(edge.Handle));
					}
					result[StringTable.abY()] = edges;
				}
				var name = args.OptionalString(StringTable.GetString246());
				// A label is created only for a non-empty name, and the road width is passed as
				// its offset.
				if (name != null && name.Length > 0)
				{
					var label = CreateTextAlongSegment(ctx, tx, session, curve, name, width, args.Bool(StringTable.aby(), true), args.OptionalDouble(StringTable.GetString285()), args.OptionalString(StringTable.abZ()) ?? StringTable.abz());
					result[StringTable.lT()] = JsonExtensions.ToInvariantString(label.Handle);
				}
				tx.Commit();
				// The message and length are filled in after Commit, but still inside the using
				// block. The length is that of the axis curve.
				result[StringTable.GetString181()] = StringTable.aCA() + ScriptTools.FormatNumber(width) + StringTable.aCa()
					+ (name != null && name.Length > 0 ? StringTable.GetString1043() + name + StringTable.kR() : StringTable.GetString165());
				result[StringTable.aCB()] = JsonExtensions.RoundForJson(curve.Length);
				return Task.FromResult(ToolOutcome.Json(result));
			}
		}
	}

	/// <summary>
	/// When no line type name is given, a default one is used. The scale is width / 4 divided by
	/// the first nonzero pattern element's magnitude, rounded to 4 decimals. Width 12 with a first
	/// dash of 0.5 gives 6.
	/// </summary>
	internal static void ApplyLineType(ToolContext ctx, Transaction tx, Entity entity, double width, string linetype)
	{
		var name = DrawingToolSet.EnsureLineType(ctx, tx, linetype ?? StringTable.aCb());
		entity.LineTypeName = name;
		var lineType = ctx.Document.FindLineType(name);
		double patternLength;
		if (lineType == null)
		{
			patternLength = 0.0;
		}
		else
		{
			patternLength = lineType.Elements.Select(element => Math.Abs(element.Length)).FirstOrDefault(length => length > 0.0);
		}
		// If the line type cannot be found, or all its elements are zero, the existing scale is
		// left unchanged.
		if (patternLength > 0.0)
		{
			entity.LineTypeScale = Math.Round(width / 4.0 / patternLength, 4);
		}
	}

	/// <summary>
	/// The label is anchored at the midpoint of the longest straight segment. A curve with no
	/// straight segment throws.
	/// </summary>
	internal static Entity CreateTextAlongSegment(ToolContext ctx, Transaction tx, EditorSession session, PlanarCurve curve, string text, double offset, bool onAxis, double? height, string layer)
	{
		var longest = curve.Segs.OfType<LineSeg>().MaxBy(segment => segment.Length) ?? throw new ToolArgumentException(StringTable.aCC());
		var direction = longest.B - longest.A;
		var angle = Math.Atan2(direction.Y, direction.X);
		// The angle is folded by π so that text never reads upside down. A segment pointing west
		// (π) becomes 0, and one pointing straight down (-π/2) becomes π/2.
		if (angle > Math.PI / 2.0 + 1E-09)
		{
			angle -= Math.PI;
		}
		else if (angle <= -Math.PI / 2.0 + 1E-09)
		{
			angle += Math.PI;
		}
		var middle = (longest.A + longest.B) * 0.5;
		return AddLabel(ctx, tx, session, middle, angle, text, offset, onAxis, height ?? BlockSubdivisionTool.ResolveTextSize(ctx, StringTable.eC(), null), layer);
	}

	/// <summary>
	/// Without a style argument a default text style is ensured. With one, the style named in the
	/// arguments is resolved.
	/// </summary>
	private static TextStyle ResolveTextStyle(ToolContext ctx, Transaction tx)
	{
		if (!ctx.Args.Has(StringTable.GetString266()))
		{
			return DrawingToolSet.EnsureTextStyle(ctx, tx);
		}
		return ToolCatalog3.ResolveTextStyle(ctx);
	}

	private static Text CreateText(ToolContext ctx, Transaction tx, EditorSession session, Vector3d position, double rotation, string value, double height, string layer)
	{
		var style = ResolveTextStyle(ctx, tx);
		var text = new Text(ToolCatalog3.ResolveLayer(ctx, tx, layer), value, position, height)
		{
			Style = style
		};
		var widthFactor = style?.WidthFactor;
		// The style's width factor is used only when it is positive. Otherwise it is 1.
		text.WidthFactor = widthFactor.HasValue && widthFactor.GetValueOrDefault() > 0.0 ? style.WidthFactor : 1.0;
		text.Rotation = rotation;
		text.HorizontalAlignment = TextHorizontalAlignment.Center;
		text.VerticalAlignment = TextVerticalAlignment.Middle;
		// The alignment point and rotation must be set before the insert point is recomputed,
		// because the measurer derives the insert point from them.
		text.AlignmentPoint = position;
		text.UpdateInsertPointFromAlignment(session.TextMeasurer);
		return text;
	}

	private static Entity AddLabel(ToolContext ctx, Transaction tx, EditorSession session, Vector3d position, double rotation, string value, double offset, bool onAxis, double height, string layer)
	{
		// The normal is the left-hand perpendicular of the text direction. Off-axis labels are
		// shifted along it by a quarter of the offset.
		var normal = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0.0);
		var text = CreateText(ctx, tx, session, onAxis ? position : position + normal * (offset / 4.0), rotation, value, height, layer);
		Entity label;
		if (!onAxis)
		{
			label = text;
		}
		else
		{
			// On-axis text is converted to MText. Only the returned entity is added to the
			// transaction, not the intermediate Text.
			label = AreaLabelTools.ConvertToMText(ctx.Document, session.TextMeasurer, text, 0.3);
		}
		tx.Add(label, null);
		return label;
	}

	/// <summary>
	/// This uses the same folding rule as CreateTextAlongSegment: results fall in (-π/2, π/2] up to
	/// the 1E-09 tolerance.
	/// </summary>
	private static double NormalizeTextAngle(double angle)
	{
		if (angle > Math.PI / 2.0 + 1E-09)
		{
			angle -= Math.PI;
		}
		else if (angle <= -Math.PI / 2.0 + 1E-09)
		{
			angle += Math.PI;
		}
		return angle;
	}

	internal static List<Entity> PlaceLabelsAlongCurve(ToolContext ctx, Transaction tx, EditorSession session, PlanarCurve curve, string text, double offset, double? height, string layer, IReadOnlyList<NtsGeometry> obstacles)
	{
		// Only straight segments longer than 1E-06 count. A curve without any throws.
		var straightSegments = curve.Segs.OfType<LineSeg>().Where(segment => segment.Length > 1E-06).ToList();
		if (straightSegments.Count == 0)
		{
			throw new ToolArgumentException(StringTable.aCC());
		}
		var textHeight = height ?? BlockSubdivisionTool.ResolveTextSize(ctx, StringTable.eC(), null);
		var length = curve.Length;
		// There is one label per started 150 units beyond the first 150. Length 100 gives 1 label,
		// 320 gives 2 and 450 gives 3.
		var labelCount = 1 + (int)Math.Floor(Math.Max(0.0, length - 150.0) / 150.0);
		// The sample text is created at the origin only to measure its width, and it is never
		// added. If measuring fails, the width falls back to character count × height.
		var sample = CreateText(ctx, tx, session, Vector3d.Zero, 0.0, text, textHeight, layer);
		var outline = AreaLabelTools.MeasureEntityBounds(ctx.Document, session.TextMeasurer, sample);
		var textWidth = outline != null ? (outline[1] - outline[0]).Length : text.Length * textHeight;
		var obstacleGeometry = obstacles.Count > 0 ? GeometryOps.Union(obstacles) : null;
		var minHeight = 1.5 * BlockTools.GetDefaultInsertScale(ctx.Document) * AnnotationExport.GetPaperScale(ctx.Document);
		// Candidate heights shrink in steps of 0.15 of the full height while they stay above the
		// minimum, and then the minimum itself is added. Height 2 with minimum 1 gives 2, 1.7,
		// 1.4, 1.1 and 1.
		var heights = new List<double> { textHeight };
		for (var factor = 0.85; textHeight * factor > minHeight; factor -= 0.15)
		{
			heights.Add(textHeight * factor);
		}
		if (minHeight < textHeight)
		{
			heights.Add(minHeight);
		}
		var labels = new List<Entity>();
		// Each label is centered in its own equal share of the curve's length.
		var step = length / labelCount;
		for (var index = 0; index < labelCount; index++)
		{
			var center = step * (index + 0.5);
			var shift = Math.Max(textHeight / 4.0, step / 120.0);
			// Twice the number of shifts needed to cover half a share. Each height is tried at
			// every offset before a smaller height is considered.
			var attempts = 2 * (int)Math.Ceiling(step / 2.0 / shift);
			var placed = false;
			foreach (var candidateHeight in heights)
			{
				for (var attempt = 0; attempt <= attempts && !placed; attempt++)
				{
					// The offsets alternate around the center as 0, +shift, -shift, +2·shift,
					// -2·shift, and so on. Offsets beyond half a share are skipped.
					var delta = (attempt + 1) / 2 * shift * (attempt % 2 == 1 ? 1 : -1);
					if (!(Math.Abs(delta) > step / 2.0))
					{
						var slot = FindSlot(center + delta, candidateHeight);
						if (slot.HasValue)
						{
							var (point, rotation) = slot.GetValueOrDefault();
							labels.Add(AddLabel(ctx, tx, session, point, rotation, text, offset, true, candidateHeight, layer));
							placed = true;
						}
					}
				}
				if (placed)
				{
					break;
				}
			}
		}
		// If no slot was found anywhere, a single label is placed at the longest straight segment,
		// ignoring obstacles.
		if (labels.Count == 0)
		{
			labels.Add(CreateTextAlongSegment(ctx, tx, session, curve, text, offset, true, textHeight, layer));
		}
		return labels;

		(Vector3d Point, double Rotation)? FindSlot(double distance, double candidateHeight)
		{
			var travelled = 0.0;
			var width = textWidth * candidateHeight / textHeight;
			foreach (Seg segment in curve.Segs)
			{
				if (distance <= travelled + segment.Length && segment is LineSeg line)
				{
					var along = distance - travelled;
					// The label must keep half its width plus one height clear of both segment
					// ends.
					var margin = width / 2.0 + candidateHeight;
					if (along < margin || line.Length - along < margin)
					{
						return null;
					}
					var direction = (line.B - line.A) * (1.0 / line.Length);
					var point = line.A + direction * along;
					var rotation = NormalizeTextAngle(Math.Atan2(direction.Y, direction.X));
					// The clearance box is the text width plus one height on each side, by 1.6
					// heights, and it must not touch the union of the obstacles.
					var box = PolygonMath.CreateRectanglePolygon(point, width + 2.0 * candidateHeight, candidateHeight * 1.6, rotation);
					if (obstacleGeometry == null || !obstacleGeometry.Intersects(GeometryOps.Polygon(box, null)))
					{
						return (point, rotation);
					}
					return null;
				}
				travelled += segment.Length;
			}
			return null;
		}
	}

	/// <summary>
	/// The core work is synchronous, and its outcome is wrapped in a completed task.
	/// </summary>
	private static Task<ToolOutcome> AddEdgeDimensions(ToolContext ctx)
	{
		return Task.FromResult(AddEdgeDimensionsCore(ctx));
	}

	/// <summary>
	/// The first MText inside the dimension's block is measured when there is one. Otherwise the
	/// dimension's own bounds are measured with the flag set to true. Either path may return null.
	/// </summary>
	private static List<Vector3d> GetDimensionTextOutline(Document document, ITextMeasurer measurer, Dimension dimension)
	{
		var block = dimension.Block;
		MText mtext;
		if (block == null)
		{
			mtext = null;
		}
		else
		{
			mtext = block.Entities.OfType<MText>().FirstOrDefault();
		}
		if (mtext == null)
		{
			return AreaLabelTools.MeasureDimensionBounds(document, measurer, dimension, true);
		}
		return AreaLabelTools.MeasureEntityBounds(document, measurer, mtext);
	}

	/// <summary>
	/// Returns the text outline and the full dimension bounds, with any null results removed by
	/// OfType.
	/// </summary>
	private static List<List<Vector3d>> GetDimensionOutlines(Document document, ITextMeasurer measurer, Dimension dimension)
	{
		return new List<Vector3d>[]
		{
			GetDimensionTextOutline(document, measurer, dimension),
			AreaLabelTools.MeasureDimensionBounds(document, measurer, dimension, false)
		}.OfType<List<Vector3d>>().ToList();
	}

	private static ToolOutcome AddEdgeDimensionsCore(ToolContext ctx)
	{
		var args = ctx.Args;
		var document = ctx.Document;
		// Target regions are collected, and LotValidator.RejectExistingLots is called on them
		// before any transaction starts.
		var regions = AreaLabelTools.GetAreaEntities(ctx, true);
		LotValidator.RejectExistingLots(regions);
		var styleName = args.OptionalString(StringTable.aBx())?.Trim();
		using (var tx = document.StartTransaction(ctx.UndoName))
		{
			DimensionStyle dimensionStyle;
			if (styleName != null)
			{
				// A named style must already exist. Without a name, a style sized from the
				// annotation heights and the drawing scale is ensured.
				dimensionStyle = document.DimensionStyles[styleName] ?? throw new ToolArgumentException(StringTable.aCc() + styleName + StringTable.aCD());
			}
			else
			{
				dimensionStyle = DrawingToolSet.EnsureDimensionStyle(ctx, tx, BlockSubdivisionTool.ResolveAnnotationHeights(ctx).Dimension, BlockTools.GetDefaultInsertScale(document) * AnnotationExport.GetPaperScale(document));
			}
			// When this style value equals 1, TryPlaceAlongLines also tries the lifted text
			// positions.
			var showAllAttempts = dimensionStyle.Int(StringTable.aCd()) == 1;
			var textHeight = dimensionStyle.TextHeight * dimensionStyle.Scale;
			// The extension defaults to 2.5 text heights, so text height 2.5 at scale 1 gives
			// 6.25.
			var extensionLength = args.Double(StringTable.uj(), 2.5 * textHeight);
			if (extensionLength <= 0.0)
			{
				throw new ToolArgumentException(StringTable.abm());
			}
			// The first side option turns on the region-overlap check and keeps dimensions
			// outside. The second turns it off and flips unshared dimensions inward.
			var side = args.OptionalString(StringTable.abN()) ?? StringTable.abn();
			bool checkOverlap;
			if (side == StringTable.abn())
			{
				checkOverlap = true;
			}
			else if (side == StringTable.aBv())
			{
				checkOverlap = false;
			}
			else
			{
				throw new ToolArgumentException(StringTable.aCE());
			}
			var minLength = args.Double(StringTable.aBy(), 1E-06);
			var skipPlacement = args.Bool(StringTable.aBz(), false);
			var session = OpenSession(ctx);
			var measurer = session.TextMeasurer;
			var seen = new HashSet<(long, long, long, long)>();
			// Edge keys are quantized to one millionth of the largest region's bounding-box side,
			// with that side treated as at least 1. A largest side of 200 gives scale 5000, so
			// coordinates round to 0.0002.
			var scale = 1E+06 / Math.Max(1.0, regions.Max(region =>
			{
				var (min, max) = PolygonMath.BoundingBox(region.Polygon);
				return Math.Max(max.X - min.X, max.Y - min.Y);
			}));
			var mode = args.OptionalString(StringTable.aBu()) ?? StringTable.aBv();
			if (!(mode == StringTable.aBv() || mode == StringTable.aBW() || mode == StringTable.Yg() || mode == StringTable.aBw()))
			{
				throw new ToolArgumentException(StringTable.aCe());
			}
			// Counts how often each quantized edge occurs across all regions. A count above 1
			// marks an edge shared between regions.
			var edgeUse = regions.SelectMany(region => GetRegionEdges(region))
				.GroupBy(edge => BuildSegmentKey(edge.Item1, edge.Item2))
				.ToDictionary(group => group.Key, group => group.Count());
			var obstacleGeometry = GeometryOps.Union([.. regions.Select(region => (NtsGeometry)GeometryOps.Polygon(region.Polygon, null))]);
			// Existing visible texts, attributes and dimension texts near the regions become
			// obstacles, using a margin of four extension lengths.
			var obstacleOutlines = CollectTextObstacles(document, measurer, regions, extensionLength * 4.0);
			var createdDimensions = new List<Dimension>();
			var createdHandles = new List<string>();
			var skippedCount = 0;
			var sharedEdges = 0;
			var existingSegments = new List<(Vector3d, Vector3d)>();
			// The spacing kept around new dimension outlines is the larger of half a text height
			// and 0.525 × insert scale × paper scale.
			var minSpacing = Math.Max(textHeight * 0.5, 0.5 * BlockTools.GetDefaultInsertScale(document) * AnnotationExport.GetPaperScale(document) * 1.05);

			(long, long, long, long) BuildSegmentKey(Vector3d from, Vector3d to)
			{
				var fromX = (long)Math.Round(from.X * scale);
				var fromY = (long)Math.Round(from.Y * scale);
				var toX = (long)Math.Round(to.X * scale);
				var toY = (long)Math.Round(to.Y * scale);
				if ((fromX, fromY).CompareTo((toX, toY)) > 0)
				{
					return (toX, toY, fromX, fromY);
				}
				return (fromX, fromY, toX, toY);
			}

			// A candidate line is occupied when an earlier dimension line is parallel, lies within
			// 5% of a text height across, and overlaps it lengthwise by more than that tolerance.
			// For a candidate of length 10 and an earlier line projecting onto 8..14, the overlap
			// is min(14,10) - max(8,0) = 2.
			bool IsSegmentOccupied(Vector3d from, Vector3d to)
			{
				var direction = to - from;
				if (direction.Length < 1E-12)
				{
					return false;
				}
				direction = direction * (1.0 / direction.Length);
				var normal = new Vector3d(-direction.Y, direction.X, 0.0);
				var tolerance = textHeight * 0.05;
				return existingSegments.Exists(segment =>
				{
					var other = segment.Item2 - segment.Item1;
					if (other.Length < 1E-12 || Math.Abs(PolygonMath.Cross(direction, other * (1.0 / other.Length))) > 1E-06 || Math.Abs(PolygonMath.Dot(segment.Item1 - from, normal)) > tolerance)
					{
						return false;
					}
					var first = PolygonMath.Dot(segment.Item1 - from, direction);
					var second = PolygonMath.Dot(segment.Item2 - from, direction);
					return Math.Min(Math.Max(first, second), (to - from).Length) - Math.Max(Math.Min(first, second), 0.0) > tolerance;
				});
			}

			// The candidate outline is grown by the minimum spacing before it is tested against
			// every obstacle outline.
			bool IsNotOverlapping(List<Vector3d> outline)
			{
				return !obstacleOutlines.Exists(other => PolygonMath.ConvexPolygonsOverlap(other, ExpandPolygon(outline, minSpacing), textHeight * 0.05));
			}

			// Shrinking by 5% of a text height keeps an outline that only touches a region
			// boundary from counting as inside.
			bool IsOutsideRegion(List<Vector3d> outline)
			{
				return !obstacleGeometry.Intersects(GeometryOps.Polygon(ShrinkPolygon(outline, textHeight * 0.05), null));
			}

			bool IsAllowed(List<Vector3d> outline)
			{
				return !checkOverlap || IsOutsideRegion(outline);
			}

			// The text outline must pass the acceptance test, and both the text outline and the
			// full outline must clear every obstacle.
			bool TryPlaceDimension(Dimension dimension, Func<List<Vector3d>, bool> accept)
			{
				var outline = GetDimensionTextOutline(document, measurer, dimension);
				return outline != null && accept(outline) && GetDimensionOutlines(document, measurer, dimension).All(IsNotOverlapping);
			}

			// Occupied lines are dropped first. Each remaining line tries the default text
			// position and then the fractions 0.3, 0.7, 0.2 and 0.8 along the edge, regenerating
			// the dimension before each measurement.
			bool TryPlaceAlongLines(Dimension dimension, Vector3d from, Vector3d to, IEnumerable<(Vector3d, double)> lines, Func<List<Vector3d>, bool> accept, Transaction transaction)
			{
				var freeLines = lines.Where(line => !IsSegmentOccupied(from + line.Item1 * line.Item2, to + line.Item1 * line.Item2)).ToList();
				foreach (var (direction, distance) in freeLines)
				{
					foreach (var textPosition in new double?[] { null, 0.3, 0.7, 0.2, 0.8 })
					{
						dimension.DefinitionPoint = from + direction * distance;
						dimension.IsTextUserPositioned = textPosition.HasValue;
						if (textPosition.HasValue)
						{
							dimension.TextMiddlePoint = from + (to - from) * textPosition.GetValueOrDefault() + direction * distance;
						}
						DimensionTools.Regenerate(session, dimension, transaction);
						if (TryPlaceDimension(dimension, accept))
						{
							return true;
						}
					}
				}
				// The extra attempts lift the text 2.5, 4 or 6 text heights beyond the line, at
				// the middle and then at the quarter points. On failure, the dimension is left in
				// its last tried state.
				if (showAllAttempts)
				{
					foreach (var (direction, distance) in freeLines)
					{
						foreach (var lift in new[] { 2.5, 4.0, 6.0 })
						{
							foreach (var along in new[] { 0.5, 0.25, 0.75 })
							{
								dimension.DefinitionPoint = from + direction * distance;
								dimension.IsTextUserPositioned = true;
								dimension.TextMiddlePoint = from + (to - from) * along + direction * (distance + lift * textHeight);
								DimensionTools.Regenerate(session, dimension, transaction);
								if (TryPlaceDimension(dimension, accept))
								{
									return true;
								}
							}
						}
					}
				}
				return false;
			}

			// The dimension is created and styled here but not added, because CommitDimension
			// decides whether it is kept.
			Dimension CreateAlignedDimension(Vector3d from, Vector3d to, Transaction transaction)
			{
				var dimension = DimensionTools.NewDimension(session, DimensionType.Aligned);
				dimension.StyleName = dimensionStyle.Name;
				dimension.FirstPoint = from;
				dimension.SecondPoint = to;
				ToolCatalog3.ApplyEntityProperties(ctx, transaction, dimension);
				return dimension;
			}

			// An unplaced dimension is either counted and dropped when skipping is on, or forced
			// onto the given line with default text. Forced ones have their handles recorded for
			// the note in the result.
			bool CommitDimension(Dimension dimension, Transaction transaction, bool placed, Vector3d from, Vector3d to, Vector3d direction, double distance)
			{
				if (!placed)
				{
					if (skipPlacement)
					{
						skippedCount++;
						return false;
					}
					dimension.DefinitionPoint = from + direction * distance;
					dimension.IsTextUserPositioned = false;
					DimensionTools.Regenerate(session, dimension, transaction);
				}
				var edge = to - from;
				// This is the signed offset of the definition point across the edge. For edge
				// (10,0) with the point 3 units above, the offset is 3 and the recorded line is
				// shifted by (0,3).
				var offset = PolygonMath.Dot(dimension.DefinitionPoint - from, new Vector3d(-edge.Y, edge.X, 0.0) * (1.0 / edge.Length));
				var shift = new Vector3d(-edge.Y, edge.X, 0.0) * (offset / edge.Length);
				existingSegments.Add((from + shift, to + shift));
				transaction.Add(dimension, null);
				createdDimensions.Add(dimension);
				if (!placed)
				{
					createdHandles.Add(JsonExtensions.ToInvariantString(dimension.Handle));
				}
				// Each committed dimension becomes an obstacle for the ones placed after it, so
				// the order of placement matters.
				obstacleOutlines.AddRange(GetDimensionOutlines(document, measurer, dimension));
				// Exceeding the entity limit throws inside the using block, and the Commit below
				// is never reached.
				if (createdDimensions.Count > ctx.Limits.MaxEntitiesPerCall)
				{
					throw new ToolArgumentException(StringTable.cHS() + ctx.Limits.MaxEntitiesPerCall + StringTable.kR());
				}
				return true;
			}

			foreach (var region in regions)
			{
				// With positive signed area, the right-hand normal (edge.Y, -edge.X) points out of
				// the region. For edge (0,0)→(1,0) of a counterclockwise square, it is (0,-1).
				var counterClockwise = PolygonMath.SignedArea(region.Polygon) > 0.0;
				foreach (var (start, end) in GetRegionEdges(region))
				{
					var edge = end - start;
					if (edge.Length < minLength)
					{
						continue;
					}
					var key = BuildSegmentKey(start, end);
					var shared = edgeUse[key] > 1;
					// The second sighting of an edge is skipped, and in the mode that skips shared
					// edges the first sighting is skipped as well. In that mode, each shared edge
					// is counted twice.
					if (!seen.Add(key) || shared && mode == StringTable.aBw())
					{
						sharedEdges += shared ? 1 : 0;
						continue;
					}
					var normal = new Vector3d(edge.Y, -edge.X, 0.0) * (1.0 / edge.Length);
					var outwardNormal = counterClockwise ? normal : normal * -1.0;
					var dimension = CreateAlignedDimension(start, end, tx);
					var placeBetween = shared && (mode == StringTable.aBv() || mode == StringTable.aBW());
					if (placeBetween)
					{
						// The neighbor is the other region containing a point 0.1 text heights
						// outside the edge's midpoint.
						var neighbor = regions.FirstOrDefault(other => !ReferenceEquals(other, region) && PolygonMath.IsPointInPolygon(other.Polygon, (start + end) * 0.5 + outwardNormal * textHeight * 0.1));
						var gap = textHeight * 1.2;
						// One mode puts the dimension on the edge itself. The other tries both
						// sides at 1.2 and 2.16 text heights, so text height 2.5 gives lines at 3
						// and 5.4.
						var offsets = mode == StringTable.aBW()
							? new (Vector3d, double)[] { (outwardNormal, 0.0) }
							: new (Vector3d, double)[] { (outwardNormal * -1.0, gap), (outwardNormal, gap), (outwardNormal * -1.0, gap * 1.8), (outwardNormal, gap * 1.8) };
						// The text must avoid at least one of the two regions, except in the
						// on-edge mode, which accepts any outline.
						Func<List<Vector3d>, bool> clearsRegions = outline =>
							mode == StringTable.aBW()
							|| PolygonMath.AreDisjoint(region.Polygon, ShrinkPolygon(outline, textHeight * 0.05))
							|| neighbor != null && PolygonMath.AreDisjoint(neighbor.Polygon, ShrinkPolygon(outline, textHeight * 0.05));
						CommitDimension(dimension, tx, TryPlaceAlongLines(dimension, start, end, offsets, clearsRegions, tx), start, end, offsets[0].Item1, offsets[0].Item2);
					}
					else
					{
						// Outward is used when the overlap check is on or the edge is shared;
						// otherwise inward. The lines sit at 1, 1.7 and 2.4 extensions, so
						// extension 6.25 gives 6.25, 10.625 and 15.
						var offsetDirection = checkOverlap | shared ? outwardNormal : outwardNormal * -1.0;
						var lines = new[] { 1.0, 1.7, 2.4 }.Select(factor => (offsetDirection, extensionLength * factor)).ToList();
						CommitDimension(dimension, tx, TryPlaceAlongLines(dimension, start, end, lines, IsAllowed, tx), start, end, offsetDirection, extensionLength);
					}
				}
			}
			// Every edge of every region is processed before this single commit.
			tx.Commit();

			var result = new JsonObject();
			string sharedNote;
			if (sharedEdges <= 0)
			{
				sharedNote = StringTable.GetString165();
			}
			else
			{
				string countText;
				if (sharedEdges != 1)
				{
					countText = sharedEdges + StringTable.aCf();
				}
				else
				{
					countText = StringTable.aCG();
				}
				sharedNote = StringTable.GetString208() + countText + StringTable.aCg();
			}
			result[StringTable.GetString181()] = createdDimensions.Count + StringTable.aCF() + sharedNote;
			result[StringTable.GetString244()] = JsonExtensions.SelectToJsonArray(createdDimensions, dimension => JsonExtensions.ToInvariantString(dimension.Handle));
			result[StringTable.nI()] = dimensionStyle.Name;
			if (skippedCount > 0)
			{
				result[StringTable.aBe()] = skippedCount;
				result[StringTable.GetString200()] = skippedCount + StringTable.aCH();
			}
			// This note is written after the skipped-count note under the same key, so it replaces
			// that note when both apply. At most 20 handles are listed.
			if (createdHandles.Count > 0)
			{
				result[StringTable.GetString200()] = createdHandles.Count + StringTable.aCh() + string.Join(StringTable.GetString205(), createdHandles.Take(20)) + StringTable.aCI();
			}
			if (args.Bool(StringTable.GetString146(), false))
			{
				result[StringTable.EV()] = JsonExtensions.SelectToJsonArray(createdDimensions, dimension => new JsonObject
				{
					[StringTable.GetString1046()] = JsonExtensions.ToInvariantString(dimension.Handle),
					[StringTable.PO()] = JsonExtensions.RoundForJson((dimension.SecondPoint - dimension.FirstPoint).Length)
				});
			}
			return ToolOutcome.Json(result);
		}
	}

	/// <summary>
	/// A four-point outline is treated as a rectangle and grown along its own two side directions.
	/// (0,0),(4,0),(4,2),(0,2) with distance 1 becomes (-1,-1),(5,-1),(5,3),(-1,3).
	/// </summary>
	private static List<Vector3d> ExpandPolygon(List<Vector3d> points, double distance)
	{
		if (points.Count == 4)
		{
			var u = points[1] - points[0];
			var v = points[3] - points[0];
			// A degenerate side falls back to the x or y axis.
			u = u.Length < 1E-12 ? new Vector3d(1.0, 0.0, 0.0) : u * (1.0 / u.Length);
			v = v.Length < 1E-12 ? new Vector3d(0.0, 1.0, 0.0) : v * (1.0 / v.Length);
			return
			[
				points[0] - u * distance - v * distance,
				points[1] + u * distance - v * distance,
				points[2] + u * distance + v * distance,
				points[3] - u * distance + v * distance
			];
		}
		// Other outlines are grown radially: each vertex moves the given distance away from the
		// centroid.
		var center = PolygonMath.Centroid(points);
		return points.Select(point => !((point - center).Length < 1E-12) ? point + (point - center) * (distance / (point - center).Length) : point).ToList();
	}

	/// <summary>
	/// Each vertex moves the given distance toward the centroid. Vertices already within that
	/// distance of the centroid stay where they are.
	/// </summary>
	private static List<Vector3d> ShrinkPolygon(List<Vector3d> points, double distance)
	{
		var center = PolygonMath.Centroid(points);
		return points.Select(point => !((point - center).Length <= distance) ? point - (point - center) * (distance / (point - center).Length) : point).ToList();
	}

	private static List<List<Vector3d>> CollectTextObstacles(Document document, ITextMeasurer measurer, List<AreaLabelTools.AreaPolygon2> regions, double margin)
	{
		var points = regions.SelectMany(region => region.Polygon).ToList();
		var (minCorner, maxCorner) = PolygonMath.BoundingBox(points);
		var outlines = new List<List<Vector3d>>();
		// Only entities on layers that are on and not frozen are considered.
		foreach (var entity in document.CurrentSpace.Entities.Where(e => !e.Layer.IsFrozen && e.Layer.IsOn))
		{
			if (entity is Text || entity is MText)
			{
				var outline = AreaLabelTools.MeasureEntityBounds(document, measurer, entity);
				if (outline == null || !IsNear(outline))
				{
					continue;
				}
				outlines.Add(outline);
			}
			else if (entity is Insert insert)
			{
				foreach (var attribute in insert.Attributes.Where(a => !a.IsHidden))
				{
					var attributeOutline = AreaLabelTools.MeasureEntityBounds(document, measurer, attribute);
					if (attributeOutline != null && IsNear(attributeOutline))
					{
						outlines.Add(attributeOutline);
					}
				}
			}
			else if (entity is Dimension dimension)
			{
				var dimensionOutline = GetDimensionTextOutline(document, measurer, dimension);
				if (dimensionOutline != null && IsNear(dimensionOutline))
				{
					outlines.Add(dimensionOutline);
				}
			}
		}
		return outlines;

		// An outline is near when its bounding box overlaps the regions' combined bounding box
		// grown by the margin.
		bool IsNear(List<Vector3d> outline)
		{
			var (min, max) = PolygonMath.BoundingBox(outline);
			return max.X >= minCorner.X - margin && min.X <= maxCorner.X + margin && max.Y >= minCorner.Y - margin && min.Y <= maxCorner.Y + margin;
		}
	}

	/// <summary>
	/// Straight segments of the region's entity are preferred, flattened to Z = 0, and arcs are
	/// left out. Otherwise the polygon's edges are used, including the closing edge.
	/// </summary>
	private static List<(Vector3d, Vector3d)> GetRegionEdges(AreaLabelTools.AreaPolygon2 region)
	{
		var entity = region.Entity;
		if (entity != null)
		{
			var curve = PlanarCurve.From(entity);
			if (curve != null)
			{
				return curve.Segs.OfType<LineSeg>().Select(segment => (Flatten(segment.A), Flatten(segment.B))).ToList();
			}
		}
		return region.Polygon.Select((point, index) => (point, region.Polygon[(index + 1) % region.Polygon.Count])).ToList();
	}

	private static Vector3d Flatten(Vector3d point)
	{
		return new Vector3d(point.X, point.Y, 0.0);
	}
}
