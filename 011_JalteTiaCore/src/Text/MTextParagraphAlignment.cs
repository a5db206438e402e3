/*
 * Declares six paragraph alignments; Default is zero, so unset values read as Default.
 */
namespace JalteTia.Core.Text;

using System.Numerics;
using JalteTia.Core.Entities;
using JalteTia.Core.Entities.IO;
using JalteTia.Core.Geometry.TextMesh;

public enum MTextParagraphAlignment
{
	Default,
	Left,
	Center,
	Right,
	Justified,
	Distributed,
}
