using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace JalteTia.App.Docking;

/// <summary>
/// A dockable tear-off palette as a top-level window. Follows
/// <see cref="PalettePointerMode"/> for pointer-driven moving and sizing and
/// keeps a reference to its <see cref="DockablePanel"/>; the window itself
/// only records its last position.
/// </summary>
public sealed class FloatingPanelWindow : Controls.UmbrellaWindow
{
    public const double DefaultMinWidth = 200;

    readonly DispatcherTimer CollapseTimer;
    bool AutoCollapse;
    double ExpandedWidthField;
    PixelPoint? SizeStart;
    Size SizeBase;

    /// <summary>The window of <paramref name="panel"/>: its title, the 200 floor on its width,
    /// the roll-up timer and the pointer hooks of the palette modes.</summary>
    public FloatingPanelWindow(DockablePanel panel)
    {
        Panel = panel;
        Title = panel.Title;
        MinWidth = DefaultMinWidth;
        ShowInTaskbar = false;
        CanResize = true;
        // A short delay after the pointer leaves, so passing over the edge does not roll it up.
        CollapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        CollapseTimer.Tick += (_, _) =>
        {
            CollapseTimer.Stop();
            if (!IsPointerOver) Collapse();
        };
        PositionChanged += OnPositionChanged;
        Closing += OnClosing;
        Deactivated += OnDeactivated;
        PointerExited += OnPointerExited;
        PointerEntered += OnPointerEntered;
        // Tunnelled, so a palette mode sees the pointer before the panel content does.
        AddHandler(PointerMovedEvent, OnPanelPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnPanelPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>The dockable this window hosts.</summary>
    public DockablePanel Panel { get; }
    internal bool ClosingByManager { get; set; }

    public PalettePointerMode Mode { get; private set; }
    public PixelPoint? LastPosition { get; private set; }
    public event EventHandler? PointerModeEnded;
    public bool IsCollapsed { get; private set; }

    /// <summary>Width to fly back out to -- the last unfolded width.</summary>
    public double ExpandedWidth => IsCollapsed ? ExpandedWidthField : Bounds.Width;

    public void BeginPointerMode(PalettePointerMode mode)
    {
        Expand();
        Mode = mode;
        // Clearing the start makes the next pointer move in size mode take a new base instead of
        // reusing a previous gesture's.
        SizeStart = null;   // fresh base per command
    }

    void OnPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        switch (Mode)
        {
            case PalettePointerMode.Move:
                if (!IsMoveDragging) BeginManualMove(e.GetPosition(this));
                DragMoved(e);
                break;
            case PalettePointerMode.Size:
            {
                var Now = this.PointToScreen(e.GetPosition(this));
                // the first pointer event of the gesture pins the start and
                // the window size -- resizing continues from the current size
                if (SizeStart is not { } Start)
                {
                    SizeStart = Now;
                    SizeBase = Bounds.Size;
                    // The first event only records the base, so the window does not jump on the
                    // first move.
                    return;
                }
                // Pointer deltas are in device pixels while Width and Height are in layout units,
                // so they are divided by the render scaling; at 2.0, a 100-pixel move adds 50
                // units.
                double Scale = RenderScaling;
                Width = Math.Max(MinWidth, SizeBase.Width + (Now.X - Start.X) / Scale);
                Height = Math.Max(MinHeight, SizeBase.Height + (Now.Y - Start.Y) / Scale);
                break;
            }
        }
    }

    void OnPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press ends any pointer mode and is swallowed so the panel content does not also react
        // to it.
        if (Mode == PalettePointerMode.None) return;
        e.Handled = true;
        var Ended = Mode;
        Mode = PalettePointerMode.None;
        if (Ended == PalettePointerMode.Move)
        {
            // The grip is re-anchored before the manual move ends, while IsMoveDragging still
            // holds; ReanchorGrab does nothing otherwise.
            ReanchorGrab(e.KeyModifiers);
            EndManualMove();
        }
        PointerModeEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves the grip to where the window currently sits, applying the
    /// given modifiers, before a manual move ends.
    /// </summary>
    void ReanchorGrab(KeyModifiers Modifiers)
    {
        if (!IsMoveDragging) return;
        MoveGrabTo(Position + new PixelPoint(
            (int)Math.Round(GrabPoint.X * RenderScaling),
            (int)Math.Round(GrabPoint.Y * RenderScaling)), Modifiers);
    }

    /// <summary>
    /// Lets a floating palette roll back up when the pointer leaves its
    /// window; off keeps the palette unfolded.
    /// </summary>
    public void SetAutoCollapse(bool on)
    {
        AutoCollapse = on;
        if (!on)
        {
            CollapseTimer.Stop();
            Expand();
        }
    }

    public void Collapse()
    {
        if (IsCollapsed || !AutoCollapse) return;
        // Bounds can still be zero before the first layout pass, so the requested Width is used as
        // the width to restore instead.
        ExpandedWidthField = Bounds.Width > 0 ? Bounds.Width : Width;
        // MinWidth must drop before Width is set to 24, or the 200 floor would keep the window
        // from rolling up.
        MinWidth = 0;         // free the width floor, then roll up to the title
        Width = 24;
        IsCollapsed = true;
    }

    public void Expand()
    {
        if (!IsCollapsed) return;
        IsCollapsed = false;
        Width = ExpandedWidthField;
        // Width is restored before the floor returns, mirroring the order in Collapse.
        MinWidth = DefaultMinWidth;
    }

    void OnPositionChanged(object? d, PixelPointEventArgs e)
    {
        // Moves while hidden are ignored so LastPosition keeps the last place the user saw the
        // window.
        if (IsVisible) LastPosition = e.Point;
    }

    void OnClosing(object? d, System.EventArgs e)
    {
        LastPosition = Position;
    }

    void OnDeactivated(object? d, EventArgs e)
    {
        CollapseTimer.Stop();
        // Losing focus rolls up at once unless the pointer is still over the window.
        if (!IsPointerOver) Collapse();
    }

    void OnPointerExited(object? d, PointerEventArgs e)
    {
        // No rollup is scheduled while the window is being moved or is in a pointer mode, since
        // the pointer may leave it during those gestures.
        if (AutoCollapse && !IsMoveDragging && Mode == PalettePointerMode.None)
            CollapseTimer.Start();
    }

    void OnPointerEntered(object? d, PointerEventArgs e)
    {
        CollapseTimer.Stop();
        Expand();
    }
}
