/*
 * Enumerations for updates: the phase an update is in, whether it runs automatically or manually,
 * and a check's outcome.
 */
using System.Text.Json.Nodes;

namespace JalteTia.Licensing.Atualizacao;

public enum FaseAtualizacao
{
    Nada,
    Verificando,
    Disponivel,
    Baixando,
    Pronta,
}

public enum ModoAtualizacao
{
    Automatica,
    Manual,
    // Nome que o app usa.
    Automatico = Automatica,
}

public enum SituacaoAtualizacao
{
    NaoConfigurada,
    EmDia,
    Disponivel,
    SemConexao,
    Recusada,
}
