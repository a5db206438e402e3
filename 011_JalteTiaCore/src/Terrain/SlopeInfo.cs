using System;

namespace JalteTia.Core.Terrain
{
    /// <summary>Slope + downhill direction.</summary>
    public readonly record struct SlopeInfo(double Slope, double DownhillDirection)
    {
        /// <summary>Slope as a ratio (rise/run), e.g. 0.05 = 5%</summary>
        public double Slope { get; init; } = Slope;

        /// <summary>Downhill direction in degrees (azimuth from north)</summary>
        public double DownhillDirection { get; init; } = DownhillDirection;

        /// <summary>Slope as a percentage</summary>
        public double Percent => Slope * 100.0;

        /// <summary>Slope angle in degrees</summary>
        public double Degrees => Math.Atan(Slope) * 180.0 / Math.PI;
    }
}
