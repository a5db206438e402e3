namespace JalteTia.Geo.Ibge;

public sealed record IbgeMunicipality
{
}
