namespace JalteTia.Core.Terrain;

/// Edição manual da malha.
public sealed record TerrainEdit
{
    /// Apaga o vértice mais próximo de (X1, Y1) numa tolerância.
    public const string DeletePoint = "apagar-ponto";

    /// Apaga o triângulo que contém o ponto.
    public const string DeleteTriangle = "apagar-triangulo";

    /// Troca a diagonal da aresta voltada ao ponto.
    public const string SwapEdge = "trocar-aresta";

    // Names the Engineering edit command uses for the same three operations.
    public const string OpEnforce = DeletePoint;
    public const string OpClear = DeleteTriangle;
    public const string OpUnclear = SwapEdge;

    /// Operação: apagar-ponto, apagar-triangulo ou trocar-aresta.
    public required string Op { get; init; }

    /// <summary>
    /// X1/Y1 is the reference point used by all three operations.
    /// </summary>
    public double X1 { get; init; }

    public double Y1 { get; init; }

    public double X2 { get; init; }

    public double Y2 { get; init; }
}
