using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Core.Geometry;
using System.Collections.Generic;

namespace Subdivision2;

static partial class BlockSubdivisionTool
{
    /// <summary>Segmentos por vértice de uma polyline (fecha o contorno com `% vertices.Count`), indicando se o trecho é reto.</summary>
    private static IEnumerable<(Vector3d P, Vector3d Q, bool IsLine)> EnumerateVertexSegments(Polyline p)
    {
        // Bulge is read from each segment's start vertex; |bulge| under 1e-9 counts as straight. A
        // single vertex yields a zero-length segment to itself.
        for (int k = 0, n = p.Vertices.Count; k < n; k++)
            yield return (p.Vertices[k].Location, p.Vertices[(k + 1) % n].Location, System.Math.Abs(p.Vertices[k].Bulge) < 1e-9);
    }
}
