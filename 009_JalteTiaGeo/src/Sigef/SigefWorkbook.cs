namespace JalteTia.Geo.Sigef;

public sealed record SigefWorkbook
{
}
