namespace JalteTia.Licensing;

/// <summary>
/// Whether one area of the product can run, with the code and the reason to show when it can't.
/// </summary>
public sealed record GateResult(bool Allowed, string Code, string Reason)
{
    /// <summary>The result that lets the area run.</summary>
    public static readonly GateResult Ok = new GateResult(true, string.Empty, string.Empty);

    /// <summary>The text for a dialog: the area's name, the reason and the code.</summary>
    public string Message(string what)
        => Code == Código.AtualizarAppInstaller
            ? what + Rótulos.AtualizarAppInstaller + Reason + Rótulos.Código + Code + Rótulos.AtualizarAppInstaller2
            : what + Rótulos.SemLicença + Reason + Rótulos.Código + Code + Rótulos.SemLicença2;
}

/// <summary>
/// Decides whether one area of the product opens, from what the computer already carries: the stored
/// license, the public keys embedded in the assembly, and the computer's id.
/// </summary>
/// <remarks>
/// The result is cached for <see cref="CacheFor"/> and is dropped as soon as the store's files change.
/// </remarks>
public static class LicenseGate
{
    /// <summary>
    /// What the last check was weighed against: the store's timestamp, when it ran and the result.
    /// </summary>
    static (DateTime Store, DateTimeOffset Checked, GateResult Why)? cache;

    /// <summary>
    /// Read and written through Volatile, so a value set on one thread is seen by checks on others.
    /// </summary>
    static string? required;

    /// <summary>
    /// The minimum version the product must be updated to; see <see cref="UpdateRequiredResult"/>.
    /// </summary>
    public static string? RequiredUpdate
    {
        get => Volatile.Read(ref required);
        set => Volatile.Write(ref required, value);
    }

    /// <summary>
    /// The result given while the product must be updated before it can run.
    /// </summary>
    /// <param name="minimum">The minimum version required.</param>
    public static GateResult UpdateRequiredResult(string minimum)
        => new GateResult(false, Código.AtualizarAppInstaller,
            "Product outdated for the minimum: " + minimum + ".");

    /// <summary>
    /// Checks whether the area can open, using the stored license, the embedded keys and the computer's id.
    /// </summary>
    /// <param name="area">Which area is asking.</param>
    /// <returns>The verdict and its code.</returns>
    public static GateResult Check(LicenseArea area)
    {
        // A required update blocks every area except LicenseArea.Eu.
        string? atualizar = RequiredUpdate;

        // LicenseArea.Eu stays open while an update is required. Every other area returns before
        // the store is read.
        if (atualizar is not null && area != LicenseArea.Eu)
        {
            return UpdateRequiredResult(atualizar);
        }

        string folder = AccountStore.DefaultFolder;

        // The store's stamp is taken outside the lock. If a file changes, its new write time no
        // longer matches, and the cached result is dropped.
        DateTime stamp = StampOf(folder);
        DateTimeOffset now = DateTimeOffset.UtcNow;

        lock (gate)
        {
            // A reused result needs the same stamp and an age under CacheFor. The now >= Checked
            // test drops the cache when the clock moves back.
            if (cache is { } previous
                && previous.Store == stamp
                && now >= previous.Checked && now - previous.Checked < CacheFor)
            {
                return previous.Why;
            }
        }

        // Without the embedded public keys no license verifies, so every area is refused.
        using LicenseKeys keys = LoadKeys();

        // Reuses the last integrity check when there was one.
        GateResult result = Decide(folder, keys, ComputerIdentity.CurrentId(), now, InstallIntegrity.Last ?? InstallIntegrity.CheckInstalled());

        // Two callers may both miss and compute. The last one to finish wins, and both results
        // come from the same inputs.
        lock (gate)
        {
            cache = (stamp, now, result);
        }

        return result;
    }

    /// <summary>The embedded public keys, or none when the build doesn't carry them.</summary>
    internal static LicenseKeys LoadKeys()
    {
        try { return LicenseKeys.LoadEmbedded(); }
        catch (InvalidOperationException) { return new LicenseKeys(new Dictionary<string, string>()); }
    }

    /// <summary>Empties the cache.</summary>
    public static void Forget()
    {
        lock (gate)
        {
            cache = null;
        }
    }

    /// <summary>
    /// The opening's logic, without files or clock: the result to show and the code to log.
    /// </summary>
    internal static GateResult Decide(
        string folder,
        LicenseKeys keys,
        string id,
        DateTimeOffset now,
        IntegrityReport integrity)
    {
        // A product with altered files doesn't open, even with a valid license.
        if (integrity.IsTampered)
        {
            // Checked before the license is read, so tampered files block the product even with a
            // valid license.
            return new GateResult(false, Código.ProdutoAlterado,
                "The product's files are missing or have been altered: reinstall it.");
        }

        AccountStore store = new(folder);

        DateTimeOffset? lastSeen = store.LoadLastSeen();

        // Refused when the clock reads earlier than the last time seen, minus ClockTolerance. This
        // stops winding the clock back to stretch a license.
        if (lastSeen is { } seen && now < seen - LicenseValidator.ClockTolerance)
        {
            return new GateResult(false, Código.DataChecada,
                "PC recent: check the system time.");
        }

        StoredLicense? stored = store.LoadLicense();

        // No stored license is its own code, separate from an invalid one.
        if (stored is null)
        {
            return new GateResult(false, Código.SemLicença,
                "No license on this computer: request access.");
        }

        // The signature, the machine id and the dates are all checked against the same now that
        // the cache uses.
        LicenseCheck check = LicenseToken.Verify(stored.Token, keys, id, now);

        switch (check.Problem)
        {
            // A verified license still fails once now reaches the end of its offline period, with
            // the same code as an expired one.
            case LicenseProblem.None:
                // Past the offline tolerance the license no longer opens the product.
                return now < LicenseValidator.OfflineUntil(check.Payload!)
                    ? GateResult.Ok
                    : new GateResult(false, Código.LicençaVencida,
                        "License outdated: request the renewal.");

            case LicenseProblem.OutroComputador:
                return new GateResult(false, Código.OutroComputador,
                    "License from a different computer: request access for this one.");

            case LicenseProblem.Vencida:
                return new GateResult(false, Código.LicençaVencida,
                    "License outdated: request the renewal.");

            case LicenseProblem.EmitidaNoFuturo:
                return new GateResult(false, Código.DataChecada,
                    "License dated in the future: check the system time.");

            // Every other problem, including ones added to LicenseProblem later, is treated as an
            // invalid license.
            default:
                return new GateResult(false, Código.LicençaInválida,
                    "Invalid license: request a new one.");
        }
    }

    /// <summary>
    /// When the store last changed: the later of the license file's and the store file's write times.
    /// </summary>
    static DateTime StampOf(string folder)
    {
        try
        {
            string licenca = Path.Combine(folder, AccountStore.LicenseFile);
            string estoque = Path.Combine(folder, AccountStore.ClockFile);

            // A missing file counts as MinValue, so creating it later changes the stamp.
            DateTime dataDaLicenca = File.Exists(licenca) ? File.GetLastWriteTimeUtc(licenca) : DateTime.MinValue;
            DateTime dataDoEstoque = File.Exists(estoque) ? File.GetLastWriteTimeUtc(estoque) : DateTime.MinValue;

            // The later of the two write times, so a change to either file drops the cache.
            return dataDaLicenca > dataDoEstoque ? dataDaLicenca : dataDoEstoque;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable store gives MinValue, the same stamp as an empty folder.
            return DateTime.MinValue;
        }
    }

    /// <summary>How long a result stays valid while the store doesn't change.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Guards only the cache. The license check itself runs outside this lock.
    /// </summary>
    static readonly object gate = new();
}
