namespace JalteTia.Geo.Sigef;

public static class SigefPrivacy
{
}
