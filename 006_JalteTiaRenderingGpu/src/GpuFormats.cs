using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace JalteTia.Rendering.Gpu;

/// <summary>
/// Um vértice emitido pelo preenchedor: apenas a posição no mundo.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GpuFillVertex
{
    /// <summary>Posição: x, y.</summary>
    public float X, Y;

    /// <summary>Tamanho do elemento no fluxo: dois floats.</summary>
    public const int Stride = 8;
}

/// <summary>
/// Um segmento elementar do traço. <see cref="Along"/> é a distância acumulada do ponto inicial do polilinha
/// até o início do segmento (mundo) — os padrões de tracejado andam por ela, de elementar em elementar, como
/// andam pelos vértices intermediários de uma polilinha na CPU. <see cref="Style"/> indexa a tabela de estilos
/// (cor RGBA e espessura).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct GpuSegment
{
    /// <summary>Extremos do segmento (Ax, Ay, Bx, By) e distância acumulada (Along).</summary>
    public float Ax, Ay, Bx, By, Along;

    /// <summary>Índice na tabela de estilos.</summary>
    public uint Style;

    /// <summary>Dimensão do registro: 24 bytes.</summary>
    public const int Stride = 24;
}
