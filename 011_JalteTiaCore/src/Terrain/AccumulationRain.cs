/*
 * Immutable record pairing before and after values of volume, area, depth, empty and left
 * quantities under a required Id that every initializer must set.
 */
namespace JalteTia.Core.Terrain
{
    public sealed record AccumulationRain
    {
        public required int Id { get; init; }
        public double VolumeBefore { get; init; }
        public double VolumeAfter { get; init; }
        public double AreaBefore { get; init; }
        public double AreaAfter { get; init; }
        public double DepthBefore { get; init; }
        public double DepthAfter { get; init; }
        /// <summary>
        /// Unlike the other pairs, the empty values are nullable, so either side may be absent.
        /// </summary>
        public double? EmptyBefore { get; init; }
        public double? EmptyAfter { get; init; }
        public double LeftBefore { get; init; }
        public double LeftAfter { get; init; }
    }
}
