using JalteTia.Core.Geometry;
using JalteTia.Rendering;
using SkiaSharp;
using Avalonia;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;

namespace JalteTia.App.Controls;

/// <summary>The assistant's proposed changes drawn over the drawing: the added, erased and previous
/// geometry as paths relative to <see cref="Origin"/>, in the given colours. Owns its paths.</summary>
internal sealed class AssistantGhost(SKPath? added, SKPath? erased, SKPath? previous, Vector3d origin,
    AssistantGhostColors colors) : IDisposable
{
    public SKPath? Added { get; } = added;
    public SKPath? Erased { get; } = erased;
    public SKPath? Previous { get; } = previous;
    public Vector3d Origin { get; } = origin;
    public AssistantGhostColors Colors { get; } = colors;

    public void Dispose()
    {
        Added?.Dispose();
        Erased?.Dispose();
        Previous?.Dispose();
    }
}
