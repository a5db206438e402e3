namespace JalteTia.Geo.Ibge;

/// <summary>One block face of the IBGE street faces: the street's name and its line, as
/// latitude/longitude points (degrees).</summary>
public sealed record IbgeFace(string Name, IReadOnlyList<(double Lat, double Lon)> Points);
