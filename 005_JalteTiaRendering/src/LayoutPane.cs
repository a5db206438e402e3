using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering;

/// <summary>Viewport of a layout laid out on screen: the layout <em>paper</em> space is mounted on the
/// <em>model</em> space through <see cref="View"/> and drawn inside <see cref="Clip"/>, which cuts off what
/// protrudes over the sheet. <see cref="Frozen"/> hides layers per viewport.</summary>
public sealed record LayoutPane(JalteTia.Core.Entities.PaperViewport Entity, Viewport View, SKRect Clip, IReadOnlySet<Layer> Frozen);

/// <summary>Layout display cache.</summary>
public sealed class LayoutFrame
{
    public LayoutFrame(JalteTia.Core.Model.Layout layout) => Layout = layout;

    public JalteTia.Core.Model.Layout Layout { get; }

    /// <summary>Scene of the active model space, mounted on the paper view.</summary>
    public DisplayList? Model { get; set; }

    /// <summary>User line-type scales of the active view, cached with the model scene that uses them.</summary>
    public ViewportLineTypeLists? LineTypeLists { get; set; }

    /// <summary>Model scene of <paramref name="pane"/>: <see cref="LineTypeLists">its own lists</see> when the
    /// sheet drives line types by paper space and it has some, otherwise <paramref name="model"/> itself.</summary>
    public DisplayList ModelFor(LayoutPane pane, DisplayList model)
        => Layout.PaperSpaceLineTypeScale && LineTypeLists is { } lists ? lists.For(model, pane.Entity.Scale) : model;

    /// <summary>Paper space, above the model: title block and notes.</summary>
    public DisplayList? Paper { get; set; }

    /// <summary>Mounting of the paper view on the pixels of the control: (centre X, centre Y, pixels
    /// per paper unit).</summary>
    public (double, double, double) PaperView { get; set; } = (0, 0, 1);

    /// <summary>Current viewport of the model space, the one it is shown through.</summary>
    public JalteTia.Core.Entities.PaperViewport? Active { get; set; }

    /// <summary>Plottable area in colour; on by default.</summary>
    public bool ShowPrintableArea { get; set; } = true;

    /// <summary>Layout paper colour; on by default.</summary>
    public bool ShowPaperBackground { get; set; } = true;

    /// <summary>Shadow under the sheet; on by default.</summary>
    public bool ShowPaperShadow { get; set; } = true;

    /// <summary>Whether the paper draws over the model. Off by default.</summary>
    public bool PaperFirst { get; set; }

    /// <summary>Paper view at the resolution of the control, <paramref name="width"/> × <paramref name="height"/>
    /// pixels, mounted as <see cref="PaperView"/>.</summary>
    public Viewport PaperViewport(double width, double height)
    {
        var viewport = new Viewport();
        viewport.SetSize(width, height);
        viewport.Restore(PaperView);
        return viewport;
    }

    /// <summary>Model view of <paramref name="viewport"/>: the model seen through the viewport from the
    /// <paramref name="paper"/> view, at the viewport's scale and twist.</summary>
    public static Viewport Derive(Viewport paper, JalteTia.Core.Entities.PaperViewport viewport)
    {
        var scale = viewport.Scale;
        var target = viewport.ModelCenter;
        var model = new Viewport { Twist = viewport.TwistAngle };
        model.SetSize(paper.Width, paper.Height);

        // This is the offset of the paper view centre from the viewport centre, in paper units.
        // Dividing by the viewport scale gives model units, and FromView turns them by the twist.
        // Paper centred 10 units right of the viewport at scale 2 moves the model centre 5 units.
        var (dx, dy) = model.FromView((paper.CenterX - viewport.Center.X) / scale, (paper.CenterY - viewport.Center.Y) / scale);
        // Pixels per model unit are the paper pixels per paper unit times the viewport scale, so 3
        // px at scale 2 gives 6.
        model.Restore((target.X + dx, target.Y + dy, paper.Scale * scale));
        return model;
    }

    /// <summary>Pan and zoom done through a viewport are kept as its new centre and scale.</summary>
    public static void WriteBack(Viewport paper, Viewport model, JalteTia.Core.Entities.PaperViewport viewport)
    {
        // This inverts the scale product set up in Derive. A zero, negative or NaN ratio leaves
        // the viewport untouched, so its scale is never overwritten with an unusable value.
        var denominator = model.Scale / paper.Scale;
        if (denominator <= 0 || double.IsNaN(denominator))
        {
            return;
        }

        viewport.Scale = denominator;
        // This mirrors Derive with the opposite sign, taking the offset from the viewport centre
        // to the paper centre off the model centre. The local ratio is used, not the just-written
        // property.
        var (dx, dy) = model.FromView((viewport.Center.X - paper.CenterX) / denominator, (viewport.Center.Y - paper.CenterY) / denominator);
        // Z is kept, because only the plan position changes through pan and zoom.
        viewport.ModelCenter = new(model.CenterX + dx, model.CenterY + dy, viewport.ModelCenter.Z);
    }

    /// <summary>Paper mounting that shows view <paramref name="model"/> through <paramref name="viewport"/>:
    /// the paper centre and the pixels per paper unit, the same mounting as <see cref="Derive"/> read the other
    /// way round.</summary>
    public static (double X, double Y, double Factor) PaperFor(Viewport model, JalteTia.Core.Entities.PaperViewport viewport)
    {
        var scale = viewport.Scale;
        var target = viewport.ModelCenter;
        // ToView undoes the twist that Derive applies through FromView, so Derive followed by
        // PaperFor gives back the same mounting.
        var (dx, dy) = model.ToView(model.CenterX - target.X, model.CenterY - target.Y);
        // Pixels per paper unit are the model pixels divided by the viewport scale.
        return (viewport.Center.X + dx * scale, viewport.Center.Y + dy * scale, model.Scale / scale);
    }

    /// <summary>Paper rectangle <paramref name="r"/> drawn through <paramref name="paper"/>, in pixels of the
    /// control.</summary>
    public static SKRect ScreenRect(Viewport paper, Rect2d r)
    {
        // The top-left corner takes MaxY, because the rectangle's top edge on screen is its
        // largest paper Y.
        var (left, top) = paper.WorldToScreen(r.MinX, r.MaxY);
        var (right, bottom) = paper.WorldToScreen(r.MaxX, r.MinY);
        return new((float)left, (float)top, (float)right, (float)bottom);
    }

    /// <summary>The viewports to show, in pixels of the control. <paramref name="activeView"/>, when given, is
    /// used for the active viewport instead of a derived view.</summary>
    public List<LayoutPane> Panes(Viewport paper, Viewport? activeView = null)
    {
        var panes = new List<LayoutPane>();
        foreach (var pane in Layout.Viewports)
        {
            // Viewports that are off or have no area or view height are skipped. The list can be
            // empty.
            if (!pane.IsOn || pane.Width <= 0 || pane.Height <= 0 || pane.ViewHeight <= 0)
            {
                continue;
            }

            // The supplied view replaces the derived one only for the active viewport, so live pan
            // and zoom there are not recomputed from the stored centre and scale.
            var view = activeView is not null && ReferenceEquals(pane, Active) ? activeView : Derive(paper, pane);
            // A copy is taken only when layers are frozen, and otherwise the pane gets null.
            var frozen = pane.FrozenLayers.Count > 0 ? new HashSet<Layer>(pane.FrozenLayers) : null;
            panes.Add(new(pane, view, ScreenRect(paper, pane.Bounds), frozen));
        }

        return panes;
    }

    /// <summary>Options of the paper space: the paper colour as background, the rest copied.</summary>
    public static RenderOptions OnPaper(RenderOptions options) => new()
    {
        Background = options.PaperColor,
        ShowLineWeights = options.ShowLineWeights,
        LineWeightPixelsPerMm = options.LineWeightPixelsPerMm,
        LineWeightMaxPixels = options.LineWeightMaxPixels,
        MinDashPeriodPixels = options.MinDashPeriodPixels,
        GripObjectLimit = options.GripObjectLimit,
        GripSize = options.GripSize,
        GripColor = options.GripColor,
        GripHoverColor = options.GripHoverColor,
        GripContourColor = options.GripContourColor,
        GripHotColor = options.GripHotColor,
        ShowGrips = options.ShowGrips,
        SelectionGlowColor = options.SelectionGlowColor,
        NeutralHoverGlow = options.NeutralHoverGlow,
        NeutralAreaPreview = options.NeutralAreaPreview,
        SmoothImages = options.SmoothImages,
        LockedLayerFade = options.LockedLayerFade,
        LayoutBackground = options.LayoutBackground,
        PaperColor = options.PaperColor,
        PaperShadowColor = options.PaperShadowColor,
        PrintableAreaColor = options.PrintableAreaColor,
        Plotting = options.Plotting,
        ReviewLayers = options.ReviewLayers,
        ViewColors = options.ViewColors,
        PlotStyles = options.PlotStyles,
        PlotTransparency = options.PlotTransparency,
        LineWeightScale = options.LineWeightScale,
    };

    /// <summary>Shadow band around the sheet, in paper pixels.</summary>
    public static SKRect ShadowRect(SKRect sheet) => new(sheet.Left + 4, sheet.Top + 4, sheet.Right + 4, sheet.Bottom + 4);
}
