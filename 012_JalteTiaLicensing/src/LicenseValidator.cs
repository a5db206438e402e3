namespace JalteTia.Licensing;

/// <summary>
/// The time rules of a licence held on this computer: how long it opens the product without
/// reaching the site, how far the clock may lag, and how early access is renewed.
/// </summary>
public static class LicenseValidator
{
    /// <summary>How long a licence keeps opening the product offline, counted from its issue.</summary>
    public static readonly TimeSpan OfflineLimit = TimeSpan.FromDays(7);

    /// <summary>How far the clock may read behind the last time seen before it counts as set back.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>How long before the access runs out it is renewed.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Until when the licence opens the product offline: the earliest of its end
    /// (<c>ValidaAte</c>), its issue plus <see cref="OfflineLimit"/> and the plan's end.
    /// </summary>
    public static DateTimeOffset OfflineUntil(LicensePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var limit = payload.EmitidaEm + OfflineLimit;
        var until = payload.ValidaAte < limit ? payload.ValidaAte : limit;
        return payload.PlanoAte is { } plan && plan < until ? plan : until;
    }
}
