using System.Threading;

namespace JalteTia.Licensing;

/// <summary>
/// Faz a licença reavaliar-se sozinha com o tempo. Em loop, até o cancelamento, espera
/// <see cref="NextWait"/> e então roda <see cref="TickAsync"/>. Relógio e espera são injetáveis
/// para o teste.
/// </summary>
public sealed class LicenseMonitor
{
    /// <summary>Quanto tempo de uso é permitido desde a última validação completa feita por este
    /// monitor antes de refazê-la. 6 horas.</summary>
    public static readonly TimeSpan LicenseInterval = TimeSpan.FromHours(6);

    /// <summary>Espera usada quando não há licença confirmada ou quando a última validação terminou
    /// OFFLINE. Se a validação OFFLINE tiver <c>ValidUntil</c> mais próximo, espera só até ele.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly ILicenseSession session;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private DateTimeOffset sessionOpenedAt;
    private Action<ValidationResult>? changed;

    public LicenseMonitor(ILicenseSession session, Func<DateTimeOffset>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.clock = clock ?? (static () => DateTimeOffset.UtcNow);
        this.delay = delay ?? Task.Delay;
        // The interval is counted from construction until the first full validation, so the first
        // License window starts when the monitor is created.
        sessionOpenedAt = this.clock();
    }

    /// <summary>Notificado com o resultado de cada validação completa feita por este monitor.</summary>
    public event Action<ValidationResult>? Changed
    {
        // Plain delegate combine and remove, so a handler added twice is called twice per result.
        add => changed += value;
        remove => changed -= value;
    }

    /// <summary>
    /// Roda até <paramref name="ct"/>: dorme <see cref="NextWait"/> e então faz uma passada de
    /// <see cref="TickAsync"/>.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the wait surfaces as the exception thrown by delay; the loop
            // condition only stops it between passes.
            await delay(NextWait(), ct).ConfigureAwait(false);
            await TickAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Espera até o próximo ponto em que a licença precisa olhar de novo. Sem licença
    /// confirmada (ou com a última validação OFFLINE): <see cref="RetryInterval"/>, encurtado até o
    /// <c>ValidUntil</c> do resultado OFFLINE. Caso contrário: o fim de <see cref="LicenseInterval"/>
    /// desde a última validação, ou antes, se o acesso restante menos
    /// <see cref="LicenseValidator.RefreshMargin"/> acabar primeiro. Sempre entre
    /// <see cref="TickWindow"/> e <see cref="LicenseInterval"/>.</summary>
    public TimeSpan NextWait()
    {
        var now = clock();
        ValidationResult? last = session.Last;
        // Any state without a confirmed online license, including a null Last, falls back to the
        // short retry schedule.
        if (last is null || last.Kind != ValidationKind.Liberado || last.Offline)
        {
            var retry = RetryInterval;
            last = session.Last;
            // An offline result that expires sooner than the retry interval shortens the wait, so
            // revalidation happens right at ValidUntil rather than after it.
            if (last is not null && last.Offline && last.ValidUntil is { } validUntil && validUntil - now < retry)
            {
                retry = validUntil - now;
            }

            // If ValidUntil has already passed, retry is negative and Clamp raises it to the
            // ten-second TickWindow.
            return Clamp(retry);
        }

        var untilLicense = sessionOpenedAt + LicenseInterval - now;
        // Refresh before access runs out: with 30 minutes remaining and a 5-minute margin, the
        // wait is 25 minutes even if hours of LicenseInterval are left.
        if (session.AccessRemaining is { } remaining && remaining - LicenseValidator.RefreshMargin < untilLicense)
        {
            untilLicense = remaining - LicenseValidator.RefreshMargin;
        }

        return Clamp(untilLicense);
    }

    /// <summary>Uma passada. Se há licença confirmada, não OFFLINE, e ainda dentro de
    /// <see cref="LicenseInterval"/>, tenta só <see cref="ILicenseSession.RefreshAccessAsync"/>; se isso
    /// bastar, termina aí. Caso contrário refaz a validação completa
    /// (<see cref="ILicenseSession.ValidateAsync"/>), volta a contar o intervalo a partir de agora e
    /// notifica <see cref="Changed"/>.</summary>
    public async Task TickAsync(CancellationToken ct)
    {
        var now0 = clock();
        ValidationResult? last = session.Last;
        // Offline results always force a full validation, never just an access refresh.
        bool mustValidate = last is null || last.Kind != ValidationKind.Liberado || last.Offline || now0 >= sessionOpenedAt + LicenseInterval;
        if (!mustValidate)
        {
            AuthStatus status = await session.RefreshAccessAsync(ct).ConfigureAwait(false);
            // Offline and RateLimited count as good enough here; only other statuses fall through
            // to a full validation.
            if (status is AuthStatus.Ok or AuthStatus.Offline or AuthStatus.RateLimited)
            {
                return;
            }
        }

        ValidationResult result = await session.ValidateAsync(false, ct).ConfigureAwait(false);
        // The clock is read after ValidateAsync finishes, so the next interval starts from
        // completion, not from the start of the pass.
        sessionOpenedAt = clock();
        // Raised after every full validation, whatever its Kind, including failures.
        changed?.Invoke(result);
    }

    /// <summary>Menor espera entre duas passadas.</summary>
    static readonly TimeSpan TickWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keeps every wait between 10 seconds and 6 hours, so a past or negative deadline never spins
    /// the loop.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan wait) => wait switch
    {
        _ when wait < TickWindow => TickWindow,
        _ when wait > LicenseInterval => LicenseInterval,
        _ => wait
    };
}
