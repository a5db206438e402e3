/*
 * Declares the three polyline kinds; Lightweight is the zero default.
 */
using JalteTia.Core.Geometry;
using System.Numerics;

namespace JalteTia.Core.Entities;

public enum PolylineKind
{
	Lightweight,
	Polyline2D,
	Polyline3D,
}
