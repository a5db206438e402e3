namespace JalteTia.Geo;

/// <summary>Texts of the map services. Each text reads as its own name.</summary>
internal static class GeoResource
{
    public static string MapNoKey => nameof(MapNoKey);
}
