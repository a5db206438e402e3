using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>One urban area pinned in the document.</summary>
/// <param name="Entity">The carrier in the model space — its own polyline or a loose point.</param>
/// <param name="Data">The area's {urban} payload.</param>
public sealed record UrbanItem(Entity Entity, UrbanProperty Data)
{
    /// <summary>The carrier itself when it is a polyline, otherwise null.</summary>
    public Polyline? Outline => Entity as Polyline;
}
