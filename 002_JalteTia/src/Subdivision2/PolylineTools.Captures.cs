using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal static partial class PolylineTools
{
    // The entity a split works on and the rounded corners its pieces keep.
    private struct EntityArcPair
    {
        public Entity Entity;
        public IReadOnlyList<CornerArc> Arcs;
    }
}
