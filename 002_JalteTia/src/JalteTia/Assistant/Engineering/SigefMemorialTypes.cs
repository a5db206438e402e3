using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Preview de uma gleba lida do memorial do SIGEF, com área, perímetro e contorno (Easting, Northing).
/// </summary>
public sealed record SigefMemorialPreviewParcel(
    string Caption,
    string Denominacao,
    string Gleba,
    int Vertices,
    double? PdfAreaHa,
    double AreaHa,
    double? PdfPerimeterM,
    double PerimeterM,
    IReadOnlyList<(double X, double Y)> Outline,
    bool Ok);

/// <summary>
/// Resultado do preview (dry-run) de um memorial do SIGEF: o arquivo lido, a verificação,
/// as glebas e os avisos (mascaramento, pendências e observações extras).
/// </summary>
public sealed class SigefMemorialPreview
{
    public required SigefMemorialFile File { get; init; }
    /// <summary>
    /// Warnings and the import summary read the parcel differences from here.
    /// </summary>
    public required SigefMemorialCheckResult Check { get; init; }

    public required string Imovel { get; init; }
    public required IReadOnlyList<SigefMemorialPreviewParcel> Parcels { get; init; }
    /// <summary>
    /// Masked, Pending and Notes are concatenated in this order by Warnings. None may be null, or
    /// enumerating Warnings fails.
    /// </summary>
    public required IReadOnlyList<string> Masked { get; init; }
    public required IReadOnlyList<string> Pending { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }
    /// <summary>
    /// This stays null when the memorial names no technician. It is the only optional member.
    /// </summary>
    public CadTechnician? Technician { get; init; }

    /// <summary>Todos os avisos do preview: mascaramento + PENDÊNCIAS + advertências das glebas +
    /// observações extras.</summary>
    public IEnumerable<string> Warnings => Masked
        .Concat(Pending)
        .Concat(Check.Parcels.SelectMany(d => d.Differences))
        .Concat(Notes);

    /// <summary>Legenda do memorial: glebas, vértices e vértices distintos.</summary>
    public string Caption => $"{File.Parcels.Count} glebas, {File.Vertices} vértices ({File.DistinctVertices} distintos)";
}
