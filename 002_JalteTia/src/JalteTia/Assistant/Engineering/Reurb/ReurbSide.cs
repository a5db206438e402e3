using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Anotação de LADO de um segmento da poligonal do lote: o confrontante
/// (<see cref="Neighbor"/>), o nome calculado (<see cref="Auto"/>), o estado
/// (<see cref="Status"/>) e, para lado externo, a distância projetada até a
/// rua (<see cref="Gap"/>).
/// </summary>
public sealed record ReurbSide(
    int Index,
    string Name,
    LotEdge Edge,
    string? Neighbor,
    string? Auto,
    bool Manual,
    bool Street,
    ReurbSideStatus Status = ReurbSideStatus.Auto,
    string? ConfrontantId = null,
    string? Source = "")
{
    /// <summary>
    /// Lotes que confrontam esta aresta. Lista vazia por padrão.
    /// </summary>
    public IReadOnlyList<string> LotKeys { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Distância, em metros, projetada da aresta até a rua; zero quando não há.
    /// </summary>
    public double Gap { get; init; }

    /// <summary>Indica que <see cref="Gap"/> foi medido até o eixo da rua.</summary>
    public bool GapToAxis { get; init; }

    /// <summary>
    /// Texto sugerido do lado: com <see cref="Gap"/>, o nome calculado seguido
    /// da medida; senão o confrontante.
    /// </summary>
    public string? Suggestion => Gap > 0.0
        ? $"{Auto} — {LotGeometry.Meters(Gap)}{(GapToAxis ? " ao eixo" : string.Empty)}"
        : Neighbor;

    /// <summary>
    /// Medida formatada da projeção até a rua, com o tipo de rua; vazio quando
    /// o gap é zero.
    /// </summary>
    public string GapText => Gap > 0.0
        ? $" — {LotGeometry.Meters(Gap)}{(GapToAxis ? " ao eixo" : string.Empty)}{ReurbStreetKinds.Of(Auto)}"
        : string.Empty;
}
