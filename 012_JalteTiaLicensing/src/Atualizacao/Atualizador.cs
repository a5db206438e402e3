/*
 * Checks a channel's published update manifest and, when it offers a newer version, downloads the
 * setup, verifies it and launches it. VerificarAsync fetches the manifest with a size cap and
 * checks its signature, channel, version and setup URL, then returns a VersaoDisponivel.
 * BaixarAsync takes that value, streams the file to a temporary name while hashing it, checks size
 * and SHA-256, renames it, and rechecks it through a read-only handle. That handle goes into the
 * returned SetupConferido and stays open until Executar starts the process and disposes it.
 * Callers are expected to run VerificarAsync, then BaixarAsync, then Executar.
 */
namespace JalteTia.Licensing.Atualizacao;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

/// <summary>
/// Verifica nova versão pelo manifesto publicado e, se existir, baixa o setup conferido
/// e o executa. Na verificação, falha de rede cai em <see cref="SituacaoAtualizacao.SemConexao"/>;
/// download adulterado ou fora do permitido termina na <see cref="AtualizacaoRecusadaException"/>.
/// </summary>
public sealed class Atualizador : IFonteAtualizacao
{
    /// <summary>Raiz pública de produção das atualizações.</summary>
    public const string BaseProducao = "https://atualizacoes.fornecedor.example";

    private readonly HttpClient _http;
    /// <summary>
    /// Signature keys passed to ManifestoAtualizacao.ConferirAssinatura; the map's meaning is
    /// defined there.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _chaves;
    /// <summary>
    /// Returns null when the downloaded setup's signer is accepted, otherwise a reason that
    /// BaixarAsync puts in its refusal.
    /// </summary>
    private readonly Func<string, string?> _conferirAssinante;
    private readonly Action<string>? _registrar;
    /// <summary>
    /// Passed to every ManifestoAtualizacao.Seguro call, so one flag controls the address filter
    /// for the manifest, redirects and the setup.
    /// </summary>
    private readonly bool _permitirLocal;
    private readonly string _canal;
    private readonly string _versaoAtual;
    private readonly string _pasta;

    /// <summary>
    /// Null when Endereco gives no address; VerificarAsync then reports NaoConfigurada without
    /// touching the network.
    /// </summary>
    private readonly Uri? _manifesto;

    public Atualizador(
        HttpClient http,
        string? baseUrl,
        string? canal,
        string versaoAtual,
        IReadOnlyDictionary<string, string> chaves,
        string pasta,
        Func<string, string?> conferirAssinante,
        Action<string>? registrar = null,
        bool permitirLocal = false)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _chaves = chaves ?? throw new ArgumentNullException(nameof(chaves));
        _conferirAssinante = conferirAssinante ?? throw new ArgumentNullException(nameof(conferirAssinante));
        _registrar = registrar;
        _permitirLocal = permitirLocal;
        // An invalid or null channel falls back to the stable channel instead of failing
        // construction.
        _canal = ManifestoAtualizacao.CanalValido(canal) ? canal! : ManifestoAtualizacao.CanalEstavel;
        _versaoAtual = versaoAtual;
        _pasta = pasta;
        // Uses the already validated channel, so the manifest address never points at an invalid
        // channel name.
        _manifesto = ManifestoAtualizacao.Endereco(baseUrl, Canal, permitirLocal);
    }

    public string Canal => _canal;

    public string VersaoAtual => _versaoAtual;

    public string Pasta => _pasta;

    public Uri? Manifesto => _manifesto;

    /// <summary>Cliente HTTP padrão do atualizador.</summary>
    public static HttpClient ClientePadrao(string userAgent)
    {
        // Redirects are followed automatically, at most three hops; the final URI is still checked
        // afterwards by the callers.
        HttpClient cliente = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
        });
        // After 30 seconds HttpClient raises TaskCanceledException, which VerificarAsync reports
        // as SemConexao and BaixarAsync as a refusal.
        cliente.Timeout = TimeSpan.FromSeconds(30);
        cliente.DefaultRequestHeaders.Add("User-Agent", userAgent);
        return cliente;
    }

    public async Task<VerificacaoAtualizacao> VerificarAsync(CancellationToken ct)
    {
        if (Manifesto is null)
        {
            return new VerificacaoAtualizacao(SituacaoAtualizacao.NaoConfigurada);
        }

        byte[] bruto;
        try
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, Manifesto);
            // Asks caches not to serve a stored copy, so a freshly published manifest is seen at
            // once.
            pedido.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using HttpResponseMessage resposta = await _http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // 404 = nenhum release publicado ainda: condição normal, fala de "em dia".
            if (resposta.StatusCode == HttpStatusCode.NotFound)
            {
                return new VerificacaoAtualizacao(SituacaoAtualizacao.EmDia, Motivo: "Não há atualização publicada no canal.");
            }

            if (!resposta.IsSuccessStatusCode)
            {
                return new VerificacaoAtualizacao(
                    SituacaoAtualizacao.SemConexao,
                    Motivo: FormattableString.Invariant($"Servidor respondeu {(int)resposta.StatusCode}."));
            }

            // O manifesto é roteiro de download: a URL final também passa pelo filtro de endereço,
            // senão um redirecionamento poderia apontar o setup para LAN/loopback.
            if (!ManifestoAtualizacao.Seguro(resposta.RequestMessage?.RequestUri, _permitirLocal))
            {
                return Recusar("URL fora do permitido ao final do redirecionamento do manifesto.");
            }

            // 64 KiB cap on the manifest; going over it raises InvalidDataException, which the
            // second catch turns into a refusal.
            bruto = await LerComTetoAsync(resposta, 65536, ct).ConfigureAwait(false);
        }
        catch (Exception x) when (x is HttpRequestException or IOException || (x is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // The filter lets a timeout count as a lost connection but rethrows cancellation the
            // caller asked for.
            return new VerificacaoAtualizacao(SituacaoAtualizacao.SemConexao, Motivo: x.GetType().Name);
        }
        catch (InvalidDataException)
        {
            return Recusar("Manifesto da atualização acima do tamanho aceito.");
        }

        ManifestoAtualizacao? manifesto = ManifestoAtualizacao.Ler(bruto);
        if (manifesto is null)
        {
            return Recusar("Manifesto da atualização ilegível ou incompleto.");
        }

        // The signature is checked before any manifest field is trusted for the channel, version
        // or URL tests below.
        if (manifesto.ConferirAssinatura(_chaves) is { } recusa)
        {
            return Recusar(recusa);
        }

        if (!string.Equals(manifesto.Canal, Canal, StringComparison.Ordinal))
        {
            return Recusar($"Manifesto é do canal {manifesto.Canal}.");
        }

        // If the current version does not parse, the comparison is skipped and any valid manifest
        // counts as an update.
        VersaoApp? atual = VersaoApp.Ler(VersaoAtual);
        if (atual is not null && VersaoApp.Ler(manifesto.Versao)!.CompareTo(atual) <= 0)
        {
            return new VerificacaoAtualizacao(SituacaoAtualizacao.EmDia);
        }

        // SetupUrl is resolved against the manifest address, so a relative path such as
        // "setup.exe" becomes a sibling of the manifest, while an absolute URL replaces it.
        if (!Uri.TryCreate(Manifesto, manifesto.SetupUrl, out Uri? urlSetup) || !ManifestoAtualizacao.Seguro(urlSetup, _permitirLocal))
        {
            return Recusar("URL do setup fora do permitido.");
        }

        // Forced only when both versions parse and the current one is below the minimum, e.g.
        // current 1.2 with minimum 1.3; any parse failure gives false.
        bool forcada = atual is { } car
            && VersaoApp.Ler(manifesto.VersaoMinima) is { } minima
            && car.CompareTo(minima) < 0;

        return new VerificacaoAtualizacao(
            SituacaoAtualizacao.Disponivel,
            new VersaoDisponivel(manifesto.Versao, manifesto.Canal, urlSetup!, manifesto.Sha256, manifesto.Tamanho, manifesto.Notas, manifesto.VersaoMinima, forcada, manifesto.PublicadoEm));
    }

    public async Task<SetupConferido> BaixarAsync(VersaoDisponivel v, IProgress<double>? progresso, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(v);

        if (!ManifestoAtualizacao.Seguro(v.Setup, _permitirLocal))
        {
            throw new AtualizacaoRecusadaException("URL do setup fora do permitido.");
        }

        Directory.CreateDirectory(Pasta);
        // The file name uses the normalized version text, so the same version always maps to the
        // same destination.
        string destino = Path.Combine(
            Pasta,
            ManifestoAtualizacao.NomeSetup(VersaoApp.Ler(v.Versao)!.ToString()));

        string temporario = destino + ".baixando";
        // Leftovers are removed first because the FileStream below uses CreateNew and File.Move
        // does not overwrite; either would throw on an existing file.
        Atualizador.ApagarSemFalha(temporario);
        Atualizador.ApagarSemFalha(destino);

        try
        {
            using HttpResponseMessage resposta = await _http.GetAsync(v.Setup, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resposta.IsSuccessStatusCode)
            {
                throw new HttpRequestException(FormattableString.Invariant($"Servidor respondeu {(int)resposta.StatusCode}."));
            }

            // O redirecionamento do download passa pelo mesmo filtro de endereço.
            if (!ManifestoAtualizacao.Seguro(resposta.RequestMessage?.RequestUri, _permitirLocal))
            {
                throw new AtualizacaoRecusadaException("URL fora do permitido ao final do redirecionamento.");
            }

            // A declared Content-Length that differs from the manifest is refused before any byte
            // is written.
            if (resposta.Content.Headers.ContentLength is { } tamanho && tamanho != v.Tamanho)
            {
                throw new AtualizacaoRecusadaException("Tamanho do setup diverge do manifesto.");
            }

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (Stream entrada = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var saida = new FileStream(temporario, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                // The running total is checked on every chunk, so a body without Content-Length is
                // also stopped as soon as it passes the expected size.
                byte[] buffer = new byte[65536];
                long lido = 0;
                int n;
                while ((n = await entrada.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    lido += n;
                    if (lido > v.Tamanho)
                    {
                        throw new AtualizacaoRecusadaException("Setup maior que o manifesto.");
                    }

                    hash.AppendData(buffer, 0, n);
                    await saida.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    // Fraction of the expected size: 65536 of 200000 bytes reports about 0.33.
                    progresso?.Report((double)lido / v.Tamanho);
                }

                if (lido != v.Tamanho)
                {
                    throw new AtualizacaoRecusadaException("Tamanho do setup diverge do manifesto.");
                }
            }

            // The manifest hash must be lowercase hex to match, since Hexadecimal lowercases and
            // the comparison is ordinal.
            if (!Atualizador.Hexadecimal(hash.GetHashAndReset()).Equals(v.Sha256, StringComparison.Ordinal))
            {
                throw new AtualizacaoRecusadaException("SHA-256 do setup não confere.");
            }

            // The file only gets its final name after the size and hash pass, so the final name
            // never holds an unchecked download.
            File.Move(temporario, destino);

            // O destino é reaberto só para leitura e conferido de novo por esse handle:
            // mantê-lo aberto impede que outro processo troque o conteúdo até a execução.
            FileStream conferido = new(destino, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The destination was hashed and checked again through this read-only handle; if it or
            // the signer check fails, the handle is closed before rethrowing, so the outer catch
            // can delete the file.
            try
            {
                if (conferido.Length != v.Tamanho
                    || !Atualizador.Hexadecimal(await SHA256.HashDataAsync(conferido, ct).ConfigureAwait(false)).Equals(v.Sha256, StringComparison.Ordinal))
                {
                    throw new AtualizacaoRecusadaException("Setup alterado depois da conferência.");
                }

                if (_conferirAssinante(destino) is { } motivo)
                {
                    throw new AtualizacaoRecusadaException($"Assinatura do setup recusada: {motivo}.");
                }
            }
            catch
            {
                await conferido.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            _registrar?.Invoke($"Setup {v.Versao} baixado e conferido.");
            // Ownership of the open handle passes to SetupConferido; the caller must dispose it,
            // which Executar does.
            return new SetupConferido(destino, v.Versao, conferido);
        }
        catch (Exception x)
        {
            // Both names are deleted because a failure can happen before or after the rename.
            Atualizador.ApagarSemFalha(temporario);
            Atualizador.ApagarSemFalha(destino);
            _registrar?.Invoke($"Setup {v.Versao}: download falhou: {x.GetType().Name} — {x.Message}.");
            // Refusals and cancellation propagate unchanged; any other error is wrapped so callers
            // handle one refusal type.
            if (x is AtualizacaoRecusadaException or OperationCanceledException)
            {
                throw;
            }

            throw new AtualizacaoRecusadaException("Falha no download do setup.", x);
        }
    }

    public void Executar(SetupConferido setup, ExecucaoSetup como)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(como);

        // O handle de leitura aberto no `BaixarAsync` segue até aqui: da conferência do
        // SHA ao `Start`, o arquivo não pode ser trocado mais por ninguém.
        using (setup)
        {
            // UseShellExecute starts the setup through the shell, with the download folder as its
            // working directory.
            var info = new ProcessStartInfo(setup.Caminho)
            {
                Arguments = como.Argumentos(),
                UseShellExecute = true,
                WorkingDirectory = Pasta,
            };

            // Only the Process object is disposed here; the setup keeps running and is not waited
            // for.
            using (Process.Start(info))
            {
            }
        }

        // Logged after the lock is released, so a failing Start skips this message.
        _registrar?.Invoke($"Setup {setup.Versao} iniciado com `{como.Argumentos()}`.");
    }

    /// <summary>Remove setups baixados que ficaram para trás.</summary>
    public void LimparBaixados()
    {
        // Nothing to clean when the folder was never created.
        if (!Directory.Exists(Pasta))
        {
            return;
        }

        // Deletion errors are ignored, so a setup still locked, for example by an undisposed
        // SetupConferido, simply stays.
        foreach (string arquivo in Directory.EnumerateFiles(Pasta, "Umbrella-*-windows-x64.exe"))
        {
            Atualizador.ApagarSemFalha(arquivo);
        }
    }

    /// <summary>
    /// Every refusal in VerificarAsync goes through here, so each one is logged and returned as
    /// Recusada with its reason.
    /// </summary>
    private VerificacaoAtualizacao Recusar(string motivo)
    {
        _registrar?.Invoke($"Manifesto de atualização recusado: {motivo}.");
        return new VerificacaoAtualizacao(SituacaoAtualizacao.Recusada, Motivo: motivo);
    }

    /// <summary>
    /// Lowercase hex, e.g. bytes 0xAB 0x01 become "ab01".
    /// </summary>
    private static string Hexadecimal(byte[] resumo) =>
        Convert.ToHexString(resumo).ToLowerInvariant();

    /// <summary>Leitura com teto duro: `Content-Length` pode faltar num payload chunked.</summary>
    private static async Task<byte[]> LerComTetoAsync(HttpResponseMessage resposta, int maximo, CancellationToken ct)
    {
        // When the length is missing, the lifted comparison is false and only the loop below
        // enforces the cap.
        long? declarado = resposta.Content.Headers.ContentLength;
        if (declarado > maximo)
        {
            throw new System.IO.InvalidDataException();
        }

        await using Stream stream = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var janela = new MemoryStream();
        byte[] buffer = new byte[8192];
        int lido;
        while ((lido = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // With a 65536 cap, eight full 8192-byte reads reach it exactly, and any further byte
            // throws.
            if (janela.Length + lido > maximo)
            {
                throw new System.IO.InvalidDataException();
            }

            janela.Write(buffer, 0, lido);
        }

        // Reaching this point means the body fits within the cap.
        return janela.ToArray();
    }

    private static void ApagarSemFalha(string caminho)
    {
        try
        {
            // A missing file is not an error for File.Delete; only I/O and permission errors are
            // swallowed below.
            File.Delete(caminho);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
    }
}
