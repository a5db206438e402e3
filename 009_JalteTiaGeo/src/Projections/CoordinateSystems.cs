using System.Globalization;
using System.Text;
using JalteTia.Core.Model;

namespace JalteTia.Geo.Projections;

/// <summary>
/// The registry of the coordinate systems the program knows, by EPSG code: the geographic
/// systems of the Brazilian datums, their UTM zones over Brazil, and Web Mercator.
/// </summary>
public static class CoordinateSystems
{
    private const string Geographic = "Geographic";
    private const string Sirgas = "SIRGAS 2000 / UTM";
    private const string Sad69 = "SAD69 / UTM";
    private const string Wgs84 = "WGS 84 / UTM";
    private const string CorregoAlegre = "Corrego Alegre 1961 / UTM";

    /// <summary>The codes offered first: SIRGAS 2000 UTM zones over Brazil, then SIRGAS 2000 geographic.</summary>
    public static readonly int[] FavoriteCodes = [31982, 31983, 31984, 31981, 31985, 31980, 31979, 31978, 31977, 4674];

    /// <summary>Every known system, in EPSG order.</summary>
    public static IReadOnlyList<CoordinateSystem> All { get; } = Build();

    private static readonly Dictionary<int, CoordinateSystem> byCode = All.ToDictionary(s => s.Epsg);

    private static IReadOnlyList<CoordinateSystem> Build()
    {
        var list = new List<CoordinateSystem>
        {
            new GeographicSystem(4674, "SIRGAS 2000", GeodeticDatum.Sirgas2000, Geographic),
            new GeographicSystem(4326, "WGS 84", GeodeticDatum.Wgs84, Geographic),
            new GeographicSystem(4618, "SAD69", GeodeticDatum.Sad69, Geographic),
            new GeographicSystem(4225, "Corrego Alegre 1961", GeodeticDatum.CorregoAlegre, Geographic),
            new WebMercatorSystem(),
        };
        // SIRGAS 2000: zones 11N-22N are 31965-31976, zones 17S-25S are 31977-31985.
        for (int zone = 11; zone <= 22; zone++)
            list.Add(TransverseMercatorSystem.Utm(31954 + zone, "SIRGAS 2000", GeodeticDatum.Sirgas2000, Sirgas, zone, false));
        for (int zone = 17; zone <= 25; zone++)
            list.Add(TransverseMercatorSystem.Utm(31960 + zone, "SIRGAS 2000", GeodeticDatum.Sirgas2000, Sirgas, zone, true));
        // SAD69: zones 18N-22N are 29168-29172, zones 17S-25S are 29187-29195.
        for (int zone = 18; zone <= 22; zone++)
            list.Add(TransverseMercatorSystem.Utm(29150 + zone, "SAD69", GeodeticDatum.Sad69, Sad69, zone, false));
        for (int zone = 17; zone <= 25; zone++)
            list.Add(TransverseMercatorSystem.Utm(29170 + zone, "SAD69", GeodeticDatum.Sad69, Sad69, zone, true));
        // WGS 84: zones 17-25 north (32617-32625) and south (32717-32725).
        for (int zone = 17; zone <= 25; zone++)
        {
            list.Add(TransverseMercatorSystem.Utm(32600 + zone, "WGS 84", GeodeticDatum.Wgs84, Wgs84, zone, false));
            list.Add(TransverseMercatorSystem.Utm(32700 + zone, "WGS 84", GeodeticDatum.Wgs84, Wgs84, zone, true));
        }
        // Corrego Alegre 1961: zones 21S-25S are 22521-22525.
        for (int zone = 21; zone <= 25; zone++)
            list.Add(TransverseMercatorSystem.Utm(22500 + zone, "Corrego Alegre 1961", GeodeticDatum.CorregoAlegre, CorregoAlegre, zone, true));
        return [.. list.OrderBy(s => s.Epsg)];
    }

    /// <summary>The system with an EPSG code, or null.</summary>
    public static CoordinateSystem? Find(int epsg) => byCode.GetValueOrDefault(epsg);

    /// <summary>The system of a drawing's location: by its EPSG code, else by the code or name
    /// it stores ("EPSG:31982", "31982" or the system's name); null when none matches.</summary>
    public static CoordinateSystem? Resolve(GeoLocation location)
    {
        if (location.Epsg is int epsg && Find(epsg) is { } byEpsg) return byEpsg;
        var text = location.CoordinateSystem.Trim();
        if (text.Length == 0) return null;
        var digits = text.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase) ? text[5..].Trim() : text;
        if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)) return Find(code);
        var folded = Fold(text);
        return All.FirstOrDefault(s => Fold(s.Name ?? string.Empty) == folded || Fold(s.CatalogName ?? string.Empty) == folded);
    }

    /// <summary>The systems whose name or code holds every word of a filter (accents and case
    /// ignored).</summary>
    public static IEnumerable<CoordinateSystem> Search(string filter)
    {
        var words = Fold(filter).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return All.Where(s =>
        {
            var text = Fold($"{s.Name} {s.CatalogName} {s.Code} {s.Group}");
            return words.All(w => text.Contains(w, StringComparison.Ordinal));
        });
    }

    /// <summary>Text for comparing: lower case, without accents, trimmed.</summary>
    public static string Fold(string text)
    {
        var decomposed = (text ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
