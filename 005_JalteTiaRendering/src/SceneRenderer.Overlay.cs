using System.Diagnostics;
using JalteTia.Core.Entities;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>The overlay passes the canvas draws over the scene: tint, hover, pick-area preview and missing image names.</summary>
public sealed partial class SceneRenderer
{
    /// <summary>True while the last pick-area preview left entities unclassified; it is drawn whole, so never.</summary>
    public bool AreaPreviewPending { get; private set; }

    /// <summary>Figures of the last pick-area preview: milliseconds, the view scale, entities asked, drawn and not found.</summary>
    public (double, double, int, int, int) LastAreaPreview { get; private set; }

    /// <summary>Tints entities (hatches, solids, images) with the selection colour at a quarter of its alpha.</summary>
    public void DrawTint(SKCanvas canvas, Viewport vp, DisplayList list, Entity[] tinted)
    {
        var glow = Options.SelectionGlowColor;
        _paint.Reset();
        _paint.IsAntialias = true;
        _paint.Color = glow.WithAlpha((byte)(glow.Alpha / 4));
        foreach (var entity in tinted)
        {
            if (!list.ByEntity.TryGetValue(entity, out var geometry)) continue;
            canvas.Save();
            canvas.SetMatrix(canvas.TotalMatrix.PreConcat(ViewMatrix(vp, geometry.Origin)));
            foreach (var part in geometry.Parts)
                if (!part.Fill.IsEmpty) canvas.DrawPath(part.FillPath, _paint);
            canvas.Restore();
        }
    }

    /// <summary>Highlights entities under the cursor with the selection glow.</summary>
    public void DrawHighlight(SKCanvas canvas, Viewport vp, DisplayList list, Entity[] entities) =>
        DrawSelection(canvas, vp, list, entities, null);

    /// <summary>Highlights the entities a window or crossing pick would take.</summary>
    public void DrawAreaPreview(SKCanvas canvas, Viewport vp, DisplayList list, IReadOnlyCollection<Entity> area)
    {
        long start = Stopwatch.GetTimestamp();
        var found = area.Where(list.ByEntity.ContainsKey).ToArray();
        DrawSelection(canvas, vp, list, found, null);
        AreaPreviewPending = false;
        LastAreaPreview = (Stopwatch.GetElapsedTime(start).TotalMilliseconds, vp.Scale, area.Count, found.Length, area.Count - found.Length);
    }

    /// <summary>Writes the file name of each raster image whose bitmap is not loaded at its origin.</summary>
    public void DrawMissingImageNames(SKCanvas canvas, Viewport vp, DisplayList list)
    {
        using var font = new SKFont { Size = 12 };
        _paint.Reset();
        _paint.IsAntialias = true;
        _paint.Color = Options.SelectionGlowColor.WithAlpha(255);
        foreach (var image in list.Images)
        {
            if (image.Run is not { } run) continue;
            var path = Images?.Resolve(run.FilePath, list.Document.FilePath) ?? run.FilePath;
            if (Images?.Get(path, 1, out _) is not null) continue;
            var screen = ViewMatrix(vp, image.Origin).MapPoint(0, 0);
            canvas.DrawText(Path.GetFileName(run.FilePath), screen.X, screen.Y, font, _paint);
        }
    }
}
