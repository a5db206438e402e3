using JalteTia.Core.Raster;
using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Raster;

/// <summary>
/// Metadata ortofota: rozměr, geotransformace a přiřazený souřadnicový systém.
/// </summary>
public sealed record OrthoImageInfo
{
    /// <summary>Cesta k souboru.</summary>
    public required string Path { get; init; }

    /// <summary>Šířka v pixelech.</summary>
    public required int Width { get; init; }

    /// <summary>Výška v pixelech.</summary>
    public required int Height { get; init; }

    /// <summary>Geotransformace snímku.</summary>
    public required GeoTransform Transform { get; init; }

    /// <summary>Zdroj geotransformace.</summary>
    public required string TransformSource { get; init; }

    /// <summary>
    /// Přiřazený souřadnicový systém; <see langword="null"/>, není-li znám.
    /// </summary>
    public CoordinateSystem? System { get; init; }

    /// <summary>Zdroj přiřazení souřadnicového systému.</summary>
    public string? SystemSource { get; init; }

    /// <summary>
    /// Důvod, proč <see cref="System"/> chybí.
    /// </summary>
    public string? SystemProblem { get; init; }

    /// <summary>Formát souboru.</summary>
    public required string Format { get; init; }

    /// <summary>Doplňující popis.</summary>
    public string Details { get; init; } = string.Empty;

    /// <summary>Doprovodné soubory.</summary>
    public IReadOnlyList<string> Sidecars { get; init; } = [];

    /// <summary>Pixelové rozlišení v základních jednotkách (odmocnina z plochy pixelu).</summary>
    public double PixelSize => Math.Sqrt(Math.Abs(Transform.Determinant));

    /// <summary>Je snímek natočený?</summary>
    public bool Rotated => !Transform.IsNorthUp;
}
