/*
 * Exact geometry queries on one entity, each taking an optional stamp and returning a nullable
 * result.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

public interface IExactGeometry
{
    double? Distance(Entity entity, object? stamp, double x, double y, double reach);

    IReadOnlyList<Vector3d[]>? Within(Entity entity, object? stamp, Rect2d area, double chord);
}
