namespace JalteTia.Assistant.Engineering;

/// <summary>The keys of the stamp designs' export file.</summary>
internal static class GeoStampJson
{
    /// <summary>The array of designs in an export.</summary>
    public const string Designs = "designs";
}

/// <summary>The sheet formats the compact stamp designs are for.</summary>
internal static class GeoLayouts
{
    public const string Format4 = "A4";
    public const string Format4Wide = "A3";
}

/// <summary>Fields of the stamp that no row holds.</summary>
internal static class GeoStampFieldLib
{
    /// <summary>The field of the stamp's side strip.</summary>
    public static string Stamp => Resources.StringTable.GetString5223();
}

/// <summary>Where the stamp's images (logos) are found.</summary>
internal static class GeoStampResources
{
    /// <summary>
    /// The file an image path names: the path itself when it exists, else the same name beside
    /// the drawing; null when neither exists.
    /// </summary>
    public static string? PathFor(JalteTia.Core.Model.Document d, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        if (File.Exists(imagePath)) return Path.GetFullPath(imagePath);
        if (d.FilePath is { } drawing && Path.GetDirectoryName(drawing) is { Length: > 0 } folder
            && Path.Combine(folder, Path.GetFileName(imagePath)) is var beside && File.Exists(beside))
            return beside;
        return null;
    }
}
