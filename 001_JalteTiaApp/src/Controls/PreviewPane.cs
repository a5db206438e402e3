using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>
/// The render-preview frame: the image is scaled <c>Uniform</c> and centred inside the
/// border. The mouse-over loupe sits above the image, and <see cref="Overlay"/> lies on top
/// for interactions; both use the same fitted pixel rectangle so they show the same region.
/// </summary>
public sealed class PreviewPane : Border
{
    /// <summary>Loupe magnifier window size (zoomed by <see cref="Zoom"/>).</summary>
    public const double LoupeWidth = 170, LoupeHeight = 110;

    /// <summary>
    /// fullImage fits the whole bitmap; loupeImage gets the same bitmap, sized by MoveLoupe at Zoom
    /// times the fitted rectangle.
    /// </summary>
    private readonly Image fullImage, loupeImage;
    private readonly Canvas loupeContent;
    private readonly Border loupe;
    private readonly Canvas overlay;
    private bool fHoverZoom = true;
    private double fZoom = 3.0;

    public PreviewPane(string name, double width, double height)
    {
        this.fullImage = new Image { Stretch = Stretch.Uniform };
        this.loupeImage = new Image { Stretch = Stretch.Fill };
        // Clipping keeps the oversized zoomed image inside the loupe window, so only the region
        // around the pointer shows.
        this.loupeContent = new Canvas { ClipToBounds = true };
        this.loupeContent.Children.Add(this.loupeImage);
        this.loupe = new Border
        {
            Name = name + ".Loupe",
            Width = LoupeWidth,
            Height = LoupeHeight,
            BorderThickness = new Thickness(1),
            Child = this.loupeContent,
            IsVisible = false,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
        };
        this.loupe.Bind(BorderBrushProperty, this.loupe.GetResourceObservable("JalteTia.Brush.PopupBorder"));
        this.loupe.Bind(BackgroundProperty, this.loupe.GetResourceObservable("JalteTia.Brush.Sidebar"));
        this.overlay = new Canvas
        {
            Name = name + ".Overlay",
            Background = Brushes.Transparent,
        };
        // Grid children share one cell; add order is z-order, so the overlay sits above the image
        // and the loupe above both.
        var stack = new Grid();
        stack.Children.Add(this.fullImage);
        stack.Children.Add(this.overlay);
        stack.Children.Add(this.loupe);
        this.Name = name;
        this.Width = width;
        this.Height = height;
        this.Classes.Add("preview");
        this.BorderThickness = new Thickness(1);
        this.ClipToBounds = true;
        this.Bind(BorderBrushProperty,
            this.GetResourceObservable("LayerBadgeBrush"));
        this.Bind(BackgroundProperty,
            this.GetResourceObservable("JalteTia.Brush.Sidebar"));
        this.fullImage.Name = name + ".Image";
        this.overlay.PointerMoved += this.overlayPointerMoved;
        // Leaving the overlay hides the loupe; PointerMoved alone would leave it shown at its last
        // spot.
        this.overlay.PointerExited += (_, _) => this.loupe.IsVisible = false;
        this.Child = stack;
    }

    /// <summary>Topmost layer for interactions and marks.</summary>
    public Canvas Overlay => this.overlay;

    /// <summary>The full image.</summary>
    public Image Image => this.fullImage;

    /// <summary>Mouse-over loupe enabled.</summary>
    public bool HoverZoom { get => this.fHoverZoom; set => this.fHoverZoom = value; }

    /// <summary>Loupe magnification factor.</summary>
    public double Zoom { get => this.fZoom; set => this.fZoom = value; }

    /// <summary>Preview bitmap source.</summary>
    public Bitmap Source
    {
        get => this.fullImage.Source as Bitmap;
        // The loupe image shares the same bitmap so its content always matches the fitted preview.
        set
        {
            this.fullImage.Source = value;
            this.loupeImage.Source = value;
        }
    }

    /// <summary>True while the loupe is showing.</summary>
    public bool LoupeVisible => this.loupe.IsVisible;

    /// <summary>
    /// The image pixel rectangle inside the frame (content area minus the border), scaled
    /// uniformly and centred, used to map view positions into the image. Empty while there
    /// is no loaded image.
    /// </summary>
    public Rect ImageRect
    {
        get
        {
            // Positions are measured in the content area, so the border is taken off before
            // fitting; an unmeasured or zero-size frame yields an empty rect.
            Size content = this.Bounds.Size.Deflate(this.BorderThickness);
            Bitmap bitmap = this.Source;
            if (bitmap is null || content.Width <= 0 || content.Height <= 0)
                return default;
            // Uniform fit: the smaller axis ratio wins. Example: 400x300 content and a 1600x900
            // bitmap give scale 0.25 and a 400x225 image centred at Y 37.5.
            double scale = Math.Min(content.Width / bitmap.Size.Width, content.Height / bitmap.Size.Height);
            double w = bitmap.Size.Width * scale;
            double h = bitmap.Size.Height * scale;
            return new Rect((content.Width - w) / 2, (content.Height - h) / 2, w, h);
        }
    }

    /// <summary>The position within the image (0..1 each axis) under <paramref name="p"/>, or null when off image.</summary>
    public Point? ToImage(Point p)
    {
        Rect r = this.ImageRect;
        // An empty rect (no bitmap or no size) always returns null, which also avoids dividing by
        // a zero width.
        return r.Width > 0 && r.Contains(p)
            ? new Point((p.X - r.X) / r.Width, (p.Y - r.Y) / r.Height)
            : null;
    }

    /// <summary>View position of a position within the image (0..1 each axis).</summary>
    public Point FromImage(Point f)
    {
        Rect r = this.ImageRect;
        // No clamping: values outside 0..1 map to view positions outside the image.
        return new Point(r.X + f.X * r.Width, r.Y + f.Y * r.Height);
    }

    /// <summary>
    /// p is in overlay coordinates, which match the content-area coordinates used by ImageRect.
    /// </summary>
    public void MoveLoupe(Point p)
    {
        Rect full = this.ImageRect;
        if (!this.HoverZoom || full.Width <= 0 || !full.Contains(p))
        {
            this.loupe.IsVisible = false;
            return;
        }
        // The zoomed image is offset so the point under the pointer lands at the loupe centre.
        // Example: Zoom 3, pointer 50 px into the image gives Left 85 - 150 = -65.
        this.loupeImage.Width = full.Width * this.Zoom;
        this.loupeImage.Height = full.Height * this.Zoom;
        Canvas.SetLeft(this.loupeImage, LoupeWidth / 2 - (p.X - full.X) * this.Zoom);
        Canvas.SetTop(this.loupeImage, LoupeHeight / 2 - (p.Y - full.Y) * this.Zoom);
        // The loupe goes to the side away from the pointer so it does not cover the spot being
        // magnified.
        this.loupe.HorizontalAlignment = p.X > this.Bounds.Width / 2
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        this.loupe.IsVisible = true;
    }

    private void overlayPointerMoved(object sender, PointerEventArgs e) =>
        this.MoveLoupe(e.GetPosition(this.overlay));
}
