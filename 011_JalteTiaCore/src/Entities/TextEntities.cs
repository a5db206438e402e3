/*
 * Declares horizontal and vertical text alignments, defaulting to Left and Baseline.
 */
namespace JalteTia.Core.Entities;

public enum TextHorizontalAlignment
{
	Left,
	Center,
	Right,
	Aligned,
	Middle,
	Fit,
}

public enum TextVerticalAlignment
{
	Baseline,
	Bottom,
	Middle,
	Top,
}
