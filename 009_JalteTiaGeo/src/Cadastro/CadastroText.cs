namespace JalteTia.Geo.Cadastro;

public static class CadastroText
{
}
