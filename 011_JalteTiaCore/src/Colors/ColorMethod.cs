/*
 * Declares four color-source choices; ByLayer is the zero default value.
 */
namespace JalteTia.Core.Colors;

public enum ColorMethod
{
	ByLayer,
	ByBlock,
	Index,
	TrueColor,
}
