namespace JalteTia.Editor.Geometry;

/// <summary>
/// Resultado do corte: os pedaços, cada um com os seus
/// segmentos, e se a borda é fechada.
/// </summary>
public sealed record TrimResult(List<List<Seg>> Pieces, bool Closed = false);
