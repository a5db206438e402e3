/*
 * Paints a miniature of the application window (title strip, ribbon, left panel, canvas, right
 * panel and status bar) from Color resources named "Umb" plus a key, resolved for one theme
 * variant. Render chooses the variant from ThemeKey through AppThemes. For the Dark key, it paints
 * the Light miniature first, then clips to the top-left triangle and paints the Dark miniature
 * over it. FillThemed derives every region size from the bounds, so the layout scales with Width
 * and Height, which default to 78 by 50.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using JalteTia.App.Services;

namespace JalteTia.App.Controls;

/// <summary>Chrome miniature used by the theme picker: Dark renders split in two triangles
/// (top-left half Dark, bottom-right half Light, split on the diagonal from top-right to
/// bottom-left); other themes render solid.</summary>
public sealed class ThemePreview : global::Avalonia.Controls.Control
{
    public static readonly StyledProperty<string?> ThemeKeyProperty =
        AvaloniaProperty.Register<ThemePreview, string?>(nameof(ThemeKey));

    static ThemePreview()
    {
        // Changing ThemeKey repaints the preview.
        AffectsRender<ThemePreview>(ThemeKeyProperty);
        WidthProperty.OverrideDefaultValue<ThemePreview>(78);
        HeightProperty.OverrideDefaultValue<ThemePreview>(50);
    }

    public string? ThemeKey
    {
        get => GetValue(ThemeKeyProperty);
        set => SetValue(ThemeKeyProperty, value);
    }

    /// <summary>
    /// Returns null when there is no running application, when the resource is missing, or when it
    /// is not a Color; "ThemePreviewPanelBrush" is looked up as "UmbThemePreviewPanelBrush".
    /// </summary>
    public static Color? Token(string name, ThemeVariant variant)
        => global::Avalonia.Application.Current is { } app
           && app.TryFindResource($"Umb{name}", variant, out object? r) && r is Color c
            ? c : null;

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // Any key that does not normalize to Dark is painted solid in the variant AppThemes maps
        // it to.
        if (AppThemes.Normalize(ThemeKey) != AppThemes.Dark)
        {
            FillThemed(context, bounds, AppThemes.VariantFor(ThemeKey));
            return;
        }

        // The triangle joins the top-left, top-right and bottom-left corners, covering the half
        // above the diagonal from top-right to bottom-left.
        var diagonal = new StreamGeometry();
        using (StreamGeometryContext gc = diagonal.Open())
        {
            gc.BeginFigure(bounds.TopLeft, true);
            gc.LineTo(bounds.TopRight);
            gc.LineTo(bounds.BottomLeft);
            gc.EndFigure(true);
        }
        // Light is painted over the whole area first and Dark is clipped over it; swapping the
        // order would leave only one variant visible.
        FillThemed(context, bounds, ThemeVariant.Light);
        using (context.PushGeometryClip(diagonal))
            FillThemed(context, bounds, ThemeVariant.Dark);
    }

    // Title strip, ribbon strip, left panel, canvas body, right panel and status bar;
    // rounded frame on top.
    private static void FillThemed(DrawingContext context, Rect bounds, ThemeVariant variant)
    {
        // Each call builds a new brush, and a missing token shows as gray.
        IBrush R(string key) => new SolidColorBrush(
            Token(key, variant) ?? Colors.Gray, 1);

        double w = bounds.Width, h = bounds.Height;
        // Math.Round rounds halves to even; at 78 by 50 this gives tabs 6, ribbon 11, status 6,
        // sidebar 19, inspector 14, bodyY 17, bodyH 27 and dot 3.
        double tabs = System.Math.Round(h * 0.13);
        double ribbon = System.Math.Round(h * 0.22);
        double status = System.Math.Round(h * 0.11);
        double sidebar = System.Math.Round(w * 0.24);
        double inspector = System.Math.Round(w * 0.18);
        double bodyY = tabs + ribbon;
        double bodyH = h - bodyY - status;
        double dot = System.Math.Max(2, System.Math.Round(h * 0.055));
        var edge = new Pen(R("ThemePreviewEdgeBrush"), 1);
        using DrawingContext.PushedState clip = context.PushClip(new RoundedRect(bounds, 3));

        context.FillRectangle(R("ThemePreviewFrameBrush"), bounds);
        // The dot-sized square is vertically centred in the title strip.
        context.FillRectangle(R("ThemePreviewFrameBarBrush"),
            new Rect(bounds.X + dot, bounds.Y + (tabs - dot) / 2, dot, dot));
        context.FillRectangle(R("ThemePreviewFrameAccentBrush"),
            new Rect(bounds.X + w * 0.38, bounds.Y + tabs / 2 - 0.5, w * 0.22, 1));
        // Three 1-unit marks sit right-aligned in the title strip, stepping dot+2 leftward from
        // the right edge.
        for (int i = 0; i < 3; i++)
            context.FillRectangle(R("ThemePreviewFrameMoteBrush"),
                new Rect(bounds.Right - (i + 1) * (dot + 2), bounds.Y + tabs / 2 - 0.5, dot, 1));

        var ribbonRect = new Rect(bounds.X, bounds.Y + tabs, w, ribbon);
        context.FillRectangle(R("ThemePreviewPanelBrush"), ribbonRect);
        context.FillRectangle(R("ThemePreviewPanelBarBrush"),
            new Rect(ribbonRect.X + dot, ribbonRect.Y, w * 0.12, 2));
        // There are six ribbon squares spaced dot*2.6 apart; the first is double size, the third
        // uses the accent colour, and each is centred vertically, then nudged down by 1.
        for (int i = 0; i < 6; i++)
        {
            double s = i == 0 ? dot * 2 : dot + 1;
            context.FillRectangle(R(i == 2 ? "ThemePreviewAccentBrush" : "ThemePreviewInlayBrush"),
                new Rect(ribbonRect.X + dot + i * (dot * 2.6), ribbonRect.Y + (ribbon - s) / 2 + 1,
                         s, s));
        }

        var bodyRect = new Rect(bounds.X, bounds.Y + bodyY, sidebar, bodyH);
        context.FillRectangle(R("ThemePreviewPanelBrush"), bodyRect);
        // Four lines alternate between accent and mote colours and between 62% and 45% of the
        // sidebar width.
        for (int i = 0; i < 4; i++)
            context.FillRectangle(R(i % 2 == 0 ? "ThemePreviewFrameAccentBrush" : "ThemePreviewFrameMoteBrush"),
                new Rect(bodyRect.X + dot, bodyRect.Y + dot + i * (dot + 1.5), sidebar * (i % 2 == 0 ? 0.62 : 0.45), 1.5));
        context.FillRectangle(R("ThemePreviewFrameBarBrush"),
            new Rect(bodyRect.X + dot, bodyRect.Bottom - dot * 2 - 1, sidebar * 0.55, dot + 1));

        var body = new Rect(bounds.X + sidebar, bounds.Y + bodyY, w - sidebar - inspector, bodyH);
        context.FillRectangle(R("ThemePreviewBackgroundBrush"), body);
        // The sheet outline is white in every theme.
        var paper = new Pen(Brushes.White, 1);
        var sheet = new Rect(body.X + body.Width * 0.18, body.Y + body.Height * 0.2,
                             body.Width * 0.5, body.Height * 0.55);
        context.DrawRectangle(null, paper, sheet);
        context.DrawLine(paper, new Point(sheet.X + sheet.Width / 2, sheet.Y),
                                new Point(sheet.X + sheet.Width / 2, sheet.Bottom));
        // The accent line runs from near the canvas's bottom-left to near its top-right.
        context.DrawLine(new Pen(R("ThemePreviewAccentBrush"), 1),
            new Point(body.X + 2, body.Bottom - 3), new Point(body.Right - 3, body.Y + 3));

        var rightRect = new Rect(bounds.Right - inspector, bounds.Y + bodyY, inspector, bodyH);
        context.FillRectangle(R("ThemePreviewPanelBrush"), rightRect);
        context.FillRectangle(R("ThemePreviewSurfaceBrush"),
            new Rect(rightRect.X + 2, rightRect.Y + dot, inspector - 4, dot + 1));
        context.FillRectangle(R("ThemePreviewFrameAccentBrush"),
            new Rect(rightRect.X + 2, rightRect.Y + dot * 3, inspector - 4, dot));
        context.FillRectangle(R("ThemePreviewFrameMoteBrush"),
            new Rect(rightRect.X + 2, rightRect.Y + dot * 5, inspector * 0.6, 1));

        var statusRect = new Rect(bounds.X, bounds.Bottom - status, w, status);
        context.FillRectangle(R("ThemePreviewFrameBarBrush"), statusRect);
        // Four status squares are right-aligned, and the second from the right uses the accent
        // colour.
        for (int i = 0; i < 4; i++)
            context.FillRectangle(R(i == 1 ? "ThemePreviewAccentBrush" : "ThemePreviewInlayBrush"),
                new Rect(statusRect.Right - (i + 1) * (dot + 2) - 1,
                         statusRect.Y + (status - dot) / 2, dot, dot));

        // The dividers are drawn after all fills so they stay visible, and the 0.5 offsets centre
        // each 1-unit stroke on a pixel row or column.
        context.DrawLine(edge, new Point(bounds.X, ribbonRect.Bottom - 0.5), new Point(bounds.Right, ribbonRect.Bottom - 0.5));
        context.DrawLine(edge, new Point(bodyRect.Right - 0.5, bodyRect.Y),
                               new Point(bodyRect.Right - 0.5, bodyRect.Bottom));
        context.DrawLine(edge, new Point(rightRect.X + 0.5, rightRect.Y),
                               new Point(rightRect.X + 0.5, rightRect.Bottom));
        // Deflating by 0.5 keeps the 1-unit border inside the rounded clip.
        context.DrawRectangle(null, edge, bounds.Deflate(0.5), 3, 3);
    }
}
