/*
 * Splits a boundary entity into curves built from the non-empty segment lists, and erases the
 * boundary if there are none. Otherwise the first curve is applied onto the boundary in place. If
 * that fails, the curve replaces the boundary when keepID is set, or the boundary is erased and
 * the curve added above it. Every later curve is added above the boundary, and the resulting
 * entities are returned in order.
 */
namespace JalteTia.Editing;

using System.Numerics;

using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;

internal static class GeometryHelper
{
    public static List<Entity> SplitBoundary(Transaction tr, Entity boundary, IReadOnlyList<(List<Seg>, bool)> pieces, bool keepID = true)
    {
        var segments = pieces.Where(p => p.Item1.Count > 0).ToList();
        if (segments.Count == 0)
        {
            tr.Erase(boundary);
            return [];
        }

        var entities = segments.Select(p => CurveFactory.Build(boundary, p.Item1, p.Item2)).ToList();
        var add = new List<Entity>();

        tr.Modify(boundary);
        switch (CurveFactory.TryApply(boundary, entities[0]))
        {
            case true:
                add.Add(boundary);
                break;
            case false when keepID:
                add.Add(tr.Replace(boundary, entities[0]));
                break;
            default:
                tr.Erase(boundary);
                add.Add(tr.AddAbove(entities[0], boundary));
                break;
        }

        foreach (var e in entities.Skip(1))
            add.Add(tr.AddAbove(e, boundary));

        return add;
    }
}
