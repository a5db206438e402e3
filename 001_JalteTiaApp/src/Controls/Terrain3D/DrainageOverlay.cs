using JalteTia.Rendering.Gpu.Terrain3D;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using JalteTia.Core.Terrain;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>One drainage route as the overlay draws it: its number and plan points.</summary>
public sealed record OverlayRoute(int Number, IReadOnlyList<(double X, double Y)> Points);

/// <summary>Marks of the drainage study drawn above the GL surface: the accumulation items and
/// the routes, coloured by their state.</summary>
public sealed class DrainageOverlay : Control
{
    /// <summary>The colour of a still pond.</summary>
    public static Color PondColor { get; } = Color.FromRgb(64, 156, 255);

    /// <summary>The colour of a ditch state: green flows, amber slows, red rises.</summary>
    public static Color StateColor(DitchState state) => state switch
    {
        DitchState.Flows => Color.FromRgb(46, 160, 67),
        DitchState.Slow => Color.FromRgb(230, 160, 30),
        _ => Color.FromRgb(214, 48, 49),
    };

    public DrainageOverlay() { IsHitTestVisible = false; }

    public Func<Vec3, (double X, double Y)?>? Project { get; set; }
    public double Exaggeration { get; set; } = 1;

    /// <summary>The selected route number, 0 for none.</summary>
    public int SelectedRoute { get; set; }

    /// <summary>Selects a route by its number (0 clears the selection) and redraws.</summary>
    public void SelectRoute(int number)
    {
        SelectedRoute = number;
        InvalidateVisual();
    }

    /// <summary>The selected accumulation item's id, 0 for none.</summary>
    public int Selected { get; private set; }

    /// <summary>Selects an accumulation item by its id and redraws.</summary>
    public void Select(int id)
    {
        Selected = id;
        InvalidateVisual();
    }

    IReadOnlyList<OverlayRoute> routes = Array.Empty<OverlayRoute>();

    /// <summary>The routes drawn; replacing them redraws.</summary>
    public IReadOnlyList<OverlayRoute> Routes
    {
        get => routes;
        set { routes = value; InvalidateVisual(); }
    }

    IReadOnlyList<AccumulationItem> items = Array.Empty<AccumulationItem>();

    public IReadOnlyList<AccumulationItem> Items
    {
        get => items;
        set { items = value; InvalidateVisual(); }
    }

    readonly List<(double X, double Y)> sketch = new();
    bool sketching;
    bool pickingTarget;

    /// <summary>The plan points of the route being sketched.</summary>
    public IReadOnlyList<(double X, double Y)> Sketch => sketch;

    /// <summary>Whether a route point is being dragged.</summary>
    public bool Dragging { get; private set; }

    /// <summary>The text shown beside a dragged route point.</summary>
    public string DragText { get; set; } = string.Empty;

    /// <summary>The text about the route section under the pointer.</summary>
    public string HoverText { get; private set; } = string.Empty;

    /// <summary>Starts a new route sketch, dropping the points of any earlier one.</summary>
    public void BeginSketch()
    {
        sketch.Clear();
        sketching = true;
        pickingTarget = false;
        InvalidateVisual();
    }

    /// <summary>Waits for a click that picks a new target for the selected route.</summary>
    public void BeginPickTarget()
    {
        sketching = false;
        pickingTarget = true;
        InvalidateVisual();
    }

    /// <summary>The camera moved: the marks are placed again.</summary>
    public void ViewChanged() => InvalidateVisual();
}
