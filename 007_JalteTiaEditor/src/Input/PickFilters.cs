using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Input;

public static class PickFilters
{
    /// <summary>
    /// No Accepts predicate is set, so this filter is left to PickFilter's defaults.
    /// </summary>
    public static PickFilter Any { get; } = new() { Name = "objeto" };

    /// Qualquer entidade (ou as que <paramref name="accepts"/> aceitar).
    /// Se <paramref name="accepts"/> rejeitar uma entidade do tipo, ela é
    /// ignorada (não conta como pick, não destaca, não é devolvida).
    public static PickFilter Objects(string name, Func<Entity, bool> accepts,
        Func<Entity, string>? describe = null, string? rejected = null) => new()
    {
        Name = name, Accepts = accepts, Describe = describe, Rejected = rejected,
    };

    /// Entidades do tipo T, opcionalmente refinadas por um predicado.
    public static PickFilter Of<T>(string name, Func<T, bool>? accepts = null,
        Func<T, string>? describe = null, string? rejected = null) where T : Entity => new()
    {
        // Entities that are not T are rejected before the predicate runs, so the predicate only
        // ever sees a T. A null predicate accepts every T.
        Name = name,
        Accepts = e => e is T t && (accepts?.Invoke(t) ?? true),
        Describe = describe is null ? null : e => e is T t ? describe(t) : null,
        Rejected = rejected,
    };

    /// <summary>Linhas e polilíneas.</summary>
    public static PickFilter Lines(string name = "linha ou polilinha",
        Func<Entity, bool>? accepts = null, Func<Entity, string>? describe = null) => new()
    {
        Name = name,
        Accepts = e => e is Line or Polyline && (accepts?.Invoke(e) ?? true),
        Describe = describe,
    };

    /// <summary>Só <b>segmentos</b> de linha/polilínea; <paramref name="describe"/>
    /// recebe o objeto e o índice do segmento.</summary>
    public static PickFilter Segments(string name, Func<Entity, bool>? accepts = null,
        Func<Entity, int, string>? describe = null) => new()
    {
        Name = name, Target = PickTarget.Segment,
        Accepts = e => e is Line or Polyline && (accepts?.Invoke(e) ?? true),
        DescribeSegment = describe,
    };

    /// <summary>Só <b>regiões fechadas</b> (polilínea fechada).</summary>
    public static PickFilter Regions(string name, Func<Entity, bool>? accepts = null,
        Func<Entity, string>? describe = null) => new()
    {
        Name = name, Target = PickTarget.Region,
        Accepts = e => e is Polyline { IsClosed: true } && (accepts?.Invoke(e) ?? true),
        Describe = describe,
    };

    /// <summary>
    /// <b>Pontos</b> por proximidade no mundo — o cursor já é o
    /// ponto do mundo (<see cref="PickTarget.Vertex"/> sem <see cref="PickFilter.Accepts"/>),
    /// de modo que a sonda dispensa o fundo renderizado. <paramref name="describe"/> recebe o índice
    /// do ponto para a legenda (ex.: «Posto 12»).
    /// </summary>
    public static PickFilter Points(string name, IReadOnlyList<PickVertex> points,
        Func<int, string>? describe = null) => new()
    {
        Name = name, Target = PickTarget.Vertex,
        Finder = (cursor, tol) =>
        {
            // The squared distance is kept with each index so the hits can be ranked after the
            // scan.
            List<(int I, double D2)> hits = [];
            for (int i = 0; i < points.Count; i++)
            {
                double dx = points[i].Position.X - cursor.X, dy = points[i].Position.Y - cursor.Y;
                // The test is a square of half-side tol around the cursor, not a circle; a point
                // at (tol, tol) is still a hit, at a true distance of tol·√2.
                if (Math.Abs(dx) <= tol && Math.Abs(dy) <= tol) hits.Add((i, dx * dx + dy * dy));
            }
            List<PickHit> found = [];
            // Nearest first by squared distance (no square root is needed to rank). Equal
            // distances fall back to list order, so the result is stable between calls.
            foreach (var v in hits.OrderBy(h => h.D2).ThenBy(h => h.I))
                found.Add(new PickHit(describe?.Invoke(v.I) ?? points[v.I].Name)
                {
                    Index = v.I, Point = points[v.I].Position,
                });
            // With no points inside the square, this is an empty list, not null.
            return found;
        },
    };

    /// <summary>Vértices dos objetos aceitos; <paramref name="describe"/>
    /// recebe o objeto e o índice.</summary>
    public static PickFilter VerticesOf(string name, Func<Entity, bool>? accepts = null,
        Func<Entity, int, string>? describe = null) => new()
    {
        Name = name, Target = PickTarget.Vertex,
        Accepts = e => e is Line or Polyline && (accepts?.Invoke(e) ?? true),
        DescribeSegment = describe,
    };
}
