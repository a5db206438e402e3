namespace JalteTia.Geo.Areas;

/// <summary>Ids of layers the area code treats apart from the catalogue's own.</summary>
public static class AreaLayers
{
    /// <summary>IBGE subdistricts: their long codes are shown by the first eight characters.</summary>
    public const string Subdistrict = "subdistritos";
}
