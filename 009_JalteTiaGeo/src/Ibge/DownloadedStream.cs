namespace JalteTia.Geo.Ibge;

/// <summary>A download held in a temporary file, so it can be read with seeking (as a zip needs)
/// without keeping it in memory; the file goes when the stream is disposed.</summary>
internal static class DownloadedStream
{
    public static async Task<Stream> OpenAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None,
            81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        try
        {
            await using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await body.CopyToAsync(file, ct).ConfigureAwait(false);
            file.Position = 0;
            return file;
        }
        catch
        {
            await file.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
