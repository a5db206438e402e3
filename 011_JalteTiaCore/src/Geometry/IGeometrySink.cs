using JalteTia.Core.Colors;

namespace JalteTia.Core.Geometry;

public interface IGeometrySink
{
    /// <summary>
    /// worldWidth is a stroke width in world units, with 0 meaning a hairline.
    /// </summary>
    void AddPath(CurvePath path, double worldWidth = 0);
    void AddFill(IReadOnlyList<CurvePath> loops, FillKind kind);
    void AddPoint(Vector3d point);
    void AddText(JalteTia.Core.Text.TextRun run);

    /// <summary>
    /// A polyline path, with a flag telling whether its line type is continuous.
    /// Defaults to <see cref="AddPath(CurvePath, double)"/>, so a sink that doesn't care
    /// about the line type emits the polyline as an ordinary path.
    /// </summary>
    void AddPolylinePath(CurvePath path, double worldWidth, bool continuousLineType)
    {
        // The continuousLineType flag is dropped, so the line type has no effect on output through
        // the default.
        AddPath(path, worldWidth);
    }

    /// <summary>
    /// A raster image with its clip boundary. Default no-op, for sinks that do not
    /// draw images.
    /// </summary>
    void AddImage(ImageRun image)
    {
    }

    /// <summary>
    /// A solid background mask: fill the loops with `color`, no border. Default folds into
    /// `AddFill` with `FillKind.Background`.
    /// </summary>
    void AddMask(IReadOnlyList<CurvePath> loops, CadColor? color)
    {
        // The colour is dropped by this default, so the sink receives only the loop geometry.
        AddFill(loops, FillKind.Background);
    }

    /// <summary>
    /// A gradient hatch: the loops shaded by the gradient. Default folds
    /// into `AddFill` with `FillKind.Solid` for sinks that do not shade.
    /// </summary>
    void AddGradient(GradientRun gradient)
    {
        // The gradient stops and its frame are dropped, so the loops are drawn as a plain solid
        // fill.
        AddFill(gradient.Loops, FillKind.Solid);
    }
}
