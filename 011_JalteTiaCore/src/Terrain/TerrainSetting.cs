namespace JalteTia.Core.Terrain;

/// <summary>Brazilian 20 m stations and kilometre-meter stations; presentation markers only.</summary>
public enum StationFormat
{
	/// <summary>
	/// These choose only how stations are shown, not how they are measured.
	/// </summary>
	Brazilian20,
	KilometerMeter,
}

/// <summary>
/// Each enum numbers its members from zero in declaration order; keep the order stable.
/// </summary>
public enum DitchKind { Trapezoidal, Buried }
public enum DitchState { Flows, Slow, Rising }

public enum TerrainKind { Tin, Grid }
