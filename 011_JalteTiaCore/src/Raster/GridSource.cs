namespace JalteTia.Core.Raster;

/// <summary>
/// Unknown is zero, so a default value reads as an unset elevation kind.
/// </summary>
public enum DemKind
{
	Unknown,
	Surface,
	Terrain,
	// Names the Engineering code uses: DTM is the bare-earth terrain, DSM the top surface.
	Dtm = Terrain, DtmBareEarth = Terrain, Dsm = Surface, DsmElevation = Surface,
}

/// <summary>
/// Node-registered elevation storage.
/// </summary>
public interface IDemSource : IDisposable
{
	int Width { get; }

	int Height { get; }

	GeoTransform NodeTransform { get; }

	/// <summary>
	/// Callers keep col below Width and row below Height.
	/// </summary>
	float Value(int col, int row);

	/// <summary>
	/// Fills the span along one row from column x0; x0 plus the span length should not pass Width.
	/// </summary>
	void ReadRow(int row, int x0, Span<float> values);
}
