/*
 * Hosts the SIGEF portal inside an embedded WebView2 control that has its own profile folder.
 * Navigation stays inside the site, and other http, https and mailto links go to a replaceable
 * outside opener. The constructor wires browser events to shared flags (_loaded, _signedIn,
 * _disposed) and raises StateChanged so the interface can follow URL, load and sign-in changes.
 * Parcel downloads are redirected to the profile's Downloads folder under a unique, sanitized
 * name, and completed parcel or .zip downloads are announced through Downloaded. FetchAsync gets
 * export URLs first through a page-side fetch read over DevTools, then through an HttpClient
 * request that carries the WebView2 cookies.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Services.Sigef;

/// <summary>
/// Janela do SIGEF dentro do JalteTia, num <c>WebView2</c> (Chromium) em vez de uma
/// aba do navegador do sistema.
/// </summary>
public sealed class SigefBrowser : IDisposable, ISigefPage
{
    /// <summary>
    /// Script run by ProbeAsync, which counts only the literal JSON result true as success.
    /// </summary>
    private const string ProbeScript = "/* PROBE_SCRIPT */";

    /// <summary>
    /// Loaded flag and source URL captured when an in-site navigation starts. NavigationCompleted
    /// compares against them so that a failed navigation which leaves the same loaded page in place
    /// still counts as loaded.
    /// </summary>
    private (bool Loaded, string Url) _priorNavigation;
    private readonly CoreWebView2Environment _environment;
    private readonly CoreWebView2Controller _controller;
    private readonly CoreWebView2 _core;
    private bool _disposed;
    private bool _loaded;
    private bool _forceCookieFetch;
    private int _cookieFetches;
    private readonly SigefSite _site;
    private readonly string _profileFolder;
    /// <summary>
    /// Completed by OnBrowserExited when the browser process ends, and awaited with a cap by
    /// CloseAsync. RunContinuationsAsynchronously keeps that awaiting code from running inline
    /// inside the exit event handler.
    /// </summary>
    private readonly TaskCompletionSource _browserExited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Action? _stateChanged;
    private Action<SigefBrowserDownload>? _downloaded;
    /// <summary>
    /// Defaults to opening the URI in the system browser and can be replaced through OpenOutside.
    /// Both navigation handlers call it for links that leave the site.
    /// </summary>
    private Action<Uri> _openOutside = SigefBrowserProfile.OpenInSystemBrowser;
    private bool _signedIn;

    /// <summary>
    /// Private: CreateAsync builds the environment and controller first. This constructor only
    /// stores them, applies the settings once before any navigation and attaches every event
    /// handler.
    /// </summary>
    private SigefBrowser(SigefSite site, string profileFolder, CoreWebView2Environment environment, CoreWebView2Controller controller)
    {
        _site = site;
        _profileFolder = profileFolder;
        _environment = environment;
        _controller = controller;
        _core = controller.CoreWebView2;

        // Subscribed at construction so that the end of the browser process always completes
        // _browserExited, whichever of CloseAsync or Dispose closes the controller.
        _environment.BrowserProcessExited += OnBrowserExited;

        var settings = _core.Settings;
        settings.AreDevToolsEnabled = false;              // em produção, não
        settings.IsPasswordAutosaveEnabled = false;       // credenciais são do utilizador
        settings.IsGeneralAutofillEnabled = false;
        settings.AreHostObjectsAllowed = false;           // nenhuma ponte para o código da aplicação
        settings.IsWebMessageEnabled = false;             // nem messaging para páginas web
        settings.IsStatusBarEnabled = true;               // mostra o destino do link

        _core.NavigationStarting += (_, e) =>
        {
            // Relative or unparseable URIs are let through, as are in-site ones. For example,
            // reloading an already loaded page X records (true, X) here; if that reload fails and
            // Source is still X, NavigationCompleted keeps Loaded true.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || _site.IsInside(uri))
            {
                // The snapshot must be taken before _loaded is cleared, or NavigationCompleted
                // would always see a prior state of not loaded.
                _priorNavigation = (_loaded, _core.Source);
                _loaded = false;
                _stateChanged?.Invoke();
                return;
            }

            // Outside the site the navigation is cancelled in every case. Only http, https and
            // mailto are forwarded to the outside opener, and any other scheme is dropped without
            // notice.
            e.Cancel = true;                              // controlo de domínio: o resto sai do browser
            if (uri.Scheme == Uri.UriSchemeHttp
                || uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeMailto)
            {
                _openOutside(uri);
            }
        };
        _core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening a child window. In-site
            // targets load in this same view, outside http and https go to the opener, and mailto
            // or unparseable targets are dropped.
            e.Handled = true;                             // nada de janelas filhas
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            {
                if (_site.IsInside(uri))
                {
                    _core.Navigate(uri.AbsoluteUri);
                }
                else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    _openOutside(uri);
                }
            }
        };
        // A navegação interna da página (`history.pushState`) não dispara
        // `NavigationStarting`/`NavigationCompleted`: estes dois eventos mantêm a
        // interface a par do URL actual.
        _core.SourceChanged += (_, e) => _stateChanged?.Invoke();
        // History entries added by the page also change CanGoBack and CanGoForward, so listeners
        // refresh those as well.
        _core.HistoryChanged += (_, _) => _stateChanged?.Invoke();
        _core.NavigationCompleted += (_, e) =>
        {
            // Success counts as loaded. A failed completion counts as loaded only if the page was
            // loaded when the navigation started and the URL is unchanged, with an exact
            // case-sensitive comparison.
            _loaded = e.IsSuccess || (_priorNavigation.Loaded && string.Equals(_priorNavigation.Url, _core.Source, StringComparison.Ordinal));
            // The sign-in check runs after every completion, successful or not. The returned task
            // is discarded on purpose because the event handler cannot await it.
            _ = BackgroundWork.GuardAsync("sigef.sessao", RefreshSignedInAsync);
        };
        // Runs on every DOMContentLoaded. PreparePageAsync itself decides whether the current page
        // qualifies.
        _core.DOMContentLoaded += (_, _) => BackgroundWork.GuardAsync("sigef.sessao", PreparePageAsync);

        // Downloads: os ficheiros de parcela do SIGEF vão para a pasta de downloads do
        // perfil, com nome único; os .zip ficam no destino do utilizador. Ambos são
        // anunciados a quem aguarda quando terminam.
        _core.DownloadStarting += (_, e) =>
        {
            var operation = e.DownloadOperation;
            // Only the file name of the path that WebView2 proposes is kept, and it is sanitized
            // because it comes from the remote site.
            var fileName = SanitizeFileName(Path.GetFileName(e.ResultFilePath));
            // A parcel needs both a parcel extension and a download URI that the site recognizes
            // relative to the current page. Any .zip is tracked whatever its origin.
            var parcel = SigefParcelFiles.IsParcelExtension(fileName) && _site.IsSigefDownload(operation.Uri, Source);
            var archive = fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            // Neither kind: WebView2 handles the download normally and no Downloaded event fires.
            if (!parcel && !archive)
            {
                return;                                   // download normal do utilizador
            }

            if (parcel)
            {
                // The folder is created lazily on the first parcel download; it is not created
                // when the profile is made.
                Directory.CreateDirectory(DownloadFolder);
                // A name collision gets a numbered suffix. For example, if x.ext already exists,
                // the file is saved as x (2).ext.
                e.ResultFilePath = UniqueFileName(Path.Combine(DownloadFolder, fileName));
                // Handled suppresses WebView2's own download dialog for this transfer. Archives
                // keep the dialog and the default destination.
                e.Handled = true;                         // o ficheiro parcelar assume outro destino
            }

            // The closure captures the parcel flag and the operation. Only the Completed state
            // announces the file, so interrupted downloads are never reported.
            operation.StateChanged += (_, _) =>
            {
                if (operation.State == CoreWebView2DownloadState.Completed)
                {
                    _downloaded?.Invoke(new SigefBrowserDownload(operation.ResultFilePath, parcel));
                }
            };
        };
    }

    /// <summary>Se a última navegação terminou com a página carregada.</summary>
    public bool Loaded { get => _loaded; private set => _loaded = value; }
    /// <summary>
    /// When true, FetchAsync skips the in-page route and goes straight to the cookie request.
    /// </summary>
    internal bool ForceCookieFetch { get => _forceCookieFetch; set => _forceCookieFetch = value; }
    /// <summary>
    /// Counts calls to ViaCookieAsync, incremented before anything in that call can fail.
    /// </summary>
    internal int CookieFetches { get => _cookieFetches; private set => _cookieFetches = value; }

    /// <summary>
    /// Engine exceptions are not caught here, so a closed or failing WebView2 propagates to the
    /// caller.
    /// </summary>
    internal async Task<bool> ProbeAsync()
    {
        var result = await _core.ExecuteScriptAsync(ProbeScript).ConfigureAwait(true);
        // ExecuteScriptAsync returns the JSON encoding of the script's value. A boolean true
        // arrives as true, while the string "true" arrives quoted and therefore counts as false.
        return result == "true";
    }

    /// <summary>
    /// Removes every cookie held by this WebView2 profile, not only the ones for the current site.
    /// </summary>
    internal void ClearCookies() => _core.CookieManager.DeleteAllCookies();

    /// <summary>
    /// Runs only when the object is open and the current URL is a SIGEF page other than login. The
    /// script's return value is ignored.
    /// </summary>
    private async Task PreparePageAsync()
    {
        var url = Source;
        if (!_disposed && url is not null && _site.IsSigef(url) && !_site.IsLogin(url))
        {
            // The head and tail wrap a serialized name that becomes a JavaScript string literal
            // inside window[...]. The script then removes the named field if present, stores a
            // JSON summary of some form values on window and turns off autocomplete on the named
            // form.
            const string head = """
                (() => {
                    const markerName = window[
                """;
            const string tail = """
                ];
                    const marker = document.querySelector(`[name="${markerName}"]`);
                    if (marker) marker.remove();
                    const inputs = [...document.querySelectorAll('input[name]')];
                    const byName = name => inputs.find(input => input.name === name)?.value ?? '';
                    const select = name => [...document.querySelectorAll('select')].find(input => input.name === name)?.value ?? '';
                    const projeto = byName('pgCodProjeto');
                    const setProjeto = projeto === '9' ? '8' : '9';
                    const setup = JSON.stringify({
                        tyouid: byName('tyouid'),
                        ano: select('seAno'),
                        mes: select('seMes'),
                        projeto,
                        setProjeto,
                    });
                    window.__umbrellaSigefSetupProbe = setup;
                    const stale = n => /\b[a-f0-9]{64}\b/.test(n.value ?? '');
                    const proibidos = inputs.filter(n => ['pgPost', 'pgAttr'].includes(n.name) && stale(n));
                    document.querySelectorAll('form[name="eCertModForm"]').forEach(form => form.setAttribute('autocomplete', 'off'));
                    return proibidos.map(n => n.name).join(';');
                })()
                """;
            // JsonSerializer.Serialize adds the quotes and escapes, so the inserted name cannot
            // break out of the surrounding expression.
            var expression = head + JsonSerializer.Serialize("JalteTiaValidationLoad") + tail;
            try
            {
                // The script result is discarded. This call only changes the page.
                await _core.ExecuteScriptAsync(expression).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Transferência de um endereço de exportação do SIGEF na própria sessão do
    /// utilizador: primeiro pelo navegador, depois por pedido HTTP com os cookies da
    /// sessão. Endereços fora do portal da página actual são recusados.
    /// </summary>
    public async Task<SigefFetched> FetchAsync(Uri url)
    {
        // Refused when the object is closed, there is no absolute current URL, the URL is not an
        // export URL, or its scheme, host and non-default port differ from the current page's.
        // That comparison ignores case.
        if (_disposed
            || Source is not { } page
            || !_site.IsExportUrl(url)
            || !string.Equals(page.GetLeftPart(UriPartial.Authority), url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            return SigefFetched.Failed("Transferência do SIGEF impedida (endereço fora do portal).");
        }

        // Unless forced, the browser route is tried first. Any result with Ok false falls through
        // to the cookie request. An Ok result with any HTTP status, including an error status, is
        // returned at once.
        if (!_forceCookieFetch)
        {
            // Primeira via: o próprio navegador, na sessão do utilizador.
            var normal = await ViaBrowserAsync(url).ConfigureAwait(true);
            if (normal.Ok)
            {
                return normal;
            }
        }

        return await ViaCookieAsync(url).ConfigureAwait(true);
    }

    /// <summary>Transferência por script executado na página, lida pelo protocolo DevTools.</summary>
    private async Task<SigefFetched> ViaBrowserAsync(Uri url)
    {
        // The fetch is a POST with same-origin credentials and no cache, so it uses the page's own
        // session cookies. A rejected fetch resolves to {ok:false} instead of throwing.
        const string head = "fetch(";
        // The body is turned into a binary string in 0x8000-byte batches to keep each
        // fromCharCode.apply argument list bounded, and then base64-encoded with btoa. For
        // example, a 70000-byte body takes three batches: 32768, 32768 and 4464 bytes.
        const string tail = """
            , {method:"POST", credentials:"same-origin", cache:"no-store", headers:{"X-Requested-With":"XMLHttpRequest"}}).then(async r => {
                const buf = await r.arrayBuffer();
                let bin = "";
                const arr = new Uint8Array(buf);
                const batch = 0x8000;
                for (let i = 0; i < arr.length; i += batch) bin += String.fromCharCode.apply(null, arr.subarray(i, i + batch));
                return JSON.stringify({ok: true, status: r.status, redirected: r.redirected, type: r.headers.get("content-type") || "", body: btoa(bin)});
            }).catch(() => JSON.stringify({ok: false}))
            """;
        // The URL is JSON-serialized so that it enters the script as a quoted, escaped string
        // literal.
        var expression = head + JsonSerializer.Serialize(url.AbsoluteUri) + tail;
        try
        {
            // awaitPromise makes Runtime.evaluate wait for the fetch to settle, and returnByValue
            // places the resulting string in result.value of the DevTools reply.
            var payload = JsonSerializer.Serialize(new { expression, awaitPromise = true, returnByValue = true });
            var raw = await _core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", payload).ConfigureAwait(true);
            using var document = JsonDocument.Parse(raw);
            // The DevTools reply must contain result.value as a string. Anything else, including a
            // thrown page exception without a value, is treated as failure.
            if (!document.RootElement.TryGetProperty("result", out var result)
                || !result.TryGetProperty("value", out var text)
                || text.ValueKind != JsonValueKind.String)
            {
                return SigefFetched.Failed("Transferência do SIGEF NãO completada (resposta inesperada).");
            }

            // The value is the JSON text built by the script, so it is parsed a second time.
            using var reply = JsonDocument.Parse(text.GetString() ?? string.Empty);
            var value = reply.RootElement;
            // Only an object whose ok is the JSON literal true proceeds. The {ok:false} from a
            // rejected fetch stops here.
            if (value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty("ok", out var ok)
                || ok.ValueKind != JsonValueKind.True)
            {
                return SigefFetched.Failed("Transferência do SIGEF NãO completada (resposta inesperada).");
            }

            // GetProperty throws KeyNotFoundException when a field is missing, wrong JSON kinds
            // throw InvalidOperationException and bad base64 throws FormatException. The filter
            // below turns all of them into a failed result.
            return new SigefFetched(
                true,
                value.GetProperty("status").GetInt32(),
                value.GetProperty("redirected").GetBoolean(),
                value.GetProperty("type").GetString() ?? string.Empty,
                Convert.FromBase64String(value.GetProperty("body").GetString() ?? string.Empty));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or JsonException or FormatException
            or KeyNotFoundException or ArgumentException)
        {
            return SigefFetched.Failed("Transferência do SIGEF NãO completada (resposta inesperada).");
        }
    }

    /// <summary>
    /// Segunda via: pedido HTTP próprio com os cookies da sessão do WebView2, sem seguir
    /// redireccionamentos.
    /// </summary>
    private async Task<SigefFetched> ViaCookieAsync(Uri url)
    {
        try
        {
            CookieFetches++;
            var container = new System.Net.CookieContainer();
            foreach (var cookie in await _core.CookieManager.GetCookiesAsync(url.AbsoluteUri).ConfigureAwait(true))
            {
                // Only each cookie's name and value are copied. The container scopes them to url,
                // so domain, path, expiry and secure flags from WebView2 are not carried over. An
                // invalid cookie value throws CookieException, which is caught below.
                container.Add(url, new System.Net.Cookie(cookie.Name, cookie.Value));
            }

            // With automatic redirects off, a 3xx response comes back as is, so the caller sees
            // the redirect instead of the page it leads to.
            using var handler = new HttpClientHandler { CookieContainer = container, UseCookies = true, AllowAutoRedirect = false };
            // A request longer than 15 seconds throws TaskCanceledException, which is reported as
            // a failed transfer.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            // The WebView2 user agent and the current page as referrer make the request look like
            // one from the embedded page. Referrer is null when there is no current URL.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(_core.Settings.UserAgent);
            client.DefaultRequestHeaders.Referrer = Source;
            using var response = await client.GetAsync(url).ConfigureAwait(true);
            var status = (int)response.StatusCode;
            // The body is read only for status 200. For example, a 302 gives redirected true and
            // an empty body, and a 204 gives redirected false and an empty body.
            var body = status == 200 ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true) : [];
            // Ok is true for every status that arrives, so callers must check the status
            // themselves.
            return new SigefFetched(true, status,
                status is >= 300 and < 400, response.Content.Headers.ContentType?.MediaType ?? string.Empty, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or COMException or InvalidOperationException
            or System.Net.CookieException or FormatException)
        {
            return SigefFetched.Failed("Transferência do SIGEF NãO completada (resposta inesperada).");
        }
    }

    public SigefSite Site => _site;
    public string ProfileFolder => _profileFolder;
    /// <summary>
    /// Derived from the profile folder on each access. The directory exists only after the first
    /// parcel download.
    /// </summary>
    public string DownloadFolder => Path.Combine(_profileFolder, "Downloads");
    public event Action? StateChanged
    {
        // Explicit accessors expose the private delegate fields, which lets the internal handlers
        // invoke them directly with a null check.
        add => _stateChanged += value;
        remove => _stateChanged -= value;
    }
    public event Action<SigefBrowserDownload>? Downloaded
    {
        add => _downloaded += value;
        remove => _downloaded -= value;
    }
    public Action<Uri> OpenOutside { get => _openOutside; set => _openOutside = value; }
    /// <summary>
    /// Parsed again on every access and null when WebView2 reports a URL that is not absolute. Most
    /// guards in this class rely on that null.
    /// </summary>
    public Uri? Source => Uri.TryCreate(_core.Source, UriKind.Absolute, out var uri) ? uri : null;
    public bool CanGoBack => _core.CanGoBack;
    public bool CanGoForward => _core.CanGoForward;
    /// <summary>Sessão iniciada no SIGEF, segundo a última verificação da página.</summary>
    public bool SignedIn { get => _signedIn; private set => _signedIn = value; }
    /// <summary>A URL actual é a página de autenticação.</summary>
    public bool OnLogin => Source is { } page && _site.IsLogin(page);

    /// <summary>
    /// Versão do runtime do WebView2 instalado, ou null quando falta ou não carrega.
    /// Nunca lança.
    /// </summary>
    public static string? RuntimeVersion()
    {
        // Reads the installed runtime version without creating an environment or a window.
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        // Dependência ausente, DLLs da pasta errada ou arquitetura diferente.
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or DllNotFoundException or BadImageFormatException or COMException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cria o WebView2 com perfil próprio na pasta do site, como filho da janela
    /// <paramref name="parent"/>.
    /// </summary>
    public static async Task<SigefBrowser> CreateAsync(nint parent, SigefSite site)
    {
        // The site's profile folder becomes the WebView2 user data folder, so cookies and other
        // browsing data stay there between runs.
        var folder = site.ProfileFolder;
        Directory.CreateDirectory(folder);

        // The browser language follows the current UI culture name, for example pt-PT.
        var options = new CoreWebView2EnvironmentOptions { Language = System.Globalization.CultureInfo.CurrentUICulture.Name };
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: folder, options: options).ConfigureAwait(true);
        // parent is a native window handle. ConfigureAwait(true) resumes on the captured context,
        // so the controller is created and used on the thread that made the call, which WebView2
        // requires.
        var controller = await environment.CreateCoreWebView2ControllerAsync(parent).ConfigureAwait(true);
        // White shows behind the page while content is still loading.
        controller.DefaultBackgroundColor = Color.White;

        return new SigefBrowser(site, folder, environment, controller);
    }

    /// <summary>
    /// Programmatic navigation still passes through NavigationStarting, so outside URLs are
    /// cancelled and sent to the opener.
    /// </summary>
    public void Navigate(Uri uri) => _core.Navigate(uri.AbsoluteUri);
    public void Home() => Navigate(_site.Home);
    public void Back() { if (_core.CanGoBack) { _core.GoBack(); } }
    public void Forward() { if (_core.CanGoForward) { _core.GoForward(); } }
    public void Reload() => _core.Reload();
    /// <summary>
    /// Each dimension is clamped to at least 1 pixel and the view is always anchored at the
    /// parent's origin. For example, SetBounds(0, 300) gives a 1 by 300 view.
    /// </summary>
    public void SetBounds(int width, int height) => _controller.Bounds = new Rectangle(0, 0, Math.Max(1, width), Math.Max(1, height));
    public bool Visible { get => _controller.IsVisible; set => _controller.IsVisible = value; }
    public void Focus() => _controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
    /// <summary>
    /// Destination for ordinary downloads and archives. Parcel downloads override it through
    /// ResultFilePath.
    /// </summary>
    public string DefaultDownloadFolder { get => _core.Profile.DefaultDownloadFolderPath; set => _core.Profile.DefaultDownloadFolderPath = value; }

    /// <summary>Imagem PNG da página, em memória.</summary>
    public async Task<byte[]> CaptureAsync()
    {
        using var stream = new MemoryStream();
        // The preview is written straight into the memory stream and returned as one byte array.
        await _core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream).ConfigureAwait(true);
        return stream.ToArray();
    }

    /// <summary>Sucesso da próxima navegação; null quando o prazo se esgota.</summary>
    public async Task<bool?> WaitNavigationAsync(TimeSpan timeout)
    {
        // Only a completion raised after this subscription is seen. A navigation that finished
        // before the call is missed, and the method waits for the next one or for the timeout.
        var settled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => settled.TrySetResult(e.IsSuccess);
        _core.NavigationCompleted += OnCompleted;
        try
        {
            // Whichever finishes first wins. For example, with a 5-second timeout and no
            // navigation, the result is null. Result is read only when the completion task has
            // already finished, so it does not block.
            return await Task.WhenAny(settled.Task, Task.Delay(timeout)) == settled.Task ? settled.Task.Result : (bool?)null;
        }
        finally
        {
            // Removing the handler in finally keeps repeated calls from piling up subscriptions on
            // the shared event.
            _core.NavigationCompleted -= OnCompleted;
        }
    }

    /// <summary>
    /// Fecha o motor (limpando antes os dados de navegação, se pedido) e aguarda até
    /// oito segundos pelo fim do seu processo.
    /// </summary>
    public async Task CloseAsync(bool clear = false)
    {
        // A second call, or a call after Dispose, returns at once because both share the _disposed
        // flag.
        if (_disposed)
        {
            return;
        }

        if (clear)
        {
            // Clearing runs while the profile is still attached, before the object is marked
            // closed.
            try { await _core.Profile.ClearBrowsingDataAsync().ConfigureAwait(true); }
            catch (COMException)
            {
                // o perfil pode já estar desligado; o fecho segue.
            }
        }

        // The object is marked closed before Close, so page reads, fetches and sign-in checks that
        // start afterwards return empty or failed results.
        _disposed = true;
        _controller.Close();
        // Waits up to eight seconds for the process to exit. A timeout is not reported, and the
        // method returns normally either way.
        _ = await Task.WhenAny(_browserExited.Task, Task.Delay(TimeSpan.FromSeconds(8))).ConfigureAwait(true);
    }

    // Substitui carateres ilegais e remove pontos finais (Windows trunca em silêncio):
    // o nome vem de um portal externo, nunca é confiável para caminho de ficheiro.
    internal static string SanitizeFileName(string name)
    {
        // Each invalid file-name character becomes an underscore, then surrounding whitespace and
        // trailing dots are removed. For example, a:b?.pdf. becomes a_b_.pdf.
        var clean = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name left empty, such as one made only of dots, becomes download.bin.
        return clean.Length > 0 ? clean : "download.bin";
    }

    // Sufixa "(2)", "(3)"… ao nome existente para ficheiros repetidos.
    internal static string UniqueFileName(string path)
    {
        // A free path is returned unchanged and nothing is created, so the name is only reserved
        // once the caller writes the file.
        if (!File.Exists(path))
        {
            return path;
        }

        // The paths used here come from Path.Combine with a folder, so the directory part is
        // present.
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Counting starts at 2 and stops at the first free name. For example, if x.ext and x
        // (2).ext both exist, the result is x (3).ext.
        for (var index = 2; ; index++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Lê por script os dados da página de parcela actual. Vazio fora dessa página ou
    /// quando o motor falha.
    /// </summary>
    public async Task<SigefPageData> ReadPageAsync()
    {
        // Nunca rede nem RPC ao destino: páginas externas recebem zero bytes.
        if (_disposed || Source is not { } page || !_site.TryParcelPage(page, out _))
        {
            // Returns without running any script unless the current URL parses as a parcel page.
            return SigefPageData.Empty;
        }

        // The script returns a JSON string. With no visible .farol panel it returns only a title
        // taken from the document title and an id. Otherwise it builds an object with title, id,
        // full and partial declaration counts, form values, action labels and declaration lists
        // read from the panel.
        const string expression = """
            (() => {
                const portal = 'https://sigef.incra.gov.br/expConfrontacao/';
                const sliceAfter = text => text.includes(portal) ? text.slice(text.indexOf(portal) + portal.length).trimStart() : '';
                const simples = document.querySelector('.smallText.font7.left');
                const id = simples && /^id[:\s]*([\d.-]+)/i.exec((simples.textContent ?? '').trim());
                const panel = Array.from(document.querySelectorAll('.farol')).find(item => item.getClientRects().length > 0 && item.offsetParent !== null);
                if (!panel) return JSON.stringify({title: sliceAfter(document.title), id: id ? id[1] : ''});
                const t = s => (s ?? '').replace(/\s+/g, ' ').trim();
                const popup = Array.from(panel.querySelectorAll('[role="tooltip"], [aria-live], [title*="id"]')).map(node => node.getAttribute('title') ?? node.textContent).map(t).find(text => /^id[:\s]/i.test(text));
                const rotulo = (scope, re) => {
                    const node = Array.from(scope.querySelectorAll('*')).find(n => {
                        const cls = String(n.className ?? '');
                        return cls.includes('span3') && !cls.includes('span3m') && re.test(t(n.textContent));
                    });
                    const attrs = [':last-of-type', ':last-child'];
                    const cell = node && attrs.map(a => node.parentElement?.querySelector('[class*="farolLabel"]' + a)).find(value => value);
                    return cell ? t(cell.textContent) : null;
                };
                const match = texto => /^(\d+)\s*\/\s*(\d+)$/.exec(texto);
                const dentro = Array.from(panel.querySelectorAll('.span3, .span6'))
                    .map(n => match(t(n.textContent)))
                    .find(Boolean);
                const totalCheio = 'Total de Declarações';
                const totalParcial = 'Declarações selecionadas';
                const getClientValue = (cells, label, suffix = '') => {
                    const scope = cells?.split('|')[0].split('/')[0].split('_')
                        .reduce((result, part) => [result[0], `${result[1]}${result[1] ? '_' : ''}${part}`], ['pnlFarol', ''])[1] || 'pnlFarol';
                    const exact = (panel, from) => {
                        const node = Array.from(panel.querySelectorAll('.farol:not(.farolBar) *')).find(n => t(n.textContent || n.value) === label);
                        return (() => {
                            const labelNode = Array.from(panel.querySelectorAll('.farol:not(.farolBar) *')).find(n => t(n.textContent || n.value) === label);
                            if (labelNode?.parentElement && !labelNode.parentElement.querySelector('[id]')) from = labelNode.parentElement.closest('.farol, .cellFarol, .fieldset') ?? labelNode.parentElement;
                            if (labelNode && !from.querySelector('[id]')) {
                                from = labelNode;
                                while (from.parentElement && !from.parentElement.querySelector('[id]')) from = from.parentElement.closest('.search div') ?? from.parentElement;
                            }
                            return panel.querySelector('[id$="' + from.querySelector('[id]').id.slice(scope.length + 1) + suffix + '"]') ?? null;
                        })();
                    };
                    const pick = panel => {
                        const box = exact(panel, panel);
                        return box ? t(box.value ?? box.textContent ?? box.getAttribute('value')) : '';
                    };
                    const image = texto => /^(\d+)\s*\/\s*(\d+)$/.exec(texto);
                    const normal = panel => match(t(panel.querySelector(cells ? '#' + cells : '.smallText.font7.right')?.textContent));
                    const actions = panel => Array.from(panel.querySelectorAll('input:checked,[aria-pressed="true"],[aria-checked="true"]')).map(n => t(n.value ?? n.getAttribute('aria-label') ?? n.getAttribute('title') ?? n.textContent)).filter(value => value && !/(^Certidão:|^Img$)/.test(value));
                    if (label === 'Declarações:' && suffix === '') { const dev = normal(panel); return dev ? dev[1] + '/' + dev[2] : pick(document) || pick(panel); }
                    if (label === 'Declarações:' && suffix === 'MostraQuantidades') { const dev = normal(panel); return dev ? dev[1] + '/' + dev[2] : pick(panel); }
                    if (label === 'Declarações:' && suffix === 'FiltraQuantidades') { const sync = cells?.split('|')[2] || ''; const target = sync && panel.querySelector('#' + sync); const from = target?.closest('.farol, .cellFarol, .col, div'); const fields = panel.querySelectorAll('input,textarea,:not([aria-hidden="true"])'); const values = [...new Set(Array.from(fields).map(t).filter(value => /^\d+$/.test(value) && Number(value) <= 999999))].filter(value => value !== t(document.querySelector('#ContentPlaceHolder1_pnlFarol #ContentPlaceHolder1_cpnGetLOEsCert_edtLOECarregadas')?.value)); const near = (value, node) => { let gap = Infinity; for (let anchor = node; anchor && gap === Infinity; anchor = anchor.parentElement) if (anchor.contains(value)) gap = 0; for (let before = node; before; before = before.previousElementSibling) if (before === value) gap = Math.min(gap, 1); for (let after = node; after; after = after.nextElementSibling) if (after === value) gap = Math.min(gap, 2); return gap + Math.abs((value.getBoundingClientRect().left - node.getBoundingClientRect().left) / 1e4) + Math.abs((value.getBoundingClientRect().top - node.getBoundingClientRect().top) / 1e4); }; return values.sort((left, right) => near(panel.querySelector('#' + left), from) - near(panel.querySelector('#' + right), from))[0] || pick(panel); }
                    if (actions(panel).some(value => /^(Remover todas|Cancelar Tudo)$/.test(value))) return 'all';
                    const textFarol = Array.from(panel.querySelectorAll('.farol:not(.farolBar)')).find(node => /Informe o n/i.test(node.textContent ?? '') && /filtro/i.test(node.textContent ?? ''));
                    const hints = Array.from(panel.querySelectorAll('.farol:not(.farolBar) *')).filter(node => /^Ano \(ex\. 2019\):$/.test(t(node.textContent)) && t(node.closest('.farol, .cellFarol, .fieldset')?.textContent).includes('Matr'));
                    if (suffix === 'suffixes' && hints.length > 0) { return JSON.stringify(hints.map(hint => { const box = exact(panel, hint); return {text: t(box.value ?? box.textContent ?? box.getAttribute('value')), id: box.id.slice(scope.length + 1)}; })); }
                    if (hints.length > 0) { const box = exact(panel, hints[hints.length - 1]); return box ? t(box.value ?? box.textContent ?? box.getAttribute('value')) : ''; }
                    if (textFarol) { const box = textFarol.querySelector('input[type="text"], [data-val], .Moe, .baseModal'); return box ? t(box.value ?? box.textContent ?? box.getAttribute('value')) : ''; }
                    const model = normal(panel); if (model) return model[1] + '/' + model[2];
                    return pick(panel);
                };
                const json = value => JSON.stringify(value && {title: value.title, id: value.raw ?? value.identifier ?? (value.identifier ? String(value.identifier) : ''), full: value.full || '', partial: value.partial || ''});
                const snapshot = () => {
                    const descendants = () => Array.from(panel.getElementsByTagName('*'));
                    const idOf = node => node.id ?? node.identifier;
                    const classOf = node => String(node.className ?? '');
                    const valueOf = node => t(node.textContent ?? node.value);
                    const numberOf = text => /^\d+$/.test(text) ? Number(text) : 0;
                    const oecById = new Map();
                    const oecLists = [];
                    for (const node of descendants()) {
                        const name = idOf(node) ?? '';
                        if (!/cpnGetLOEs|Unidades\b|(?:^|_)Unidades$/.test(name) || !document.getElementById(name)) continue;
                        const list = [];
                        for (let row = node; row; row = row.parentElement) {
                            const children = descendants();
                            const start = children.indexOf(row) + 1;
                            const end = children.findIndex((other, index) => index >= start && classOf(other).includes('search'));
                            const rows = (end < 0 ? children.slice(start) : children.slice(start, end)).filter(item => classOf(item).includes('row'));
                            for (const item of rows) {
                                const light = descendants().find(inner => classOf(inner).includes('caret'));
                                const identifier = descendants().filter(inner => classOf(inner).split(/\s+/).includes('badge') && valueOf(inner)).map(valueOf)[0];
                                if (light && light.nextElementSibling === panel || !Number.isSafeInteger(numberOf(identifier))) continue;
                                const id = numberOf(identifier);
                                if (list.some(other => other.id === id)) continue;
                                list.push({id, ok: light && classOf(light).includes('btn-success')});
                                if (!oecById.has(id)) oecById.set(id, {status: light && classOf(light).includes('btn-success') ? 'OK' : 'Pendente', total: [...list]});
                            }
                            if (rows.some(item => descendants().some(inner => classOf(inner).includes('caret') && inner.nextElementSibling === panel))) break;
                            rows.forEach(item => item.style.border = '3px solid blue');
                            const names = Array.from(panel.querySelectorAll('[id]')).map(idOf);
                            const full = out.habilitado === 'required=required' ? !names.includes('cpnGetLOEsCert_cbDeclaracoes') && !Boolean(panel.querySelector('input[type="message"]')) : Boolean(panel.querySelector('input[type="radio"][name$="$rdbInteressadaExibeTipo"][readonly="readonly"] + label'));
                            const partial = hints.some(hint => document.getElementById(scope + '_' + hint.id.slice(scope.length + 1) + 'MostraQuantidades'));
                            oecById.set(0, {status: full ? 'OK' : partial ? 'Informado' : 'Pendente', full, partial});
                        }
                        panel.querySelectorAll('[id]').forEach(item => item.style.border = '3px solid green');
                        oecLists.push(JSON.stringify(list.sort((left, right) => left.id - right.id)));
                        panel.querySelectorAll('[id]').forEach(item => item.style.border = '3px solid purple');
                        const visiblePanel = descendants().find(inner => document.querySelector('#cptLOE'));
                        visiblePanel && (visiblePanel.style.border = '3px solid red');
                    }
                    return JSON.stringify({oecById: Object.entries(oecById).sort(([left], [right]) => Number(left) - Number(right)), oecLists});
                };
                const out = {
                    title: t(panel.querySelector('.smallText.font7.right')?.textContent),
                    id: t(popup ?? document.querySelector('button.image.btn')?.getAttribute('aria-label') ?? panel.querySelector('.smallText.font7.left')?.textContent).replace(/^id\s*:\s*/i, ''),
                    full: panel.querySelector('.farol input[type="message"]') ? '' : totalCheio + ': ' + (dentro ? dentro[2] : t(rotulo(panel, new RegExp('^' + totalCheio + ':'))) || '?'),
                    partial: totalParcial + ': ' + (dentro ? dentro[1] : t(rotulo(panel, new RegExp('^' + totalParcial + ':'))) || '?'),
                    number: getClientValue(),
                    habilitado: getClientValue(null, 'Enabled:', 'Enabled'),
                    actions: [null, 'Limpar Filtro', 'Recarregar'].map(ignored => ignored === null ? actions(panel) : Array.from(panel.querySelectorAll(ignored === 'Limpar Filtro' ? '[type="image"]' : '.smallText.font6.bolder.left')).map(node => t(node.value ?? node.textContent)).filter(value => value)).map(sorted => Array.from(new Set(sorted)).sort()),
                    matricula: getClientValue(null, 'Id:', 'Matricula0') + '/' + getClientValue(null, 'Ano (ex. 2019):', 'Matricula1') ? 'suffixes' : getClientValue(panel),
                    requerente: ['pcpfConnect!Nome', 'pPessoalSigef!NomePessoa', 'pessoaHome!Nome', 'pessoaIdentificacao!Nome', 'pessoaIdentificacao!Nome', 'pessoaReqCertPublica!Nome', 'pConfGetDadosRequerente!Nome'].map(pelrimex => getClientValue(pelrimex)),
                    listasOEC: false,
                    alerta: getClientValue(null, 'hiAlerta') === 'pgCEmail',
                    oecById: new Map(),
                    oecLists: ['pnlFarol_cpnPreGetLOEsCert_cbxDeclarPendentesSel_A0_Unidades', 'pnlFarol_cpnGetLOEsCert_cbxSelActive_A0_Unidades', 'pnlFarol_cpnGetLOEsCert_cbDeclaracoes_A0_Unidades'].map(pelrimex => decodeURIComponent(getClientValue(pelrimex, 'Enabled:', 'Enabled').replace(/%7C/g, '|').split('|').find(item => item.startsWith('cbDeclaracao_')) || pelrimex.split('_')[1] || '')),
                };
                return JSON.stringify(out);
            })()
            """;
        try
        {
            // ExecuteScriptAsync JSON-encodes the script's string result, so raw is a quoted JSON
            // string that holds the JSON object text, and SigefPageData.Parse receives it in that
            // form.
            var raw = await _core.ExecuteScriptAsync(expression).ConfigureAwait(true);
            return SigefPageData.Parse(raw);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // A closed or failing engine gives the same empty result as an unsupported page.
            return SigefPageData.Empty;
        }
    }

    // Ao terminar a navegação numa página do SIGEF, verifica por script se há sessão
    // iniciada. Nunca lança: com o destino fechado, o RPC morre por `COMException`.
    private async Task RefreshSignedInAsync()
    {
        // Starts as false, so a closed object, a non-SIGEF page or an engine error all report
        // signed out.
        var signedIn = false;

        if (!_disposed && Source is { } page && _site.IsSigef(page))
        {
            try
            {
                // Both parts are constants, so the label is joined into the script at compile
                // time. The check compares the text of the element with id login against that
                // label.
                const string probe = "document.getElementById('login')?.innerText === \"" + FigaroLabels.PortalSigefBruto + "\"";
                // Only a JSON true counts as signed in, as in ProbeAsync.
                signedIn = await _core.ExecuteScriptAsync(probe).ConfigureAwait(true) == "true";
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
            }
        }

        // Set before the event, so StateChanged handlers read the new value.
        SignedIn = signedIn;
        if (signedIn)
        {
            // Only a positive check marks the profile. A later false result leaves that mark in
            // place.
            SigefBrowserProfile.MarkSignedIn(ProfileFolder);
        }

        // Raised after every check, even when SignedIn did not change.
        _stateChanged?.Invoke();
    }

    /// <summary>
    /// Closes the controller without clearing data and without waiting for the process. Because it
    /// shares _disposed with CloseAsync, only the first of the two actually closes anything.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _controller.Close();
        }
    }

    /// <summary>
    /// TrySetResult ignores further exit events once the task has completed.
    /// </summary>
    private void OnBrowserExited(object? sender, CoreWebView2BrowserProcessExitedEventArgs e) => _browserExited.TrySetResult();
}
