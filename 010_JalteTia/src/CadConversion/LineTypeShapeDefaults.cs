/*
 * Supplies one shared shape-flags value for line-type shapes, cast from a raw integer.
 */
using ACadSharp.Tables;

namespace CadConversion;

internal static class LineTypeShapeDefaults
{
    public const LineTypeShapeFlags DefaultShapeFlags = (LineTypeShapeFlags)8;
}
