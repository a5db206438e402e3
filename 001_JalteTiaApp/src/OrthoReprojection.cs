using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Geo.Raster;

namespace JalteTia.App;

/// <summary>The reprojected copy of an orthoimage, written behind the busy window.</summary>
internal sealed class OrthoReprojection
{
    /// <summary>Where the copy goes.</summary>
    public string CopyPath { get; set; } = string.Empty;

    public OrthoAnalysis Analysis { get; set; } = null!;

    /// <summary>Writes the copy, reporting the share done in percent; null when it could not be written.</summary>
    public ReprojectedOrtho? Run(IProgress<WorkProgress> progress, CancellationToken token) =>
        OrthoInsert.Reproject(Analysis, CopyPath,
            new Progress<double>(done => progress.Report(new WorkProgress(Path.GetFileName(CopyPath), (int)(done * 100), 100))), token);
}
