namespace JalteTia.Geo.Sigef;

/// <summary>
/// One vertex row of a SIGEF perimeter sheet, as text in the sheet's twelve columns: code,
/// longitude (or E), its sigma, latitude (or N), its sigma, height, its sigma, positioning method,
/// limit type, CNS, registration and the description of the side.
/// </summary>
public sealed class SigefVertexRow
{
    public string Name { get; set; } = string.Empty;
    public string Long { get; set; } = string.Empty;
    public string SigmaLong { get; set; } = string.Empty;
    public string Lat { get; set; } = string.Empty;
    public string SigmaLat { get; set; } = string.Empty;
    public string H { get; set; } = string.Empty;
    public string SigmaH { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Limit { get; set; } = string.Empty;
    public string Cns { get; set; } = string.Empty;
    public string Matricula { get; set; } = string.Empty;
    public string Descritivo { get; set; } = string.Empty;

    /// <summary>The height column (same as <see cref="H"/>).</summary>
    public string Height => H;

    /// <summary>The row in column order.</summary>
    public string[] Cells => [Name, Long, SigmaLong, Lat, SigmaLat, H, SigmaH, Method, Limit, Cns, Matricula, Descritivo];

    /// <summary>A row whose every cell is blank.</summary>
    public bool IsEmpty => Cells.All(c => c.Trim().Length == 0);

    /// <summary>A row from cells in column order; missing cells are blank.</summary>
    public static SigefVertexRow FromCells(IReadOnlyList<string> cells)
    {
        string At(int i) => i < cells.Count ? cells[i] : string.Empty;
        return new SigefVertexRow
        {
            Name = At(0), Long = At(1), SigmaLong = At(2), Lat = At(3), SigmaLat = At(4), H = At(5),
            SigmaH = At(6), Method = At(7), Limit = At(8), Cns = At(9), Matricula = At(10), Descritivo = At(11),
        };
    }
}
