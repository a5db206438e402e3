namespace JalteTia.Assistant.Mcp.Remote;

/// <summary>
/// Origen de una llamada de herramienta: si llega por el camino remoto y
/// cuánto se espera una confirmación.
/// </summary>
public sealed record CallOrigin(bool Remote, TimeSpan ConfirmTimeout)
{
    /// <summary>
    /// Origen remoto con la holgura dada o, si no hay, con
    /// <see cref="RemoteCallGate.DefaultConfirmTimeout"/>.
    /// </summary>
    public static CallOrigin Browser(TimeSpan? confirmTimeout = null) =>
        new(Remote: true,
            ConfirmTimeout: confirmTimeout ?? RemoteCallGate.DefaultConfirmTimeout);
}

/// <summary>
/// Llamada de herramienta en curso: herramienta, título y comienzo en UTC.
/// </summary>
public sealed record RemoteCall(string Tool, string Title, DateTime StartedUtc);

/// <summary>
/// Lleva las llamadas de herramienta en curso y permite detenerlas todas.
/// </summary>
public sealed class RemoteCallGate
{
    private readonly object _gate = new();
    // En el orden en que se empezaron.
    private readonly List<(RemoteCall Call, CancellationTokenSource Cancel)> _running = new();

    /// <summary>
    /// Se emite al empezar y al terminar cada llamada, desde el hilo que la
    /// mueve; <see cref="Current"/> ya refleja el cambio.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// La llamada en curso empezada más recientemente, o <c>null</c>.
    /// </summary>
    public RemoteCall? Current
    {
        get
        {
            // The lock keeps the read consistent with concurrent Begin and Finish calls. The last
            // entry is the newest because Begin only appends.
            lock (_gate)
                return _running.Count == 0 ? null : _running[^1].Call;
        }
    }

    /// <summary>
    /// Holgura de espera de las confirmaciones; por defecto
    /// <see cref="DefaultConfirmTimeout"/>.
    /// </summary>
    public TimeSpan ConfirmTimeout { get; init; } = DefaultConfirmTimeout;

    public static readonly TimeSpan DefaultConfirmTimeout = TimeSpan.FromSeconds(240);

    /// <summary>
    /// Origen remoto con la holgura de <see cref="ConfirmTimeout"/>.
    /// </summary>
    public CallOrigin Origin => CallOrigin.Browser(ConfirmTimeout);

    /// <summary>
    /// Cancela todo lo que no se haya terminado; cada llamada cancelada así
    /// queda con <see cref="Running.StoppedByUser"/>.
    /// </summary>
    public void StopAll()
    {
        lock (_gate)
        {
            // Cancelling under the lock keeps Finish from disposing a source while it is being
            // cancelled. Callbacks registered on the tokens run on this thread while the lock is
            // held.
            foreach ((RemoteCall _, CancellationTokenSource cancel) in _running.ToArray())
                cancel.Cancel();
        }
    }

    /// <summary>
    /// Anota una llamada en curso; se quita al desechar el
    /// <see cref="Running"/> que se devuelve.
    /// </summary>
    public Running Begin(
        string tool,
        string title,
        CancellationToken cancellationToken)
    {
        // The source is linked to the external token, so either the caller or StopAll can cancel
        // the call. StoppedByUser tells the two apart.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        RemoteCall call = new(tool, title, DateTime.UtcNow);
        lock (_gate)
            _running.Add((call, cancel));
        // Changed is raised outside the lock so handlers can read Current without deadlocking.
        // Current already includes the new call at that point.
        Changed?.Invoke();
        return new Running(this, call, cancel, cancellationToken);
    }

    private void Finish(RemoteCall call, CancellationTokenSource cancel)
    {
        lock (_gate)
            _running.RemoveAll(item => ReferenceEquals(item.Call, call));
        // The source is disposed only after leaving the list, so StopAll never cancels a disposed
        // source.
        cancel.Dispose();
        Changed?.Invoke();
    }

    /// <summary>
    /// Una llamada en curso: su <see cref="Token"/> de cancelación y si la
    /// detuvo el usuario (<see cref="StoppedByUser"/>).
    /// </summary>
    public sealed class Running : IDisposable
    {
        private readonly RemoteCallGate _owner;
        private readonly RemoteCall _call;
        private readonly CancellationTokenSource _linkedCancel;
        private readonly CancellationToken _externalCancel;
        private int _disposed;

        internal Running(
            RemoteCallGate owner,
            RemoteCall call,
            CancellationTokenSource linkedCancel,
            CancellationToken externalCancel)
        {
            _owner = owner;
            _call = call;
            _linkedCancel = linkedCancel;
            _externalCancel = externalCancel;
            Token = linkedCancel.Token;
        }

        public CancellationToken Token { get; }

        /// <summary>
        /// Verdadero si la llamada se canceló por <see cref="StopAll"/> y no
        /// por el token externo.
        /// </summary>
        public bool StoppedByUser =>
            Token.IsCancellationRequested && !_externalCancel.IsCancellationRequested;

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls run Finish exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.Finish(_call, _linkedCancel);
        }
    }
}
