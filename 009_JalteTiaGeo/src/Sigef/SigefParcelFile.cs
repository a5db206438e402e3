namespace JalteTia.Geo.Sigef;

public sealed record SigefParcelFile
{
}
