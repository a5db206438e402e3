using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Una petición de parcelación sobre un polígono: el contorno, las parcelas pedidas, la dirección del corte y
/// las restricciones que acotan la solución. Todo se expresa en el plano del contorno y en metros (<see cref="MetersPerUnit"/>).
/// </summary>
public sealed record DivisionRequest
{
    /// <summary>Contorno cerrado que se divide.</summary>
    public required IReadOnlyList<Vector3d> Boundary { get; init; }
    /// <summary>Parcelas pedidas, por orden.</summary>
    public required IReadOnlyList<ParcelSpec> Parcels { get; init; }
    /// <summary>Dirección de las líneas de corte.</summary>
    public CutDirection Direction { get; init; } = new();
    /// <summary>Zonas protegidas que condicionan la división.</summary>
    public IReadOnlyList<ProtectedZone> Zones { get; init; } = [];
    /// <summary>Regla de acceso de las parcelas.</summary>
    public AccessRule Access { get; init; }
    /// <summary>Superficie mínima de cada parcela en m²; <c>null</c> si no se exige.</summary>
    public double? MinAreaM2 { get; init; }
    /// <summary>Finca mínima de producción en m²; <c>null</c> si no se informa.</summary>
    public double? FmpM2 { get; init; }
    /// <summary>Si está activo, una parcela puede estar formada por varios anillos.</summary>
    public bool AllowPieces { get; init; }
    /// <summary>Paso al que se redondea la superficie, en m². <c>null</c> no aplica el redondeo.</summary>
    public double? RoundStepM2 { get; init; }
    /// <summary>Desviación máxima admitida de cada parcela respecto de la pedida, en m².</summary>
    public double ToleranceM2 { get; init; } = 1.0;
    /// <summary>Calcula también opciones alternativas.</summary>
    public bool Alternatives { get; init; } = true;
    /// <summary>Número máximo de opciones que se calculan.</summary>
    public int MaxAlternatives { get; init; } = 4;
    /// <summary>Metros por unidad de las coordenadas.</summary>
    public double MetersPerUnit { get; init; } = 1.0;
    /// <summary>Medida opcional de un tramo en metros.</summary>
    public Func<IReadOnlyList<Vector3d>, double>? Measure { get; init; }
    /// <summary>Nombres de los lados del contorno.</summary>
    public IReadOnlyList<string> SideNames { get; init; }
}
