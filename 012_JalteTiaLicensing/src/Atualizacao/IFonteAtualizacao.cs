/*
 * Contract for an update source that reports its channel and current version, checks for a newer
 * version, downloads it with progress reporting, runs the result and clears downloads.
 */
namespace JalteTia.Licensing.Atualizacao;

public interface IFonteAtualizacao
{
    string Canal { get; }
    string VersaoAtual { get; }
    Task<VerificacaoAtualizacao> VerificarAsync(CancellationToken ct);
    Task<SetupConferido> BaixarAsync(
        VersaoDisponivel v,
        IProgress<double> progresso,
        CancellationToken ct
    );
    void Executar(SetupConferido setup, ExecucaoSetup como);
    void LimparBaixados();
}
