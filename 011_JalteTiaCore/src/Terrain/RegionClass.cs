namespace JalteTia.Core.Terrain
{
    /// <summary>
    /// A region's classification bucket.
    /// </summary>
    public sealed record RegionClass(double Min, double Max, string Name);
}
