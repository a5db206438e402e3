/*
 * Declares multiline-text attachment (1 to 9, row by row), spacing and background choices.
 */
using System.Numerics;
using JalteTia.Core.Entities.IO;

namespace JalteTia.Core.Entities;

public enum MTextAttachment
{
	TopLeft = 1, TopCenter, TopRight,
	MiddleLeft, MiddleCenter, MiddleRight,
	BottomLeft, BottomCenter, BottomRight,
}

public enum MTextLineSpacingStyle
{
	AtLeast = 1,
	Exactly,
}

public enum MTextBackground
{
	None = 0,
	WindowColor = 1,
	Color = 2,
	/// <summary>
	/// Same value 1 as WindowColor, so the two compare equal.
	/// </summary>
	DrawingBackground = WindowColor,
}
