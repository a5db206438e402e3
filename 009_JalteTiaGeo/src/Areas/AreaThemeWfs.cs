/*
 * Builds a WFS 2.0 GetFeature request that asks every layer of a theme for features whose code
 * field equals a normalized CAR code, and turns the response body into AreaThemeFeature records.
 * The URL from ByCode asks for JSON in EPSG:4326, which is the shape Parse expects. Parse turns
 * XML, unparsable JSON or JSON without a features array into AreaServiceException instead of an
 * empty list. Each kept feature is mapped back to its layer through the prefix of its id.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalteTia.Geo.Areas;

/// <summary>
/// GetFeature for CAR land parcels by cadastral code, returned as GeoJSON.
/// </summary>
public static class AreaThemeWfs
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static Uri ByCode(AreaThemeService service, AreaTheme theme, string carCode)
    {
        // Doubling single quotes keeps the code valid inside the CQL string literal, so O'X
        // becomes O''X.
        var car = AreaSearch.NormalizeCar(carCode).Replace("'", "''", StringComparison.Ordinal);
        var typeNames = string.Join(',', theme.Types.Select(t => service.Workspace + ":" + t.TypeName));
        // one CQL per layer, in the same order as typeNames.
        var cql = string.Join(';', theme.Types.Select(t =>
            service.CodeField + " = '" + car + "'"));
        // GetLeftPart(Path) drops any query or fragment already on the service URI, so the
        // parameters below are the only ones sent.
        return new Uri(service.Service.GetLeftPart(UriPartial.Path)
            + "?service=WFS&version=2.0.0&request=GetFeature"
            + "&outputFormat=application%2Fjson&typeNames=" + Uri.EscapeDataString(typeNames)
            + "&srsName=" + Uri.EscapeDataString("EPSG:4326")
            + "&count=" + service.MaxFeatures.ToString(Inv)
            + "&CQL_FILTER=" + Uri.EscapeDataString(cql));
    }

    /// <summary>
    /// Interprets a GetFeature response: a FeatureCollection, an XML ServiceException,
    /// or garbage is reported as a diagnosable error — never as "nothing here".
    /// </summary>
    public static IReadOnlyList<AreaThemeFeature> Parse(string body, AreaTheme theme, string carCode)
    {
        var text = (body ?? string.Empty).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // After trimming a BOM and whitespace, a leading '<' means XML; any body mentioning
        // AccessException is reported as access denied, any other XML as a generic service error.
        if (text.StartsWith('<'))
        {
            var denied = text.Contains("AccessExceptionSchemaLayer", StringComparison.OrdinalIgnoreCase)
                         || text.Contains("AccessException", StringComparison.OrdinalIgnoreCase);
            throw new AreaServiceException(denied
                ? "Сервис отказал в доступе (AccessExceptionSchemaLayer)."
                : "Сервис вернул ошибку вместо данных.", false);
        }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { throw new AreaServiceException("Сервис вернул неразборчивый ответ.", false); }
        // The using block disposes the document on both the normal path and the throw paths below.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("features", out var features)
                || features.ValueKind != JsonValueKind.Array)
            {
                throw new AreaServiceException("Неожиданный формат ответа сервиса.", false);
            }
            // CarCode is stored normalized but without the quote escaping used in the URL.
            var car = AreaSearch.NormalizeCar(carCode);
            var result = new List<AreaThemeFeature>();
            foreach (var f in features.EnumerateArray())
            {
                // Features without object geometry or without polygons are skipped, so a
                // well-formed collection can still yield an empty list.
                if (!f.TryGetProperty("geometry", out var geom) || geom.ValueKind != JsonValueKind.Object) continue;
                var polys = AreaGeoJson.ParsePolygons(geom);
                if (polys is null || polys.Count == 0) continue;
                var id = f.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString() ?? string.Empty : string.Empty;
                // An id such as "parcels.42" gives the prefix "parcels"; with no dot, or a dot at
                // index 0, the whole id is compared, and an unmatched prefix falls back to the
                // first type, so Types must not be empty.
                var six = id.LastIndexOf('.');
                var fromId = six > 0 ? id[..six] : id;
                var type = theme.Types.FirstOrDefault(t => string.Equals(t.TypeName, fromId, StringComparison.OrdinalIgnoreCase))
                           ?? theme.Types[0];
                result.Add(new AreaThemeFeature
                {
                    ThemeId = theme.Id,
                    TypeName = type.TypeName,
                    TypeLabel = type.Label,
                    CarCode = car,
                    Polygons = polys,
                    Bounds = GeoBox.Of(polys.SelectMany(p => p.Outer))
                });
            }
            return result;
        }
    }
}
