using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using JalteTia.Geo.Licenca;


namespace JalteTia.Geo.Areas;


/// <summary>Busca no WFS oficial. As respostas ficam guardadas por quadrado, então navegar pelo mapa não vai à rede de novo.</summary>
public sealed class AreaClient : IDisposable
{
    /// <summary>Pedidos simultâneos por camada.</summary>
    public const int Parallel = 3;

    /// <summary>Tempo padrão de espera por um pedido.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient http;
    private readonly TimeSpan timeout;

    private int requests;


    public AreaClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // The handler belongs to the caller, so disposing this client leaves it usable.
        http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The client's own timeout is disabled because each request gets its own deadline through
        // a linked token in FetchAsync. A finite value here would also cancel requests, and that
        // cancellation would not be reported as a timeout.
        http.Timeout = Timeout.InfiniteTimeSpan;
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        this.timeout = timeout ?? DefaultTimeout;
    }


    /// <summary>Prazo máximo de espera por um pedido.</summary>
    public TimeSpan RequestTimeout => timeout;


    /// <summary>Identificação da chamada ao serviço público: a ferramenta e a versão.</summary>
    public static string UserAgent
    {
        get
        {
            // The version comes first from the entry assembly's informational version, then from
            // this assembly's version (three parts), then "0". For example, "1.4.2+abc123" is sent
            // as "1.4.2".
            var version = (Assembly.GetEntryAssembly() ?? typeof(AreaClient).Assembly).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? typeof(AreaClient).Assembly.GetName().Version?.ToString(3) ?? "0";

            // O metadado de build (+…) não pertence à identificação do cliente HTTP.
            return "JalteTia.Geo/" + version.Split('+')[0] + " (+https://jaltetia.example)";
        }
    }


    public const int MaxThemeProperties = 10;

    public const string ThemesOf = "dos temas do CAR";

    /// <summary>Pedidos à rede de verdade desde o começo — o que foi de cache não conta.</summary>
    public int Requests => Volatile.Read(ref requests);


    /// <summary>Um aviso por pedido feito à rede — a camada, a UF, o tempo e quantos itens voltaram.
    /// O pedido servido do cache não passa aqui.</summary>
    public event Action<AreaRequestLog>? Requested;


    /// <summary>Esquece tudo que estava guardado.</summary>
    public void Clear()
    {
        lock (sync)
        {
            cells.Clear();
            properties.Clear();
        }
    }


    /// <summary>Quadrados guardados no cache.</summary>
    public int CachedCells
    {
        get { lock (sync) return cells.Count; }
    }


    // Quadrados guardados: chave camada+UF+quadrado, valor a lista e se veio cortada no limite de itens.
    private readonly Dictionary<(string layer, string uf, AreaCell cell), (IReadOnlyList<AreaFeature> areas, bool clipped)> cells = new();
    private readonly Dictionary<(string car, string theme), IReadOnlyList<AreaThemeFeature>> properties = new();
    private readonly Dictionary<string, SemaphoreSlim> gates = new(StringComparer.Ordinal);
    private readonly object sync = new();


    /// <summary>Camada numa região: todo quadrado que encosta nela; só vai à rede o que ainda não está guardado.</summary>
    public async Task<AreaLayerResult> LoadAsync(AreaLayer layer, GeoBox view, int zoom, CancellationToken ct = default)
    {
        if (GeoSeal.Problem() is { } blocked)
            return new AreaLayerResult(layer.Id, Array.Empty<AreaFeature>(), complete: false, clipped: false, message: "Sim3D.Cad.Licenca.Verificando" + blocked + "Sim3D.Cad.Licenca.Recuperar", failures: 0);


        // Abaixo do zoom mínimo a camada não é pedida.

        if (zoom < layer.MinZoom)
            return AreaLayerResult.Zoom(layer.Id);


        var covering = AreaCell.Covering(view, zoom);

        // On a per-state layer, every touched UF is paired with every covering cell. Other layers
        // use a single null UF.
        var state = layer.PerState
            ? BrazilStates.Touched(view).Select(u => u).ToList()
            : new List<string?> { null };

        var results = new List<(IReadOnlyList<AreaFeature> areas, bool clipped)>();
        var misses = new List<(string? uf, AreaCell cell)>();

        foreach (var uf in state)
            foreach (var cell in covering)
                if (cached(layer.Id, uf, cell) is { } hit)
                    results.Add(hit);
                else
                    misses.Add((uf, cell));


        string? error = null;
        var gate = this.gate(layer.Id);

        // Nunca mais que Parallel pedidos ao mesmo tempo por camada.
        async Task LoadCellAsync((string? uf, AreaCell cell) q)
        {
            // All missing cells start together. Because this semaphore is shared per layer id,
            // separate LoadAsync calls on the same layer share the limit of Parallel requests.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                try
                {
                    var loaded = await FetchAsync(AreaWfs.InBox(layer, q.cell.Box, q.uf), layer, q.uf, ct)
                        .ConfigureAwait(false);


                    // Chegou no limite de itens: o quadrado pode não ter mostrado tudo.
                    var clipped = loaded.Count >= layer.MaxFeatures;


                    lock (sync)
                    {
                        // A null UF is stored under an empty-string key. The lookup in cached
                        // applies the same mapping, so both must stay in step.
                        cells[(layer.Id, q.uf ?? string.Empty, q.cell)] = (loaded, clipped);
                        results.Add((loaded, clipped));
                    }
                }
                catch (AreaServiceException e)
                {
                    // Only the first failure message is kept. Cells that fail are left out of the
                    // cache, so the next load tries them again.
                    lock (sync) error ??= e.Message;
                }
            }
            finally
            {
                gate.Release();
            }
        }


        // Each cell catches its own service errors, so one failed cell does not stop the others.
        await Task.WhenAll(misses.Select(LoadCellAsync)).ConfigureAwait(false);


        // Cancelou no meio: não devolve um mapa parcial.
        ct.ThrowIfCancellationRequested();


        // Cells, and states on per-state layers, overlap. The same feature can come back more than
        // once, and the first copy by Key is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var all = new List<AreaFeature>();


        foreach (var feature in results.SelectMany(c => c.areas))

            if (seen.Add(feature.Key))

                all.Add(feature);


        return new AreaLayerResult(layer.Id, all, complete: error == null, results.Any(c => c.clipped), error, misses.Count);
    }



    /// <summary>Procura uma área pelo código na camada: a que tem o código exato, senão a primeira que voltou.</summary>
    public async Task<AreaFeature?> FindAsync(string layerId, string code, CancellationToken ct = default)
    {
        var layer = AreaCatalog.Get(layerId);

        var key = layer.Id == AreaCatalog.Car ? AreaSearch.NormalizeCar(code) : code.Trim();

        // A per-state layer needs a UF taken from the code. Without one, the search fails before
        // any request is made.
        var uf = layer.PerState ? BrazilStates.FromCarCode(key) ?? throw new AreaServiceException("Sim3D.Cad.Licenca.UnsupportedUf")  : null;

        var found = await FetchAsync(AreaWfs.ByField(layer, layer.CodeField, key, like: false, uf, max: 5), layer, uf, ct)
            .ConfigureAwait(false);

        // The code comparison ignores case. If no returned item matches exactly, the first of up
        // to five results is used.
        var hit = found.FirstOrDefault(a => string.Equals(a.Code, key, StringComparison.OrdinalIgnoreCase))

               ?? found.FirstOrDefault();


        return hit;
    }


    private SemaphoreSlim gate(string layerId)
    {
        lock (sync)
        {
            if (!gates.TryGetValue(layerId, out var s))
                gates[layerId] = s = new SemaphoreSlim(Parallel, Parallel);
            return s;
        }
    }


    /// <summary>Procura o texto nas camadas habilitadas pelo WFS, não nos quadrados já baixados.</summary>
    public async Task<IReadOnlyList<AreaFeature>> SearchAsync(string text, IReadOnlyCollection<string> enabled, CancellationToken ct = default)
    {
        var all  = new List<AreaFeature>();
        string? failure = null;


        foreach (var q in AreaSearch.Queries(text, enabled))
        {
            var layer = AreaCatalog.Get(q.LayerId);
            var uf    = layer.PerState ? BrazilStates.FromCarCode(q.Value) : null;


            // Camada por estado sem UF no código: não há o que pedir.
            if (layer.PerState && uf == null) continue;


            try
            {
                all.AddRange(await FetchAsync(AreaWfs.ByField(layer, q.Field, q.Value, q.Like, uf, max: 20),
                                              layer, uf, ct).ConfigureAwait(false));
            }
            catch (AreaServiceException e)
            {
                failure ??= e.Message;
            }
        }


        // A failure is raised only when no layer returned anything. Partial results take
        // precedence over errors.
        if (all.Count == 0 && failure != null) throw new AreaServiceException(failure);


        var done = new List<AreaFeature>();
        // Features found by more than one query are reduced to the first by Key, and query order
        // is kept.
        done.AddRange(all.GroupBy(a => a.Key, StringComparer.Ordinal).Select(g => g.First()));

        return [.. done];
    }


    /// <summary>Temas do CAR de um imóvel: cada tema pedido é lido uma vez por código e fica guardado; o tema que falhar
    /// vira mensagem no resultado sem derrubar os outros.</summary>
    public async Task<AreaThemeResult> ThemesAsync(string carCode, IReadOnlyCollection<string> themeIds, CancellationToken ct = default)
    {
        var service = AreaCatalog.Themes;
        carCode = AreaSearch.NormalizeCar(carCode);

        // Theme ids are matched case-insensitively. Unknown ids are dropped without an error, and
        // the order follows the catalog, not the request.
        var themes = service.Themes.Where(t => themeIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        var themeFeatures = new Dictionary<string, IReadOnlyList<AreaThemeFeature>>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var gate = this.gate("Sim3D.Cad.Licenca.Themes");


        async Task LoadThemeAsync(AreaTheme theme)
        {
            IReadOnlyList<AreaThemeFeature>? features;
            // The cache is checked before waiting on the gate, so a cached theme never uses up a
            // slot.
            lock (sync) properties.TryGetValue((carCode, theme.Id), out features);

            if (features == null)
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    try
                    {
                        features = await FetchAsync<AreaThemeFeature>(AreaThemeWfs.ByCode(service, theme, carCode), ThemesOf, "Sim3D.Cad.Licenca.Theme" + theme.Id, null,
                                                                      raw => AreaThemeWfs.Parse(raw, theme, carCode), ct).ConfigureAwait(false);

                        lock (sync) properties[(carCode, theme.Id)] = features;
                    }
                    catch (AreaServiceException e)
                    {
                        // A failed theme is recorded in errors and not cached, so a later call
                        // asks for it again.
                        lock (sync) errors[theme.Id] = e.Message;
                        return;
                    }
                }
                finally
                {
                    gate.Release();
                }
            }

            lock (sync) themeFeatures[theme.Id] = features;
        }


        await Task.WhenAll(themes.Select(LoadThemeAsync)).ConfigureAwait(false);


        // A cancellation is raised here even if every task finished, so a cancelled call never
        // returns a result.
        ct.ThrowIfCancellationRequested();


        var ids = new List<string>();
        ids.AddRange(themes.Select(t => t.Id));

        var all = new List<AreaThemeFeature>();
        // Themes that failed have no entry here and add no features. Their ids still appear in the
        // id list.
        all.AddRange(themes.Where(t => themeFeatures.ContainsKey(t.Id)).SelectMany(t => themeFeatures[t.Id]));

        return new AreaThemeResult(carCode, [.. ids], [.. all], errors);
    }


    /// <summary>Pede a URL e lê a resposta como GeoJSON da camada.</summary>
    public Task<IReadOnlyList<AreaFeature>> FetchAsync(Uri url, AreaLayer layer, string? uf, CancellationToken ct = default)

        => FetchAsync(url, layer.Of, layer.Id, uf,
                       raw => AreaGeoJson.Parse(raw, layer, uf), ct);



    private async Task<IReadOnlyList<T>> FetchAsync<T>(Uri url, string of, string id, string? uf, Func<string, IReadOnlyList<T>> parse, CancellationToken ct)
    {
        // While a test server is configured, only loopback URLs may be requested.
        if (AreaCatalog.TestServer != null && !url.IsLoopback)
            throw new AreaServiceException("Sim3D.Cad.Licenca.NetworkTestCall");


        // The count goes up before sending, so timeouts and failed requests are counted too.
        Interlocked.Increment(ref requests);

        var watch = Stopwatch.StartNew();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // The deadline covers sending the request and reading the whole body, because
            // ResponseContentRead buffers the content before returning.
            linked.CancelAfter(RequestTimeout);
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new AreaServiceException("Sim3D.Cad.Licenca.Quadrant" + of + "Sim3D.Cad.Licenca.StatusError" + (int)response.StatusCode + ")");


            var raw = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            var items = parse(raw);


            // The log entry is written only after the response has been parsed, and it carries the
            // parsed item count.
            Requested?.Invoke(new AreaRequestLog(layer: id, uf, watch.Elapsed, items.Count, true));


            return items;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Requested?.Invoke(new AreaRequestLog(layer: id, uf, watch.Elapsed, 0, false));
            throw new AreaServiceException("Sim3D.Cad.Licenca.Quadrant" + of + "Sim3D.Cad.Licenca.Silence", timeout: true);
        }
        catch (HttpRequestException)
        {
            Requested?.Invoke(new AreaRequestLog(layer: id, uf, watch.Elapsed, 0, false));
            throw new AreaServiceException("Sim3D.Cad.Licenca.Quadrant" + of + "Sim3D.Cad.Licenca.Network");
        }
        catch (AreaServiceException)
        {
            Requested?.Invoke(new AreaRequestLog(layer: id, uf, watch.Elapsed, 0, false));
            throw;
        }
    }


    public void Dispose()
    {
        http.Dispose();
        foreach (var s in gates.Values) s.Dispose();
    }


    private (IReadOnlyList<AreaFeature> areas, bool clipped)? cached(string layer, string? uf, AreaCell cell)

    {
        lock (sync)

        {
            // An exact cell hit returns the stored clipped flag as it is.
            if (cells.TryGetValue((layer, uf ?? string.Empty, cell), out var value)) return value;


            // Um quadrado maior já guardado e não cortado contém este inteiro: serve o pedaço dele sem ir à rede.
            for (var up = cell.Parent; up is { } parent; up = parent.Parent)

                if (cells.TryGetValue((layer, uf ?? string.Empty, parent), out var bigger) && !bigger.clipped)

                {
                    var viewBox = cell.Box;
                    var all = new List<AreaFeature>();
                    // Only features whose bounds intersect this cell are kept. The slice is not
                    // stored, so every lookup filters the parent again.
                    all.AddRange(bigger.areas.Where(a => a.Bounds.Intersects(viewBox)));

                    return ([.. all], false);

                }
        }


        return null;
    }
}
