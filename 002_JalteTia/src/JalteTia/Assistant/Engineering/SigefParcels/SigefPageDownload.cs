namespace JalteTia.Assistant.Engineering.SigefParcels;

using JalteTia.Geo.Sigef;

/// <summary>The result of turning the window's PDF into a file: the file, or the problem.</summary>
public sealed record SigefPageDownload(SigefParcelFile? File, string? Problem, bool SessionLost = false)
{
    /// <summary>Whether there is a file and it was recognized.</summary>
    public bool Ok => File is { Recognized: true };
}
