/*
 * Maps each PointField to a short key and a display label, and converts between fields and text.
 * It looks up keys and labels by field, parses either one back to a field, and handles
 * single-letter column strings limited to name, north, east, elevation and description.
 */
namespace JalteTia.Geo.Points;

public static class PointFields
{
    /// <summary>
    /// Parse scans this list in order, so if a text matched two entries the earlier one would win.
    /// </summary>
    public static IReadOnlyList<(PointField Field, string Key, string Label)> All { get; } =
    [
        (PointField.Ignore, Phrases.PointFieldIgnoreKey, Phrases.PointFieldIgnoreLabel),
        (PointField.Name, "P", Phrases.PointFieldNameLabel),
        (PointField.North, "N", Phrases.PointFieldNorthLabel),
        (PointField.East, "E", Phrases.PointFieldEastLabel),
        (PointField.Elevation, "Z", Phrases.PointFieldElevationLabel),
        (PointField.Description, "D", Phrases.PointFieldDescriptionLabel),
        (PointField.Latitude, "LAT", Phrases.PointFieldLatitudeLabel),
        (PointField.Longitude, "LON", Phrases.PointFieldLongitudeLabel),
        (PointField.EllipsoidalHeight, "H", Phrases.PointFieldEllipsoidalHeightLabel),
        (PointField.Date, "DATA", Phrases.PointFieldDateLabel),
        (PointField.Time, "TEMPO", Phrases.PointFieldTimeLabel),
        (PointField.SigmaX, "SX", Phrases.PointFieldSigmaXLabel),
        (PointField.SigmaY, "SY", Phrases.PointFieldSigmaYLabel),
        (PointField.SigmaZ, "SZ", Phrases.PointFieldSigmaZLabel),
        (PointField.SigmaH, "SH", Phrases.PointFieldSigmaHLabel),
        (PointField.Solution, Phrases.PointFieldSolutionKey, Phrases.PointFieldSolutionLabel),
        (PointField.Pdop, "PDOP", Phrases.PointFieldPdopLabel),
        (PointField.Satellites, Phrases.PointFieldSatellitesKey, Phrases.PointFieldSatellitesLabel),
        (PointField.AntennaHeight, Phrases.PointFieldAntennaHeightKey, Phrases.PointFieldAntennaHeightLabel),
    ];
    /// <summary>
    /// First throws InvalidOperationException for a field missing from All, as does Label below.
    /// </summary>
    public static string Key(PointField field) => All.First(f => f.Field == field).Key;
    public static string Label(PointField field) => All.First(f => f.Field == field).Label;
    public static PointField? Parse(string? text)
    {
        // A null text is treated as empty and only matches an entry whose key or label is empty.
        string s = (text ?? string.Empty).Trim();
        // Accepts key or label, in any case.
        foreach (var (f, key, label) in All)
            if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, label, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }
    public static IReadOnlyList<PointField> FromLetters(string letters)
    {
        // For example "pnez" gives Name, North, East, Elevation; any other letter throws
        // ArgumentException for the letters parameter.
        return [.. letters.Select(b => char.ToUpperInvariant(b) switch
        {
            'P' => PointField.Name,
            'N' => PointField.North,
            'E' => PointField.East,
            'Z' => PointField.Elevation,
            'D' => PointField.Description,
            _ => throw new ArgumentException(Phrases.PointFieldUnknownLetter + b + Phrases.PointFieldUnknownLetterEnd, nameof(letters)),
        })];
    }
    /// <summary>
    /// Acts as the inverse of FromLetters: [Name, Latitude] returns null at the second column, and
    /// an empty list returns an empty string.
    /// </summary>
    public static string? Letters(IReadOnlyList<PointField> columns)
    {
        var buffer = new char[columns.Count];
        for (int k = 0; k < columns.Count; k++)
        {
            buffer[k] = columns[k] switch
            {
                PointField.Name => 'P', PointField.North => 'N', PointField.East => 'E',
                PointField.Elevation => 'Z', PointField.Description => 'D',
                _ => '\0',
            };
            if (buffer[k] == '\0') return null;
        }
        return new string(buffer);
    }
}
