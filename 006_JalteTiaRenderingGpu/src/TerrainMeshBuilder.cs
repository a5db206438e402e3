namespace JalteTia.Rendering.Gpu;
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;

/// <summary>
/// แปลง <see cref="ISurfaceModel"/> เป็นข้อมูลที่วาด 3D ได้: Triangle เอาเลย; Grid เรียงให้เป็นตาราง N×M.
/// </summary>
public static partial class TerrainMeshBuilder
{
	/// <summary>
	/// เพดานจำนวนยอดของตารางที่ส่งไป GPU — กริดที่ใหญ่กว่านี้จะถูกข้ามโหนดเป็นช่วง ๆ.
	/// </summary>
	public const int MaxGridVertices = 4_000_000;

	/// <summary>Floats per vertex: position, normal and texture coordinate (3 + 3 + 2).</summary>
	public const int FloatsPerVertex = 8;

	/// <summary>The discipline prefix of civil layer names (C-TOPO and the like).</summary>
	private const string CivilPrefix = "C-";

	/// <summary>
	/// <paramref name="surface"/> คือบล็อกที่มีโพลีไลน์คอนทัวร์; ถ้าเป็น null จะไม่มีคอนทัวร์.
	/// </summary>
	public static TerrainMesh3D Build(ISurfaceModel model, Insert surface = null)
	{
		var s = model.Statistics;

		var cx = (s.MinX + s.MaxX) / 2;
		var cy = (s.MinY + s.MaxY) / 2;
		var cz = s.MinZ;
		// The 1e-9 floor keeps UV division finite for models that are flat in X or Y.
		var dx = Math.Max(s.MaxX - s.MinX, 1e-9);
		var dy = Math.Max(s.MaxY - s.MinY, 1e-9);
		float[] vertices;
		uint[] indices;
		switch (model)
		{
			case GridModel grid:
				(vertices, indices) = BuildGrid(grid, cx, cy, cz, s.MinX, s.MaxY, dx, dy);
				break;
			case ITriangleMesh mesh:
				(vertices, indices) = BuildMesh(mesh, cx, cy, cz, s.MinX, s.MaxY, dx, dy);
				break;
			default:
				(vertices, indices) = BuildFacets(model, cx, cy, cz, s.MinX, s.MaxY, dx, dy);
				break;
		}

		return new TerrainMesh3D
		{
			Vertices = vertices,
			Indices = indices,
			CenterX = cx,
			CenterY = cy,
			CenterZ = cz,
			MinZ = 0,
			MaxZ = (float)(s.MaxZ - cz),
			Radius = (float)(Math.Max(dx, dy) / 2),
			Contours = surface is null ? [] : BuildContours(surface, cx, cy, cz),
		};
	}

	private static void FillVertex(
		float[] v, int slot, SurfacePoint p, (double X, double Y) gradient,
		double cx, double cy, double cz, double minX, double maxY, double dx, double dy)
	{
		// Each vertex is eight floats: position (3), normal (3), UV (2).
		var o = slot * FloatsPerVertex;
		v[o] = (float)(p.X - cx);
		v[o + 1] = (float)(p.Y - cy);
		v[o + 2] = (float)(p.Z - cz);
		// normal จากเกรเดียนต์ (dZ/dX, dZ/dY)
		var n = Math.Sqrt(gradient.X * gradient.X + gradient.Y * gradient.Y + 1);
		v[o + 3] = (float)(-gradient.X / n);
		v[o + 4] = (float)(-gradient.Y / n);
		v[o + 5] = (float)(1 / n);
		// UV เทียบกรอบของโมเดล (v นับจากขอบบน)
		v[o + 6] = (float)((p.X - minX) / dx);
		v[o + 7] = (float)((maxY - p.Y) / dy);
	}

	/// <summary>Triangle list: เอาเลย วนเป็น index.</summary>
	private static (float[] Vertices, uint[] Indices) BuildMesh(
		ITriangleMesh mesh, double cx, double cy, double cz,
		double minX, double maxY, double dx, double dy)
	{
		var v = new float[(int)mesh.VertexSlots * FloatsPerVertex];

		System.Threading.Tasks.Parallel.For(0, (int)mesh.VertexSlots, slot =>
		{
			var p = mesh.VertexAt(slot);
			// Undefined heights are placed at the base level so the position stays finite.
			if (double.IsNaN(p.Z))
			{
				p = p with { Z = cz };
			}

			FillVertex(v, slot, p, mesh.VertexGradient(slot), cx, cy, cz, minX, maxY, dx, dy);
		});

		var triangles = new List<uint>((int)Math.Min(mesh.TriangleSlots * 3, int.MaxValue / 2));
		for (long t = 0; t < mesh.TriangleSlots; t++)
		{
			if (mesh.Triangle(t, out long a, out long b, out long c))
			{
				// Index truncation to uint assumes vertex slots fit in 32 bits.
				triangles.Add((uint)a);
				triangles.Add((uint)b);
				triangles.Add((uint)c);
			}
		}

		return (v, triangles.ToArray());
	}

	private static (float[] Vertices, uint[] Indices) BuildGrid(
		GridModel grid, double cx, double cy, double cz,
		double minX, double maxY, double dx, double dy)
	{
		// ข้ามโหนดทีละ step เพื่อไม่ให้เกิน MaxGridVertices
		var step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)grid.Columns * grid.Rows / MaxGridVertices)));
		// The +1 keeps column 0 and every step-th column after it, so the sampled grid never
		// exceeds the source size.
		var cols = (grid.Columns - 1) / step + 1;
		var rows = (grid.Rows - 1) / step + 1;
		var v = new float[cols * rows * FloatsPerVertex];
		var defined = new bool[cols * rows];
		System.Threading.Tasks.Parallel.For(0, rows, r =>
		{
			for (var c = 0; c < cols; c++)
			{
				var (x, y) = grid.NodePosition(c * step, r * step);
				var elevation = grid.Node(c * step, r * step);
				// โหนด NaN ไม่มีค่า: วางยอดไว้ที่ cz และไม่สร้างสามเหลี่ยมที่ใช้มัน
				defined[r * cols + c] = !double.IsNaN(elevation);
				// The gradient points uphill, opposite the downhill direction, with magnitude
				// equal to the slope.
				var gradient = grid.SlopeAt(x, y) is { Slope: > 0 } s
					? (-Math.Cos(s.DownhillDirection) * s.Slope, -Math.Sin(s.DownhillDirection) * s.Slope)
					: (0.0, 0.0);
				FillVertex(v, r * cols + c, new SurfacePoint(x, y, double.IsNaN(elevation) ? cz : elevation),
					gradient, cx, cy, cz, minX, maxY, dx, dy);
			}
		});

		// ถ้าแกนแถวกลับทิศกับแกนคอลัมน์ ให้สลับลำดับยอดเพื่อให้สามเหลี่ยมหันด้านเดียวกัน
		var east = grid.NodePosition(1, 1);
		var origin = grid.NodePosition(0, 0);
		// A negative product means the row and column axes run in opposite senses, which flips
		// winding.
		var northEastward = (east.X - origin.X) * (east.Y - origin.Y) < 0;

		var indices = new List<uint>(cols * rows * 6);
		for (var r = 0; r + 1 < rows; r++)
		{
			for (var c = 0; c + 1 < cols; c++)
			{
				var a = (uint)(r * cols + c);
				var b = a + 1;
				var d = (uint)((r + 1) * cols + c);
				var e = d + 1;

				// Each cell splits along the a–e diagonal, and a triangle is emitted only when all
				// three corners are defined.
				if (defined[a] && defined[b] && defined[e])
				{
					indices.AddRange(northEastward ? [a, e, b] : [a, b, e]);
				}

				if (defined[a] && defined[e] && defined[d])
				{
					indices.AddRange(northEastward ? [a, d, e] : [a, e, d]);
				}
			}
		}

		return (v, indices.ToArray());
	}

	// ยกคอนทัวร์ขึ้นเหนือพื้นเล็กน้อยให้มองเห็นบนผิว
	private const double ContourLift = 0.02;

	private static float[] BuildContours(Insert surface, double cx, double cy, double cz)
	{
		var v = new List<float>();
		foreach (var polyline in surface.Block.Entities.OfType<Polyline>().Where(IsContourLayer))
		{
			var points = polyline.Vertices.Select(x => x.Location).ToList();
			var z = (float)(polyline.Elevation - cz + ContourLift);
			// Closed polylines get one extra segment wrapping back to the first point; an open
			// polyline with one point gives zero segments.
			var segments = polyline.IsClosed ? points.Count : points.Count - 1;
			for (var i = 0; i < segments; i++)
			{
				var a = points[i];
				var b = points[(i + 1) % points.Count];
				v.AddRange([(float)(a.X - cx), (float)(a.Y - cy), z, (float)(b.X - cx), (float)(b.Y - cy), z]);
			}
		}

		return v.ToArray();
	}

	/// <summary>
	/// โพลีไลน์คอนทัวร์คือโพลีไลน์บนเลเยอร์ที่ชื่อขึ้นต้นด้วย <see cref="CivilPrefix"/>.
	/// </summary>
	private static bool IsContourLayer(Polyline p) => p.Layer.Name.StartsWith(CivilPrefix, StringComparison.Ordinal);

	private static (float[] Vertices, uint[] Indices) BuildFacets(
		ISurfaceModel model, double cx, double cy, double cz,
		double minX, double maxY, double dx, double dy)
	{
		var allVertices = new List<float>();
		var indices = new List<uint>();
		(double X, double Y) zero = (0, 0);
		// Vertices are not shared, so each triangle adds three new vertices, and normals stay flat
		// up because the gradient is zero.
		model.ForEachTriangle((a, b, c) =>
		{
			foreach (var p in new[] { a, b, c })
			{
				var v = new float[FloatsPerVertex];
				FillVertex(v, 0, p, zero, cx, cy, cz, minX, maxY, dx, dy);
				indices.Add((uint)(allVertices.Count / FloatsPerVertex));
				allVertices.AddRange(v);
			}
		}, null);

		return ([.. allVertices], [.. indices]);
	}
}
