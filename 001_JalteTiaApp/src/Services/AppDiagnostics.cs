namespace JalteTia.App.Services;

/// <summary>The names failures of supervised work are logged under.</summary>
internal static class AppDiagnostics
{
    /// <summary>Background loops (dictation and the like) that ended with an error.</summary>
    public const string BackgroundCrashes = nameof(BackgroundCrashes);
}
