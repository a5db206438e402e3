namespace JalteTia.Rendering.Gpu;
using System.Collections.Generic;

public sealed class TerrainOverlay3D
{
	public required IReadOnlyList<float[]> Frames { get; init; }

	public required uint[] Indices { get; init; }

	/// <summary>
	/// Index into Frames, which all share Indices.
	/// </summary>
	public int Frame { get; set; }
}
