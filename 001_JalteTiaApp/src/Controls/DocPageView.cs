/*
 * Shows one document page as a control that draws a lazily recorded SkiaSharp picture. The
 * constructor and Update each wrap DocLayout.Picture in a new Lazy, and a static counter is bumped
 * every time one of those factories runs. Render hands the current Lazy to a custom draw
 * operation. The operation is what first reads Value, so a page is recorded only once it is
 * actually drawn. Update records nothing when the signature is unchanged.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Controls;

// One printed page. DocLayout records the page into an SKPicture once, when
// it is first drawn; the control only draws that picture scaled across its
// bounds.
public sealed class DocPageView : global::Avalonia.Controls.Control
{
    /// <summary>
    /// Bumped inside each Lazy factory, so re-recordings after Update count too; Interlocked and
    /// Volatile keep it consistent across threads.
    /// </summary>
    static int recorded;
    /// <summary>
    /// Replaced wholesale by Update; an Operation already built keeps the Lazy it captured.
    /// </summary>
    Lazy<SKPicture> picture;

    public DocPageView(DocPage page, DocMarks marks, string signature)
    {
        Page = page; Signature = signature;
        picture = Make(page, marks);
        ClipToBounds = true;
    }

    public DocPage Page { get; }

    public string Signature { get; private set; }

    // Whether the page has been recorded yet.
    public bool IsRecorded => picture.IsValueCreated;

    // Process-wide count of page recordings.
    public static int Recorded => Volatile.Read(ref recorded);

    public void Update(DocMarks marks, string signature)
    {
        // The signature alone decides whether to re-record; the marks argument is not compared.
        if (signature == Signature) return;
        Signature = signature;
        picture = Make(Page, marks);
        this.InvalidateVisual();
    }

    // Zoom sizes the control: page points times zoom, at 96/72 pixels per point.
    public void SetZoom(double zoom)
    {
        // For a 612-point-wide page at zoom 1.5: 612 × 1.5 × 96 / 72 = 1224 pixels.
        Width = Page.Width * zoom * 96 / 72;
        Height = Page.Height * zoom * 96 / 72;
    }

    // Control-space point to the page's own point space.
    public SKPoint ToPage(Point p) => Bounds.Width <= 0 || Bounds.Height <= 0
        ? default
        : new((float)(p.X * Page.Width / Bounds.Width), (float)(p.Y * Page.Height / Bounds.Height));

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // The transparent fill gives the control's whole area a hit-testable background.
        context.FillRectangle(Brushes.Transparent, bounds);
        // The operation captures the current Lazy, so Equals sees a new one after Update and the
        // scene redraws.
        context.Custom(new Operation(bounds, picture, (float)Page.Width, (float)Page.Height));
    }

    static Lazy<SKPicture> Make(DocPage page, DocMarks marks)
        => new(() =>
        {
            Interlocked.Increment(ref recorded);
            return DocLayout.Picture(page, marks);
        });

    sealed class Operation : ICustomDrawOperation
    {
        readonly Rect bounds;
        readonly Lazy<SKPicture> picture;
        readonly float pageWidth, pageHeight;

        public Operation(Rect bounds, Lazy<SKPicture> picture, float pageWidth, float pageHeight)
        {
            this.bounds = bounds;
            this.picture = picture;
            this.pageWidth = pageWidth; this.pageHeight = pageHeight;
        }

        public Rect Bounds => bounds;
        public Lazy<SKPicture> Picture => picture;

        public bool HitTest(Point p) => Bounds.Contains(p);
        /// <summary>
        /// Comparing the Lazy by reference avoids forcing a recording just to test equality.
        /// </summary>
        public bool Equals(ICustomDrawOperation other) =>
            other is Operation o && o.Bounds == Bounds && ReferenceEquals(o.Picture, Picture);
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            // Without a Skia lease, such as on a non-Skia backend, the page is simply not drawn.
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            if (lease is null) return;
            using (lease)
            {
                var canvas = lease.SkCanvas;
                var clip = new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height);
                if (clip.IsEmpty || canvas.QuickReject(clip)) return; // nothing visible to draw
                canvas.Save();
                canvas.ClipRect(clip);
                // Page points to control pixels.
                canvas.Scale((float)(Bounds.Width / pageWidth), (float)(Bounds.Height / pageHeight));
                // The first Value call runs DocLayout.Picture here, during rendering.
                canvas.DrawPicture(Picture.Value);
                canvas.Restore();
            }
        }
    }
}
