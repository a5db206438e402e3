using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Geo.Projections;

namespace Subdivision2;

/// <summary>Reading of survey values from tool arguments (numbers, angles, UTM zones) shared by
/// the coordinate and traverse tools.</summary>
internal static class TraverseTools
{
    /// <summary>The traverse tools' own definitions; the source holds none beyond the coordinate
    /// tools, which register themselves.</summary>
    public static IEnumerable<ToolDefinition> ToolDefinitions() => [];

    /// <summary>Schema of a value given as a number or as text ("12,5 m", "45°30'10\"").</summary>
    public static JsonObject CreateCoordinateEntry(string description) => new()
    {
        ["type"] = new JsonArray("number", "string"),
        ["description"] = description,
    };

    /// <summary>A number given as a JSON number or as text (comma decimals and a metre unit allowed).</summary>
    public static double ReadNumber(JsonNode? node, string name) => ReadNumberWith(node, name, SurveyAngles.ParseNumber);

    /// <summary>A JSON number as it is, or text read through <paramref name="parse"/>; anything
    /// else is an argument error naming <paramref name="name"/>.</summary>
    public static double ReadNumberWith(JsonNode? node, string name, Func<string, double> parse)
    {
        if (node is JsonValue value)
        {
            if (value.GetValueKind() == JsonValueKind.Number) return value.GetValue<double>();
            if (value.TryGetValue<string>(out var text))
            {
                try { return parse(text); }
                catch (FormatException ex) { throw new ToolArgumentException(name + ": " + ex.Message); }
            }
        }
        throw new ToolArgumentException(name + " is missing or not a number.");
    }

    /// <summary>Latitude or longitude in decimal degrees: a number, or d°m's" text with an optional
    /// hemisphere letter (S, W or O make it negative).</summary>
    public static double ReadCoordinateDegrees(JsonNode? node, string name) => ReadNumberWith(node, name, text =>
    {
        var trimmed = text.Trim();
        var sign = 1d;
        foreach (var edge in new[] { trimmed.Length > 0 ? trimmed[^1] : ' ', trimmed.Length > 0 ? trimmed[0] : ' ' })
        {
            var letter = char.ToUpperInvariant(edge);
            if ("NSEWLO".IndexOf(letter) < 0) continue;
            sign = letter is 'S' or 'W' or 'O' ? -1d : 1d;
            trimmed = (edge == trimmed[^1] ? trimmed[..^1] : trimmed[1..]).Trim();
            break;
        }
        return sign * SurveyAngles.ParseDegrees(trimmed);
    });

    /// <summary>A UTM zone key such as "23S", "22 N" or "23K" (latitude bands C-M are south).</summary>
    public static (int Zone, bool South) ParseZone(string key)
    {
        var text = key.Trim().ToUpperInvariant();
        var digits = 0;
        while (digits < text.Length && char.IsDigit(text[digits])) digits++;
        if (digits == 0 || !int.TryParse(text[..digits], NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone)
            || zone < 1 || zone > 60)
            throw new ToolArgumentException("Zona UTM inválida: " + key + " (use, por exemplo, 23S).");
        var band = text[digits..].Trim();
        if (band.Length != 1 || band[0] < 'C' || band[0] > 'X' || band[0] is 'I' or 'O')
            throw new ToolArgumentException("Zona UTM inválida: " + key + " (use, por exemplo, 23S).");
        // S is the southern hemisphere (as in 23S), and so are the latitude bands C to M.
        return (zone, band[0] == 'S' || band[0] < 'N');
    }

    /// <summary>The SIRGAS 2000 UTM system of a zone: the registered one over Brazil, else one built
    /// for the zone.</summary>
    public static CoordinateSystem ResolveZoneSystem((int Zone, bool South) zone)
    {
        var epsg = zone.South ? 31960 + zone.Zone : 31954 + zone.Zone;
        return CoordinateSystems.Find(epsg)
               ?? TransverseMercatorSystem.Utm(epsg, "SIRGAS 2000", GeodeticDatum.Sirgas2000, "SIRGAS 2000 / UTM", zone.Zone, zone.South);
    }
}
