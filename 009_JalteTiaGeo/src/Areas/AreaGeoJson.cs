/*
 * Turns the text body returned by a layer service into a list of AreaFeature values. Parse rejects
 * HTML pages, invalid JSON and bodies without a features array by throwing AreaServiceException,
 * and every throw in this file passes false for timeout. Build then reads each feature's geometry
 * through ParsePolygons and Polygon, and reads its attributes through Scalar, Format and Number.
 * Features without usable geometry are dropped without an error.
 */
using System.Globalization;
using System.Text.Json;
using JalteTia.Geo.Municipios;
using JalteTia.Geo.Sigef;

namespace JalteTia.Geo.Areas;

/// <summary>Consulta a um serviço de camadas com falha reportável ou com tempo esgotado.</summary>
public sealed class AreaServiceException : Exception
{
    /// <summary>
    /// Set only by the constructor and exposed read-only through Timeout, so callers can tell a
    /// time-out from other service failures.
    /// </summary>
    private readonly bool timeout;

    /// <summary>Cria a exceção. <paramref name="timeout"/> marca esgotamento de tempo para diagnóstico.</summary>
    public AreaServiceException(string message, bool timeout = false) : base(message)
    {
        this.timeout = timeout;
    }

    /// <summary>Indica se a falha foi esgotamento de tempo.</summary>
    public bool Timeout => timeout;
}

/// <summary>Converte saída GeoJSON das feições da camada ArcGIS para a forma interna.</summary>
public static class AreaGeoJson
{
    /// <summary>
    /// Display culture for Format, so N2 writes 1234.5 as "1.234,50" and dates come out day-first.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fmt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Converte uma resposta GeoJSON em feições internas (<see cref="AreaFeature"/>), mascarando PII e normalizando a UF.</summary>
    public static IReadOnlyList<AreaFeature> Parse(string body, AreaLayer layer, string? uf = null)
    {
        // Strips a byte-order mark and leading whitespace first, so an HTML page that starts with
        // either is still caught by the '<' check.
        string trimmed = (body ?? string.Empty).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (trimmed.StartsWith('<'))
        {
            // Tells a no-data page apart from any other HTML reply, so the message says the
            // service has nothing right now instead of reporting a wrong format.
            bool semDados = trimmed.Contains("No Data", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("Sem dados", StringComparison.OrdinalIgnoreCase);
            throw new AreaServiceException(
                semDados
                    ? $"{layer.The} sem quadro no serviço agora."
                    : $"{layer.The} respondeu com tela HTML, não GeoJSON.", false);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(trimmed);
        }
        catch (JsonException)
        {
            throw new AreaServiceException($"{layer.The} respondeu com JSON inválido.", false);
        }

        // Disposing the document is safe after the loop, because Build copies every value it keeps
        // into strings and doubles.
        using (document)
        {
            JsonElement root = document.RootElement;
            // Any root other than an object with a "features" array counts as a missing frame,
            // including a valid JSON array or an error object.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("features", out JsonElement features) || features.ValueKind != JsonValueKind.Array)
            {
                throw new AreaServiceException($"{layer.The} respondeu sem quadro.", false);
            }

            List<AreaFeature> list = new();
            foreach (JsonElement element in features.EnumerateArray())
            {
                // A null from Build means the element had no usable geometry, and it is skipped
                // without being counted.
                AreaFeature? feature = Build(element, layer, uf);
                if (feature is not null)
                {
                    list.Add(feature);
                }
            }

            return list;
        }
    }

    private static AreaFeature? Build(JsonElement element, AreaLayer layer, string? ufAlvo)
    {
        if (!element.TryGetProperty("geometry", out JsonElement geometry) || geometry.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        List<AreaPolygon>? polygons = ParsePolygons(geometry);
        if (polygons is null || polygons.Count == 0)
        {
            return null;
        }

        // When "properties" is missing or is not an object, the default element makes Val return
        // an empty string for every field.
        JsonElement properties = element.TryGetProperty("properties", out JsonElement p) && p.ValueKind == JsonValueKind.Object ? p : default;
        // Returns empty for an empty field name, for missing properties and for a missing key, so
        // unconfigured layer fields act as absent.
        string Val(string field) => (field.Length > 0 && properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(field, out JsonElement v)) ? Scalar(v) : string.Empty;

        List<AreaField> fields = new();
        foreach (AreaFieldDef def in layer.Fields)
        {
            string raw = Val(def.Field);
            // Attributes with no value are left out of the Fields list entirely.
            if (raw.Length == 0)
            {
                continue;
            }

            // Só o código entra na ficha sem máscara.
            string value = def.Values.TryGetValue(raw, out string? label) ? label : Format(raw, def.Kind);
            if (def.Field != layer.CodeField)
            {
                value = SigefPrivacy.MaskAll(value);
            }

            fields.Add(new AreaField(def.Field, def.Label, value));
        }

        // REGISTRO is read from the feature element itself, not from its properties, and is used
        // only when the code field gives an empty value.
        string registro = element.TryGetProperty("REGISTRO", out JsonElement r) ? Scalar(r) : string.Empty;
        string code = Val(layer.CodeField);
        if (layer.Id == "congelados_sma_masp")
        {
            code = AreaSearch.NormalizeCar(code);
        }

        // The status label comes from the status field's legend, else from Format by its kind,
        // else the raw value when the field has no definition.
        string status = Val(layer.StatusField);
        AreaFieldDef? statusDef = layer.Fields.FirstOrDefault(d => d.Field == layer.StatusField);
        string statusName = statusDef is not null && statusDef.Values.TryGetValue(status, out string? statusLabel)
            ? statusLabel
            : statusDef is not null ? Format(status, statusDef.Kind) : status;

        AreaFieldDef? areaDef = layer.Fields.FirstOrDefault(d => d.Field == layer.AreaField);
        // An explicit ufAlvo overrides the feature's own UF property; either is kept only if it
        // has exactly two characters after upper-casing.
        string ufUpper = ufAlvo?.ToUpperInvariant() ?? Val(MunicipioGeoJson.CampoUf).ToUpperInvariant();
        return new AreaFeature
        {
            LayerId = layer.Id,
            Code = code.Length > 0 ? code : registro,
            Name = layer.NameField.Length > 0 ? SigefPrivacy.MaskAll(Val(layer.NameField).Trim()) : string.Empty,
            Municipality = SigefPrivacy.MaskAll(Format(Val(layer.MunicipalityField), layer.Fields.FirstOrDefault(d => d.Field == layer.MunicipalityField)?.Kind ?? AreaFieldKind.Text)),
            Status = statusName.Trim(),
            StatusCode = status.Trim(),
            Uf = ufUpper.Length == 2 ? ufUpper : string.Empty,
            ServiceAreaHa = areaDef is not null ? Number(Val(layer.AreaField)) : null,
            Fields = fields,
            Polygons = polygons,
            Bounds = GeoBox.Of(polygons.SelectMany(p => p.Outer))
        };
    }

    /// <summary>
    /// Returns null when there is no coordinates array or the type is neither Polygon nor
    /// MultiPolygon. It returns an empty list when every polygon is degenerate, and Build drops the
    /// feature in both cases.
    /// </summary>
    internal static List<AreaPolygon>? ParsePolygons(JsonElement geometry)
    {
        string? type = geometry.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;
        if (!geometry.TryGetProperty("coordinates", out JsonElement coords) || coords.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<AreaPolygon> result = new();
        if (type == "Polygon")
        {
            AreaPolygon? p = Polygon(coords);
            if (p is not null)
            {
                result.Add(p);
            }
        }
        else if (type == "MultiPolygon")
        {
            foreach (JsonElement poly in coords.EnumerateArray())
            {
                AreaPolygon? p = Polygon(poly);
                if (p is not null)
                {
                    result.Add(p);
                }
            }
        }
        else
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// The first ring that survives is taken as the outer boundary and the rest as holes. If the
    /// first ring is degenerate, the next ring becomes the outer one.
    /// </summary>
    private static AreaPolygon? Polygon(JsonElement coordinates)
    {
        List<IReadOnlyList<LonLat>> rings = new();
        foreach (JsonElement ring in coordinates.EnumerateArray())
        {
            List<LonLat> points = new();
            foreach (JsonElement c in ring.EnumerateArray())
            {
                // Positions need at least two numbers; a third value such as altitude is ignored.
                if (c.ValueKind == JsonValueKind.Array && c.GetArrayLength() >= 2)
                {
                    double fx = c[0].GetDouble(), fy = c[1].GetDouble();
                    double lon = fx, lat = fy;
                    // GeoJSON order is longitude then latitude, so a value outside ±180/±90 means
                    // projected or swapped coordinates and aborts the whole parse.
                    if (Math.Abs(lon) > 180 || Math.Abs(lat) > 90)
                    {
                        throw new AreaServiceException("geometria do serviço veio fora de lat/lon (+320/-90) — eixos trocados.", false);
                    }

                    points.Add(new LonLat(lon, lat));
                }
            }

            // Removes the repeated closing point, so a closed square of five positions keeps four
            // vertices.
            if (points.Count > 1 && points[0] == points[^1])
            {
                points.RemoveAt(points.Count - 1);
            }

            if (points.Count >= 3)
            {
                rings.Add(points);
            }
        }

        return rings.Count == 0 ? null : new AreaPolygon(rings[0], rings.Skip(1).ToList());
    }

    /// <summary>
    /// Numbers keep their raw JSON text so Format and Number can parse them later; null, objects
    /// and arrays become empty and are treated as missing.
    /// </summary>
    private static string Scalar(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "sim",
            JsonValueKind.False => "não",
            _ => string.Empty
        };

    /// <summary>Formata o valor bruto para exibição na ficha segundo o tipo do campo (data dd/MM/aaaa, número decimal ou inteiro); devolve o texto como veio se não couber no formato.</summary>
    public static string Format(string raw, AreaFieldKind kind)
    {
        string s = raw.Trim();
        switch (kind)
        {
            case AreaFieldKind.Date:
                // Only the first ten characters are parsed, so a timestamp with a time part still
                // formats as a day-first date; text that does not fit yyyy-MM-dd is returned
                // trimmed.
                string dateText = s.Length >= 10 ? s[..10] : s;
                return DateTime.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                    ? d.ToString("dd/MM/yyyy", Fmt)
                    : s;
            case AreaFieldKind.Number:
                if (Number(s) is double dn)
                {
                    return dn.ToString("N2", Fmt);
                }

                break;
            case AreaFieldKind.Integer:
                if (Number(s) is double di)
                {
                    // Math.Round rounds halves to even, so 2.5 becomes "2" and 3.5 becomes "4".
                    return Math.Round(di).ToString("N0", Fmt);
                }

                break;
        }

        return s;
    }

    /// <summary>Lê um número aceitando o decimal de quem embute GeoJSON/CSV em pt-BR (vírgula), em vez do que o InvariantCulture só entende com ponto.</summary>
    public static double? Number(string raw)
    {
        string s = (raw ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return null;
        }

        // Com vírgula, o ponto é separador de milhar e a vírgula é o decimal.
        if (s.Contains(',', StringComparison.Ordinal))
        {
            // For example "1.234,56" becomes "1234.56". A value without a comma is read with a dot
            // decimal, so "1.234" stays 1.234.
            s = s.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        }

        // NaN and infinities are rejected, so callers get either a finite number or null.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value
            : null;
    }
}
