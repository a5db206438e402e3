using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Parcela que sale de la división.
/// </summary>
public sealed record DivisionParcel
{
    /// <summary>Nombre de la parcela.</summary>
    public required string Name { get; init; }

    /// <summary>Anillos de la parcela.</summary>
    public required IReadOnlyList<IReadOnlyList<Vector3d>> Pieces { get; init; }

    /// <summary>Superficie de la parcela en m².</summary>
    public double AreaM2 { get; init; }

    /// <summary>Superficie en el plano en m².</summary>
    public double PlaneAreaM2 { get; init; }

    /// <summary>Superficie que se pidió. <c>null</c> en la parcela que recoge el resto.</summary>
    public double? TargetM2 { get; init; }

    /// <summary>Diferencia entre la superficie obtenida y la pedida; 0 si no se pidió superficie.</summary>
    public double ClosureM2 => TargetM2.HasValue ? AreaM2 - TargetM2.Value : 0.0;

    /// <summary>Longitud del contorno en metros.</summary>
    public double PerimeterM { get; init; }

    /// <summary>Longitud del frente en metros.</summary>
    public double FrontageM { get; init; }

    /// <summary><c>true</c> para la parcela que recoge el resto (sin superficie pedida).</summary>
    public bool Rest => TargetM2 is null;

    /// <summary><c>true</c> si la parcela queda por debajo de la finca mínima de producción.</summary>
    public bool BelowFmp { get; init; }
}
