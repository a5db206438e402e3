namespace JalteTia.Geo.Projections;

public static class CoordinateSystems
{
}
