namespace JalteTia.Geo.Areas;

public sealed record AreaLayerResult
{
}
