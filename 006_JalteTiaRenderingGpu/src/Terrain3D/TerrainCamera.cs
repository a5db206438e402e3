using System;
using System.Linq;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// An orbit camera around a target point, perspective or orthographic.
///
/// The record is an immutable value; every move returns a fresh one.
/// Conventions:
///   - Z-up, right-handed; yaw about Z; screen-right = cos(yaw)E - sin(yaw)N.
///   - Pitch -89.9..89.9 keeps `up` well defined; near/far are per-query because
///     they follow the scene radius.
/// </summary>
public sealed record TerrainCamera
{
    public Vec3 Target { get; init; } = new(0, 0, 0);
    public double Azimuth { get; init; } = 35;     // degrees
    public double Elevation { get; init; } = 35;   // degrees; kept clear of the poles
    /// <summary>eye-to-target distance in world units
    /// </summary>
    public double Distance { get; init; } = 1000;
    /// <summary>degrees; &lt;= 0 = orthographic
    /// </summary>
    public double FieldOfView { get; init; } = 40;

    public const double MinElevation = 1, MaxElevation = 89.9;
    public bool IsOrthographic => FieldOfView <= 0;

    /// <summary>
    /// Pitch is clamped to ±89.9 here even though Orbit already keeps Elevation in 1..89.9, because
    /// an init can set any value; at ±90 the basis would lose its up vector.
    /// </summary>
    private (double yaw, double pitch) Radians => (
      Azimuth * Math.PI / 180,
      Math.Clamp(Elevation, -MaxElevation, MaxElevation) * Math.PI / 180);

    /// <summary>unit direction FROM eye TO target.</summary>
    public Vec3 Forward
    {
        get
        {
            var (yaw, pitch) = Radians;
            // Positive elevation tilts the forward vector downward (negative Z), so the eye sits
            // above the target.
            return new(Math.Sin(yaw) * Math.Cos(pitch),
              Math.Cos(yaw) * Math.Cos(pitch),
              -Math.Sin(pitch));
        }
    }
    public Vec3 Back => Forward * -1;
    public Vec3 Eye => Target + Back * Distance;

    /// <summary>(right, up, back) orthonormal basis of the screen.</summary>
    public (Vec3 right, Vec3 up, Vec3 back) Basis
    {
        get
        {
            double yaw = Radians.yaw;
            // Right lies in the ground plane, so the horizon stays level on screen at every pitch.
            var right = new Vec3(Math.Cos(yaw), -Math.Sin(yaw), 0);
            var back = Back;
            // Since back is a unit vector perpendicular to right, this cross product is unit
            // length already; Normalized only absorbs rounding.
            var up = back.Cross(right).Normalized();
            return (right, up, back);
        }
    }

    /// <summary>Half the visible height at the target: the perspective extent at
    /// target distance, or a pan-speed scale in orthographic.
    /// </summary>
    public double HalfHeight => IsOrthographic
      ? Distance * 0.4
      : Distance * Math.Tan(FieldOfView * Math.PI / 360);

    /// <summary>Near/far scaled to the scene radius.
    /// </summary>
    public (double near, double far) Clip(double radius)
    {
        // The floor of 1e-3 keeps the clip planes apart when a scene has zero or negative radius.
        var r = Math.Max(radius, 1e-3);
        return IsOrthographic
          ? (-r * 4 - 1.0, Distance + r * 4 + 1.0)
          : (Math.Max(Math.Max(Distance - r * 2, Distance * 1e-3), 1e-3), Distance + r * 2);
    }

    /// <summary>Right-handed look-at; eye sits +Back from target. Rows = right/up/back.
    /// </summary>
    public double[] View()
    {
        var (right, up, back) = Basis;
        var eye = Eye;
        return [
          right.X, up.X, back.X, 0,
          right.Y, up.Y, back.Y, 0,
          right.Z, up.Z, back.Z, 0,
          -right.Dot(eye), -up.Dot(eye), -back.Dot(eye), 1
        ];
    }

    /// <summary>Perspective or orthographic projection matrix.
    /// </summary>
    public double[] Projection(double aspect, double near, double far)
    {
        if (!double.IsFinite(aspect) || aspect <= 1e-6)
        {
            aspect = 1;
        }

        // This keeps far strictly beyond near, so near - far is never zero in the divisions below.
        far = Math.Max(far, near + 1e-6);
        if (!IsOrthographic)
        {
            // FieldOfView * π/360 is half the field of view in radians. For example, 40° gives f =
            // 1/tan 20° ≈ 2.75.
            double f = 1 / Math.Tan(FieldOfView * Math.PI / 360);
            return [
              f / aspect, 0, 0, 0,
              0, f, 0, 0,
              0, 0, (far + near) / (near - far), -1,
              0, 0, 2 * far * near / (near - far), 0];
        }

        double halfHeight = HalfHeight;
        double halfWidth = halfHeight * aspect;
        return [
          1 / halfWidth, 0, 0, 0,
          0, 1 / halfHeight, 0, 0,
          0, 0, 2 / (near - far), 0,
          0, 0, (far + near) / (near - far), 1];
    }

    /// <summary>a * b, 4x4.</summary>
    public static double[] Multiply(double[] a, double[] b)
    {
        var m = new double[16];
        for (int col = 0; col < 4; ++col)
        {
            for (int row = 0; row < 4; ++row)
            {
                double sum = 0;
                for (int k = 0; k < 4; ++k)
                {
                    // Matrices are column-major (index col*4+row), which matches the layout View
                    // and Projection return.
                    sum += a[k * 4 + row] * b[col * 4 + k];
                }

                m[col * 4 + row] = sum;
            }
        }

        return m;
    }

    /// <summary>
    /// Projection * View, with clip planes sized to the scene radius.
    /// </summary>
    public double[] ViewProjection(double aspect, double sceneRadius)
    {
        var (near, far) = Clip(sceneRadius);
        return Multiply(Projection(aspect, near, far), View());
    }

    public static float[] ToFloat(double[] m)
    {
        return [.. m.Select(a => (float)a)];
    }

    /// <summary>
    /// World point -> pixel in a view of the given size; null behind the eye.
    /// </summary>
    public (double x, double y)? ToScreen(Vec3 p, double width, double height, double sceneRadius)
    {
        var m = ViewProjection(width / Math.Max(height, 1), sceneRadius);
        double x = m[0] * p.X + m[4] * p.Y + m[8] * p.Z + m[12];
        double y = m[1] * p.X + m[5] * p.Y + m[9] * p.Z + m[13];
        double w = m[3] * p.X + m[7] * p.Y + m[11] * p.Z + m[15];
        // An orthographic w is always 1, so only a perspective point at or behind the eye returns
        // null.
        return !(w <= 1e-12) || IsOrthographic
          ? ((x / w + 1) * 0.5 * width, (1 - y / w) * 0.5 * height)
          : null;
    }

    /// <summary>
    /// A pixel's ray from the eye: origin + unit direction. Perspective diverges; ortho is parallel.
    /// </summary>
    public (Vec3 origin, Vec3 direction) Ray(double x, double y, double width, double height)
    {
        var (right, up, back) = Basis;
        double halfHeight = HalfHeight;
        double aspect = width / Math.Max(height, 1);
        // Normalised device coordinates run from -1 to 1, and ny is flipped to match a y-down
        // screen.
        double nx = x / Math.Max(width, 1) * 2 - 1;
        double ny = 1 - y / Math.Max(height, 1) * 2;
        if (!IsOrthographic)
        {
            var direction = (right * (nx * halfHeight * aspect) +
              up * (ny * halfHeight) - back * Distance)
              .Normalized();
            return (Eye, direction);
        }

        var origin = Target
          + right * (nx * halfHeight * aspect)
          + up * (ny * halfHeight) + back * (Distance * 4.0);
        return (origin, back * -1);
    }

    /// <summary>
    /// Where a pixel's ray crosses the target's plane.
    /// </summary>
    public Vec3 OnTargetPlane(double x, double y, double width, double height)
    {
        var (origin, direction) = Ray(x, y, width, height);
        var plane = Back;
        double denom = direction.Dot(plane);
        // When the ray runs parallel to the plane, this falls back to the target instead of
        // dividing by zero.
        return !(Math.Abs(denom) > 1e-9)
          ? Target
          : origin + direction * ((Target - origin).Dot(plane) / denom);
    }

    /// <summary>Dolly in place. The anchor point keeps its screen position (zoom to the
    /// cursor).
    /// </summary>
    public TerrainCamera ZoomAt(double factor, Vec3? anchor,
      double minDistance = 0.5, double maxDistance = 1.0e8)
    {
        // A non-finite factor is treated as no zoom, and the step is limited to 0.05..20 per call.
        double f = double.IsFinite(factor) ? Math.Clamp(factor, 0.05, 20) : 1;
        double distance = Math.Clamp(Distance * f, minDistance, maxDistance);
        // The target is scaled about the anchor by the same ratio as the distance, which keeps the
        // anchor's screen position. For example, halving the distance moves the target halfway to
        // the anchor.
        var target = anchor is Vec3 a ? a + (Target - a) * (distance / Distance) : Target;
        return this with { Distance = distance, Target = target };
    }

    /// <summary>Pan by a drag in pixels (needs the viewport height for the scale).
    /// </summary>
    public TerrainCamera Pan(double dx, double dy, double height)
    {
        var (right, up, _) = Basis;
        // This converts pixels to world units at the target plane: the full visible height divided
        // by the viewport height.
        double scale = 2 * HalfHeight / Math.Max(height, 1);
        return this with { Target = Target - right * (dx * scale) + up * (dy * scale) };
    }

    /// <summary>Screen coordinates of a point around the target: right, up, back offsets.
    /// </summary>
    public Vec3 FrameCoordinates(Vec3 p)
    {
        var (right, up, back) = Basis;
        var d = p - Target;
        return new(d.Dot(right), d.Dot(up), d.Dot(back));
    }

    /// <summary>Move the camera so the point sits at the given coordinates in its
    /// frame.
    /// </summary>
    public TerrainCamera Place(Vec3 p, Vec3 coordinates)
    {
        var (right, up, back) = Basis;
        return this with
        {
            Target = p - (right * coordinates.X + up * coordinates.Y + back * coordinates.Z)
        };
    }

    /// <summary>Orbit by a drag (degrees); pitch clamps clear of the poles.
    /// </summary>
    public TerrainCamera Orbit(double dx, double dy)
    {
        // C# % keeps the sign of the dividend, so a negative result is wrapped into 0..360 below.
        double azimuth = (Azimuth + dx * 0.4) % 360;
        return this with
        {
            Azimuth = azimuth < 0 ? azimuth + 360 : azimuth,
            Elevation = Math.Clamp(Elevation + dy * 0.3, MinElevation, MaxElevation)
        };
    }

    /// <summary>Orbit about a point without moving it on screen: orbit about the target,
    /// then place the camera so the pivot keeps its frame coordinates.
    /// </summary>
    public TerrainCamera OrbitAbout(double dx, double dy, Vec3 pivot)
    {
        var coordinates = FrameCoordinates(pivot);
        // The order matters: the pivot's frame coordinates are read in the old basis and then
        // reapplied in the new one.
        return Orbit(dx, dy).Place(pivot, coordinates);
    }

    /// <summary>Frame a bounded centre (fit-to-extent): look at it and
    /// set the distance so it fills the viewport.
    /// </summary>
    public TerrainCamera Fit(Vec3 center, double radius, double aspect = 1.6)
    {
        double r = Math.Max(radius, 1e-3);
        // On a viewport taller than it is wide, the narrower width limits the fit, so the distance
        // grows by 1/aspect.
        double aspecthFactor = Math.Min(1, aspect);
        double distance = IsOrthographic
          ? r / 0.4 / aspecthFactor
          : r / Math.Tan(FieldOfView * Math.PI / 360) / aspecthFactor;
        return this with { Target = center, Distance = distance * 0.7 };
    }

    /// <summary>
    /// Eased step between two views: positions and angles lerp, yaw takes the short way, distance eases geometrically, and a switch between perspective and orthographic happens at the end.
    /// </summary>
    public static TerrainCamera Interpolate(TerrainCamera a, TerrainCamera b, double s)
    {
        s = Math.Clamp(s, 0, 1);
        // Smoothstep easing has zero slope at both ends. For example, s = 0.5 gives e = 0.5, and s
        // = 0.25 gives e ≈ 0.156.
        double e = s * s * (3 - 2 * s);
        // This wraps the difference into -180..180 so the yaw takes the short way. For example,
        // from 350 to 10 the arc is +20, not -340.
        double arc = ((b.Azimuth - a.Azimuth + 540) % 360) - 180;
        double azimuth = (a.Azimuth + arc * e + 360) % 360;
        return b with
        {
            Target = a.Target + (b.Target - a.Target) * e,
            Azimuth = azimuth,
            Elevation = a.Elevation + (b.Elevation - a.Elevation) * e,
            Distance = a.Distance * Math.Pow(b.Distance / Math.Max(a.Distance, 1e-9), e),
            FieldOfView = e < 1
            ? a.IsOrthographic == b.IsOrthographic ? a.FieldOfView + (b.FieldOfView - a.FieldOfView) * e
            : a.FieldOfView
            : b.FieldOfView
        };
    }

    /// <summary>
    /// Azimuth and elevation for looking from the given axis direction toward the target, upright. Degrees.
    /// </summary>
    public static (double azimuth, double elevation) LookingFrom(int east, int north, int up)
    {
        if (east == 0 && north == 0)
        {
            // Looking straight down or up uses the elevation limits, because the pole itself
            // cannot be used.
            return (0, up >= 0 ? MaxElevation : 1);
        }

        // The azimuth points from the eye toward the target, so the axis direction is negated.
        double azimuth = Math.Atan2(-east, -north) * 180 / Math.PI;
        double elevation = up > 0 ? Math.Atan2(1, Math.Sqrt(east * east + north * north)) * 180 / Math.PI
          : up < 0 ? 1 : 8;
        return ((azimuth + 360) % 360, Math.Clamp(elevation, 1, MaxElevation));
    }
}
