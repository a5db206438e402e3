using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Drafting;

public static partial class OsnapEngine
{
    /// <summary>
    /// A segment between two points, optionally marked as a smooth joint.
    /// </summary>
    internal sealed record SnapSegment(Vector3d Start, Vector3d End, bool Smooth = false) : SnapShape;
}
