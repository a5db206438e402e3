using Avalonia;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;

namespace JalteTia.App.Controls;

/// <summary>Several entities lie under a pick: the candidates (the chosen one first), the screen point and whether Shift was held.</summary>
public sealed class SelectionCycleEventArgs(IReadOnlyList<Entity> candidates, Point position, bool shift) : EventArgs
{
    public IReadOnlyList<Entity> Candidates { get; } = candidates;
    public Point Position { get; } = position;
    public bool Shift { get; } = shift;
}
