/*
 * Defines three drawing entities: a filled triangle or quadrilateral, a NURBS spline, and a
 * file-backed raster image. Each one turns its stored data into fills, paths or image runs on an
 * IGeometrySink, given a toWorld matrix. They also supply grip points, rewrite their own
 * coordinates under a transform, and list display properties. Solid keeps its corners in the
 * coordinate system of its Normal, while Spline transforms its points directly. RasterImage maps
 * pixel coordinates to world space through InsertPoint and two per-pixel vectors. Entities that
 * own lists give a copy their own lists through CloneCollections.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>Triangle (3 corners) or quadrilateral solid (pencil hatch).</summary>
public sealed class Solid : Entity
{
    /// <summary>
    /// Corners are stored in the plane system of Normal, not in world coordinates; BuildGeometry
    /// and GetGripPoints both go through Ocs.ToWorld(Normal) to place them.
    /// </summary>
    public Vector3d Corner1 { get; set; }
    public Vector3d Corner2 { get; set; }
    public Vector3d Corner3 { get; set; }
    public Vector3d Corner4 { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.UnitZ;

    public Solid(Layer layer, Vector3d c1, Vector3d c2, Vector3d c3, Vector3d c4) : base(layer)
    {
        Corner1 = c1; Corner2 = c2; Corner3 = c3; Corner4 = c4;
    }

    public override string DxfName => DxfNames.Solid;
    public override string DisplayName => Strings.EntSolid;

    /// <summary>
    /// Builds the outline that is filled. When Corner3 and Corner4 coincide the shape is the
    /// triangle 1,2,3. Otherwise corners (0,0),(1,0),(0,1),(1,1) come out as
    /// (0,0),(1,0),(1,1),(0,1), a square rather than a crossed bow-tie.
    /// </summary>
    private Vector3d[] Ring()
    {
        // Bow-tie order fix: DXF corner order 1,2,4,3 for quads.
        if (!Corner3.IsAlmostEqualTo(Corner4))
            return new[] { Corner1, Corner2, Corner4, Corner3 };
        return new[] { Corner1, Corner2, Corner3 };
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        // The plane frame is applied first, then toWorld, so corners go plane system to entity
        // space to world.
        var frame = toWorld * Ocs.ToWorld(Normal);
        var pts = Ring().Select(p => frame.Transform(p)).ToList();
        sink.AddFill([CurvePath.FromPoints(pts, closed: true)], FillKind.Solid);
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        // Grips use only the plane frame, without a toWorld matrix, so they are in the entity's
        // own space.
        var frame = Ocs.ToWorld(Normal);
        return Ring().Select(p => frame.Transform(p));
    }

    public override void TransformBy(Matrix3d m)
    {
        // The corners are remapped from the old normal's plane system into the new one's. Normal
        // is assigned last because OcsToOcs needs both the old and the new normal.
        var newNormal = PlanarTransform.TransformNormal(Normal, m);
        var t = PlanarTransform.OcsToOcs(Normal, m, newNormal);
        Corner1 = t.Transform(Corner1);
        Corner2 = t.Transform(Corner2);
        Corner3 = t.Transform(Corner3);
        Corner4 = t.Transform(Corner4);
        Normal = newNormal;
    }
}

/// <summary>NURBS spline (control points, fit points, knots, weights).</summary>
public sealed class Spline : Entity
{
    public int Degree { get; set; } = 3;
    public List<Vector3d> ControlPoints { get; private set; } = new();
    public List<double> Knots { get; private set; } = new();
    public List<double> Weights { get; private set; } = new();
    public List<Vector3d> FitPoints { get; private set; } = new();
    public bool IsClosed { get; set; }
    public bool IsPeriodic { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.UnitZ;

    public Spline(Layer layer) : base(layer) { }

    public override string DxfName => DxfNames.Spline;
    public override string DisplayName => Strings.EntSpline;

    /// <summary>Sampled polyline approximation of the curve.</summary>
    public List<Vector3d> Tessellate(int segmentsPerSpan = 16)
    {
        // The exact NURBS path needs more control points than the degree and a knot count of
        // points + degree + 1. For degree 3 with 4 control points that is 8 knots. Weights are
        // passed only when there is one per control point; otherwise null is passed.
        if (ControlPoints.Count > Degree && Knots.Count == ControlPoints.Count + Degree + 1)
            return NurbsCurve.Tessellate(Degree, ControlPoints, Knots,
                Weights.Count == ControlPoints.Count ? Weights : null, segmentsPerSpan);
        // With no usable knot vector, at least two fit points are interpolated instead. Failing
        // both, the raw control points are returned as a copied list, which may hold fewer than
        // two points.
        if (FitPoints.Count >= 2)
            return NurbsCurve.InterpolateFitPoints(FitPoints, IsClosed, segmentsPerSpan);
        return ControlPoints.ToList();
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        var pts = Tessellate(context.SplineSegmentsPerSpan);
        // Fewer than two points cannot form a path, so nothing is emitted.
        if (pts.Count < 2) return;
        for (int i = 0; i < pts.Count; i++) pts[i] = toWorld.Transform(pts[i]);
        sink.AddPath(CurvePath.FromPoints(pts, closed: false));
    }

    /// <summary>
    /// Fit points are preferred as grips whenever any exist, even if the curve was drawn from
    /// control points.
    /// </summary>
    public override IEnumerable<Vector3d> GetGripPoints() =>
        FitPoints.Count > 0 ? FitPoints : ControlPoints;

    protected override void CloneCollections()
    {
        // ToList gives this instance its own lists, so later edits do not reach the entity the
        // lists came from.
        ControlPoints = ControlPoints.ToList();
        Knots = Knots.ToList();
        Weights = Weights.ToList();
        FitPoints = FitPoints.ToList();
    }

    public override void TransformBy(Matrix3d m)
    {
        // Points are transformed directly, with no plane frame. Knots and weights are left as they
        // are.
        for (int i = 0; i < ControlPoints.Count; i++) ControlPoints[i] = m.Transform(ControlPoints[i]);
        for (int i = 0; i < FitPoints.Count; i++) FitPoints[i] = m.Transform(FitPoints[i]);
        Normal = PlanarTransform.TransformNormal(Normal, m);
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        // Invariant culture keeps the numbers formatted the same under any locale.
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropDegree,
            Degree.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropControlPoints,
            ControlPoints.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropFitPoints,
            FitPoints.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropClosed,
            IsClosed ? Strings.Yes : Strings.No);
    }
}

/// <summary>Attached raster image (orthophoto / JPEG). File-backed: only
/// the path and corners are stored.</summary>
public sealed class RasterImage : Entity
{
    public RasterImage(Layer layer, string filePath, Vector3d insertPoint,
                       Vector3d uVector, Vector3d vVector, double pixelWidth,
                       double pixelHeight) : base(layer)
    {
        FilePath = filePath;
        InsertPoint = insertPoint;
        UVector = uVector;
        VVector = vVector;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
    }

    /// <summary>Registered-app name for orthophoto X-Data markers.</summary>
    public const string OrthoDataName = "UMB_ORTOFOTO";

    public string FilePath { get; set; }
    /// <summary>Lower-left corner of the image rectangle.</summary>
    public Vector3d InsertPoint { get; set; }
    /// <summary>One pixel along the image X axis (x-scale included).</summary>
    public Vector3d UVector { get; set; }
    /// <summary>One pixel along the image Y axis (y-scale included).</summary>
    public Vector3d VVector { get; set; }
    public double PixelWidth { get; set; }
    public double PixelHeight { get; set; }
    public bool ShowImage { get; set; } = true;
    public bool ClippingOn { get; set; }
    public bool ClipInverted { get; set; }
    /// <summary>Clip polygon in pixel coordinates.</summary>
    public List<(double U, double V)> ClipBoundary { get; private set; } = new();
    public bool Transparent { get; set; }
    /// <summary>
    /// Brightness and Contrast start at 50, and Fade starts at 0.
    /// </summary>
    public int Brightness { get; set; } = 50;
    public int Contrast { get; set; } = 50;
    public int Fade { get; set; }

    public override string DxfName => DxfNames.RasterImage;
    public override string DisplayName => Strings.EntImage;

    /// <summary>
    /// The pixel row counts down from the top, and the 0.5 offsets give the pixel centre. With
    /// PixelHeight 100, pixel (0,0) maps to InsertPoint + UVector*0.5 + VVector*99.5.
    /// </summary>
    public Vector3d PixelToWorld(double x, double y) =>
        InsertPoint + UVector * (x + 0.5) + VVector * (PixelHeight - y - 0.5);

    public (double X, double Y)? WorldToPixel(Vector3d p)
    {
        // Solves d = u*UVector + v*VVector by Cramer's rule using only X and Y, so Z is ignored.
        var d = p - InsertPoint;
        double det = UVector.X * VVector.Y - UVector.Y * VVector.X;
        // A near-zero determinant means UVector and VVector are parallel or degenerate, so no
        // pixel position exists and null is returned.
        if (Math.Abs(det) < 1e-300) return null;
        double u = (d.X * VVector.Y - d.Y * VVector.X) / det;
        double v = (UVector.X * d.Y - UVector.Y * d.X) / det;
        // Undoes the centre offsets and row flip of PixelToWorld, so a pixel centre round-trips to
        // its integer pixel.
        return (u - 0.5, PixelHeight - v - 0.5);
    }

    /// <summary>Full unclipped frame corners (world).</summary>
    public IReadOnlyList<Vector3d> FullFrame()
    {
        // The frame spans the whole image: InsertPoint, then along U, the opposite corner, then
        // along V.
        var uw = UVector * PixelWidth;
        var vh = VVector * PixelHeight;
        return new[]
        {
            InsertPoint, InsertPoint + uw, InsertPoint + uw + vh, InsertPoint + vh
        };
    }

    /// <summary>Visible boundary (world): the clip polygon when clipped,
    /// otherwise the full frame.</summary>
    public IReadOnlyList<Vector3d> Boundary()
    {
        // One or zero clip points cannot describe a region, so the full frame is used.
        if (ClippingOn && ClipBoundary.Count >= 2)
        {
            if (ClipBoundary.Count == 2)
            {
                // Rectangular clip from two corners.
                var p0 = ClipBoundary[0]; var p1 = ClipBoundary[1];
                // Two clip points are opposite corners. With p0=(0,0) and p1=(10,20) the pixel
                // corners are (0,20),(10,20),(10,0),(0,0), each mapped through PixelToWorld.
                return new[]
                {
                    PixelToWorld(p0.U, p1.V), PixelToWorld(p1.U, p1.V),
                    PixelToWorld(p1.U, p0.V), PixelToWorld(p0.U, p0.V),
                };
            }
            var pts = ClipBoundary.Select(p => PixelToWorld(p.U, p.V)).ToList();
            // A polygon that repeats its first point at the end loses the duplicate, but only when
            // more than three points remain.
            if (pts.Count > 3 && pts[0].IsAlmostEqualTo(pts[^1]))
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }
        var uw = UVector * PixelWidth;
        var vh = VVector * PixelHeight;
        return new[] { InsertPoint, InsertPoint + uw, InsertPoint + uw + vh, InsertPoint + vh };
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        var worldBoundary = Boundary().Select(p => toWorld.Transform(p)).ToList();
        var settings = context.Document.Settings;
        // The emptiness check lets the common case skip the Contains lookup.
        bool unloaded = settings.UnloadedImages.Count > 0 &&
                        settings.UnloadedImages.Contains(FilePath);
        // An unloaded image is still given its outline, so it stays visible and selectable.
        bool showFrame = settings.ImageFrame || unloaded;
        if (unloaded)
        {
            sink.AddPath(CurvePath.FromPoints(worldBoundary, closed: true));
            return;
        }
        if (ClippingOn && ClipInverted && ClipBoundary.Count >= 2)
        {
            // Inverted clip: the image is drawn only OUTSIDE the boundary.
            var full = FullFrame().Select(p => toWorld.Transform(p)).ToList();
            // The image run is still emitted when the image is hidden but no frame would be drawn.
            // It is then flagged Hidden, so the entity never produces no output at all.
            if (ShowImage || !showFrame)
            {
                // The anchor is InsertPoint + VVector*PixelHeight, the frame corner where pixel
                // row 0 lies according to PixelToWorld. UVector and VVector are transformed as
                // vectors, without translation.
                sink.AddImage(new ImageRun(FilePath,
                    toWorld.Transform(InsertPoint + VVector * PixelHeight),
                    toWorld.TransformVector(UVector),
                    toWorld.TransformVector(VVector),
                    PixelWidth, PixelHeight, worldBoundary, Transparent, Brightness, Contrast, Fade)
                {
                    Hidden = !ShowImage,
                    InvertedOuter = full,
                });
            }
            // After the unloaded case has returned, showFrame here reflects only the ImageFrame
            // setting.
            if (showFrame)
            sink.AddPath(CurvePath.FromPoints(worldBoundary, closed: true));
            return;
        }
        if (ShowImage || !showFrame)
        {
            sink.AddImage(new ImageRun(FilePath,
                toWorld.Transform(InsertPoint + VVector * PixelHeight),
                toWorld.TransformVector(UVector),
                toWorld.TransformVector(VVector),
                PixelWidth, PixelHeight, worldBoundary, Transparent, Brightness, Contrast, Fade)
            {
                Hidden = !ShowImage,
            });
        }
        if (showFrame)
        sink.AddPath(CurvePath.FromPoints(worldBoundary, closed: true));
    }

    public override IEnumerable<Vector3d> GetGripPoints() => Boundary();

    /// <summary>
    /// Pixel sizes and the pixel-space clip polygon are unchanged, so the clip follows the image
    /// through the transform.
    /// </summary>
    public override void TransformBy(Matrix3d m)
    {
        InsertPoint = m.Transform(InsertPoint);
        UVector = m.TransformVector(UVector);
        VVector = m.TransformVector(VVector);
    }

    protected override void CloneCollections() => ClipBoundary = ClipBoundary.ToList();

    public override IEnumerable<EntityProperty> GetProperties()
    {
        var size = PixelWidth.ToString(Strings.FmtPixelCount, System.Globalization.CultureInfo.InvariantCulture) + Strings.TimesGlyph +
                   PixelHeight.ToString(Strings.FmtPixelCount, System.Globalization.CultureInfo.InvariantCulture);
        yield return new EntityProperty(Strings.CatImage, Strings.PropPath, FilePath);
        yield return new EntityProperty(Strings.CatImage, Strings.PropImageSize, size);
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropInsertPoint, F(InsertPoint));
        // These rows show world extents rather than vectors. A UVector of length 0.1 with
        // PixelWidth 2000 shows a width of 200.
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropUVector, F(UVector.Length * PixelWidth));
        yield return new EntityProperty(Strings.CatGeometry, Strings.PropVVector, F(VVector.Length * PixelHeight));
        yield return new EntityProperty(Strings.CatImage, Strings.PropClipping, ClippingOn ? Strings.Yes : Strings.No);
        yield return new EntityProperty(Strings.CatImage, Strings.PropTransparent, Transparent ? Strings.Yes : Strings.No);
    }

    /// <summary>The image keeps its size on screen when the view zooms.</summary>
    public bool KeepScaleOnView { get; set; }

    /// <summary>The image is drawn with its brightness, contrast and fade applied.</summary>
    public bool ShowAdjusted { get; set; }
}
