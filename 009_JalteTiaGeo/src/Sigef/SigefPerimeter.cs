namespace JalteTia.Geo.Sigef;

public sealed record SigefPerimeter
{
}
