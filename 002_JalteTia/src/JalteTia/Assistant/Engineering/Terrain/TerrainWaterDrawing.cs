using System.Globalization;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Numbers of the water study (ponds, floods, drained volumes) as they are written in messages
/// and drawn labels; the unit (m², m³) is written by the caller.
/// </summary>
public static class TerrainWaterDrawing
{
    /// <summary>A volume in cubic meters, one decimal.</summary>
    public static string Volume(double m3) => m3.ToString("N1", CultureInfo.CurrentCulture);

    /// <summary>An area in square meters, one decimal.</summary>
    public static string Area(double m2) => m2.ToString("N1", CultureInfo.CurrentCulture);
}
