using System.Text;
using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// A sede de cada município, lida da tabela embutida no assembly: o primeiro
/// campo de cada linha traz o nome e o UF, seguido da longitude e da latitude.
/// </summary>
public static class SigefMunicipios
{
    private static Dictionary<string, (double Lon, double Lat)>? placesCache;
    private static List<(string Uf, string Nome, double Lon, double Lat)>? seatsCache;

    /// <summary>A sede do município, ou nulo quando ele não consta da tabela.</summary>
    public static (double Lon, double Lat)? Place(string municipio) =>
        Places.TryGetValue(NormalizeName(municipio ?? string.Empty), out var at) ? at : null;

    /// <summary>
    /// A zona UTM da sede do primeiro município da lista que consta da tabela, pela
    /// longitude: <c>(zona, sul)</c>, com <c>sul</c> quando a latitude é negativa.
    /// </summary>
    public static (int Zona, bool Sul)? Zone(string municipios)
    {
        // A null or empty list, or one where no name is in the table, yields null; blank entries
        // are skipped.
        foreach (var nome in (municipios ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (Place(nome) is not { } sede)
                continue;
            // Six-degree zones counted from 180°W: a seat at longitude -47.9 gives floor(132.1 /
            // 6) + 1 = 23. The clamp keeps longitude 180 in zone 60.
            var zona = Math.Clamp((int)Math.Floor((sede.Lon + 180.0) / 6.0) + 1, 1, 60);
            // A seat exactly on the equator counts as north.
            return (zona, sede.Lat < 0);
        }

        return null;
    }

    /// <summary>Até <paramref name="count"/> sedes, da mais próxima para a mais distante.</summary>
    public static IReadOnlyList<(string Uf, string Nome)> Nearest(double lat, double lon, int count)
    {
        // Loaded once and kept for the process; two threads racing here may both load, and the
        // last assignment wins.
        seatsCache ??= LoadSeats();
        // Scales longitude differences by the cosine of the latitude, so at latitude -30 one
        // degree east weighs about 0.87 of one degree north; the ordering is planar, not geodesic.
        var mpp = Math.Cos(lat * Math.PI / 180.0);
        // OrderBy is stable, so seats at equal distance keep file order; a count of zero or less
        // gives an empty list.
        var at = seatsCache
            .OrderBy(m => Math.Pow((m.Lon - lon) * mpp, 2) + Math.Pow(m.Lat - lat, 2))
            .Take(count)
            .Select(m => (m.Uf, m.Nome));
        var lista = new List<(string Uf, string Nome)>();
        lista.AddRange(at);
        return [.. lista];
    }

    /// <summary>
    /// As sedes da tabela, uma por linha com três campos separados por <c>;</c>: o
    /// primeiro é partido no último hífen, e seguem a longitude e a latitude.
    /// </summary>
    private static List<(string Uf, string Nome, double Lon, double Lat)> LoadSeats()
    {
        using var stream = typeof(SigefMunicipios).Assembly.GetManifestResourceStream(StringTable.GetString711())
            ?? throw new SigefModelException(StringTable.GetString712());
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var lugares = new List<(string, string, double, double)>();
        while (reader.ReadLine() is { } linha)
        {
            var campos = linha.Split(';');
            // Splitting at the last hyphen lets a name that itself holds a hyphen keep it, leaving
            // only the final part as the UF.
            var traco = campos[0].LastIndexOf('-');
            // A hyphen at position zero or none at all would leave an empty name, so such lines
            // are dropped, as are comment lines and lines without exactly three fields.
            if (campos.Length != 3 || linha.StartsWith('#') || traco <= 0)
                continue;
            // Invariant culture so a decimal point parses the same on any server locale; lines
            // whose numbers do not parse are skipped silently.
            if (double.TryParse(campos[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
                && double.TryParse(campos[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat))
            {
                lugares.Add((campos[0][..traco], campos[0][(traco + 1)..], lon, lat));
            }
        }

        return lugares;
    }

    private static Dictionary<string, (double Lon, double Lat)> Places =>
        placesCache ??= LoadPlaces();

    /// <summary>
    /// O nome reduzido às letras e dígitos ASCII, sem diacrítico, em minúscula: assim
    /// o nome recebido e o do arquivo se comparam.
    /// </summary>
    private static string NormalizeName(string name)
    {
        var builder = new StringBuilder();
        // FormD splits accented letters into base letter plus mark, so the ASCII filter below
        // keeps "a" from "á" and drops only the mark; spaces and punctuation also vanish.
        var decomposed = name.Normalize(NormalizationForm.FormD);
        for (var index = 0; index < decomposed.Length; index++)
        {
            var character = decomposed[index];
            if (char.IsAsciiLetterOrDigit(character))
                builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A sede de cada nome normalizado: quando o arquivo repete um nome, vale a
    /// primeira linha.
    /// </summary>
    private static Dictionary<string, (double Lon, double Lat)> LoadPlaces()
    {
        using var stream = typeof(SigefMunicipios).Assembly.GetManifestResourceStream(StringTable.GetString711())
            ?? throw new SigefModelException(StringTable.GetString712());
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var at = new Dictionary<string, (double Lon, double Lat)>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } linha)
        {
            var campos = linha.Split(';');
            if (campos.Length != 3 || linha.StartsWith('#'))
                continue;
            if (double.TryParse(campos[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
                && double.TryParse(campos[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat))
            {
                // TryAdd keeps the first line for a repeated normalized name, so two spellings
                // that reduce to the same letters share the earlier seat.
                at.TryAdd(NormalizeName(campos[0]), (lon, lat));
            }
        }

        return at;
    }
}
