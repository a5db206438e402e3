/*
 * Collects the geometry of a set of entities into one Skia path for a preview. Build starts a
 * fresh path and stores the origin, then walks the entities with a BlockWalker. Each entity emits
 * its geometry back through the sink methods here, which append to that shared path relative to
 * the origin. Build must run before any sink call, because the path starts unset.
 */
using SkiaSharp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Rendering.Text;

namespace JalteTia.Rendering;

public sealed class PreviewBuilder : IGeometrySink
{
    private readonly SkiaTextEngine _textEngine;
    private SKPath _path = null!;
    private Vector3d _origin;

    public PreviewBuilder(SkiaTextEngine textEngine) { _textEngine = textEngine; }

    public SKPath Build(Document document, IEnumerable<Entity> entities, Vector3d origin)
    {
        _path = new SKPath();
        _origin = origin;
        var context = new GeometryContext(document, (ITextMeasurer)_textEngine);
        var walker = new BlockWalker();
        walker.Walk(entities, (Entity entity, in EntityContext ctx) => entity.BuildGeometry(context, ctx.Transform, this));
        return _path;
    }

    public void AddPath(CurvePath path, double worldWidth = 0) => PathConverter.Append(_path, path, _origin);

    public void AddFill(IReadOnlyList<CurvePath> loops, FillKind kind)
    {
        // AreaOnly fills add nothing to the preview outline.
        if (kind == FillKind.AreaOnly) return;
        foreach (var path in loops)
        {
            PathConverter.Append(_path, path, _origin);
            // Closing after each loop keeps every loop its own closed contour.
            _path.Close();
        }
    }

    public void AddPoint(Vector3d point)
    {
        var converted = PathConverter.P(point, _origin);
        _path.MoveTo(converted);
        // The tiny horizontal segment gives the point something drawable, since a bare MoveTo
        // draws nothing.
        _path.LineTo(converted.X + 0.0001f, converted.Y);
    }

    public void AddText(TextRun run)
    {
        using var glyphs = new SKPath();
        _textEngine.AppendText(glyphs, run, PathConverter.ToSkMatrix(run.LocalToWorld, _origin));
        _path.AddPath(glyphs);
    }
}
