namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>Origin of an SIGEF download fetched by the application.</summary>
public enum SigefDownloadSource
{
    /// <summary>Transient download in the browser (WebView2).</summary>
    Browser,

    /// <summary>Entry in the operating system's real download history.</summary>
    DownloadsFolder,

    /// <summary>Open an already-downloaded file.</summary>
    File
}
