namespace JalteTia.Rendering.Gpu;

/// <summary>
/// เมชภูมิประเทศ 3D ที่ <see cref="TerrainMeshBuilder"/> สร้าง; แต่ละยอดมีตำแหน่ง normal และ UV
/// โดยตำแหน่งอ้างอิงจากจุดศูนย์กลาง.
/// </summary>
public sealed class TerrainMesh3D
{
	/// <summary>
	/// Eight floats per vertex in the FloatsPerVertex layout, with positions relative to the
	/// centre.
	/// </summary>
	public required float[] Vertices { get; init; }

	public required uint[] Indices { get; init; }

	/// <summary>
	/// จุดศูนย์กลางของโมเดลที่ตำแหน่งยอดถูกเลื่อนมาอ้างอิง.
	/// </summary>
	public required double CenterX { get; init; }

	public required double CenterY { get; init; }

	public required double CenterZ { get; init; }

	/// <summary>
	/// Always 0, because heights are shifted so that the model's lowest point sits at CenterZ.
	/// </summary>
	public required float MinZ { get; init; }

	public required float MaxZ { get; init; }

	/// <summary>
	/// Half the larger horizontal extent of the model.
	/// </summary>
	public required float Radius { get; init; }

	/// <summary>
	/// เส้นคอนทัวร์เป็นคู่ปลายเส้น (X Y Z) ยกขึ้นเหนือพื้น 0.02 เพื่อให้เห็นบนผิว.
	/// </summary>
	public float[] Contours { get; init; } = [];

	public int VertexCount => Vertices.Length / TerrainMeshBuilder.FloatsPerVertex;
}
