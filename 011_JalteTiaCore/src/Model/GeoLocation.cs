using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>
/// Geographic coordinate mapping of a drawing: coordinate system, design and reference points,
/// north direction, units and scale.
/// </summary>
public sealed record GeoLocation
{
    public string CoordinateSystem { get; init; } = string.Empty;
    public int? Epsg { get; init; }
    public string? Definition { get; init; }
    public GeoCoordinateKind Kind { get; init; } = GeoCoordinateKind.LocalGrid;

    public Vector3d DesignPoint { get; init; }
    public Vector3d ReferencePoint { get; init; }
    public double NorthX { get; init; }
    /// <summary>
    /// Default north vector (0, 1) gives a NorthAngle of 0, so north points along +Y.
    /// </summary>
    public double NorthY { get; init; } = 1;

    /// <summary>Horizontal coordinate units code.</summary>
    public int HorizontalUnits { get; init; } = 6;
    public double HorizontalUnitScale { get; init; } = 1;
    public int VerticalUnits { get; init; } = 6;
    public double VerticalUnitScale { get; init; } = 1;
    public int ScaleEstimation { get; init; } = 1;
    public double ScaleFactor { get; init; } = 1;

    public bool SeaLevelCorrection { get; init; }
    public double SeaLevelElevation { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public int TimeZone { get; init; } = -3000;

    /// <summary>North angle derived from <see cref="NorthX"/>/<see cref="NorthY"/>.</summary>
    public double NorthAngle => Math.Atan2(NorthX, NorthY);

    /// <summary>Set the north angle (radians), returning a copy.</summary>
    public GeoLocation WithNorthAngle(double radians) => this with
    {
        NorthX = Math.Sin(radians),
        NorthY = Math.Cos(radians),
    };
}
