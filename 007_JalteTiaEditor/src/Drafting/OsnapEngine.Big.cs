using JalteTia.Core.Entities;

namespace JalteTia.Editor.Drafting;

public static partial class OsnapEngine
{
    /// <summary>Vertices from which a polyline's snap segments are worth preparing ahead.</summary>
    private const int BigVertexCount = 1000;

    /// <summary>True for a polyline large enough that the canvas prepares its snap segments in the background.</summary>
    public static bool IsBig(Entity entity) => entity is Polyline { Vertices.Count: >= BigVertexCount };
}
