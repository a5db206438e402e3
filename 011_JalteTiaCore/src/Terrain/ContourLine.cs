namespace JalteTia.Core.Terrain;

// Curva de nível: cota, mestra ou não, pontos em planta e se é fechada.
public sealed record ContourLine(double Level, bool Major, List<(double X, double Y)> Points, bool Closed);
