using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.Licensing.Atualizacao;

/// <summary>
/// Cérebro da autoatualização: uma máquina de estados pequena e bem específica.
/// A tela só observa e mostra — toda a decisão mora aqui, onde dá pra testar
/// sem janela e sem rede.
///
/// Fases: Nada → Verificando → Disponivel → Baixando → Pronta.
/// "Depois" esconde o aviso até a próxima verificação manual.
///
/// <see cref="RunAsync"/> é a verificação periódica de fundo.
/// </summary>
public sealed class ServicoAtualizacao : IDisposable
{
    /// <summary>Intervalo entre verificações periódicas.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(6);

    /// <summary>Sem verificação recente que tenha falado com o servidor, a automática volta a checar mais cedo que <see cref="Intervalo"/>.</summary>
    public static readonly TimeSpan NovaTentativa = TimeSpan.FromMinutes(30);

    /// <summary>Espera antes da primeira verificação de fundo.</summary>
    public static readonly TimeSpan EsperaInicial = TimeSpan.FromSeconds(20);

    private readonly IFonteAtualizacao _fonte;
    private readonly Func<ModoAtualizacao> _modo;
    private readonly Func<DateTimeOffset> _relogio;
    private readonly Action<string>? _registrar;
    private readonly string _arquivoEstado;
    private readonly EstadoAtualizacao _estado;

    private CancellationTokenSource? _cts;
    private bool _avisoAdiado;
    private Action? _mudou;

    private FaseAtualizacao _fase;
    private VersaoDisponivel? _disponivel;
    private SetupConferido? _pronto;
    private double _progresso;
    private string _erro = "";
    private string _situacao = "";
    private (string De, string Notas)? _atualizado;

    public ServicoAtualizacao(IFonteAtualizacao fonte, string arquivoEstado, Func<ModoAtualizacao> modo,
                              Func<DateTimeOffset>? relogio = null, Action<string>? registrar = null)
    {
        _fonte = fonte ?? throw new ArgumentNullException(nameof(fonte));
        _modo = modo ?? throw new ArgumentNullException(nameof(modo));
        _relogio = relogio ?? (() => DateTimeOffset.UtcNow);
        _registrar = registrar;
        _arquivoEstado = arquivoEstado;

        _estado = EstadoAtualizacao.Ler(arquivoEstado);

        // Se estava instalando um setup e esta versão é a dele, a execução veio da
        // atualização. A lembrança é apagada de qualquer forma.
        var instalando = _estado.Instalando;
        if (instalando is not null)
        {
            var de = VersaoApp.Ler(instalando);
            var atual = VersaoApp.Ler(fonte.VersaoAtual);
            // Both strings are parsed and compared as versions. If either one fails to parse, no
            // "just updated" notice appears, but the memory is still cleared below.
            if (de is not null && atual is not null && de.CompareTo(atual) == 0)
                _atualizado = (instalando, _estado.NotasInstalando ?? "");
        }
        // Cleared and saved right away, so the "just updated" notice appears on one start only.
        if (_estado.Instalando is not null)
        {
            _estado.Instalando = null;
            _estado.NotasInstalando = null;
            _estado.Gravar(arquivoEstado);
            // O setup já instalado não é mais necessário.
            fonte.LimparBaixados();
        }
    }

    /// <summary>Disparado (na thread da chamada) toda vez que qualquer coisa da tela muda.</summary>
    public event Action? Changed
    {
        add => _mudou += value;
        remove => _mudou -= value;
    }

    public ModoAtualizacao Modo => _modo();
    public string VersaoAtual => _fonte.VersaoAtual;
    public string Canal => _fonte.Canal;

    public FaseAtualizacao Fase { get => _fase; private set => _fase = value; }
    public VersaoDisponivel? Disponivel { get => _disponivel; private set => _disponivel = value; }
    public SetupConferido? Pronto { get => _pronto; private set => _pronto = value; }

    /// <summary>Fração do setup já recebido, 0..1. Vale durante <see cref="FaseAtualizacao.Baixando"/>.</summary>
    public double Progresso { get => _progresso; private set => _progresso = value; }

    /// <summary>Por que a última tentativa falhou (vazio quando não houve).</summary>
    public string Erro { get => _erro; private set => _erro = value; }

    /// <summary>Uma frase curta do que acabou de acontecer.</summary>
    public string Situacao { get => _situacao; private set => _situacao = value; }

    /// <summary>Quando a última verificação conseguiu falar com o servidor, null se nunca.</summary>
    public DateTimeOffset? UltimaVerificacao => _estado.UltimaVerificacao;

    /// <summary>
    /// A execução atual veio da instalação de um setup desta versão (versão instalada e notas).
    /// Lido uma vez ao abrir — dura a execução inteira.
    /// </summary>
    public (string De, string Notas)? Atualizado { get => _atualizado; private set => _atualizado = value; }

    /// <summary>A versão disponível é obrigatória: o aviso não pode ser adiado.</summary>
    public bool Obrigatoria => _disponivel is { Obrigatoria: true };

    /// <summary>O aviso de que há versão nova deve aparecer.</summary>
    public bool AvisoVisivel =>
        _disponivel is not null && (Obrigatoria || !_avisoAdiado) &&
        _fase is FaseAtualizacao.Disponivel or FaseAtualizacao.Baixando
            or FaseAtualizacao.Pronta;

    /// <summary>Fechar o programa instala na hora (modo automático, com algo baixado e conferido).</summary>
    public bool InstalaAoFechar => _pronto is not null && Modo == ModoAtualizacao.Automatica;

    /// <summary>Uma verificação (manual ou automática). Não roda se já há verificação ou download em andamento.</summary>
    public async Task VerificarAsync(bool manual, CancellationToken ct = default)
    {
        // Only one operation runs at a time. A second call while checking or downloading returns
        // without doing anything.
        if (_fase is FaseAtualizacao.Verificando or FaseAtualizacao.Baixando)
            return;
        if (manual)
            _avisoAdiado = false; // quem pediu quer enxergar, mesmo depois de "Depois"

        // The earlier phase is restored after a check without news, so a pending Pronta or
        // Disponivel offer survives a failed check.
        var faseAnterior = _fase;
        _fase = FaseAtualizacao.Verificando;
        Mudou();

        VerificacaoAtualizacao resultado;
        try
        {
            resultado = await _fonte.VerificarAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation counts as no connection. The exception type name
            // is the reason that gets logged. Cancellation still reaches the caller.
            resultado = new VerificacaoAtualizacao(SituacaoAtualizacao.SemConexao, null, ex.GetType().Name);
        }

        _registrar?.Invoke($"atualizacao: {resultado.Situacao}{(resultado.Disponivel is { } disp ? " disponivel=" + disp.Versao : "")}{(resultado.Motivo is { } motivo ? " motivo=" + motivo : "")}");

        // The time is recorded only when the server actually answered. SemConexao and other
        // failures leave UltimaVerificacao as it was, so ProximaEspera keeps retrying sooner.
        if (resultado.Situacao is SituacaoAtualizacao.EmDia or SituacaoAtualizacao.Disponivel or SituacaoAtualizacao.Recusada)
        {
            _estado.UltimaVerificacao = _relogio();
            _estado.Gravar(_arquivoEstado);
        }

        Situacao = resultado.Situacao switch
        {
            SituacaoAtualizacao.Disponivel => $"Versão {resultado.Disponivel!.Versao} disponível",
            SituacaoAtualizacao.EmDia => "Programas está na versão mais recente",
            SituacaoAtualizacao.SemConexao => "Não foi possível conferir agora",
            SituacaoAtualizacao.Recusada => "O servidor não aceitou a verificação",
            _ => "Falha ao conferir o canal de atualização",
        };

        if (resultado.Situacao != SituacaoAtualizacao.Disponivel)
        {
            _fase = faseAnterior == FaseAtualizacao.Verificando ? FaseAtualizacao.Nada : faseAnterior;
            // Em dia e nada baixado: o aviso antigo some.
            if (resultado.Situacao == SituacaoAtualizacao.EmDia && _pronto is null)
            {
                _disponivel = null;
                _fase = FaseAtualizacao.Nada;
            }
            Mudou();
            return;
        }

        var nova = resultado.Disponivel!;

        // a mesma versão já está baixada e conferida
        if (_pronto is { } sobra && sobra.Versao == nova.Versao)
        {
            _disponivel = nova;
            _fase = FaseAtualizacao.Pronta;
            Mudou();
            return;
        }

        // A newer version replaced the one downloaded, so the old setup is released before the new
        // offer is shown.
        _pronto?.Dispose();
        _pronto = null;
        _disponivel = nova;
        _fase = FaseAtualizacao.Disponivel;
        _erro = "";
        Mudou();

        // In automatic mode the download starts right away, inside the same check.
        if (Modo == ModoAtualizacao.Automatica)
            await BaixarAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Baixa e confere a versão disponível. Retorna verdadeiro quando estiver Pronta.
    /// Recusa ou cancelamento volta a Disponivel — o aviso continua.
    /// </summary>
    public async Task<bool> BaixarAsync(CancellationToken ct = default)
    {
        // If a setup is already checked there is nothing to do, and the caller sees success.
        if (_pronto is not null)
            return true;
        var v = _disponivel;
        if (v is null || _fase == FaseAtualizacao.Baixando)
            return false;

        // Linked to the caller's token so that Dispose can also cancel the download through _cts.
        using var guerra = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts = guerra;
        _fase = FaseAtualizacao.Baixando;
        _progresso = 0;
        _erro = "";
        Mudou();

        try
        {
            var ultimo = -1;
            // This reports on the calling thread straight away. Progress<T> would post to the
            // captured context instead. Changed fires only when the whole percent changes: 0.123
            // and 0.129 both give 12, so the second stays silent.
            var progresso = new ProgressoImediato(p =>
            {
                _progresso = p;
                var porcento = (int)(p * 100);
                if (porcento != ultimo) { ultimo = porcento; Mudou(); }
            });
            // Only a completed, checked download reaches Pronta. Refusal and cancellation both
            // fall back to Disponivel and keep the offer.
            _pronto = await _fonte.BaixarAsync(v, progresso, guerra.Token).ConfigureAwait(false);
            _fase = FaseAtualizacao.Pronta;
            return true;
        }
        catch (OperationCanceledException)
        {
            _fase = FaseAtualizacao.Disponivel;
            return false;
        }
        catch (Exception ex)
        {
            // A refusal (AtualizacaoRecusadaException) or a failed download.
            _erro = ex.Message;
            _fase = FaseAtualizacao.Disponivel;
            return false;
        }
        finally
        {
            // _cts is cleared before the linked source is disposed at the end of the block, so
            // Dispose never cancels a disposed source.
            _cts = null;
            Mudou();
        }
    }

    /// <summary>"Depois": esconde o aviso (uma verificação manual o traz de volta).</summary>
    public void Depois()
    {
        _avisoAdiado = true;
        Mudou();
    }

    /// <summary>
    /// Entrega o setup ao instalador e lembra, no estado gravado, que ele está
    /// rodando: a próxima abertura reconhece a versão instalada.
    /// </summary>
    public bool Instalar(string pastaPrograma, bool porUsuario, bool reabrir)
    {
        var setup = _pronto;
        if (setup is null)
            return false;
        // This is written to disk before the installer runs, because the installer may close this
        // process and the next start needs this record.
        _estado.Instalando = setup.Versao;
        _estado.NotasInstalando = _disponivel?.Notas;
        _estado.Gravar(_arquivoEstado);
        // Ownership passes to the installer here. Clearing the field keeps Dispose from releasing
        // the setup while it is being installed.
        _pronto = null; // entregue ao instalador: não é descartado daqui
        _fonte.Executar(setup, new ExecucaoSetup(pastaPrograma, porUsuario, reabrir));
        return true;
    }

    /// <summary>Verificação de fundo: primeira espera curta, depois ProximaEspera entre elas.</summary>
    public async Task RunAsync(CancellationToken ct, Func<TimeSpan, CancellationToken, Task>? esperar = null)
    {
        // The wait can be replaced so the loop can be tested without real time. Cancelling the
        // token during a wait ends the loop through the wait's cancellation.
        esperar ??= Task.Delay;
        await esperar(EsperaInicial, ct).ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            await VerificarAsync(manual: false, ct).ConfigureAwait(false);
            await esperar(ProximaEspera(), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Espera até a próxima verificação: <see cref="Intervalo"/> se a última que falou com o servidor foi há pouco; senão <see cref="NovaTentativa"/>.</summary>
    public TimeSpan ProximaEspera()
    {
        // Called right after a check. A check that just reached the server is less than 30 minutes
        // old, so the next wait is 6 hours. After a failed check the stored time is older, or
        // missing, so it retries in 30 minutes.
        if (_estado.UltimaVerificacao is { } ultima && _relogio() - ultima < NovaTentativa)
            return Intervalo;
        return NovaTentativa;
    }

    /// <summary>Quando a última conferência rodou, no fuso da máquina. Pt-BR.</summary>
    public string UltimaVerificacaoTexto()
    {
        if (_estado.UltimaVerificacao is not { } dt)
            return "nunca";
        var local = dt.ToLocalTime();
        // The month name comes from the pt-BR culture, whatever the machine's own culture is.
        return local.ToString("d 'de' MMMM 'de' yyyy 'às' HH:mm",
            CultureInfo.GetCultureInfo("pt-BR"));
    }

    public void Dispose()
    {
        // Cancels a download in progress and releases a setup that was not handed to the
        // installer.
        _cts?.Cancel();
        _pronto?.Dispose();
        _pronto = null;
    }

    private sealed class ProgressoImediato : IProgress<double>
    {
        private Action<double> _relatar;

        public ProgressoImediato(Action<double> relatar)
        {
            _relatar = relatar;
        }

        public void Report(double value)
        {
            _relatar(value);
        }
    }

    private void Mudou() => _mudou?.Invoke();
}
