namespace JalteTia.Geo.Licenca;

public static class GeoSeal
{
}
