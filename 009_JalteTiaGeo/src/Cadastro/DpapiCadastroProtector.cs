namespace JalteTia.Geo.Cadastro;

public sealed class DpapiCadastroProtector
{
}
