namespace JalteTia.Licensing.Atualizacao;

// ---------------------------------------------------------------------
// Atualização (auto-update fora da Autodesk Exchange).
// ---------------------------------------------------------------------
/// <summary>Uma versão publicada no manifesto remoto de atualização.</summary>
public sealed record VersaoDisponivel(
    string Versao,
    string Canal,
    Uri Setup,
    string Sha256,
    long Tamanho,
    string Notas,
    string VersaoMinima = "",
    bool Obrigatoria = false,
    string PublicadoEm = "");
