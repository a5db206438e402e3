/*
 * Declares dimension kinds and snap points, defaulting to Rotated and Start.
 */
using System.Numerics;

namespace JalteTia.Core.Entities;

public enum DimensionType
{
	Rotated,
	Aligned,
	Angular,
	Diameter,
	Radius,
	Angular3Point,
	Ordinate,
	ArcLength,
}

public enum DimensionSnap
{
	Start,
	End,
	Mid,
	Center,
	OnCurve,
}
