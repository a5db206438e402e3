namespace JalteTia.Core.Terrain;

/// <summary>
/// None is zero, so a default value means no analysis.
/// </summary>
public enum TerrainAnalysisKind
{
	None,
	Elevation,
	Slope,
	/// <summary>Slope classes of relief (Embrapa table).</summary>
	Embrapa,
	Off = None, Soil = Embrapa,
}
