using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>Jeden výstřižek texteru: která buňka atlasu (Image) se kam (Dest) mapuje. Image už je hotová.</summary>
public readonly record struct RasterTileDraw(SKImage Image, SKRect Dest, SKRect Src);
