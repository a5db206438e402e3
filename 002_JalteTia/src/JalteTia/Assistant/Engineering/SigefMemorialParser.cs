/*
 * Models a parsed SIGEF memorial: vertex rows with coordinates and the azimuth and distance to the
 * next vertex, grouped into parcels that hold named fields, and a file record that totals rows and
 * counts vertex codes.
 */
using System.Globalization;

namespace JalteTia.Assistant.Engineering;

/// <summary>A vertex row of a SIGEF MemorialDescritivo.</summary>
public sealed record SigefMemorialRow(
    string Code, double Lon, double Lat, double? Alt,
    string Next, double? Azimuth, double? Distance, string Confrontacao)
{
    public string Limit { get; init; } = "";
    public string Cns { get; init; } = "";
    public string Matricula { get; init; } = "";
    public int Page { get; init; }
}

public sealed class SigefMemorialParcel
{
    public int Number { get; init; }
    public int Declared { get; set; }
    /// <summary>
    /// Caption shows the declared position only when both values are positive, so Declared 2 of 6
    /// reads "parcela 2/6", while Declared 0 falls back to "parcela {Number}".
    /// </summary>
    public int DeclaredTotal { get; set; }
    /// <summary>
    /// The ordinal comparer makes field keys case-sensitive.
    /// </summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.Ordinal);
    public List<string> Masked { get; } = [];
    public double? AreaHa { get; set; }
    public double? PerimeterM { get; set; }
    public List<SigefMemorialRow> Rows { get; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>
    /// An absent key yields an empty string instead of throwing.
    /// </summary>
    public string Get(string key) => Fields.TryGetValue(key, out var v) ? v : string.Empty;

    /// <summary>Per-parcel caption, e.g. "parcela 2/6".</summary>
    public string Caption => Declared > 0 && DeclaredTotal > 0
        ? string.Create(CultureInfo.InvariantCulture, $"parcela {Declared}/{DeclaredTotal}")
        : $"parcela {Number}";
}

/// <summary>Result of parsing one downloaded MemorialDescritivo PDF: its parcels and page count.</summary>
public sealed record SigefMemorialFile(IReadOnlyList<SigefMemorialParcel> Parcels, int Pages)
{
    /// <summary>
    /// Counts every row, so a vertex shared by two parcels counts twice here but once in
    /// DistinctVertices, where codes such as "P-1" and "p-1" also merge.
    /// </summary>
    public int Vertices => Parcels.Sum(d => d.Rows.Count);

    /// <summary>Number of distinct vertex codes across all parcels.</summary>
    public int DistinctVertices =>
        Parcels.SelectMany(d => d.Rows).Select(d => d.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count();
}
