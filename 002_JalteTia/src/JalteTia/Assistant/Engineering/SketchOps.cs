namespace JalteTia.Assistant.Engineering;

/// <summary>Um vértice do esboço: um nome e as coordenadas.</summary>
public sealed record SketchVertex(string Name, double X, double Y);

/// <summary>Um anel do esboço: os seus vértices e se é um furo.</summary>
public sealed record SketchRing(IReadOnlyList<SketchVertex> Vertices, bool Hole = false);

/// <summary>Um lado do esboço: o anel, os vértices de saída e de chegada, a
/// medida e o confrontante.</summary>
public sealed record SketchSide(int Ring, int From, int To, string Measure, string Neighbor);
