namespace JalteTia.Core.Geometry;

public sealed class ExtentsSink : IGeometrySink
{
    // Measures text for the extents; defaults to `ApproximateTextMeasurer.Instance`.
    private readonly JalteTia.Core.Text.ITextMeasurer measurer;

    public ExtentsSink(JalteTia.Core.Text.ITextMeasurer? measurer = null)
    {
        this.measurer = measurer ?? JalteTia.Core.Text.ApproximateTextMeasurer.Instance;
    }

    public BoundingBox3d Extents { get; private set; } = BoundingBox3d.Empty;

    public void AddPath(CurvePath path, double worldWidth = 0)
    {
        BoundingBox3d box = path.GetExtents();
        // Widens only in X and Y by half the width; an empty box stays empty rather than growing
        // around the origin.
        if (worldWidth > 0 && !box.IsEmpty)
        {
            double pad = worldWidth / 2;
            box = new BoundingBox3d(box.Min - new Vector3d(pad, pad, 0), box.Max + new Vector3d(pad, pad, 0));
        }
        Extents = Extents.Union(box);
    }

    public void AddFill(IReadOnlyList<CurvePath> loops, FillKind kind)
    {
        // Background masks are left out of the extents.
        if (kind == FillKind.Background) return;
        foreach (CurvePath loop in loops) Extents = Extents.Union(loop.GetExtents());
    }

    public void AddPoint(Vector3d point) => Extents = Extents.Include(point);

    public void Include(BoundingBox3d box) => Extents = Extents.Union(box);

    public void AddText(JalteTia.Core.Text.TextRun run) => Extents = Extents.Union(GetTextBox(run, measurer));

    public void AddImage(ImageRun image)
    {
        // The clip points are used as the bounds of the image.
        foreach (Vector3d point in image.Clip) Extents = Extents.Include(point);
    }

    /// <summary>Ink box of <paramref name="run"/> in world space. When <c>LocalToWorld</c> has a non-uniform scale or shear, the measured layout stroke polylines (`ITextMeasurer.MeasureInkPoints`) are transformed through `LocalToWorld`. Otherwise, or when there are no stroke polylines, the four corners of the measured ink bounds (`ITextMeasurer.MeasureInk`) are transformed; if the measurer gives no ink bounds, the corners of the measured width and height box are used.</summary>
    public static BoundingBox3d GetTextBox(JalteTia.Core.Text.TextRun run, JalteTia.Core.Text.ITextMeasurer measurer)
    {
        // Under a non-uniform scale or shear, transforming the corners of a box gives a loose
        // bound, so the actual stroke points are transformed instead when they are available.
        if (!IsRigid(run.LocalToWorld))
        {
            IReadOnlyList<(double X, double Y)>? ink = measurer.MeasureInkPoints(
                run.Text, run.Style, run.Height, run.WidthFactor, run.ObliqueAngle);
            if (ink is not null && ink.Count > 0)
            {
                var inkBox = BoundingBox3d.Empty;
                foreach ((double x, double y) in ink)
                    inkBox = inkBox.Include(run.LocalToWorld.Transform(new Vector3d(x, y, 0)));
                return inkBox;
            }
        }

        JalteTia.Core.Text.TextInkBounds? inkBounds = measurer.MeasureInk(
            run.Text, run.Style, run.Height, run.WidthFactor, run.ObliqueAngle);
        // The transform of all four corners is taken so that a rotation or reflection still gives
        // the right world box.
        if (inkBounds is { } bounds)
        {
            IReadOnlyList<(double X, double Y)> inkCorners =
            [
                (bounds.MinX, bounds.MinY), (bounds.MaxX, bounds.MinY),
                (bounds.MinX, bounds.MaxY), (bounds.MaxX, bounds.MaxY)
            ];
            var inkCornerBox = BoundingBox3d.Empty;
            foreach ((double x, double y) in inkCorners)
                inkCornerBox = inkCornerBox.Include(run.LocalToWorld.Transform(new Vector3d(x, y, 0)));
            return inkCornerBox;
        }

        double width = measurer.MeasureWidth(run.Text, run.Style, run.Height, run.WidthFactor);
        // Bottom edge: 0 for text without descenders, else the measurer's descent depth.
        double minY = HasDescender(run.Text) ? -measurer.DescentRatio(run.Style) * run.Height : 0;
        IReadOnlyList<(double X, double Y)> corners =
        [
            (0, minY), (width, minY),
            (0, run.Height), (width, run.Height)
        ];
        var box = BoundingBox3d.Empty;
        foreach ((double x, double y) in corners)
            // The shear term (`y * tanθ`) skews the box for an obliqued run;
            // `tanθ` is 0 for a plain run.
            box = box.Include(run.LocalToWorld.Transform(new Vector3d(x + y * Math.Tan(run.ObliqueAngle), y, 0)));
        return box;
    }

    /// <summary>
    /// Whether <paramref name="m"/> has no perspective terms and a 2x2 part that is either
    /// diagonal or anti-diagonal (within a tolerance scaled to its magnitude). False for a
    /// shear or a general rotation; see <see cref="GetTextBox"/>.
    /// </summary>
    private static bool IsRigid(Matrix3d m)
    {
        // The larger column sum of absolute values scales the tolerance, so large drawing
        // transforms are not judged rigid or non-rigid by rounding noise alone.
        double scale = Math.Max(Math.Abs(m.M00) + Math.Abs(m.M10), Math.Abs(m.M01) + Math.Abs(m.M11));
        double tolerance = 1e-12 * Math.Max(scale, 1.0);
        // M20 and M21 are required to be near zero; an anti-diagonal 2x2 part covers 90° rotations
        // and axis swaps.
        return Math.Abs(m.M20) <= tolerance && Math.Abs(m.M21) <= tolerance
            && ((Math.Abs(m.M10) <= tolerance && Math.Abs(m.M01) <= tolerance)
                || (Math.Abs(m.M00) <= tolerance && Math.Abs(m.M11) <= tolerance));
    }

    /// <summary>Whether <paramref name="text"/> contains any glyph that extends below the baseline.</summary>
    public static bool HasDescender(string text)
    {
        return text.AsSpan().IndexOfAny("gjpqy".AsSpan()) >= 0;
    }
}
