namespace JalteTia.Geo;

/// <summary>Settings of the map pictures.</summary>
public static class MapPage
{
    /// <summary>The Static Maps style that hides every label.</summary>
    public const string UnlabeledMapStyle = "feature:all|element:labels|visibility:off";
}
