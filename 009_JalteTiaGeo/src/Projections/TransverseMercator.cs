namespace JalteTia.Geo.Projections;

public sealed class TransverseMercator
{
}
