/*
 * Declares four fill kinds; Solid is the zero default value.
 */
using System.Numerics;

namespace JalteTia.Core.Geometry;

public enum FillKind
{
	Solid,
	PatternPlaceholder,
	AreaOnly,
	Background,
}
