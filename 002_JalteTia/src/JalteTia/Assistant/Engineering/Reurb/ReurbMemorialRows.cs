namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Um vértice do memorial: nome e coordenadas em metros.</summary>
public sealed record ReurbVertex(string Name, double Easting, double Northing);

/// <summary>
/// Um rumo do memorial, do vértice <paramref name="From"/> ao <paramref name="To"/>. Em trecho reto,
/// <paramref name="Distance"/> é o comprimento; em arco, é a corda, com <paramref name="Radius"/>, o
/// desenvolvimento e o sentido de giro (<paramref name="Turn"/>, sinal do bulge).
/// </summary>
public sealed record ReurbCourse(int From, int To, string Side, string Neighbor, double Azimuth,
    double Distance, double Radius, double Development, int Turn)
{
    public bool IsArc => Radius > 0d;
}
