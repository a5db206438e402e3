using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

public sealed partial class BlockCommand
{
    /// <summary>
    /// Whether <paramref name="entities"/> hold what <paramref name="definition"/> holds: the same
    /// kinds of object, in draw order, on the same layers with the same grip points.
    /// </summary>
    internal static bool HasSameContent(IReadOnlyList<Entity> entities, BlockDefinition definition)
    {
        IReadOnlyList<Entity> other = definition.DrawOrder();
        if (entities.Count != other.Count) return false;
        for (int i = 0; i < entities.Count; i++)
        {
            Entity a = entities[i], b = other[i];
            if (a.GetType() != b.GetType() || !ReferenceEquals(a.Layer, b.Layer) || a.Color != b.Color)
                return false;
            var pa = a.GetGripPoints().ToList();
            var pb = b.GetGripPoints().ToList();
            if (pa.Count != pb.Count || pa.Where((p, k) => !p.IsAlmostEqualTo(pb[k], 1e-9)).Any())
                return false;
        }
        return true;
    }
}
