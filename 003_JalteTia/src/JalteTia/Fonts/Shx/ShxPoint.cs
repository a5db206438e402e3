namespace JalteTia.Fonts.Shx;

/// <summary>A point in glyph space.</summary>
public readonly record struct ShxPoint(double X, double Y);
