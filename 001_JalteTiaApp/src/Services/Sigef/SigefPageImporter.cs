/*
 * Imports one parcel from the SIGEF page that is open, and tells the parcel pages and spreadsheet
 * links of the SIGEF site apart from other addresses. RunAsync checks the page with
 * SigefSite.TryParcelPage, reads the page's own data, and fetches the vertices spreadsheet and
 * then the limits spreadsheet. It checks each file before saving either of them, then merges the
 * two files and applies the page data to every merged parcel. SigefSite answers the address
 * questions for both the production site and a loopback test server.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Services.Sigef;

/// <summary>Reads a parcel's own page and saves the two spreadsheets the page downloads into the given folder.</summary>
public static class SigefPageImporter
{
    public const string OpenParcelPage = "Abra a página de uma parcela no SIGEF para importar";

    public const string SignInFirst = "O SIGEF pediu a entrada com a conta gov.br para entregar os arquivos desta parcela. Entre e clique em Importar outra vez";

    public const string SessionEnded = "A sessão do gov.br acabou. Entre de novo e clique em Importar outra vez";

    public const string TooSlow = "O SIGEF demorou mais de 20 segundos para responder. Tente de novo";

    /// <summary>Whether the open page is a parcel page the import can start from.</summary>
    public static SigefPageState State(ISigefPage? page, SigefSite site)
    {
        // A missing page still gives a state, but one that is not ready, with no code and not
        // signed in.
        if (page is null)
            return new SigefPageState(true, false, string.Empty, false);
        // The page must both sit on a parcel address and report that it has loaded. Until then the
        // code stays empty, so the caller can't start an import from a half-loaded page.
        var ready = site.TryParcelPage(page.Source, out var code) && page.Loaded;
        return new SigefPageState(true, ready, ready ? code.ToString(DITO.YOU.SigefPageImporter_d) : string.Empty, page.SignedIn);
    }

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Fetches the vertices and limits spreadsheets of the open parcel, saves them and merges them.</summary>
    public static async Task<SigefPageDownload> RunAsync(ISigefPage page, SigefSite site, string downloadFolder, Action<string>? log = null)
    {
        var source = page.Source;
        if (source is null || !site.TryParcelPage(source, out var code) || !page.Loaded)
            return new SigefPageDownload(null, OpenParcelPage, false);
        // The retry message starts differently depending on whether the page was already signed in
        // when the import began.
        var who = page.SignedIn ? DITO.YOU.SigefPageImporter_a : DITO.YOU.SigefPageImporter_b;
        var again = who + DITO.YOU.SigefPageImporter_c;
        var id = code.ToString(DITO.YOU.SigefPageImporter_d);

        try
        {
            // Each await resumes on the captured context, so every later call on the page runs
            // where the earlier ones did.
            var data = await page.ReadPageAsync().ConfigureAwait(true);
            log?.Invoke(string.Format(DITO.YOU.SigefPageImporter_ba, data.Labels.Count, data.Structure, string.Join(DITO.YOU.SigefPageImporter_f, data.Labels)));
            var fetched = await page.FetchAsync(SigefSite.ExportUrl(source, code, false)).ConfigureAwait(true);
            // A lost session on the first fetch stops the import at once, without trying the
            // limits file.
            if (fetched.SessionLost) return new SigefPageDownload(null, again, true);

            SigefParcelFile? parcel = null, limits = null;
            if (fetched.Delivered)
            {
                parcel = SigefParcelCsv.Read(id + DITO.YOU.SigefPageImporter_bb, fetched.Bytes, DITO.YOU.SigefPageImporter_g);
                // A file that fails the check ends the whole import before anything is written. A
                // bad vertices file is never saved next to a good limits file.
                if (Refused(parcel, SigefCsvKind.Vertices, "vértices", id) is { } refusal)
                    return new SigefPageDownload(null, refusal, false);
            }
            // The limits file is fetched even when the vertices fetch delivered nothing, so either
            // spreadsheet alone can still produce a result.
            var limitsFetched = await page.FetchAsync(SigefSite.ExportUrl(source, code, true)).ConfigureAwait(true);
            if (limitsFetched.Delivered)
            {
                limits = SigefParcelCsv.Read(id + DITO.YOU.SigefPageImporter_bc, limitsFetched.Bytes, DITO.YOU.SigefPageImporter_g);
                if (Refused(limits, SigefCsvKind.Limits, "limites", id) is { } refusal)
                    return new SigefPageDownload(null, refusal, false);
            }

            // With neither file, only the limits fetch decides whether the session was lost.
            // Otherwise the message reports the outcome of the vertices fetch.
            if (parcel is null && limits is null)
                return limitsFetched.SessionLost
                    ? new SigefPageDownload(null, again, true)
                    : new SigefPageDownload(null, DITO.YOU.SigefPageImporter_bd + FetchOutcome(fetched) + DITO.YOU.SigefPageImporter_be, false);

            // Files are written only after both have been read and checked. The saved path then
            // replaces Path on the file record that is passed to the merge.
            Directory.CreateDirectory(downloadFolder);
            if (parcel is not null)
            {
                var path = Path.Combine(downloadFolder, parcel.FileName);
                await File.WriteAllBytesAsync(path, fetched.Bytes).ConfigureAwait(true);
                parcel = parcel with { Path = path };
            }
            if (limits is not null)
            {
                var path = Path.Combine(downloadFolder, limits.FileName);
                await File.WriteAllBytesAsync(path, limitsFetched.Bytes).ConfigureAwait(true);
                limits = limits with { Path = path };
            }

            var merged = SigefParcelMerge.Merge(parcel, limits, id);
            if (!merged.Recognized)
                return new SigefPageDownload(null, merged.Problem.Length > 0 ? merged.Problem : DITO.YOU.SigefPageImporter_bf, false);

            // When only one spreadsheet arrived, every merged parcel gets a note that names the
            // missing file and why its fetch failed. When both arrived, no note is added.
            var note = parcel is null ? DITO.YOU.SigefPageImporter_bg + FetchOutcome(fetched) + DITO.YOU.SigefPageImporter_bh
                : limits is null ? DITO.YOU.SigefPageImporter_bi + FetchOutcome(limitsFetched) + DITO.YOU.SigefPageImporter_bh : null;
            var parcels = merged.Parcels.Select(b => SigefParcelPage.Apply(b, data))
                .Select(b => note is null ? b : b with { Notes = [.. b.Notes, note] }).ToList();
            return new SigefPageDownload(merged with { Parcels = parcels }, string.Empty, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or TimeoutException or TaskCanceledException or COMException or HttpRequestException)
        {
            log?.Invoke(DITO.YOU.SigefPageImporter_bk + ex.GetType().Name);
            return new SigefPageDownload(null, DITO.YOU.SigefPageImporter_bo, false);
        }
    }

    /// <summary>
    /// Returns null when the file may be used, or otherwise a message explaining the refusal. A
    /// wrong kind is checked first and quotes the file's header when there is one. After that, any
    /// vertex or limit row whose parcel code differs from the open parcel, ignoring case, refuses
    /// the file, even when the file itself was recognized. For example, a limits file with one row
    /// for another parcel is refused as foreign. Only a file free of foreign rows falls back to its
    /// own recognition problem.
    /// </summary>
    private static string? Refused(SigefParcelFile file, SigefCsvKind kind, string label, string parcel)
    {
        if (file.Kind != kind)
            return $"{DITO.YOU.SigefPageImporter_bq}{label}{DITO.YOU.SigefPageImporter_br}{label}{DITO.YOU.SigefPageImporter_bs}" +
                (file.Header.Length > 0 ? DITO.YOU.SigefPageImporter_bt + file.Header : string.Empty);
        var foreign = file.Parcels.Any(b => !string.Equals(b.Code, parcel, StringComparison.OrdinalIgnoreCase))
            || file.Limits.Any(b => !string.Equals(b.Parcel, parcel, StringComparison.OrdinalIgnoreCase));
        if (!foreign)
            return file.Recognized ? null : (DITO.YOU.SigefPageImporter_bq + label + DITO.YOU.SigefPageImporter_bu + file.Problem).Trim();
        return DITO.YOU.SigefPageImporter_bq + label + DITO.YOU.SigefPageImporter_bv;
    }

    /// <summary>
    /// The order matters: a lost session wins over a failed fetch, and a failed fetch wins over any
    /// status. Only a successful fetch with a status other than 200 reports the number, written in
    /// invariant digits.
    /// </summary>
    private static string FetchOutcome(SigefFetched fetched) => fetched.SessionLost ? DITO.YOU.SigefPageImporter_bl
        : !fetched.Ok ? DITO.YOU.SigefPageImporter_bp
        : fetched.Status is 200 ? DITO.YOU.SigefPageImporter_bm
        : DITO.YOU.SigefPageImporter_bn + fetched.Status.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The two ways SIGEF is reached: the production site that logs in, and the loopback server the tests stand in for it with.</summary>
public sealed partial class SigefSite
{
    public const string Css = "html{overflow-x:auto}body{min-width:0 !important}.container,.container-fluid,.navbar .container,.navbar-inner .container,.navbar-fixed-top .container{width:auto !important;max-width:100% !important;box-sizing:border-box}.container{padding-left:12px;padding-right:12px}table{max-width:100%}pre{white-space:pre-wrap}";

    public static readonly Uri RealHome = new(DITO.YOU.SigefSite_a);

    /// <summary>
    /// Defaults to the production address. ForTest points it at the loopback server instead.
    /// </summary>
    public Uri Home { get; init; } = RealHome;

    /// <summary>Set only in tests: links and redirects to that port fall inside the site, as <see cref="Home"/> does here.</summary>
    public Uri? TestServer { get; init; }

    public bool IsTest => TestServer is not null;

    public static SigefSite Current => new();

    public static SigefSite ForTest(Uri server) => new() { Home = server, TestServer = server };

    /// <summary>
    /// In test mode a suffix is added, so test runs use a profile folder of their own.
    /// </summary>
    public string ProfileFolder => SigefDownloads.ProfileFolder + (IsTest ? DITO.YOU.SigefSite_b : "");

    /// <summary>
    /// Matches only loopback addresses on the test server's port. Scheme and host are otherwise
    /// ignored, and without a test server it is always false.
    /// </summary>
    private bool OurPort(Uri uri) => TestServer is not null && uri.IsLoopback && uri.Port == TestServer.Port;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the host check applies only to the last scheme.
    /// The other listed schemes and the test port count as inside whatever their host is.
    /// </summary>
    public bool IsInside(Uri uri) =>
        uri.Scheme == DITO.YOU.SigefSite_c || uri.Scheme == DITO.YOU.SigefSite_d || uri.Scheme == DITO.YOU.SigefSite_e || OurPort(uri) || uri.Scheme == DITO.YOU.SigefSite_f &&
        uri.Host.ToLowerInvariant() is var host && (host == DITO.YOU.SigefSite_g || host.EndsWith(DITO.YOU.SigefSite_h, StringComparison.Ordinal));

    /// <summary>
    /// On the test port, every path is SIGEF except those under the login prefix. IsLogin takes
    /// exactly that prefix, so on that port the two never both hold.
    /// </summary>
    public bool IsSigef(Uri uri) => OurPort(uri) ? !uri.AbsolutePath.StartsWith(DITO.YOU.SigefSite_i, StringComparison.OrdinalIgnoreCase)
        : ((Func<bool>)(() => { var host = uri.Host.ToLowerInvariant(); return uri.Scheme == DITO.YOU.SigefSite_f && (host == DITO.YOU.SigefSite_k || host.EndsWith(DITO.YOU.SigefSite_l, StringComparison.Ordinal)); }))();

    /// <summary>
    /// Outside the test port only the host is compared here, so unlike IsSigef any scheme passes.
    /// </summary>
    public bool IsLogin(Uri uri) => OurPort(uri) ? uri.AbsolutePath.StartsWith(DITO.YOU.SigefSite_i, StringComparison.OrdinalIgnoreCase)
        : ((Func<bool>)(() => { var host = uri.Host.ToLowerInvariant(); return host == DITO.YOU.SigefSite_n || host.EndsWith(DITO.YOU.SigefSite_p, StringComparison.Ordinal); }))();

    /// <summary>
    /// On failure the code is the empty GUID. An empty GUID written in a valid address is rejected
    /// as well, so a true result always carries a real code.
    /// </summary>
    public bool TryParcelPage(Uri? uri, out Guid code)
    {
        code = Guid.Empty;
        return uri is { IsAbsoluteUri: true } && IsSigef(uri) && ParcelPage().Match(uri.AbsolutePath) is { Success: true } m
            && Guid.TryParseExact(m.Groups[1].Value, DITO.YOU.SigefPageImporter_d, out code) && code != Guid.Empty;
    }

    /// <summary>The links behind the two spreadsheets the page offers.</summary>
    /// <example><code>
    /// ExportUrl(parcela, code, limits: true) → {page's host}/geo/exportar/limite/csv/{code}/
    /// ExportUrl(parcela, code, limits: false) → {page's host}/geo/exportar/vertice/csv/{code}/
    /// </code></example>
    public static Uri ExportUrl(Uri page, Guid code, bool limits) => new Uri(new Uri(page.GetLeftPart(UriPartial.Authority)), $"{DITO.YOU.SigefSite_v}{(limits ? DITO.YOU.SigefSite_q : DITO.YOU.SigefSite_r)}{DITO.YOU.SigefSite_w}{code.ToString(DITO.YOU.SigefPageImporter_d)}{DITO.YOU.SigefSite_s}");

    /// <example><code>
    /// /geo/exportar/vertice/csv/{code}/ → True
    /// /geo/exportar/limite/csv/{code}/  → True
    /// /geo/ponto/csv/{code}/            → False
    /// </code></example>
    public bool IsExportUrl(Uri uri) => IsSigef(uri) && ExportPath().IsMatch(uri.AbsolutePath);

    /// <summary>
    /// A download of the first special scheme whose path parses as an absolute URI is judged by
    /// that inner address. A download of the second special scheme carries no address of its own
    /// and is judged by the page that started it, so it fails when there is no page.
    /// </summary>
    public bool IsSigefDownload(string? downloadUri, Uri? page)
    {
        // The handler can receive a relative URI. Without an absolute URI, these aren't intercepted.
        if (Uri.TryCreate(downloadUri, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == DITO.YOU.SigefSite_e && Uri.TryCreate(uri.AbsolutePath, UriKind.Absolute, out var originalUri))
                return IsSigef(originalUri) || OurPort(originalUri);
            if (uri.Scheme == DITO.YOU.SigefSite_d)
                return page is not null && (IsSigef(page) || OurPort(page));
            return IsSigef(uri) || OurPort(uri);
        }
        return false;
    }

    /// <summary>
    /// The parcel page accepts an optional trailing slash. Group 1 is the code that TryParcelPage
    /// parses.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/geo/parcela/detalhe/([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})/?$")]
    private static partial System.Text.RegularExpressions.Regex ParcelPage();

    /// <summary>
    /// Unlike the parcel page pattern, this one requires the trailing slash that ExportUrl always
    /// adds.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/geo/exportar/(?:vertice|limite)/csv/[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}/$")]
    private static partial System.Text.RegularExpressions.Regex ExportPath();
}
