/*
 * Runs sign-in, trial start, the offline licence gate and the update service against a LicenceSite
 * started for each test instance. The constructor points the site setting at that site's address,
 * and Dispose clears the setting, stops the site and deletes the temporary folder. xUnit builds a
 * new instance for each test, so each test gets its own site and folder. The last test swaps in
 * FailingDownloadSource so it needs no network download.
 */
using JalteTia.Licensing;
using JalteTia.Licensing.Atualizacao;
using LicenceServer;

namespace JalteTia.Licensing.Tests;

/// <summary>
/// The licensing jobs through the part's own code against the licence-server stand-in on
/// 127.0.0.1, reached through the JALTETIA_SITE_BASE setting as the program reads it.
/// </summary>
public sealed class LicensingJobsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so BaseAddress is ready when the
    /// constructor sets the variable.
    /// </summary>
    private readonly LicenceSite _site = LicenceSite.Start();
    private readonly string _folder = Directory.CreateTempSubdirectory("jaltetia-lic-").FullName;

    /// <summary>
    /// Site() reads LicensingEnvironment.Current.SiteBase, so this variable has to be set before
    /// any client is created.
    /// </summary>
    public LicensingJobsTests() => Environment.SetEnvironmentVariable(LicensingEnvironment.SiteVariable, _site.BaseAddress);

    public void Dispose()
    {
        // Clearing the variable keeps this site's address from reaching code that runs after this
        // test.
        Environment.SetEnvironmentVariable(LicensingEnvironment.SiteVariable, null);
        _site.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call builds a new HttpClient from the current site base and the version string.
    /// </summary>
    private SiteClient Site() => new(SiteClient.CreateHttpClient(LicensingEnvironment.Current.SiteBase, "2026.1.0"));

    /// <summary>
    /// AccountStore points at the empty temporary folder, so every session starts with no stored
    /// account.
    /// </summary>
    private LicenseService Session() => new(Site(), new AccountStore(_folder), "2026.1.0");

    [Fact]
    public async Task SignIn_IsRefused_WithTheSplashMessage()
    {
        var session = Session();

        var step = await session.LoginAsync("someone@example.com", "wrong");

        Assert.Equal(LoginStepKind.Error, step.Kind);
        Assert.Equal(LoginMessages.InvalidCredentials, step.Error);
        Assert.Null(step.Result);
        // A refused sign-in leaves the session with no account.
        Assert.Null(session.Account);
    }

    [Fact]
    public async Task StartTrial_IsRefused()
    {
        // Without a session the trial can't start; the site itself refuses the trial too.
        var started = await Session().StartTrialAsync();
        // With no account signed in, the trial answer is PrecisaLogin and nothing is released.
        Assert.Equal(ValidationKind.PrecisaLogin, started.Kind);
        Assert.False(started.IsReleased);

        var site = Site();
        // Called directly with the token "token", the site gives no challenge and refuses the
        // trial with no grant.
        Assert.Null(await site.RequestTrialChallengeAsync("token"));
        var answer = await site.StartTrialAsync("token", ComputerIdentity.CurrentId(), ComputerIdentity.CurrentName, "proof");
        Assert.Equal(LicenseStatus.TrialRefused, answer.Status);
        Assert.Null(answer.Grant);
    }

    [Fact]
    public void OfflineGate_RefusesAnArea_WithoutLicence()
    {
        LicenseGate.Forget();
        Assert.False(LicenseGate.Check(LicenseArea.Export).Allowed);

        // Below the install check: an intact install with no stored licence is refused as such.
        using var keys = LicenseGate.LoadKeys();
        // Decide gets the empty folder, the loaded keys, this computer's id, the current time and
        // an intact integrity report with no entries, so the only missing piece is a stored
        // licence.
        var result = LicenseGate.Decide(_folder, keys, ComputerIdentity.CurrentId(), DateTimeOffset.UtcNow,
            new IntegrityReport(IntegrityState.Integra, Array.Empty<string>()));
        Assert.False(result.Allowed);
        Assert.Equal(Código.SemLicença, result.Code);
    }

    [Fact]
    public async Task UpdateCheck_FindsNoValidSignedManifest_InstallsNothing()
    {
        var log = new List<string>();
        var source = new Atualizador(Atualizador.ClientePadrao("JalteTia-Updater/2026.1.0"), ConfiguracaoAtualizacao.Base,
            ConfiguracaoAtualizacao.Canal, "2026.1.0", ChavesAtualizacao.Confiaveis, Path.Combine(_folder, "setups"),
            InstallIntegrity.CheckSetup, null, permitirLocal: true);
        // registrar collects every log line into the list, and the mode delegate always answers
        // Automatica.
        using var updates = new ServicoAtualizacao(source, Path.Combine(_folder, "estado.json"), () => ModoAtualizacao.Automatica, registrar: log.Add);

        await updates.VerificarAsync(manual: true);

        // The manifest URL is built from the site base address that the constructor set.
        Assert.StartsWith(_site.BaseAddress, source.Manifesto!.AbsoluteUri);
        // The manifest is turned down for an unknown signing key, and the log line carries both
        // phrases.
        Assert.Contains(log, line => line.Contains("Recusada") && line.Contains("chave de assinatura desconhecida"));
        Assert.Equal(FaseAtualizacao.Nada, updates.Fase);
        Assert.Null(updates.Disponivel);
        Assert.Null(updates.Pronto);
        // Instalar is expected to return false here, with nothing ready.
        Assert.False(updates.Instalar(_folder, porUsuario: true, reabrir: false));
        // With nothing downloaded, the setups folder is never created.
        Assert.False(Directory.Exists(Path.Combine(_folder, "setups")));
    }

    [Fact]
    public async Task AutomaticUpdate_DownloadFailing_IsTriedAgainOnTheNextCheck()
    {
        var source = new FailingDownloadSource();
        using var updates = new ServicoAtualizacao(source, Path.Combine(_folder, "estado.json"), () => ModoAtualizacao.Automatica);

        await updates.VerificarAsync(manual: false);
        await updates.VerificarAsync(manual: false);

        // Each automatic check tries the download again, so two checks give two attempts. The
        // phase stays Disponivel and Erro holds the exception message.
        Assert.Equal(2, source.Downloads);
        Assert.Equal(FaseAtualizacao.Disponivel, updates.Fase);
        Assert.Equal("Servidor respondeu 404.", updates.Erro);
    }

    /// <summary>
    /// VerificarAsync always reports version 2026.2.0 as available, and BaixarAsync always returns
    /// a faulted task. Executar and LimparBaixados do nothing.
    /// </summary>
    private sealed class FailingDownloadSource : IFonteAtualizacao
    {
        public int Downloads;
        public string Canal => "estavel";
        public string VersaoAtual => "2026.1.0";

        public Task<VerificacaoAtualizacao> VerificarAsync(CancellationToken ct) =>
            Task.FromResult(new VerificacaoAtualizacao(SituacaoAtualizacao.Disponivel,
                new VersaoDisponivel("2026.2.0", "estavel", new Uri("https://example.com/setup.exe"), "00", 10, "")));

        public Task<SetupConferido> BaixarAsync(VersaoDisponivel v, IProgress<double> progresso, CancellationToken ct)
        {
            // The count rises before the failure, so every attempt shows up in Downloads.
            Downloads++;
            return Task.FromException<SetupConferido>(new HttpRequestException("Servidor respondeu 404."));
        }

        public void Executar(SetupConferido setup, ExecucaoSetup como) { }

        public void LimparBaixados() { }
    }
}
