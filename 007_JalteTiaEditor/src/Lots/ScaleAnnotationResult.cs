using SkiaSharp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Layers;

namespace JalteTia.Editor.Lots;

/// <summary>Resultado de <see cref="ScaleAnnotation.Annotate"/>.</summary>
public sealed record ScaleAnnotationResult(
    int   Scale,
    bool  Detail,
    int   Lots,
    int   Quadras,
    int   Streets,
    int   PublicAreas,
    int   OmittedSides,
    int   Incomplete,
    double MinTextMm,
    IReadOnlyList<Entity> Created,
    IReadOnlyList<string> Layers)
{
    /// <summary>Omissões criadas por lote (apenas para overlays como o de omissões).</summary>
    public IReadOnlyDictionary<ulong, (IReadOnlyList<LotOmission> Omissions, bool Closed)> Omissions { get; init; }
        = new Dictionary<ulong, (IReadOnlyList<LotOmission>, bool)>();
}
