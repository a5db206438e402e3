using System;
using System.Collections.Generic;
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;

namespace JalteTia.Rendering;

/// <summary>Rendering options.</summary>
public sealed class RenderOptions
{
    public const double ScreenLineWeightPixelsPerMm = 9.08;

    public const double ScreenLineWeightMaxPixels = 12.3;

    /// <summary>
    /// This is a pixel count, not a millimetre or DPI value.
    /// </summary>
    public const int PlotFullResolutionPixels = 4096;

    /// <summary>Drawing background. Default is <see cref="DefaultModelBackground" /> (#212830).</summary>
    public RgbColor Background { get; set; } = DefaultModelBackground;

    public RgbColor LayoutBackground { get; set; } = new(128, 128, 128);

    public RgbColor PaperColor { get; set; } = new(255, 255, 255);

    public RgbColor PaperShadowColor { get; set; } = new(40, 40, 40);

    public RgbColor PrintableAreaColor { get; set; } = new(110, 110, 110);

    public bool Plotting { get; set; }

    public IReadOnlyCollection<string>? ReviewLayers { get; set; }

    public bool ViewColors { get; set; } = true;

    /// <summary>
    /// While plotting, view colours are always ignored, whatever ViewColors says.
    /// </summary>
    public ResolvedColor Shown(ResolvedColor color) => color.Shown(ViewColors && !Plotting);

    public PlotStyleTable? PlotStyles { get; set; }

    public bool PlotTransparency { get; set; } = true;

    /// <summary>Universal lineweight display size multiplier.</summary>
    public double LineWeightScale { get; set; } = 1.0;

    /// <summary>
    /// The default background #212830 scores about 38.8 here, well under 128, so it counts as dark
    /// and the neutral glow is white.
    /// </summary>
    public bool IsDarkBackground =>
        // Perceived luminance (Rec. 601 weights over bytes).
        0.299 * Background.R + 0.587 * Background.G + 0.114 * Background.B < 128;

    /// <summary><see cref="Background" /> as an <see cref="SKColor" /> for Skia canvases.</summary>
    public SKColor BackgroundSk => new(Background.R, Background.G, Background.B);

    /// <summary>
    /// This is a percentage from 0 to 100. FadeLocked clamps values above 90 and skips fading at 0
    /// or below.
    /// </summary>
    public int LockedLayerFade { get; set; } = 50;

    public SKColor FadeLocked(SKColor color, JalteTia.Core.Model.Layer layer)
    {
        // Plotted output, a fade of zero or less, and unlocked layers all return the colour
        // untouched. Only locked layers on screen get blended.
        if (Plotting || LockedLayerFade <= 0 || !layer.IsLocked) return color;

        // The fade is capped at 90 percent so locked geometry never vanishes into the background.
        // For example, 50 blends the colour halfway towards the background, and 120 is treated as
        // 90.
        float amount = Math.Min(LockedLayerFade, 90) / 100f;

        RgbColor bg = Background;
        return new SKColor(
            (byte)MathF.Round(color.Red + (bg.R - color.Red) * amount),
            (byte)MathF.Round(color.Green + (bg.G - color.Green) * amount),
            (byte)MathF.Round(color.Blue + (bg.B - color.Blue) * amount),
            color.Alpha);
    }

    public bool ShowLineWeights { get; set; }

    /// <summary>Device pixels per millimeter of lineweight (96 px per inch).</summary>
    public double LineWeightPixelsPerMm { get; set; } = 3.7795275590551185;

    /// <summary>
    /// Infinity means no upper cap. LineWeightPixels never returns less than 1 pixel, even when
    /// this is set below 1.
    /// </summary>
    public double LineWeightMaxPixels { get; set; } = double.PositiveInfinity;

    /// <summary>Width in device pixels of a stroke that a plotted pen of <paramref name="millimeters" /> would draw.</summary>
    public float LineWeightPixels(double millimeters) => (float)Math.Clamp(
            millimeters * LineWeightPixelsPerMm, 1.0, Math.Max(1.0, LineWeightMaxPixels));

    /// <summary>Minimum dash period in pixels.</summary>
    public double MinDashPeriodPixels { get; set; } = 3;

    /// <summary>Upper bound on the number of objects that show grips.</summary>
    public int GripObjectLimit { get; set; } = 100;

    /// <summary>Edge of a grip marker in pixels.</summary>
    public float GripSize { get; set; } = 5f;

    /// <summary>Grip fill ("from") color. Default is #007fff.</summary>
    public SKColor GripColor { get; set; } = new(0, 127, 255);

    /// <summary>Grip hover ("warm") color. Default is #ff7f7f.</summary>
    public SKColor GripHoverColor { get; set; } = new(255, 127, 127);

    /// <summary>Grip selected ("to") color. Default is #cc0000.</summary>
    public SKColor GripHotColor { get; set; } = new(204, 0, 0);

    /// <summary>Contour around each grip.</summary>
    public SKColor GripContourColor { get; set; } = new(80, 80, 80);

    public bool ShowGrips { get; set; } = true;

    public SKColor SelectionGlowColor { get; set; } = new(66, 129, 255, 150);

    public bool NeutralHoverGlow { get; set; } = true;

    public bool NeutralAreaPreview { get; set; } = true;

    public bool SmoothImages { get; set; } = true;

    /// <summary>Dark ink on a light surface, light on a dark one.</summary>
    public SKColor NeutralGlowColor => IsDarkBackground ? SKColors.White : new(40, 40, 40);

    public static readonly RgbColor DefaultModelBackground = new(33, 40, 48);
}
