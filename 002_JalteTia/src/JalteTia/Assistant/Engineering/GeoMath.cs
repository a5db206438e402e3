using System;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Axis-aligned extent as separate min/max pairs per axis; nothing here enforces Min &lt;= Max.
/// </summary>
public readonly record struct GeoWorld(double MinX, double MaxX, double MinY, double MaxY, double MinZ, double MaxZ);

/// <summary>
/// Everything needed to fetch a Google Static Maps image.
/// </summary>
public sealed record GeoStaticMap(
    double Lat,
    double Lon,
    int Zoom,
    int Width,
    int Height,
    int Scale,
    string MapType,
    double Fraction,
    bool Labels = true)
{
    /// <summary>Output <c>&amp;scale=2</c> yields 2x pixels.</summary>
    public int PixelWidth => Width * Scale;
    /// <summary>
    /// Scale multiplies both sides, so Width 640 at Scale 2 gives 1280 pixels.
    /// </summary>
    public int PixelHeight => Height * Scale;

    /// <summary>World size in pixels = 256-pixel tile * 2^zoom * scale.</summary>
    public double World => 256d * Math.Pow(2d, Zoom) * Scale;
}
