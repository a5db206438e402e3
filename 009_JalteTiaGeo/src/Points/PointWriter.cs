using System.Globalization;

namespace JalteTia.Geo.Points;

/// <summary>Writes survey points as the text of a point file laid out by a <see cref="PointProfile"/>.</summary>
public static class PointWriter
{
    /// <summary>The file text: a header line of the column keys when the profile has header lines, then one line per point.</summary>
    public static string Write(IEnumerable<SurveyPoint> points, PointProfile profile)
    {
        var lines = new List<string>();
        if (profile.HeaderLines > 0)
            lines.Add(Join(profile.Columns.Select(PointFields.Key).ToList(), profile));
        foreach (var point in points)
            lines.Add(Join(profile.Columns.Select(f => Cell(point, f, profile.Decimal)).ToList(), profile));
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>The text in the profile's encoding (UTF-8 when it names none).</summary>
    public static byte[] Encode(string text, PointProfile profile) =>
        PointText.Get(PointText.Normalize(profile.Encoding) ?? "utf-8").GetBytes(text);

    private static string Join(IReadOnlyList<string> cells, PointProfile profile)
    {
        if (profile.Separator == PointSeparator.FixedWidth)
        {
            // Each cell is padded to the start of the next column.
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < cells.Count; i++)
            {
                if (i < profile.FixedBreaks.Count) text.Append(' ', Math.Max(0, profile.FixedBreaks[i] - text.Length));
                else if (i > 0) text.Append(' ');
                text.Append(cells[i]);
            }
            return text.ToString();
        }
        char separator = profile.SeparatorChar ?? ' ';
        return string.Join(separator, cells.Select(c =>
            profile.Quotes && (c.Contains(separator) || c.Contains('"')) ? '"' + c.Replace("\"", "\"\"") + '"' : c));
    }

    private static string Cell(SurveyPoint p, PointField field, char decimalMark)
    {
        string Number(double? value, int decimals) =>
            decimalMark == '.' ? SurveyPoint.Format(value, decimals) : SurveyPoint.Format(value, decimals).Replace('.', decimalMark);
        return field switch
        {
            PointField.Name => p.Name,
            PointField.North => Number(p.North, 4),
            PointField.East => Number(p.East, 4),
            PointField.Elevation => Number(p.Elevation, 4),
            PointField.Description => p.Description,
            PointField.Latitude => Number(p.Latitude, 9),
            PointField.Longitude => Number(p.Longitude, 9),
            PointField.EllipsoidalHeight => Number(p.EllipsoidalHeight, 4),
            PointField.Date => p.Date ?? string.Empty,
            PointField.Time => p.Time ?? string.Empty,
            PointField.SigmaX => Number(p.SigmaX, 3),
            PointField.SigmaY => Number(p.SigmaY, 3),
            PointField.SigmaZ => Number(p.SigmaZ, 3),
            PointField.SigmaH => Number(p.SigmaH, 3),
            PointField.Solution => p.Solution ?? string.Empty,
            PointField.Pdop => Number(p.Pdop, 2),
            PointField.Satellites => p.Satellites?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            PointField.AntennaHeight => Number(p.AntennaHeight, 3),
            _ => string.Empty,
        };
    }
}
