using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using JalteTia.App.Services.Sigef;
using JalteTia.Geo;
using JalteTia.Rendering;

namespace JalteTia.App.Services;

/// <summary>
/// The tiled web map, shown in a system <b>WebView2</b> control as a genuine web slippy map.
///
/// The page is a resource compiled into the binary and only its own origin is ever navigated
/// (everything else is cancelled, new windows are dropped), and the only resources it can obtain are
/// the page, its marks and the tile layers, fetched through <see cref="Tiles"/> — the loader the
/// editor hands in.
/// </summary>
public sealed class WebMapBrowser : IDisposable
{
    /// <summary>The origin the map content is served under — and the prefix of every tile URL.</summary>
    public const string Origin = "https://mapa.jaltetia.invalid";

    /// <summary>Where the web view keeps its profile.</summary>
    public static string? ProfileFolder { get; set; }
        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteTia", "WebView2", "MapWebView");

    readonly CoreWebView2Environment Environment_;
    readonly CoreWebView2Controller Controller;
    readonly CoreWebView2 Web;
    bool Disposed;

    WebMapBrowser(CoreWebView2Environment environment, CoreWebView2Controller controller)
    {
        Environment_ = environment;
        Controller = controller;
        Web = controller.CoreWebView2;

        var settings = Web.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        // Messages stay enabled because they are the only channel between the page and the editor.
        settings.IsWebMessageEnabled = true;

        // The origin is a virtual host: every resource request for it is answered here, and nothing
        // else is reachable because every navigation away from the map is cancelled and every
        // new-window request is dropped.
        Web.AddWebResourceRequestedFilter($"{Origin}/*", CoreWebView2WebResourceContext.All);
        Web.WebResourceRequested += OnWebResourceRequested;
        Web.NavigationStarting += static (_, args) =>
        {
            // Compares by prefix, ignoring case, so any URI under the virtual origin may load and
            // every other navigation is cancelled.
            if (!args.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) args.Cancel = true;
        };
        // Marking the request handled without supplying a window means no popup is ever opened.
        Web.NewWindowRequested += static (_, args) => args.Handled = true;
        Web.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>A tile, by its own key, served by the editor.</summary>
    public System.Func<TileKey, Task<byte[]>>? Tiles { get; set; }

    /// <summary>A message the map posted back, already parsed.</summary>
    public event Action<JsonElement>? Message;

    /// <summary>Fired once per requested tile, with whether it found one.</summary>
    public event Action<bool>? TileAnswered;

    /// <summary>The page, embedded as a resource so the map is a property of the binary.</summary>
    public const string PageResource = "JalteTia.Mapa.mapa.html";

    /// <summary>One map layer — satellite photography or the road map.</summary>
    public const string KindAerial = "satelite", KindRoad = "mapa";

    public static string KindName(MapKind kind) => kind == MapKind.Road ? KindRoad : KindAerial;

    /// <summary>
    /// Read from the assembly on first use and shared afterwards; a missing resource throws there
    /// instead of at startup.
    /// </summary>
    static readonly Lazy<byte[]> PageBytes = new(static () =>
    {
        using var stream = typeof(WebMapBrowser).Assembly.GetManifestResourceStream(PageResource)
            ?? throw new InvalidOperationException("The embedded map page is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    });

    /// <summary>How many tiles the map has been handed during this session.</summary>
    public int TilesServed { get; private set; }

    /// <summary>The WebView2 runtime in use.</summary>
    public static string RuntimeVersion() => SigefBrowser.RuntimeVersion();

    /// <summary>
    /// Creates the web view inside a native window and starts the map page — <paramref name="parent"/>
    /// is that window's handle.
    /// </summary>
    public static async Task<WebMapBrowser> CreateAsync(IntPtr parent, string? profileFolder = null)
    {
        var folder = profileFolder ?? ProfileFolder;
        // ProfileFolder can be set to null; with no argument either, this call throws before any
        // WebView2 work begins.
        Directory.CreateDirectory(folder!);

        var options = new CoreWebView2EnvironmentOptions { Language = "pt-BR" };
        var environment = await CoreWebView2Environment.CreateAsync(null, folder, options);
        var controller = await environment.CreateCoreWebView2ControllerAsync(parent);
        // Painted before the page loads, so the control never flashes white.
        controller.DefaultBackgroundColor = System.Drawing.Color.FromArgb(27, 29, 33);

        var browser = new WebMapBrowser(environment, controller);
        browser.Web.Navigate($"{Origin}/");
        return browser;
    }

    /// <summary>Sends a message to the map page (JSON, delivered as <c>window.chrome.webview.message</c>).</summary>
    public void Post(string json)
    {
        // Posting after Dispose is silently ignored, as are failures from a view that is not ready
        // or has closed.
        if (Disposed) return;
        try { Web.PostWebMessageAsJson(json); }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or ArgumentException) { }
    }

    /// <summary>Sends an object, serialized.</summary>
    public void Post(object message) => Post(JsonSerializer.Serialize(message));

    /// <summary>Sizes it on the native window.</summary>
    public void SetBounds(int width, int height)
        => Controller.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, width), Math.Max(1, height));

    public bool Visible { get => Controller.IsVisible; set => Controller.IsVisible = value; }

    public void Focus() => Controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);

    /// <summary>Grabs the map as one PNG.</summary>
    public async Task<byte[]> CaptureAsync()
    {
        using var stream = new MemoryStream();
        await Web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return stream.ToArray();
    }

    internal Task<string?> RunScriptAsync(string script) => Web.ExecuteScriptAsync(script);

    /// <summary>
    /// The resolver: serves the embedded page and the map's own images, and answers every tile request
    /// from the editor's loader, asynchronously under a deferral.
    /// </summary>
    void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri))
        {
            // A URI that cannot be parsed still receives an answer, so the request never hangs.
            args.Response = Empty(404);
            return;
        }

        var path = uri.AbsolutePath;
        if (path == "/" || path == "/index.html")
        {
            args.Response = Bytes(PageBytes.Value, "text/html");
            return;
        }

        if (path == "/logo.png" || path == "/badge.png")
        {
            // Google's marks: the plain mark and the LEGAL badge.
            args.Response = Bytes(GoogleMapsLogo.Png(path == "/badge.png"), "image/png");
            return;
        }

        if (TryParseTile(path, out var key))
        {
            // The deferral keeps the request open after this handler returns; it must be completed
            // exactly once, which AnswerTileAsync does in its finally block.
            var deferral = args.GetDeferral();
            // Not awaited: the handler has to return at once, and AnswerTileAsync catches its own
            // failures, so no exception escapes the discarded task.
            AnswerTileAsync(args, key, deferral);
            return;
        }

        // Any other path under the origin is answered 404 rather than passed to the network.
        args.Response = Empty(404);
    }

    /// <summary>
    /// Fetches the tile through the editor's loader and answers the request. Nothing is invented: a tile
    /// that cannot be had is simply absent.
    /// </summary>
    async Task AnswerTileAsync(CoreWebView2WebResourceRequestedEventArgs args, TileKey key,
        CoreWebView2Deferral deferral)
    {
        byte[]? bytes = null;
        try
        {
            // Read once so a loader swapped or cleared during the await does not change which one
            // is used.
            var loader = Tiles;
            if (loader is not null) bytes = await loader(key);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or InvalidOperationException or IOException)
        {
            AppLog.Warn("map tiles: " + exception.Message);
        }

        try
        {
            // A tile that arrives after Dispose is dropped without a response or event, since the
            // controller is already closed.
            if (!Disposed)
            {
                args.Response = bytes is { Length: > 0 }
                    ? Bytes(bytes, MimeFor(bytes))
                    : Empty(404);
                // Only a non-empty tile counts as served; an empty array or a failed load answers
                // 404 and reports false.
                if (bytes is { Length: > 0 }) TilesServed++;
                TileAnswered?.Invoke(bytes is { Length: > 0 });
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException) { }
        finally
        {
            // Completing the deferral can throw once the view is torn down; that is swallowed so a
            // late tile never surfaces an error.
            try { deferral.Complete(); }
            catch (Exception exception) when (exception is COMException or InvalidOperationException) { }
        }
    }

    /// <summary>A message from the page: only JSON objects are passed on.</summary>
    void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            // The document is disposed right after this call, so subscribers must copy whatever
            // they keep from the element before returning.
            if (document.RootElement.ValueKind == JsonValueKind.Object) Message?.Invoke(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or COMException) { }
    }

    /// <summary><c>/tiles/{kind}/{zoom}/{x}/{y}</c> — the shape every map tile URL has here.</summary>
    internal static bool TryParseTile(string path, out TileKey key)
    {
        key = default!;
        // Empty entries are dropped, so a doubled or trailing slash still yields the five parts
        // kind, zoom, x and y follow.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs, spaces and thousands separators, so only plain digits
        // make a tile; "/tiles/mapa/-1/0/0" or "+3" falls through to the 404.
        if (parts.Length != 5 || parts[0] != "tiles" || !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var zoom)
            || !int.TryParse(parts[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(parts[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var y))
            return false;
        // Tiles per axis at a zoom are 1 << zoom, so x and y must lie in [0, 2^zoom); at zoom 3
        // that is 0..7. The cap at 22 also keeps the shift well inside an int.
        if (zoom is < 0 or > 22 || x < 0 || y < 0 || x >= 1 << zoom || y >= 1 << zoom) return false;

        // Only the two layer names the page uses map to a kind; any other name is not a tile.
        var kind = parts[1] switch { KindAerial => MapKind.Aerial, KindRoad => MapKind.Road, _ => (MapKind?)null };
        if (kind is null) return false;
        key = new TileKey(kind.Value, zoom, x, y);
        return true;
    }

    /// <summary>PNG, JPEG or WebP by the magic number — what the source actually served.</summary>
    static string MimeFor(byte[] bytes) =>
        bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? "image/png"
        : bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg"
        : bytes.Length > 11 && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P' ? "image/webp"
        : "image/png";

    CoreWebView2WebResourceResponse Bytes(byte[] bytes, string contentType)
        => Environment_.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
            "Content-Type: " + contentType + "\r\nCache-Control: max-age=86400");

    CoreWebView2WebResourceResponse Empty(int statusCode)
        => Environment_.CreateWebResourceResponse(null, statusCode,
            statusCode == 404 ? "Not Found" : "No Content", "Content-Length: 0");

    public void Dispose()
    {
        // Safe to call more than once; only the first call closes the controller.
        if (Disposed) return;
        Disposed = true;
        try { Controller.Close(); }
        catch (Exception exception) when (exception is COMException or InvalidOperationException) { }
    }
}
