namespace JalteTia.Geo.Cadastro;

/// <summary>One search result for a stored coordinate — the coordinate along with
/// the property it belongs to and its distance from the query point, in metres.</summary>
public sealed record CadVertexHit(
    long PropertyId, string PropertyName, CadVertex Vertex, double DistanceM);
