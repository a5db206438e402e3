namespace JalteTia.Assistant.Engineering.SigefParcels;

using JalteTia.Geo.Sigef;

/// <summary>The parcel PDFs that have been downloaded, each under a number of its own.</summary>
public static class SigefDownloads
{
    private static readonly object s_gate = new object();
    private static readonly List<SigefDownload> s_downloads = [];
    private static int s_next;
    private static IReadOnlyList<SigefParcelFile>? s_pending;
    private static IReadOnlySet<string>? s_pendingKeys;
    private static bool s_pendingPage;

    /// <summary>The profile folder.</summary>
    public static string ProfileFolder
    {
        get => s_profile;
        set => s_profile = value;
    }
    private static string s_profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalteTia", "Profiles", "Assistant");

    /// <summary>The folder the PDFs live in.</summary>
    public static string Folder => Path.Combine(ProfileFolder, "SigefParcels");

    /// <summary>Raised after the list changes — a new download, a replaced one, or a clear.</summary>
    public static event Action? Changed;

    /// <summary>The list, oldest first.</summary>
    public static IReadOnlyList<SigefDownload> All
    {
        // A copy taken under the lock, so callers can enumerate while other threads add or clear.
        get { lock (s_gate) return [.. s_downloads]; }
    }

    /// <summary>Names a downloaded PDF — or renames the record already there for the same path.
    /// A record whose path is the new file's pair path is dropped first.</summary>
    public static SigefDownload Add(SigefParcelFile file, SigefDownloadSource source)
    {
        SigefDownload download;
        lock (s_gate)
        {
            // Dropping the record at the pair path first means a file and its pair never both hold
            // a number; the new file takes over, under a fresh number unless its own path is
            // already listed.
            if (file.PairPath.Length > 0)
                s_downloads.RemoveAll(
                    d => string.Equals(d.File.Path, file.PairPath, StringComparison.OrdinalIgnoreCase));
            // An empty path never matches an existing record, so each such file gets a new number.
            var existing = file.Path.Length > 0
                ? s_downloads.FindIndex(
                    d => string.Equals(d.File.Path, file.Path, StringComparison.OrdinalIgnoreCase))
                : -1;
            // A replaced record keeps its number, so references made earlier still point at it; a
            // new one takes the next, starting at 1. Numbers are never reused, even after a clear.
            var id = existing < 0 ? ++s_next : s_downloads[existing].Id;
            download = new SigefDownload(id, file, source, DateTimeOffset.Now);
            if (existing >= 0)
                s_downloads[existing] = download;
            else
                s_downloads.Add(download);
        }
        // Raised outside the lock, so a handler may call back into this class without deadlocking.
        Changed?.Invoke();
        return download;
    }

    /// <summary>The record of a number, if there is one — `null` for a number never given, or one
    /// forgotten by a restart.</summary>
    public static SigefDownload? Find(int id)
    {
        lock (s_gate) return s_downloads.FirstOrDefault(d => d.Id == id);
    }

    /// <summary>Forgets them all, and whatever is pending; the files stay where they were.</summary>
    public static void Clear()
    {
        lock (s_gate)
        {
            s_downloads.Clear();
            s_pending = null;
            s_pendingKeys = null;
            s_pendingPage = false;
        }
        Changed?.Invoke();
    }

    /// <summary>Holds fetched parcels until the import page takes them. `checkedKeys` are the
    /// codes to offer as checked; `fromPage` says the files came from the page.</summary>
    public static void SetPending(
        IReadOnlyList<SigefParcelFile> files, IReadOnlySet<string>? checkedKeys = null,
        bool fromPage = false)
    {
        lock (s_gate)
        {
            // A later call replaces an untaken batch rather than merging with it.
            s_pending = files;
            s_pendingKeys = checkedKeys;
            s_pendingPage = fromPage;
        }
    }

    /// <summary>Hands the pending parcels over once, clearing them on the way out.</summary>
    public static (IReadOnlyList<SigefParcelFile> Files, IReadOnlySet<string>? Checked, bool FromPage)?
        TakePending()
    {
        lock (s_gate)
        {
            // Null means nothing pending; an empty list still counts as a batch and is handed
            // over.
            if (s_pending is not { } files)
                return null;
            var keys = s_pendingKeys;
            var page = s_pendingPage;
            // Cleared under the same lock as the read, so two callers can never both take one
            // batch.
            s_pending = null;
            s_pendingKeys = null;
            s_pendingPage = false;
            return (files, keys, page);
        }
    }

    /// <summary>The parcel files already in `Folder`, newest first.</summary>
    public static IReadOnlyList<FileInfo> Stored()
    {
        try
        {
            var folder = new DirectoryInfo(Folder);
            // A missing folder yields an empty list rather than being created.
            return !folder.Exists
                ? Array.Empty<FileInfo>()
                : new List<FileInfo>(
                    folder.EnumerateFiles()
                        .Where(f => SigefParcelFiles.IsParcelExtension(f.Name)
                                    || f.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => f.LastWriteTimeUtc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read counts as empty; other exceptions still propagate.
            return Array.Empty<FileInfo>();
        }
    }
}
