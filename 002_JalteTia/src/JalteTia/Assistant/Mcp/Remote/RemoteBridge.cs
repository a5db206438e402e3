using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text.Json;

namespace JalteTia.Assistant.Mcp.Remote;

/// <summary>Estado da ponte - o que o cabecalho da guia mostra.</summary>
public enum RemoteBridgeState
{
    /// <summary>Desligada - nenhum ciclo rodando.</summary>
    Off,
    /// <summary>Conectando - primeira tentativa ou nova tentativa pendente.</summary>
    Connecting,
    /// <summary>Conectada - a ponte atende o Gallebex.</summary>
    Connected,
    /// <summary>Recusada ou parada - aguarda nova tentativa ou desligo manual.</summary>
    Refused,
}

/// <summary>Estado e texto da ponte num momento. Texto vem pronto do produto - nunca traz codigo nem status cru.</summary>
public sealed record RemoteBridgeStatus(RemoteBridgeState State, string Text);

/// <summary>Recusa de conexao do front end - o codigo HTTP da recusa, sem o detalhe da conta.</summary>
public sealed class RemoteRefusedException(int status, string reason) : Exception(reason)
{
    /// <summary>Codigo HTTP (401 login expirou; 403 licenca que recusa).</summary>
    public int Status { get; } = status;
}

/// <summary>Ajustes da ponte (endereco do servico, identidade desta instancia do app, protecao de tamanho, esperas). Os parametros deixam treinar os tempos sem depender do relogio.</summary>
public sealed class RemoteBridgeOptions
{
    /// <summary>Front end que conduz o Gallebex.</summary>
    public Uri Endpoint { get; init; } = new("wss://mcp.nimbus.example/ponte");

    /// <summary>Identidade da maquina (cabecalho de computador).</summary>
    public required string ComputerId { get; init; }

    /// <summary>Rotulo amigavel da maquina (nao sensivel).</summary>
    public required string ComputerName { get; init; }

    /// <summary>Numero desta instancia do app nesta maquina - outra instancia ganha outra sessao do Gallebex.</summary>
    public int Instance { get; init; } = Environment.ProcessId;

    /// <summary>Tamanho maximo de uma mensagem.</summary>
    public int MaxMessageBytes { get; init; } = 4 * 1024 * 1024;

    /// <summary>Espera antes da tentativa N de conexao - <c>RemoteBridge.DefaultBackoff</c> (1s, 2s, 4s... teto de 60s).</summary>
    public Func<int, TimeSpan> Backoff { get; init; } = RemoteBridge.DefaultBackoff;

    /// <summary>Piso extra antes de abrir nova conexao depois de uma queda.</summary>
    public Func<TimeSpan> ReconnectJitter { get; init; } = RemoteBridge.DefaultReconnectJitter;
}

/// <summary>A ponte: abre conexao de saida para o front end e atende os chamados do Gallebex no navegador neste app.</summary>
public sealed partial class RemoteBridge : IAsyncDisposable
{
    /// <summary>Front end que conduz o Gallebex em producao. Sobrepoe com <c>RemoteBridgeOptions.Endpoint</c>.</summary>
    public const string DefaultEndpoint = "wss://mcp.nimbus.example/ponte";

    /// <summary>Endereco oficial do MCP.</summary>
    public const string McpAddress = "https://mcp.nimbus.example/mcp";

    /// <summary>Cabecalho de identidade da maquina que a ponte informa ao abrir o WebSocket.</summary>
    public const string HeaderComputer = "X-Umbrella-Computador";

    /// <summary>Rotulo amigavel da maquina - mesmo handshake.</summary>
    public const string HeaderName = "X-Umbrella-Nome";

    /// <summary>Numero da instancia do app na maquina - o front end isola uma sessao do Gallebex por (maquina, instancia).</summary>
    public const string HeaderInstance = "X-Umbrella-Instancia";

    /// <summary>Teto do chamado em segundos.</summary>
    public const string HeaderTimeout = "X-Umbrella-Tempo-Limite";

    /// <summary>Fechamento: sessao invalida (token rejeitado).</summary>
    public const int CloseSession = 4001;

    /// <summary>Fechamento: licenca recusou.</summary>
    public const int CloseLicense = 4003;

    /// <summary>Fechamento: outra instancia deste computador tomou o lugar.</summary>
    public const int CloseReplaced = 4008;

    /// <summary>Textos prontos que a ponte publica no status - a UI mostra como esta (sem mensagem tecnica do servico).</summary>
    public static class Texts
    {
        /// <summary>Ponte desligada.</summary>
        public const string Off = "Desligado.";
        /// <summary>Tentativa de conexao em andamento.</summary>
        public const string Connecting = "Conectando ao Gallebex no navegador…";
        /// <summary>Conectada - a ponte responde os chamados.</summary>
        public const string Connected = "Conectado. O Gallebex no navegador alcança este Nimbus CAD.";
        /// <summary>Falta o login valido.</summary>
        public const string NoAccount = "Entre na conta Nimbus (botão no alto da janela) para usar o Gallebex no navegador.";
        /// <summary>O servico nao respondeu.</summary>
        public const string NoService = "O serviço do Gallebex no navegador não respondeu.";
        /// <summary>Sem conexao com o site.</summary>
        public const string NoSite = "Sem conexão com o site da Nimbus.";
        /// <summary>A conexao fechou.</summary>
        public const string Dropped = "A conexão caiu.";
        /// <summary>A licenca nao permite o Gallebex no navegador (codigo 4003).</summary>
        public const string License = "A licença não permite o Gallebex no navegador.";
        /// <summary>Falha inesperada que parou o laco.</summary>
        public const string Failed = "A ponte parou por um erro inesperado. Desligue e ligue de novo.";
    }

    private readonly AssistantEngine _engine;
    private readonly RemoteBridgeOptions _options;
    private readonly Func<bool, CancellationToken, Task<string>> _accessToken;
    private readonly IRemoteSocketConnector _connector;
    private readonly RemoteCallGate _gate = new();
    private readonly object _lifeGate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private WebSocket? _socket;
    private RemoteBridgeStatus _status;

    public RemoteBridge(AssistantEngine engine, RemoteBridgeOptions options, Func<bool, CancellationToken, Task<string>> accessToken, IRemoteSocketConnector? connector = null)
    {
        _engine = engine;
        _options = options;
        _accessToken = accessToken;
        // Without a connector, a real ClientWebSocket is used.
        _connector = connector ?? new ClientWebSocketConnector();
        Status = new RemoteBridgeStatus(RemoteBridgeState.Off, Texts.Off);
    }

    /// <summary>Controle dos chamados que chegam do Gallebex no navegador.</summary>
    public RemoteCallGate Calls => _gate;

    /// <summary>Ultimo estado publicado (mesmo conteudo que dispara <see cref="StatusChanged"/>).</summary>
    public RemoteBridgeStatus Status { get => _status; private set => _status = value; }

    /// <summary>True enquanto o laco de vida roda (desde o <c>Start</c> ate o fim do <c>StopAsync</c>).</summary>
    public bool IsRunning
    {
        get
        {
            // The loop counts as running until its task completes, so a loop that ended by failure
            // reports false and Start can launch it again.
            lock (_lifeGate) return _loop is { IsCompleted: false };
        }
    }

    /// <summary>Publicado a cada troca de estado. <c>Texts</c> da o texto.</summary>
    public event Action<RemoteBridgeStatus>? StatusChanged;

    /// <summary>Publicado quando uma falha inesperada para o laco.</summary>
    public event Action<Exception>? Failed;

    /// <summary>Liga a ponte (idempotente). Um novo Start depois de StopAsync sobe tudo do zero.</summary>
    public void Start()
    {
        lock (_lifeGate)
        {
            // Start is idempotent: while a loop is running, a second call does nothing.
            if (_loop is { IsCompleted: false }) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The loop runs on the thread pool so that Start never blocks the caller.
            _loop = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>Desliga a ponte e espera o ciclo encerrar (ate 5s); ao fim o estado volta para <c>Off</c>.</summary>
    public async Task StopAsync()
    {
        Task? loop;
        CancellationTokenSource? cts;
        WebSocket? socket;
        lock (_lifeGate)
        {
            loop = _loop;
            cts = _cts;
            socket = _socket;
            // The fields are cleared inside the lock, so a concurrent StopAsync sees a null cts
            // and returns, and a Start issued during this stop builds a fresh loop instead of
            // reusing this one.
            _loop = null;
            _cts = null;
        }
        // Already stopped (or never started): nothing to cancel, and the status is left as it is.
        if (cts is null) return;                     // ja desligada
        // Stopping the gate before cancelling lets a call still waiting for confirmation settle
        // first, so cancellation does not abort the socket under it.
        _gate.StopAll(); // gate antes do cts - chamado pendurado decide antes de abortar o WebSocket
        await cts.CancelAsync().ConfigureAwait(false);
        // A polite close is sent only on an open socket and is given 2s at most; a network drop or
        // a concurrent close is ignored because Abort follows anyway.
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", close.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { /* queda de rede ou fechamento concorrente */ }
        }
        // Abort runs even after a successful CloseOutputAsync so that any receive still pending
        // inside the loop is released at once.
        socket?.Abort();
        if (loop is not null)
        {
            // The wait is capped at 5s so the UI never hangs on a loop stuck in network I/O; on
            // timeout the loop finishes later on its own, and the state is still set to Off below.
            try { await loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { /* o laco encerra sozinho assim que a rede destrava - a UI nao espera pra sempre */ }
        }
        // The source is disposed only after the loop has ended or timed out, so the loop never
        // reads a token from a disposed source during normal shutdown.
        cts.Dispose();
        // Off is published last, after all teardown, so the UI never shows Off while the socket is
        // still open.
        this.SetStatus(RemoteBridgeState.Off, Texts.Off);
    }

    /// <summary>Desliga a ponte (o mesmo que <see cref="StopAsync"/>).</summary>
    public async ValueTask DisposeAsync() => await this.StopAsync().ConfigureAwait(false);

    /// <summary>Espera padrao antes da conexao numero <paramref name="attempt"/>: 1s, 2s, 4s… teto de 60s, com ±15% para as tentativas nao coincidirem.</summary>
    public static TimeSpan DefaultBackoff(int attempt)
    {
        // The exponent is clamped to 0..6, so attempt 0 or negative counts as the first attempt
        // and the base stops at 2^6 = 64s, cut to 60s. Example: attempt 3 gives 4s, attempt 10
        // gives 60s.
        var seconds = Math.Min(60d, Math.Pow(2, Math.Clamp(attempt - 1, 0, 6)));
        // The factor falls in [0.85, 1.15), so a 4s base waits between 3.4s and 4.6s.
        return TimeSpan.FromSeconds(seconds * (0.85 + Random.Shared.NextDouble() * 0.3));
    }

    /// <summary>Espera aleatoria de 0 a 30s antes de religar depois de uma queda.</summary>
    public static TimeSpan DefaultReconnectJitter()
        => TimeSpan.FromSeconds(Random.Shared.NextDouble() * 30);

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            await this.LoopAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* desligada */ }
        catch (Exception ex)
        {
            // The Refused status is set before Failed is raised, so handlers of Failed already see
            // the failed state in Status.
            this.SetStatus(RemoteBridgeState.Refused, Texts.Failed);
            this.Failed?.Invoke(ex);
        }
    }

    private async Task WaitBackoffAsync(string reason, int attempt, CancellationToken token, TimeSpan extraDelay = default)
    {
        // A negative or zero extraDelay adds nothing, so only a positive jitter lengthens the
        // wait.
        var delay = _options.Backoff(attempt) + (extraDelay > TimeSpan.Zero ? extraDelay : TimeSpan.Zero);
        // The displayed seconds never drop below 1, so a short backoff does not show "0s".
        // Example: 0.4s shows "1s" and 3.6s shows "4s".
        this.SetStatus(RemoteBridgeState.Refused, $"{reason} Nova tentativa em {Math.Max(1, delay.TotalSeconds):F0}s…");
        await Task.Delay(delay, token).ConfigureAwait(false);
    }

    private Dictionary<string, string> Headers(string token)
    {
        // The advertised limit covers both the engine's run time and the wait for user
        // confirmation. Example: 30s + 90.2s rounds up to 121.
        var cap = _engine.Limits.CallTimeout + _gate.ConfirmTimeout;
        // A case-insensitive comparer keeps a header from being added twice under different
        // casing.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Authorization"] = "Bearer " + token,
            [HeaderComputer] = _options.ComputerId,
            [HeaderName] = Uri.EscapeDataString(_options.ComputerName),
            [HeaderInstance] = _options.Instance.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [HeaderTimeout] = ((int)Math.Ceiling(cap.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private void SetStatus(RemoteBridgeState state, string text)
    {
        var status = new RemoteBridgeStatus(state, text);
        // Records compare by value, so republishing the same state and text raises no event.
        if (status == this.Status) return;          // troca repetida nao pisca na tela
        this.Status = status;
        this.StatusChanged?.Invoke(status);
    }
}
