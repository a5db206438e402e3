using System.Linq;

namespace JalteTia.Core.Terrain;

/// <summary>
/// The drainage ditch as plain triangle arrays, written relative to an origin: the earth
/// volume, the interior walls and floor, and the live water sheet. The water can be
/// re-packed against a fresh depth field with <see cref="BuildWater"/>.
/// </summary>
public sealed class DitchMesh
{
	/// <summary>Volume vertex floats: xyz (no color).</summary>
	public const int VolumeStride = 3;

	/// <summary>Interior vertex floats: xyz + nx ny nz + r g b + a per-corner wall value (-1 on the floor).</summary>
	public const int InteriorStride = 10;

	/// <summary>Water vertex floats: xyz + station + water depth + side (+1 left, -1 right).</summary>
	public const int WaterStride = 6;

	/// <summary>Sentinel meaning no depth lines.</summary>
	public const double NoDepthLines = -1d;

	/// <summary>Cap on how many section intervals a single route is meshed with.</summary>
	public const int MaxIntervals = 1200;

	/// <summary>Water thinner than this is not drawn.</summary>
	private const float WaterVisibleMin = 0.002f;

	/// <summary>Earth colors near the top and deep in the cut, then the floor and the flow states.</summary>
	public static readonly (float R, float G, float B) EarthTop = (0.66f, 0.47f, 0.28f);
	public static readonly (float R, float G, float B) EarthDeep = (0.40f, 0.27f, 0.16f);
	public static readonly (float R, float G, float B) Floor = (0.33f, 0.24f, 0.16f);
	public static readonly (float R, float G, float B) FlowsColor = (0.20f, 0.66f, 0.30f);
	public static readonly (float R, float G, float B) SlowColor = (0.95f, 0.76f, 0.12f);
	public static readonly (float R, float G, float B) RisingColor = (0.90f, 0.20f, 0.14f);

	/// <summary>Vertex arrays — empty but never null.</summary>
	public required float[] Volume { get; init; }

	/// <summary>Vertex arrays — empty but never null. <see cref="InteriorStride"/> floats/vertex.</summary>
	public required float[] Interior { get; init; }

	/// <summary>Vertex arrays — empty but never null. <see cref="WaterStride"/> floats/vertex.</summary>
	public required float[] Water { get; init; }

	public int VolumeTriangles => Volume.Length / (VolumeStride * 3);
	public int InteriorTriangles => Interior.Length / (InteriorStride * 3);
	public int WaterTriangles => Water.Length / (WaterStride * 3);
	/// <summary>
	/// Emptiness is judged by the interior, since every built route yields interior walls while
	/// volume or water may be empty.
	/// </summary>
	public bool IsEmpty => Interior.Length == 0;

	public static DitchMesh Empty => EmptyMesh;

	/// <summary>
	/// Each route's stations and options, kept so <see cref="BuildWater"/> can re-pack the
	/// water without re-sampling the routes.
	/// </summary>
	private List<(List<WaterStation> Stations, DitchOptions Options)> Rides = new();

	/// <summary>The origin the vertices were written relative to.</summary>
	private (double X, double Y, double Z) Origin;

	/// <summary>
	/// The empty mesh has no rides, so BuildWater on it returns no triangles.
	/// </summary>
	private static readonly DitchMesh EmptyMesh = new()
	{
		Volume = [],
		Interior = [],
		Water = [],
	};

	/// <summary>
	/// Rebuilds only the water triangles against a fresh depth field, riding the cached
	/// stations (no re-sampling, no geometry).
	/// </summary>
	public float[] BuildWater(Func<double, double, float> depth)
	{
		var into = new List<float>();

		foreach (var (stations, options) in Rides)
		{
			if (stations.Count < 2)
				continue;

			// Depths come from the midpoint of the floor, so the depth field is sampled in design
			// space, not relative to the origin.
			var first = OverWater(stations[0], depth);

			for (var i = 1; i < stations.Count; i++)
			{
				var last = OverWater(stations[i], depth);

				// A quad is drawn when either end is wet, so the water tapers to the dry end
				// instead of stopping short.
				if (first.Water > WaterVisibleMin || last.Water > WaterVisibleMin)
					AddWaterQuad(into, options, Origin, first, last);

				first = last;
			}

		}

		// With no rides, as on the empty mesh, the result is an empty array.
		return [.. into];
	}

	/// <summary>The design-space color of a ditch's flow state.</summary>
	public static (float R, float G, float B) StateColor(DitchState state)
		=> state switch
		{
			DitchState.Slow => SlowColor,
			DitchState.Rising => RisingColor,
			_ => FlowsColor,
		};

	/// <summary>
	/// The section of <paramref name="route"/> at <paramref name="station"/> — stationing,
	/// position, ground, invert, top width and flow state.
	/// </summary>
	public static DitchSection SectionAt(DrainageRoute route, double station)
	{
		var sample = DrainageRouter.SampleAt(route.Samples, station);

		return new DitchSection(sample.Station, sample.X, sample.Y, sample.Ground, sample.Bottom,
			route.Options.TopWidth(sample.Depth), route.StateAt(sample.Station));
	}

	/// <summary>
	/// Meshes every route that has at least two samples, writing vertices relative to
	/// <paramref name="origin"/>. <paramref name="ground"/> samples the terrain height
	/// (NaN where unknown).
	/// </summary>
	public static DitchMesh Build(IReadOnlyList<DitchMeshRoute> routes,
		Func<double, double, double> ground,
		(double X, double Y, double Z) origin, int maxIntervals = MaxIntervals)
	{
		// A route needs two samples to form any interval; shorter routes are dropped before
		// carving so they never shape the cut.
		var byRoute = routes.Where(r => r.Route.Samples.Count >= 2).ToList();

		if (byRoute.Count == 0)
			return Empty;

		// All routes are carved as one cut.
		var carver = new DitchCarver([.. byRoute.Select(r => DitchShape.From(r.Route))]);

		var volume = new List<float>();

		var interior = new List<float>();

		var water = new List<float>();

		// Remembered rides for `BuildWater`.
		var rides = new List<(List<WaterStation> Stations, DitchOptions Options)>();

		foreach (var piece in byRoute)
		{
			// At least 8 intervals are kept, even when the caller asks for fewer.
			var stations = Stations(piece, ground, Math.Max(maxIntervals, 8));
			rides.Add((stations, piece.Route.Options));

			for (var i = 0; i + 1 < stations.Count; i++)
			{
				var fromStation = stations[i];
				var toStation = stations[i + 1];
				var span = (fromStation.Station + toStation.Station) / 2;
				AddEarthCube(volume, fromStation, toStation, origin);

				// Left wall, floor tinted by the flow state, right wall.
				var tint = piece.State == null ? Floor : StateColor(piece.State(span));
				// The wall value runs from 0 at the bank top to the wall height at the floor edge;
				// the floor carries -1 at every corner.
				AddPatchPoint(interior, carver, origin, (fromStation.Lx, fromStation.Ly, fromStation.Lz),
					(fromStation.Blx, fromStation.Bly, fromStation.Bottom), (toStation.Blx, toStation.Bly, toStation.Bottom),
					(toStation.Lx, toStation.Ly, toStation.Lz), EarthTop, EarthDeep, EarthDeep, EarthTop,
					0, fromStation.Lz - fromStation.Bottom, toStation.Lz - toStation.Bottom, 0, (-fromStation.Nx, -fromStation.Ny));
				AddPatchPoint(interior, carver, origin, (fromStation.Blx, fromStation.Bly, fromStation.Bottom),
					(fromStation.Brx, fromStation.Bry, fromStation.Bottom), (toStation.Brx, toStation.Bry, toStation.Bottom),
					(toStation.Blx, toStation.Bly, toStation.Bottom), tint, tint, tint, tint, -1, -1, -1, -1, (0, 0));
				AddPatchPoint(interior, carver, origin,
					(fromStation.Brx, fromStation.Bry, fromStation.Bottom), (fromStation.Rx, fromStation.Ry, fromStation.Rz),
					(toStation.Rx, toStation.Ry, toStation.Rz), (toStation.Brx, toStation.Bry, toStation.Bottom),
					EarthDeep, EarthTop, EarthTop, EarthDeep, fromStation.Rz - fromStation.Bottom, 0, 0,
					toStation.Rz - toStation.Bottom, (fromStation.Nx, fromStation.Ny));
				if (fromStation.Water > WaterVisibleMin || toStation.Water > WaterVisibleMin)
					AddWaterQuad(water, piece.Route.Options, origin, fromStation, toStation);
			}

			var head = stations[0];
			var (headNX, headNY) = BankNormal(stations[0], stations[1]);
			// The head cap closes the start of the ditch, with a normal facing back against the
			// direction of travel.
			AddPatchPoint(interior, carver, origin,
				(head.Lx, head.Ly, head.Lz),
				(head.Rx, head.Ry, head.Rz),
				(head.Brx, head.Bry, head.Bottom),
				(head.Blx, head.Bly, head.Bottom),
				EarthTop, EarthTop, EarthDeep, EarthDeep, 0, 0, head.Rz - head.Bottom, head.Lz - head.Bottom,
				(headNX, headNY));

			// An open end is left without a cap so the ditch can run on into something else.
			if (!piece.OpenEnd)
			{
				var tail = stations[^1];
				var (tailNX, tailNY) = BankNormal(stations[^2], stations[^1]);
				AddPatchPoint(interior, carver, origin,
					(tail.Lx, tail.Ly, tail.Lz),
					(tail.Rx, tail.Ry, tail.Rz),
					(tail.Brx, tail.Bry, tail.Bottom),
					(tail.Blx, tail.Bly, tail.Bottom),
					EarthTop, EarthTop, EarthDeep, EarthDeep, 0, 0, tail.Rz - tail.Bottom, tail.Lz - tail.Bottom,
					(-tailNX, -tailNY));
			}
		}

		return new DitchMesh { Volume = [.. volume], Interior = [.. interior], Water = [.. water], Rides = rides, Origin = origin };
	}

	/// <summary>
	/// Unit heading along the ditch from the first station's floor midpoint to the
	/// second's; (1, 0) when they coincide.
	/// </summary>
	private static (double NX, double NY) BankNormal(WaterStation first, WaterStation second)
	{
		// The floor midpoints are used because they sit on the centreline, unlike the bank tops,
		// which move with the ground.
		var dx = (second.Blx + second.Brx - (first.Blx + first.Brx)) / 2;
		var dy = (second.Bly + second.Bry - (first.Bly + first.Bry)) / 2;
		var len = Math.Sqrt(dx * dx + dy * dy);

		// Coinciding stations fall back to +X so the end caps still get a normal.
		return len > 1e-12 ? (dx / len, dy / len) : (1, 0);
	}

	/// <summary>
	/// One cross-section of a route: the left top, the floor's left and right edges, the
	/// right top, the invert, the ground, the across-path direction, the flow state and
	/// the water depth (0 → no water here).
	/// </summary>
	private readonly record struct WaterStation(
		double Station,
		double Lx,
		double Ly,
		double Lz,
		double Blx,
		double Bly,
		double Brx,
		double Bry,
		double Rx,
		double Ry,
		double Rz,
		double Bottom,
		double Ground,
		double Nx,
		double Ny,
		DitchState State,
		float Water);

	/// <summary>The station with its water depth read from <paramref name="depth"/> at the floor's midpoint.</summary>
	private static WaterStation OverWater(WaterStation station, Func<double, double, float> depth)
		=> station with { Water = Math.Max(depth((station.Blx + station.Brx) / 2, (station.Bly + station.Bry) / 2), 0f) };

	/// <summary>
	/// One route's stations at no more than <paramref name="maxIntervals"/> intervals over
	/// its samples, always including the last. Each side's wall top is found where the
	/// side slope meets the ground.
	/// </summary>
	private static List<WaterStation> Stations(DitchMeshRoute piece, Func<double, double, double> ground, int maxIntervals)
	{
		var route = piece.Route;
		var samples = route.Samples;
		var options = route.Options;

		var buried = options.Kind == DitchKind.Buried;
		var halfBottom = (buried ? options.TrenchWidth : options.BaseWidth) / 2;
		// The slope is kept above zero because Chord divides by it.
		var slope = Math.Max(options.SideSlope, 1e-6);

		// Picks every stride-th sample so at most maxIntervals intervals remain, e.g. 2501 samples
		// with 1200 gives stride ceil(2500/1200) = 3, so indices 0, 3, ..., 2499.
		var stride = Math.Max(1, (int)Math.Ceiling((double)(samples.Count - 1) / maxIntervals));
		var indices = new List<int>();

		for (var i = 0; i < samples.Count; i += stride)
			indices.Add(i);

		// The stride can step past the final sample, so the last one is appended to keep the
		// route's end in the mesh.
		if (indices[^1] != samples.Count - 1)
			indices.Add(samples.Count - 1);

		var stations = new List<WaterStation>(indices.Count);

		foreach (var index in indices)
		{
			var sample = samples[index];
			var depth = Math.Max(sample.Depth, 0);

			// Half the top width at this depth: the path heading is measured over that span either side.
			var halfTop = Math.Max(halfBottom + (buried ? 0 : slope * depth), 0.25);
			var before = DrainageRouter.SampleAt(samples, Math.Max(sample.Station - halfTop, samples[0].Station));
			var after = DrainageRouter.SampleAt(samples, Math.Min(sample.Station + halfTop, samples[^1].Station));
			var dx = after.X - before.X;
			var dy = after.Y - before.Y;
			var len = Math.Sqrt(dx * dx + dy * dy);

			// Before and after coincide on a zero-length route piece, so an arbitrary +X heading
			// keeps the perpendicular finite.
			if (len <= 1e-12)
			{
				dx = 1;
				len = 1;
				dy = 0;
			}

			var perpX = -dy / len;
			var perpY = dx / len;

			var (left, leftG) = Chord(+1);
			var (right, rightG) = Chord(-1);

			// Water depths are read by sample index, so missing or short arrays give no water, and
			// negative depths become zero.
			var water = piece.Water != null && index < piece.Water.Count ? Math.Max(piece.Water[index], 0f) : 0f;

			stations.Add(new WaterStation(
				Station: sample.Station,
				Lx: sample.X + perpX * left,
				Ly: sample.Y + perpY * left,
				Lz: leftG,
				Blx: sample.X + perpX * halfBottom,
				Bly: sample.Y + perpY * halfBottom,
				Brx: sample.X - perpX * halfBottom,
				Bry: sample.Y - perpY * halfBottom,
				Rx: sample.X - perpX * right,
				Ry: sample.Y - perpY * right,
				Rz: rightG,
				Bottom: sample.Bottom,
				Ground: sample.Ground,
				Nx: perpX,
				Ny: perpY,
				State: route.StateAt(sample.Station),
				Water: water));

			// Half-width and height of the wall top on one side (+1 left, -1 right).
			(double Half, double Ground) Chord(double sign)
			{
				if (buried)
				{
					var g = ground(sample.X + sign * perpX * halfBottom, sample.Y + sign * perpY * halfBottom);
					// NaN terrain falls back to the section's own ground, and the wall top is
					// never set below the invert.
					return (halfBottom, double.IsNaN(g) ? sample.Ground : Math.Max(g, sample.Bottom));
				}

				// The upper bound keeps the hops from running far out when the ground keeps rising
				// away from the ditch.
				var maxHalf = halfBottom + slope * (depth * 3 + 1);
				var half = halfBottom + slope * depth;

				// A few fixed-point hops: move the half-width to where the side slope
				// reaches the ground found there, kept within [halfBottom, maxHalf].
				const int hops = 4;

				for (var i = 0; i < hops; i++)
				{
					var z = ground(sample.X + sign * perpX * half, sample.Y + sign * perpY * half);

					if (double.IsNaN(z))
						break;

					// Each hop moves the half-width to where a slope running up from the invert
					// meets the ground just sampled, e.g. base 2 (half 1), slope 2 and ground 1.5
					// above the invert gives half 1 + 2 * 1.5 = 4.
					half = Math.Clamp(halfBottom + slope * Math.Max(z - sample.Bottom, 0), halfBottom, maxHalf);
				}

				// The top height is taken from the final half-width instead of the last sample, so
				// the wall top lies exactly on the side slope even when the hops have not settled
				// or stopped on NaN.
				return (half, sample.Bottom + (half - halfBottom) / slope);
			}
		}

		return stations;
	}

	/// <summary>
	/// One closed earth prism between consecutive stations: the footprint between their
	/// outer edges, wound counter-clockwise, from one unit below the lower floor to above
	/// the higher bank. Degenerate footprints are skipped.
	/// </summary>
	private static void AddEarthCube(List<float> into, WaterStation first, WaterStation second, (double X, double Y, double Z) origin)
	{
		var footprint = new (double X, double Y)[]
		{
			(first.Lx, first.Ly), (first.Rx, first.Ry), (second.Rx, second.Ry), (second.Lx, second.Ly),
		};
		var area = 0.0;

		for (var i = 0; i < 4; i++)
		{
			var (x0, y0) = footprint[i];
			var (x1, y1) = footprint[(i + 1) % 4];
			// Coordinates are taken relative to the origin before the shoelace sum to keep the
			// products small and precise far from zero.
			area += (x0 - origin.X) * (y1 - origin.Y) - (x1 - origin.X) * (y0 - origin.Y);
		}

		if (Math.Abs(area) < 1e-12)
			return;

		// Swapping corners 1 and 3 reverses the loop, so every prism ends up counter-clockwise.
		if (area < 0)
			(footprint[1], footprint[3]) = (footprint[3], footprint[1]);

		var span = Math.Sqrt(Math.Pow(first.Lx - first.Rx, 2) + Math.Pow(first.Ly - first.Ry, 2));
		var bottomZ = Math.Min(first.Bottom, second.Bottom) - 1;
		// The top is raised by at least 2, or by the section width if wider, above the higher
		// bank.
		var topZ = Math.Max(Math.Max(first.Lz, first.Rz), Math.Max(second.Lz, second.Rz)) + Math.Max(2, span);

		void Vertex(int corner, bool up)
		{
			into.Add((float)(footprint[corner].X - origin.X));
			into.Add((float)(footprint[corner].Y - origin.Y));
			into.Add((float)((up ? topZ : bottomZ) - origin.Z));
		}

		// Top, then bottom.
		Vertex(0, true);
		Vertex(1, true);
		Vertex(2, true);
		Vertex(0, true);
		Vertex(2, true);
		Vertex(3, true);
		// The bottom triangles list corners in reverse order of the top so they face down.
		Vertex(0, false);
		Vertex(2, false);
		Vertex(1, false);
		Vertex(0, false);
		Vertex(3, false);
		Vertex(2, false);

		// Sides.
		for (var i = 0; i < 4; i++)
		{
			var next = (i + 1) % 4;
			// Each side quad runs bottom to top with the footprint's order, facing outward on a
			// counter-clockwise footprint.
			Vertex(i, false);
			Vertex(next, false);
			Vertex(next, true);
			Vertex(i, false);
			Vertex(next, true);
			Vertex(i, true);
		}
	}

	/// <summary>
	/// One interior quad as two triangles with per-corner colors and wall values. The
	/// corners are first sunk onto the carved surface; the face normal is then flipped to
	/// face <paramref name="toward"/> (biased slightly upward), or upward when
	/// <paramref name="toward"/> is zero. Degenerate quads are skipped.
	/// </summary>
	private static void AddPatchPoint(List<float> into, DitchCarver carver, (double X, double Y, double Z) origin,
		(double X, double Y, double Z) p0, (double X, double Y, double Z) p1,
		(double X, double Y, double Z) p2, (double X, double Y, double Z) p3,
		(float R, float G, float B) c0, (float R, float G, float B) c1,
		(float R, float G, float B) c2, (float R, float G, float B) c3,
		double du0, double du1, double du2, double du3,
		(double NX, double NY) toward)
	{
		p0 = SinkToCarve(p0, carver);
		p1 = SinkToCarve(p1, carver);
		p2 = SinkToCarve(p2, carver);
		p3 = SinkToCarve(p3, carver);

		// The normal is the cross product of the two diagonals, which works even for a quad that
		// is not flat.
		double ax = p2.X - p0.X, ay = p2.Y - p0.Y, az = p2.Z - p0.Z;
		double bx = p3.X - p1.X, by = p3.Y - p1.Y, bz = p3.Z - p1.Z;
		var normalX = ay * bz - az * by;
		var normalY = az * bx - ax * bz;
		var normalZ = ax * by - ay * bx;

		var normalLen = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);

		if (normalLen <= 1e-12)
			return;

		normalX /= normalLen;
		normalY /= normalLen;
		normalZ /= normalLen;

		// The 0.35 upward bias keeps a near-vertical wall lit from above when it is almost square
		// to the given direction.
		var signX = toward.NX == 0 && toward.NY == 0 ? normalZ : normalX * toward.NX + normalY * toward.NY + normalZ * 0.35;

		if (signX < 0)
		{
			normalX = -normalX;
			normalY = -normalY;
			normalZ = -normalZ;
		}

		var normal = (normalX, normalY, normalZ);

		AddVertex(into, origin, p0, normal, c0, du0);
		AddVertex(into, origin, p1, normal, c1, du1);
		AddVertex(into, origin, p2, normal, c2, du2);
		AddVertex(into, origin, p0, normal, c0, du0);
		AddVertex(into, origin, p2, normal, c2, du2);
		AddVertex(into, origin, p3, normal, c3, du3);
	}

	private static (double X, double Y, double Z) SinkToCarve((double X, double Y, double Z) point, DitchCarver carver)
		=> (point.X, point.Y, Math.Min(point.Z, carver.DitchZ(point.X, point.Y)));

	/// <summary>
	/// One water quad between consecutive stations: each corner sits at the water line on
	/// its side wall and carries its station, its water depth and its side.
	/// </summary>
	private static void AddWaterQuad(List<float> into, DitchOptions options, (double X, double Y, double Z) origin,
		WaterStation first, WaterStation second)
	{
		var buried = options.Kind == DitchKind.Buried;
		var halfBottom = (buried ? options.TrenchWidth : options.BaseWidth) / 2;

		// Depth is capped at the ground so the water never rises above the bank.
		(double X, double Y, double Z, float Depth) Corner(WaterStation station, double sign)
		{
			// E.g. ground 1.2 above the invert with water 1.5 gives depth 1.2.
			var depth = Math.Min(station.Water, Math.Max(station.Ground - station.Bottom, 0));
			// Buried ditches have straight walls, so their water stays the trench width at any
			// depth.
			var half = halfBottom + (buried ? 0 : options.SideSlope * depth);
			var midX = (station.Blx + station.Brx) / 2;
			var midY = (station.Bly + station.Bry) / 2;
			return (midX + sign * station.Nx * half, midY + sign * station.Ny * half,
				station.Bottom + depth, (float)depth);
		}

		void Add((double X, double Y, double Z, float Depth) corner, double station, float side)
		{
			into.Add((float)(corner.X - origin.X));
			into.Add((float)(corner.Y - origin.Y));
			into.Add((float)(corner.Z - origin.Z));
			into.Add((float)station);
			into.Add(corner.Depth);
			into.Add(side);
		}

		var leftU = Corner(first, 1);
		var rightU = Corner(first, -1);
		var leftV = Corner(second, 1);
		var rightV = Corner(second, -1);
		Add(leftU, first.Station, 1);
		Add(rightU, first.Station, -1);
		Add(rightV, second.Station, -1);
		Add(leftU, first.Station, 1);
		Add(rightV, second.Station, -1);
		Add(leftV, second.Station, 1);
	}

	private static void AddVertex(List<float> into, (double X, double Y, double Z) origin, (double X, double Y, double Z) point,
		(double X, double Y, double Z) normal, (float R, float G, float B) color, double inverseHalfWidth)
	{
		// Position relative to the origin, the face normal, the color, then the corner's wall value.
		into.Add((float)(point.X - origin.X));
		into.Add((float)(point.Y - origin.Y));
		into.Add((float)(point.Z - origin.Z));
		into.Add((float)normal.X);
		into.Add((float)normal.Y);
		into.Add((float)normal.Z);
		into.Add(color.R);
		into.Add(color.G);
		into.Add(color.B);
		into.Add((float)inverseHalfWidth);
	}
}
