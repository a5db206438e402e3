namespace JalteTia.Geo.Areas;

public static class AreaLayers
{
}
