using System;
using System.Globalization;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// One edge of the parent parcel.
/// </summary>
/// <param name="First">Index of the edge-start corner.</param>
/// <param name="Last">Index of the edge-end corner.</param>
/// <param name="Label">Edge label.</param>
/// <param name="AzimuthDeg">The edge azimuth in decimal degrees.</param>
/// <param name="LengthM">Edge length in metres.</param>
/// <param name="Joint">Whether the edge is joined.</param>
/// <param name="A">Start point of the edge.</param>
/// <param name="B">End point of the edge.</param>
public sealed record BaseSide(
    int First,
    int Last,
    string Label,
    double AzimuthDeg,
    double LengthM,
    bool Joint,
    Vector3d A,
    Vector3d B)
{
    /// <summary>
    /// <see cref="Label"/> + <c>°</c> + the azimuth floored to whole degrees +
    /// <c>΄</c> + the minutes floored + <c>m</c> + the length in metres.
    /// </summary>
    public string Text
    {
        get
        {
            // Floor rather than a cast keeps the remaining fraction non-negative, so -10.5 gives
            // -11 degrees and 30 minutes.
            var whole = (int)Math.Floor(AzimuthDeg);
            // For 123.7525 this gives 0.7525 × 60 = 45.15, so the minutes are 45.
            var minutes = (int)Math.Floor((AzimuthDeg - whole) * 60.0);
            // The el-GR culture writes a comma as the decimal separator, so a length of 12.5
            // becomes "12,50". Minutes are padded to two digits.
            return $"{Label}°{whole}΄{minutes:00}"
                + $"m{LengthM.ToString("0.00", CultureInfo.GetCultureInfo("el-GR"))}m";
        }
    }
}
