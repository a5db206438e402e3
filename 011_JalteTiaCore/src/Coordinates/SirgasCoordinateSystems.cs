namespace JalteTia.Core.Coordinates;

/// <summary>SIRGAS 2000 coordinate systems by the code a record stores (as a GIS shows it).</summary>
public static class SirgasCoordinateSystems
{
    /// <summary>SIRGAS 2000 / UTM zone 22S.</summary>
    public const string Brasil2000UtmZone22 = "EPSG:31982";
}
