using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Línea de corte de la división: sus puntos, sus lados izquierdo y derecho y su longitud en metros.
/// </summary>
public sealed record DivisionCut(IReadOnlyList<Vector3d> Points, int Left, int Right, double LengthM);
