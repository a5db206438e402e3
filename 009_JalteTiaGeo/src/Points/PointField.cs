
/*
 * Enumerates field kinds for point columns; Ignore, value zero, is the default.
 */
namespace JalteTia.Geo.Points;

public enum PointField
{
    Ignore,
    /// <summary>
    /// Same value as Ignore.
    /// </summary>
    Unused = Ignore,
    Name,
    North,
    East,
    Elevation,
    Description,
    Latitude,
    Longitude,
    EllipsoidalHeight,
    Date,
    Time,
    SigmaX,
    SigmaY,
    SigmaZ,
    SigmaH,
    Solution,
    Pdop,
    Satellites,
    AntennaHeight,
}
