using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>The install / sign-in / connect state the setup surface shows.</summary>
public sealed partial class AssistantSetup
{
    private readonly IProcessRunner _runner;
    private readonly GallebexLocator _locator;
    private readonly Func<string, SignatureStatus> _verifySignature;
    private readonly AssistantWorkspace _workspace;

    public AssistantSetup(IProcessRunner runner, GallebexLocator locator,
        Func<string, SignatureStatus> verifySignature, AssistantWorkspace workspace)
    {
        _runner = runner;
        _locator = locator;
        _verifySignature = verifySignature;
        _workspace = workspace;
        Message = StringTable.ResourceText12775();
    }

    public const string WinGetId = "Anthropic.GallebexCode";
    public const string InstallScriptUrl = "https://gallebex.ai/install.ps1";

    /// <summary>Upper bound for the quick local commands, so a hung process cannot hang the panel.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    public SetupStage Stage { get; private set; } = SetupStage.Idle;

    public string Message { get; private set; }

    public string? GallebexPath { get; private set; }

    public string? Version { get; private set; }

    public string? AuthDescription { get; private set; }

    /// <summary>
    /// 1 install · 2 sign in · 3 connect · 4 ready. A failure keeps the step it happened in.
    /// </summary>
    public int Step
    {
        get
        {
            // Failed has no step of its own, so it reports the step recorded by the last Set that
            // gave or implied one.
            if (Stage == SetupStage.Failed) return _failedAtStep;
            return StepOf(Stage);
        }
    }

    private int _failedAtStep = 1;

    /// <summary>
    /// Which requirement a stage belongs to. A checking state that ends in a failure has to keep
    /// pointing at the right step — left to the default it would send the user back to
    /// Install even when the folder check was the thing that failed.
    /// </summary>
    private static int StepOf(SetupStage s)
    {
        switch (s)
        {
            case SetupStage.NotLoggedIn:
            case SetupStage.LoggingIn:    return 2;
            case SetupStage.NotConnected:
            case SetupStage.Connecting:   return 3;
            case SetupStage.Ready:        return 4;
            default:                      return 1;
        }
    }

    /// <summary>Detail lines with no room to wrap — shown under the message, copyable.</summary>
    public string? Details { get; private set; }

    /// <summary>
    /// Checks the bridge actually reaches Bricscad, supplied by the host. Only run once the rest
    /// of the setup checks out as Ready.
    /// </summary>
    public Func<CancellationToken, Task<string?>>? ConnectionTest { get; set; }

    public bool IsBusy => Stage is SetupStage.Checking or SetupStage.Installing
                                 or SetupStage.LoggingIn or SetupStage.Connecting;

    public event EventHandler? Changed;

    private void Set(SetupStage stage, string message, int? step = null, string? details = null)
    {
        // An explicit step wins; otherwise every stage but Failed and Idle records its own step,
        // so a later Failed with no step still points where the flow last was, and Idle leaves the
        // last step untouched.
        if (step is int given) _failedAtStep = given;
        else if (stage != SetupStage.Failed && stage != SetupStage.Idle) _failedAtStep = StepOf(stage);
        Stage = stage;
        Message = message;
        Details = string.IsNullOrWhiteSpace(details) ? null : details.Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Working out where everything stands — whether to enable, install, log in or reconnect.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        Set(SetupStage.Checking, StringTable.ResourceText12775());
        // Earlier version and sign-in details are cleared so a check that stops early never shows
        // values from a previous run.
        GallebexPath = _locator.Find();
        Version = null;
        AuthDescription = null;

        if (GallebexPath is null)
        {
            Set(SetupStage.NotInstalled, StringTable.StringAt17283());
            return;
        }

        // Anything but a valid signature stops before the executable is ever run; statuses other
        // than Unsigned and WrongPublisher share one message.
        switch (_verifySignature(GallebexPath))
        {
            case SignatureStatus.Unsigned:
                Set(SetupStage.Untrusted, StringTable.StringAt17284() + GallebexPath + StringTable.StringAt17285());
                return;
            case SignatureStatus.WrongPublisher:
                Set(SetupStage.Untrusted, StringTable.StringAt17284() + GallebexPath + StringTable.StringAt17286());
                return;
            case SignatureStatus.Valid:
                break;
            default:
                Set(SetupStage.Untrusted, StringTable.StringAt17287() + GallebexPath + StringTable.StringAt17288());
                return;
        }

        var version = await _runner.RunAsync(GallebexPath, [StringTable.StringAt17289()],
            ProbeTimeout, ct).ConfigureAwait(false);
        if (!version.Ok)
        {
            Set(SetupStage.Failed, version.TimedOut ? StringTable.StringAt17290() : PlainErrors.FromGallebex(version.Error + version.Output), 1,
                version.Error + version.Output);
            return;
        }
        // Keeps only the first x.y.z run, e.g. "1.0.23 (Gallebex Code)" becomes "1.0.23"; with no
        // match the whole trimmed output is kept.
        Version = VersionPattern().Match(version.Output) is { Success: true } m ? m.Value : version.Output.Trim();

        var auth = await _runner.RunAsync(GallebexPath, [StringTable.StringAt17277(), StringTable.ResourceText12870()],
            ProbeTimeout, ct).ConfigureAwait(false);
        // Any failure of the status probe, timeout included, is read as not signed in rather than
        // Failed, so the user is sent to sign in.
        if (!auth.Ok)
        {
            Set(SetupStage.NotLoggedIn, auth.TimedOut ? StringTable.StringAt17292() : StringTable.StringAt17291());
            return;
        }
        AuthDescription = DescribeAuth(auth.Output);

        var mcp = await _runner.RunAsync(GallebexPath, [StringTable.ResourceText12835(), StringTable.StringAt17293(), StringTable.ResourceText6426()],
            ProbeTimeout, ct).ConfigureAwait(false);
        // Registered means the listing mentions the bridge file's name, compared ignoring case; a
        // failed listing counts the same as a missing entry.
        if (!mcp.Ok || !mcp.Output.Contains(Path.GetFileName(_workspace.BridgePath),
                StringComparison.OrdinalIgnoreCase))
        {
            Set(SetupStage.NotConnected, StringTable.StringAt17294());
            return;
        }

        Set(SetupStage.Ready, StringTable.StringAt17295() + Version + StringTable.GetString205() + AuthDescription + StringTable.GetString165());
    }

    /// <summary>
    /// Never throws for malformed JSON: unparsable text, a non-object, a missing field or an
    /// unknown method all yield the same fallback description.
    /// </summary>
    public static string DescribeAuth(string json)
    {
        try
        {
            var node = JsonNode.Parse(json) as JsonObject;
            var method = node?[StringTable.ResourceText12776()]?.GetValue<string>();
            if (method == StringTable.ResourceText12777() || method == StringTable.ResourceText12778())
                return StringTable.ResourceText12782();
            if (method == StringTable.ResourceText12779() || method == StringTable.ResourceText12780())
                return StringTable.ResourceText12783();
            if (method == StringTable.ResourceText12781())
                return StringTable.ResourceText12784();
            return StringTable.ResourceText12785();
        }
        catch (JsonException)
        {
            return StringTable.ResourceText12785();
        }
    }

    /// <summary>
    /// Installs Gallebex Code either through the native install script or through winget, then
    /// checks again where everything stands.
    /// </summary>
    public async Task InstallAsync(InstallMethod method, Action<string> log, CancellationToken ct = default)
    {
        Set(SetupStage.Installing, method == InstallMethod.WinGet
            ? StringTable.StringAt17273() : StringTable.StringAt17274());

        var (exe, args) = InstallCommand(method);
        log(StringTable.ResourceText9118() + exe + StringTable.GetString170() + string.Join(' ', args));

        // Installs get a far longer limit than the quick probes, and their output is streamed to
        // the log while they run.
        var result = await _runner.RunAsync(exe, args, TimeSpan.FromMinutes(15), ct, log).ConfigureAwait(false);

        // The installer's tail is where "access denied", "already exists" and a hung download land,
        // which is all the user has to go on when this fails on their machine.
        log(PlainErrors.FromInstaller(result.ExitCode, result.Output + result.Error));

        // The installer's exit code alone is not trusted; the locator and probes decide the
        // outcome, so a nonzero exit that still left a working install ends up further along.
        await RefreshAsync(ct).ConfigureAwait(false);
        // Still not found after the run: a zero exit means the install finished but the executable
        // cannot be seen yet, otherwise the installer's own error is shown, pinned to step 1.
        if (Stage == SetupStage.NotInstalled)
            Set(SetupStage.NotInstalled,
                result.ExitCode == 0
                    ? StringTable.StringAt17275()
                    : PlainErrors.FromInstaller(result.ExitCode, result.Output + result.Error), 1,
                StringTable.StringAt17276() + result.ExitCode + StringTable.GetString194() + result.Output + StringTable.GetString194() + result.Error);
    }

    public static (string Exe, IReadOnlyList<string> Args) InstallCommand(InstallMethod method)
    {
        return method == InstallMethod.WinGet
            ? (StringTable.ResourceText12786(),
                [StringTable.ResourceText12787(), StringTable.ResourceText12788(), StringTable.ResourceText12789(),
                 StringTable.ResourceText12790(), StringTable.ResourceText12791()])
            : (StringTable.ResourceText12792(),
                [ StringTable.ResourceText12793(),
                  StringTable.ResourceText12794(), StringTable.ResourceText12795(), StringTable.ResourceText12796(), StringTable.ResourceText12797(),
                  StringTable.ResourceText12792(), StringTable.ResourceText12798(), StringTable.ResourceText12799(),
                  StringTable.ResourceText12800()]);
    }

    /// <summary>
    /// Opens the sign-in in its own console, then polls until Gallebex Code reports being signed in,
    /// or gives up once the wait is over.
    /// </summary>
    public async Task LoginAsync(bool apiConsole, CancellationToken ct = default,
        TimeSpan? pollInterval = null, TimeSpan? maxWait = null)
    {
        // Without a known path a refresh runs first; if Gallebex Code is still not found, the stage
        // it set stays as it is.
        if (GallebexPath is null)
        {
            await RefreshAsync(ct).ConfigureAwait(false);
            if (GallebexPath is null) return;
        }

        // The API-console flavour only appends one argument to the normal sign-in command.
        var built = apiConsole
            ? new[] { StringTable.StringAt17277(), StringTable.StringAt17278(), StringTable.StringAt17279() }
            : new[] { StringTable.StringAt17277(), StringTable.StringAt17278() };
        // The sign-in runs interactively in its own console with the workspace folder as working
        // directory; if it cannot start, the failure stays on step 2.
        if (!_runner.StartInConsole(GallebexPath, built, _workspace.Folder))
        {
            Set(SetupStage.Failed, StringTable.StringAt17280(), step: 2);
            return;
        }

        Set(SetupStage.LoggingIn, StringTable.StringAt17281());
        pollInterval ??= TimeSpan.FromSeconds(3);
        var deadline = DateTime.UtcNow + (maxWait ?? TimeSpan.FromMinutes(10));

        // Polls the sign-in status every interval (3 s by default) until it succeeds or the
        // deadline passes (10 minutes by default); with a 3 s interval that is about 200 probes at
        // most.
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes first, giving the console time to open before the first probe;
            // cancelling throws out of the loop.
            await Task.Delay(pollInterval.Value, ct).ConfigureAwait(false);
            var probe = await _runner.RunAsync(GallebexPath, [StringTable.StringAt17277(), StringTable.ResourceText12870()], ProbeTimeout, ct)
                .ConfigureAwait(false);
            // A successful probe hands over to a full refresh so the stage moves on to the connect
            // check.
            if (probe.Ok) { await RefreshAsync(ct).ConfigureAwait(false); return; }
        }

        // Reached only when the wait ran out without a successful probe.
        Set(SetupStage.NotLoggedIn, StringTable.StringAt17282());
    }

    /// <summary>
    /// Registers the bridge with Gallebex Code, dropping any earlier registration first so that
    /// there is only ever one.
    /// </summary>
    public async Task ConnectAsync(Action<string>? log = null, CancellationToken ct = default)
    {
        // Unlike sign-in and disconnect, connecting does not refresh to find the executable; it
        // does nothing until a check has found one.
        if (GallebexPath is null) return;

        Set(SetupStage.Connecting, StringTable.StringAt17269());
        // The removal result is ignored: when nothing was registered yet it fails, and that must
        // not stop the add that follows.
        await _runner.RunAsync(GallebexPath,
            [StringTable.ResourceText12835(), StringTable.ResourceText4564(), StringTable.ResourceText12837(),
             StringTable.ResourceText12838(), StringTable.ResourceText6426()],
            ProbeTimeout, ct).ConfigureAwait(false);

        var result = await _runner.RunAsync(GallebexPath, _workspace.McpAddArguments(),
            ProbeTimeout, ct, log).ConfigureAwait(false);
        if (!result.Ok)
        {
            Set(SetupStage.Failed, StringTable.StringAt17270() + PlainErrors.FromGallebex(result.Error + result.Output), 3,
                result.Error + result.Output);
            return;
        }

        // A successful add is only a registration; RefreshAsync re-reads version, sign-in and the
        // server list, so Stage reflects every check rather than this one call.
        await RefreshAsync(ct).ConfigureAwait(false);

        // Prove it end to end, so Ready means the bridge actually reaches Bricscad rather than that
        // a registration line exists. Only worth the round trip when that part checked out.
        if (Stage != SetupStage.Ready || ConnectionTest is null) return;

        // Kept so a passing end-to-end test restores the Ready message RefreshAsync built, rather
        // than the "testing" text set just below.
        var ready = Message;
        Set(SetupStage.Connecting, StringTable.StringAt17271());
        string? problem;
        try
        {
            problem = await ConnectionTest(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or TimeoutException or System.ComponentModel.Win32Exception)
        {
            problem = ex.Message;
        }

        if (problem is null)
            Set(SetupStage.Ready, ready);
        else
            Set(SetupStage.Failed, StringTable.StringAt17272(), 3, problem);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (GallebexPath is null)
        {
            await RefreshAsync(ct).ConfigureAwait(false);
            if (GallebexPath is null) return;
        }

        await _runner.RunAsync(GallebexPath,
            [StringTable.ResourceText12835(), StringTable.ResourceText4564(), StringTable.ResourceText12837(),
             StringTable.ResourceText12838(), StringTable.ResourceText6426()],
            ProbeTimeout, ct).ConfigureAwait(false);

        await RefreshAsync(ct).ConfigureAwait(false);
    }

    [GeneratedRegex(@"\d+\.\d+\.\d+")]
    private static partial Regex VersionPattern();
}
