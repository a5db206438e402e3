/*
 * Draws one live frame onto a SkiaSharp canvas in three passes: shape content first, then glow
 * outlines, then a tip marker. Each draw is handled by its progress. At 1 or above it renders as
 * is, and at 0 or below it is skipped. Fade shapes go through a translucent layer. Other shapes
 * are clipped to a thickened reveal path plus an optional swept polygon. The four paints are owned
 * fields reused on every call and released by Dispose.
 */
using System;
using SkiaSharp;

namespace JalteTia.Rendering.Live;

/// <summary>
/// Canlı kareyi çizer: bitmiş şekiller olduğu gibi, solanlar saydamlıkla, açılmakta olanlar
/// kalem yolu boyunca kırpılarak çizilir; ardından ışımalar ve kalem ucu gelir.
/// </summary>
public sealed class LiveRenderer : System.IDisposable
{
    /// <summary>Açılma kırpmasının ekran pikseli cinsinden kalem genişliği; şeklin dünya kalınlığı zoomla buna eklenir.</summary>
    public const float RevealWidth = 14f;
    /// <summary>Kalem ucundaki noktanın yarıçapı; etrafında soluk bir halka da çizilir.</summary>
    public const float TipRadius = 2.6f;
    /// <summary>Işıma bantları sırayla geniş-yumuşak→dar-güçlü (kalem genişliği, alfa).</summary>
    private static readonly (float Width, float Alpha)[] Bands = [(9f, .22f), (5f, .40f), (2f, .75f)];

    /// <summary>
    /// Used only to turn the reveal path into a fill outline through GetFillPath; it is never drawn
    /// with.
    /// </summary>
    private readonly SKPaint _reveal = new() { Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    private readonly SKPaint _opacity = new();
    private readonly SKPaint _glow = new() { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    private readonly SKPaint _tip = new() { Style = SKPaintStyle.Fill, IsAntialias = true };

    public void Draw(SKCanvas canvas, Viewport vp, SceneRenderer scene, LiveFrame frame, SKColor glowColor)
    {
        // Holds the view-space tip of the latest partly revealed shape that returned one, so later
        // shapes overwrite earlier ones.
        SKPoint? head = null;
        foreach (var draw in frame.Draws)
        {
            var s = draw.Shape;
            if (draw.Progress >= 1)
            {
                // Bitti: olduğu gibi.
                scene.RenderContent(canvas, vp, s.List);
                continue;
            }
            if (draw.Progress <= 0) continue;

            if (s.Kind == LiveKind.Fade)
            {
                // Alpha is eased progress times 255, rounded and clamped; an eased value of 0.5
                // gives 128.
                _opacity.Color = SKColors.White.WithAlpha((byte)Math.Clamp(Math.Round(LiveTimeline.EaseOut(draw.Progress) * 255), 0, 255));
                // The layer makes the whole content take this alpha at once, so overlapping parts
                // inside it do not darken each other.
                canvas.SaveLayer(_opacity);
                scene.RenderContent(canvas, vp, s.List);
                canvas.Restore();
                continue;
            }
            var m = SceneRenderer.ViewMatrix(vp, s.Origin);
            using var reveal = new SKPath();
            // Reveal fills the path and sweep in shape-local coordinates, which is why both are
            // mapped through the view matrix.
            var tip = s.Reveal(draw.Progress, reveal, out var sweep);
            reveal.Transform(m);

            // Kalem yolu kalınlaştırılıp kırpma alanı olur; taranan çokgen de alana eklenir.
            using var clip = new SKPath();
            // The screen-pixel pen width grows with the shape's world width under zoom: world
            // width 2 at scale 3 gives 14 + 6 = 20 px.
            _reveal.StrokeWidth = RevealWidth + (float)(s.WorldWidth * vp.Scale);
            if (!reveal.IsEmpty) _reveal.GetFillPath(reveal, clip);
            if (sweep != null) clip.AddPoly(m.MapPoints(sweep), true);
            // If nothing is revealed yet, the shape is skipped and its tip is not recorded.
            if (clip.IsEmpty) continue;

            canvas.Save();
            canvas.ClipPath(clip, SKClipOperation.Intersect, true);
            scene.RenderContent(canvas, vp, s.List);
            canvas.Restore();

            if (tip is { } t) head = m.MapPoint(t);
        }
        foreach (var g in frame.Glows)
        {
            // Glows with no strength or no outline are skipped.
            if (g.Strength <= 0 || g.Outline.IsEmpty) continue;
            using var path = new SKPath(g.Outline);
            path.Transform(SceneRenderer.ViewMatrix(vp, g.Origin));
            foreach (var (width, alpha) in Bands)
            {
                _glow.StrokeWidth = width;
                // Band alpha is scaled by strength: band 0.40 at strength 0.5 gives 51.
                _glow.Color = glowColor.WithAlpha((byte)Math.Clamp(Math.Round(255 * alpha * g.Strength), 0, 255));
                canvas.DrawPath(path, _glow);
            }
        }
        // The tip is drawn only if some shape in this frame recorded a head.
        if (frame.ShowTip && head is { } at)
        {
            _tip.Color = glowColor.WithAlpha(70);
            // The faint halo has a radius of 2.6 × 2.4 = 6.24 px, and the solid dot is drawn over
            // it.
            canvas.DrawCircle(at, TipRadius * 2.4f, _tip);
            _tip.Color = glowColor.WithAlpha(255);
            canvas.DrawCircle(at, TipRadius, _tip);
        }
    }

    public void Dispose()
    {
        _reveal.Dispose();
        _opacity.Dispose();
        _glow.Dispose();
        _tip.Dispose();
    }
}
