namespace JalteTia.Core.Terrain;

// Malha de triângulos como INTERFACE, não lista plana: carrega adjacência topológica,
// vincos e gradiente por canto.
//
// Sem System.Numerics no contrato: coordenadas são double.
public interface ITriangleMesh
{
    // Espaços de ÍNDICE em `long`.
    long TriangleSlots { get; }   // quantos t cabem
    /// <summary>
    /// These are slot counts, not live counts. Triangle returns false for a slot that holds no
    /// triangle.
    /// </summary>
    long VertexSlots { get; }     // quantos v cabem

    bool Triangle(long t, out long a, out long b, out long c);
    SurfacePoint VertexAt(long v);

    // Gradiente do vértice.
    (double Gx, double Gy) VertexGradient(long v);

    /// <summary>
    /// k ranges over the three sides of t.
    /// </summary>
    long Neighbor(long t, int k);       // triângulo vizinho de t pelo lado k

    bool IsCrease(long t, int k)         // default FALSE (sem vinco)
        => false;

    // Gradiente por CANTO: por padrão o gradiente do vértice.
    (double Gx, double Gy) CornerGradient(long t, int k, long v)
        => VertexGradient(v);
}
