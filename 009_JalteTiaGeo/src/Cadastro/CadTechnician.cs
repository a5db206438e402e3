namespace JalteTia.Geo.Cadastro;

public sealed record CadTechnician
{
}
