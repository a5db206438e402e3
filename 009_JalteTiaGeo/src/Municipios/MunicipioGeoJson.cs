namespace JalteTia.Geo.Municipios;

/// <summary>Property names of the municipality GeoJSON features.</summary>
public static class MunicipioGeoJson
{
    /// <summary>The state (UF) of a feature.</summary>
    public const string CampoUf = "uf";
}
