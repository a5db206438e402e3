using JalteTia.Core.Geometry;

namespace JalteTia.App;

/// <summary>Drawing coordinates to true (ground) coordinates: scaled about the insertion base.</summary>
public sealed class TrueScaleTransform(double scaleFactor, Vector3d insertionBase)
{
    /// <summary>The true position of a drawing point; null when the scale cannot map it (zero or not a number).</summary>
    public Vector3d? TryCheck(double x, double y) =>
        double.IsFinite(scaleFactor) && scaleFactor != 0
            ? new Vector3d(insertionBase.X + (x - insertionBase.X) * scaleFactor, insertionBase.Y + (y - insertionBase.Y) * scaleFactor, 0)
            : null;
}
