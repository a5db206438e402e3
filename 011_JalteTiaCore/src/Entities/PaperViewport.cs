using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// A viewport on a paper-space layout. It defines a rectangular frame on the sheet and shows
/// a scaled, twisted view of model space inside it.
/// </summary>
public sealed class PaperViewport : Entity
{
    /// <summary>Viewport status bit 0x20000, set when the viewport is off.</summary>
    public const int StatusOff = 0x20000;

    /// <summary>Viewport status bit 0x4000, the view is locked and cannot be panned or zoomed.</summary>
    public const int StatusLocked = 0x4000;

    private Vector3d _center;
    private double _width;
    private double _height;
    private Vector3d _viewTarget;
    private Vector3d _viewCenter;
    private double _viewHeight;
    private double _twistAngle;
    /// <summary>
    /// ID 1 marks the paper-space view itself, so new viewports start at 2.
    /// </summary>
    private int _id = 2;
    private int _status = 0x8060;
    private List<Layer> _frozenLayers = new();

    /// <summary>Creates a viewport on the given layer, initially showing the model at 1:1 around its center.</summary>
    public PaperViewport(Layer layer, Vector3d center, double width, double height) : base(layer)
    {
        Center = center;
        Width = width;
        Height = height;
        ViewCenter = new Vector3d(center.X, center.Y, 0.0);
        ViewHeight = height;
    }

    /// <summary>The center of the frame in paper space.</summary>
    public Vector3d Center { get => _center; set => _center = value; }

    /// <summary>The frame width in paper units.</summary>
    public double Width { get => _width; set => _width = value; }

    /// <summary>The frame height in paper units.</summary>
    public double Height { get => _height; set => _height = value; }

    /// <summary>The model-space target point of the view.</summary>
    public Vector3d ViewTarget { get => _viewTarget; set => _viewTarget = value; }

    /// <summary>The view center relative to the target, in the twisted view plane.</summary>
    public Vector3d ViewCenter { get => _viewCenter; set => _viewCenter = value; }

    /// <summary>The model-space height shown in the frame.</summary>
    public double ViewHeight { get => _viewHeight; set => _viewHeight = value; }

    /// <summary>The view twist angle.</summary>
    public double TwistAngle { get => _twistAngle; set => _twistAngle = value; }

    /// <summary>The integer ID used by the viewport; the paper-space view is 1.</summary>
    public int Id { get => _id; set => _id = value; }

    /// <summary>The viewport status bits.</summary>
    public int Status { get => _status; set => _status = value; }

    /// <summary>Whether the viewport is on.</summary>
    public bool IsOn
    {
        get => (Status & StatusOff) == 0;
        // The bit is set to mean off, so turning the viewport on clears it and the other status
        // bits are kept.
        set => Status = value ? Status & ~StatusOff : Status | StatusOff;
    }

    /// <summary>Whether the view is locked.</summary>
    public bool DisplayLocked
    {
        get => (Status & StatusLocked) != 0;
        set => Status = value ? Status | StatusLocked : Status & ~StatusLocked;
    }

    /// <summary>The layers frozen in this viewport.</summary>
    public List<Layer> FrozenLayers { get => _frozenLayers; private set => _frozenLayers = value; }

    /// <summary>Whether this is the paper-space view itself.</summary>
    public bool IsPaperView => Id == 1;

    /// <summary>Paper units per model unit; 1 when the view height is not positive.</summary>
    public double Scale
    {
        // The scale is Height / ViewHeight: a 200-unit frame showing 1000 model units gives 0.2. A
        // non-positive view height falls back to 1 so callers never divide by zero.
        get => ViewHeight > 0.0 ? Height / ViewHeight : 1.0;
        set
        {
            // Zero or negative scales are ignored and leave ViewHeight unchanged.
            if (value > 0.0)
            {
                ViewHeight = Height / value;
            }
        }
    }

    /// <summary>The model-space point shown at the frame center.</summary>
    public Vector3d ModelCenter
    {
        get
        {
            Vector3d target = ViewTarget;
            // ViewCenter is stored in the twisted view plane, so it is rotated back by the twist
            // before being added to the target.
            Matrix3d untwist = Matrix3d.RotationZ(-TwistAngle);
            return target + untwist.Transform(new Vector3d(ViewCenter.X, ViewCenter.Y, 0.0));
        }
        set
        {
            // This is the inverse of the getter: the model offset from the target is twisted into
            // the view plane. Z is dropped because the view center is planar.
            Vector3d view = Matrix3d.RotationZ(TwistAngle).Transform(value - ViewTarget);
            ViewCenter = new Vector3d(view.X, view.Y, 0.0);
        }
    }

    /// <summary>The frame rectangle in paper space.</summary>
    public Rect2d Bounds => new(Center.X - Width / 2.0, Center.Y - Height / 2.0, Center.X + Width / 2.0, Center.Y + Height / 2.0);

    /// <summary>Maps a model-space point onto the paper.</summary>
    public Vector3d ModelToPaper(Vector3d model)
    {
        // The model point is moved relative to the target, twisted into the view plane, and then
        // offset from the view center before it is scaled onto the sheet.
        Vector3d view = Matrix3d.RotationZ(TwistAngle).Transform(model - ViewTarget) - ViewCenter;
        return new Vector3d(Center.X + view.X * Scale, Center.Y + view.Y * Scale, 0.0);
    }

    /// <summary>Maps a paper-space point into model space.</summary>
    public Vector3d PaperToModel(Vector3d paper)
    {
        double scale = Scale;
        // This undoes ModelToPaper step by step, so a round trip returns the same X and Y; the
        // model Z always comes from ViewTarget.
        Vector3d view = new((paper.X - Center.X) / scale + ViewCenter.X, (paper.Y - Center.Y) / scale + ViewCenter.Y, 0.0);
        return ViewTarget + Matrix3d.RotationZ(-TwistAngle).Transform(view);
    }

    /// <inheritdoc />
    public override string DxfName => Localization.Strings.Entity_VIEWPORT;

    /// <inheritdoc />
    public override string DisplayName => Localization.Strings.Entity_ViewportDisplay;

    private Vector3d[] GetCorners()
    {
        Rect2d bounds = Bounds;
        return new[]
        {
            new Vector3d(bounds.MinX, bounds.MinY, Center.Z),
            new Vector3d(bounds.MaxX, bounds.MinY, Center.Z),
            new Vector3d(bounds.MaxX, bounds.MaxY, Center.Z),
            new Vector3d(bounds.MinX, bounds.MaxY, Center.Z)
        };
    }

    /// <inheritdoc />
    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        // The paper-space view has no frame of its own, so it draws nothing.
        if (IsPaperView)
        {
            return;
        }

        sink.AddPath(CurvePath.FromPoints(GetCorners().Select(toWorld.Transform).ToList(), true), 0.0);
    }

    /// <inheritdoc />
    /// <returns>The four corners followed by the four edge midpoints.</returns>
    public override IEnumerable<Vector3d> GetGripPoints()
    {
        if (IsPaperView)
        {
            return Array.Empty<Vector3d>();
        }

        Vector3d[] corners = GetCorners();
        // Grips 0 to 3 are the corners counterclockwise from bottom-left. Grips 4 to 7 are the
        // midpoints of the edges starting at those corners: bottom, right, top and left.
        return [.. corners, .. Enumerable.Range(0, 4).Select(i => (corners[i] + corners[(i + 1) % 4]) * 0.5)];
    }

    /// <summary>Returns the frame after moving the given grip by <paramref name="delta"/>.</summary>
    public Rect2d Stretch(int index, Vector3d delta)
    {
        Rect2d bounds = Bounds;
        double d = bounds.MinX;
        double e = bounds.MinY;
        double f = bounds.MaxX;
        double g = bounds.MaxY;
        (bool h, bool i, bool j, bool k) = index switch
        {
            0 => (true, false, true, false),
            1 => (false, true, true, false),
            2 => (false, true, false, true),
            3 => (true, false, false, true),
            4 => (false, false, true, false),
            5 => (false, true, false, false),
            6 => (false, false, false, true),
            _ => (true, false, false, false)
        };
        d += h ? delta.X : 0d;
        f += i ? delta.X : 0d;
        e += j ? delta.Y : 0d;
        g += k ? delta.Y : 0d;
        // Min and max are taken again so that dragging an edge past its opposite flips the
        // rectangle rather than giving negative size.
        return new Rect2d(Math.Min(d, f), Math.Min(e, g), Math.Max(d, f), Math.Max(e, g));
    }

    /// <inheritdoc />
    public override void TransformBy(Matrix3d m)
    {
        // Only the frame on the sheet is scaled and moved; the model view settings stay the same,
        // so the shown model area shrinks or grows with the frame.
        double scale = m.PlanScale;
        Center = m.Transform(Center);
        Width *= scale;
        Height *= scale;
    }

    /// <summary>Replaces the paper-space frame, keeping the current scale and the model point at its center fixed.</summary>
    public void SetFrame(Rect2d frame)
    {
        // The scale is read before Height changes, since Scale is derived from Height.
        double scale = Scale;

        // The model point under the new frame center is found with the old frame and view, before
        // Center is replaced.
        Vector3d model = PaperToModel(new Vector3d((frame.MinX + frame.MaxX) / 2.0, (frame.MinY + frame.MaxY) / 2.0, 0.0));
        Center = new Vector3d((frame.MinX + frame.MaxX) / 2.0, (frame.MinY + frame.MaxY) / 2.0, Center.Z);
        Width = frame.Width;
        Height = frame.Height;
        ViewHeight = Height / scale;
        // This must run after the frame fields are set; it keeps that model point at the center of
        // the new frame.
        ModelCenter = model;
    }

    /// <summary>Gives a clone its own frozen-layer list.</summary>
    protected override void CloneCollections()
    {
        // Without a fresh list, a clone would share and change the original's frozen layers.
        FrozenLayers = FrozenLayers.ToList();
    }

    /// <inheritdoc />
    public override IEnumerable<EntityProperty> GetProperties()
    {
        var geometry = Localization.Strings.Property_Geometry;
        var miscellaneous = Localization.Strings.Property_Miscellaneous;

        yield return new EntityProperty(geometry, Localization.Strings.Property_Center, F(Center));
        yield return new EntityProperty(geometry, Localization.Strings.Property_Width, F(Width));
        yield return new EntityProperty(geometry, Localization.Strings.Property_Height, F(Height));
        yield return new EntityProperty(miscellaneous, Localization.Strings.Property_On, IsOn ? Localization.Strings.Property_Yes : Localization.Strings.Property_No);
        yield return new EntityProperty(miscellaneous, Localization.Strings.Property_DisplayLocked, DisplayLocked ? Localization.Strings.Property_Yes : Localization.Strings.Property_No);
        yield return new EntityProperty(miscellaneous, Localization.Strings.Property_ScalePreset, ViewportScales.NameOf(Scale));
        yield return new EntityProperty(miscellaneous, Localization.Strings.Property_CustomScale, F(Scale));
    }
}
