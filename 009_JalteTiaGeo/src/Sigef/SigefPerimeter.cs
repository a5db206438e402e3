namespace JalteTia.Geo.Sigef;

/// <summary>One perimeter sheet of a SIGEF workbook: the parcel, its side and coordinate kind,
/// and its vertex rows.</summary>
public sealed record SigefPerimeter
{
    public string SheetName { get; init; } = string.Empty;
    public string Denominacao { get; init; } = string.Empty;
    public string Parcela { get; init; } = string.Empty;
    public string Lado { get; init; } = string.Empty;
    public string TipoCoordenada { get; init; } = string.Empty;
    public string Meridiano { get; init; } = string.Empty;
    public string Hemisferio { get; init; } = string.Empty;
    public List<SigefVertexRow> Vertices { get; init; } = [];

    /// <summary>Plane UTM coordinates (E/N) rather than geographic ones.</summary>
    public bool IsUtm => TipoCoordenada.Contains("UTM", StringComparison.OrdinalIgnoreCase);

    /// <summary>The outer side of the parcel ("Externo").</summary>
    public bool IsExternal => Lado.Trim().StartsWith("Ext", StringComparison.OrdinalIgnoreCase);
}
