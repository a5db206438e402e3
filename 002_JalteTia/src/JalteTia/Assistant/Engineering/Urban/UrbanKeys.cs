namespace JalteTia.Assistant.Engineering.Urban;

// Hidden-string key tables the urban files read and no file holds: each key is a constant of its own
// name and each text getter returns its own key (nothing is decoded).

internal static class CommandName
{
    public const string UrbanData = nameof(UrbanData);
}

internal static class UrbanizationCommands
{
    public const string Data = nameof(Data);
}

internal static class UrbanRegistry
{
    public const string Matriculation = nameof(Matriculation);
    public const string Tabulation = nameof(Tabulation);
}

internal static class UrbanPlanFormat
{
    public const string A3 = nameof(A3);
}

internal static class UrbanConfrontant
{
    public const string StreetKind = nameof(StreetKind);
    public const string ConsentYes = nameof(ConsentYes);
}

internal static class UtilityForms
{
    public const string KeyDeclined = nameof(KeyDeclined);
}

internal static class MapType
{
    public const string Roadmap = nameof(Roadmap);
    public const string RoadmapLabel = nameof(RoadmapLabel);
    public const string Satellite = nameof(Satellite);
    public const string SatelliteLabel = nameof(SatelliteLabel);
    public const string Hybrid = nameof(Hybrid);
    public const string HybridLabel = nameof(HybridLabel);
    public const string Terrain = nameof(Terrain);
    public const string TerrainLabel = nameof(TerrainLabel);
}

/// <summary>The urban texts by key: no table holds them, so a text is its key.</summary>
internal static class Language
{
    public static string T(string key) => key;

    public static string TemplateArgs(string key, params object?[] args) => key;
}
