namespace JalteTia.Assistant.Engineering.SigefParcels;

using JalteTia.Geo.Sigef;

/// <summary>A downloaded parcel PDF, named by an id. The ids live in memory only, so a
/// restart forgets them.</summary>
public sealed record SigefDownload(int Id, SigefParcelFile File, SigefDownloadSource Source, DateTimeOffset At)
{
    /// <summary>Whether the file's name ends in the PDF extension.</summary>
    public bool IsMemorial =>
        File.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

}
