using JalteTia.Geo.Sgl;
 
namespace JalteTia.Geo.Sigef;
 
/// <summary>Modelo normalizado de uma parcela SIGEF (PCE geo:landDivision).</summary>
public sealed record SigefParcel {
    /// <summary>
    /// Holds the list references the cached area was computed from, so the cache is dropped when
    /// either list is swapped.
    /// </summary>
    private readonly AreaCache computedAreaCache = new();

    /// <summary>Holder for the cached area; always equal to another holder so it does not affect record equality.</summary>
    private sealed class AreaCache {
        public (object VerticesRef, object HolesRef, double Value)? Entry;
        public override bool Equals(object? obj) => obj is AreaCache;
        public override int GetHashCode() => 0;
    }
 
    public string Code { get; init; } = string.Empty;
    public string Denominacao { get; init; } = string.Empty;
    public string Imovel { get; init; } = string.Empty;      // código CIB Lei 5.868 (Sistema_Geo_*)
    public string Matricula { get; init; } = string.Empty;
    public string Cns { get; init; } = string.Empty;
    public string Sncr { get; init; } = string.Empty;
    public string Municipio { get; init; } = string.Empty;   // IBGE/TOM
    public string Detentor { get; init; } = string.Empty;
    public string Documento { get; init; } = string.Empty;
    public double? DeclaredAreaHa { get; init; }
    public string Situacao { get; init; } = string.Empty;
    public string CertificacaoData { get; init; } = string.Empty;
    public string Natureza { get; init; } = string.Empty;    // PCE nature/label
    public string ResponsavelTecnico { get; init; } = string.Empty;
    public required IReadOnlyList<SigefParcelVertex> Vertices { get; init; }
    public IReadOnlyList<IReadOnlyList<SigefParcelVertex>> Holes { get; init; } = Array.Empty<IReadOnlyList<SigefParcelVertex>>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PageMissing { get; init; } = Array.Empty<string>();  // campos não cobertos pelo provider
    public bool FromPage { get; init; }                       // veio de scraping da página pública
    public string Crs { get; init; } = Localization.StringTable.GetString300();  // CRS dos vértices (SIGEF oficial = SIRGAS2000 / Lat-Long)
 
    /// <summary>Área calculada pela geometria (esférica, ar). Cacheada — Vertices/Holes são imutáveis em
    /// produção; recomputa só se a referência mudar (guard em testes).</summary>
    public double ComputedAreaHa {
        get {
            // The cache is keyed by reference to both lists, so a copy made with `with` and new
            // Vertices or Holes recomputes instead of returning the old area.
            if (computedAreaCache.Entry is { } cached && ReferenceEquals(cached.VerticesRef, Vertices) && ReferenceEquals(cached.HolesRef, Holes)) return cached.Value;
            double valor;
            // Fewer than three vertices cannot enclose an area, so the result is 0 rather than a
            // call into SglMath.
            if (Vertices.Count >= 3) {
                var rings = ToSglPoints(Vertices);
                var holesP = new List<IReadOnlyList<SglPoint>>();
                // Holes with fewer than three vertices are dropped silently instead of being
                // subtracted.
                holesP.AddRange(Holes.Where(h => h.Count >= 3).Select(h => (IReadOnlyList<SglPoint>)ToSglPoints(h)));
                valor = SglMath.Compute(rings, [.. holesP], false).RoundedHectares;
            } else valor = 0;
            computedAreaCache.Entry = (Vertices, Holes, valor);
            return valor;
        }
    }
 
    /// <summary>Área declarada pelo SIGEF quando presente; senão calculada.</summary>
    public double AreaHa => DeclaredAreaHa ?? ComputedAreaHa;
    /// <summary>
    /// Counts vertices whose Code is non-empty, so a boundary with 10 vertices and 7 codes gives 7.
    /// </summary>
    public int Coded => Vertices.Count(static v => v.Code.Length > 0);
 
    /// <summary>
    /// Falls back to the first 8 characters of Code, so "ABCDEFGHIJ" becomes "SIGEF ABCDEFGH".
    /// </summary>
    public string Caption => Denominacao.Length > 0
        ? Denominacao
        : (Code.Length > 0 ? "SIGEF " + (Code.Length > 8 ? Code[..8] : Code) : "Parcela SIGEF");
 
    internal static List<SglPoint> ToSglPoints(IReadOnlyList<SigefParcelVertex> vertices)
        => vertices.Select(v => new SglPoint(v.Lat, v.Lon, v.Alt)).ToList();
}
