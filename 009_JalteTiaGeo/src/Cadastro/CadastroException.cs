namespace JalteTia.Geo.Cadastro;

public sealed class CadastroException : Exception
{
}
