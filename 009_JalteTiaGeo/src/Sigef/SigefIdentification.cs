namespace JalteTia.Geo.Sigef;

public sealed record SigefIdentification
{
}
