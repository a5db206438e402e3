namespace JalteTia.Core.Terrain;

/// <summary>Brazilian 20 m stations and kilometre-meter stations; presentation markers only.</summary>
public enum StationFormat
{
	/// <summary>
	/// These choose only how stations are shown, not how they are measured.
	/// </summary>
	Brazilian20,
	KilometerMeter,
	// Names the Engineering code uses: 20 m stations (ABNT) and km+m stations.
	Hashes = Brazilian20, Abnt = Brazilian20, Label = Brazilian20, Plus = KilometerMeter, Decimal = KilometerMeter, Final = KilometerMeter,
}

/// <summary>
/// Each enum numbers its members from zero in declaration order; keep the order stable.
/// </summary>
public enum DitchKind { Trapezoidal, Buried, Open = Trapezoidal, OpenDitch = Trapezoidal, Trench = Buried }
public enum DitchState { Flows, Slow, Rising, Critical = Rising }

public enum TerrainKind
{
	Tin,
	Grid,
	// Names the Engineering code uses: a surface triangulated from points is a Tin, a height
	// raster (DEM) is a Grid.
	Survey = Tin, Points = Tin, Topo = Tin, Surface = Tin, SurfaceModel = Tin, ObjectCut = Tin, Finished = Tin,
	Raster = Grid, Dem = Grid, SurfaceMask = Grid,
}
