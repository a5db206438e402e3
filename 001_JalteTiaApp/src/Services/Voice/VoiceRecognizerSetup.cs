using JalteTia.App.Services.Voice;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>
/// The optional Gnome Voz setup: fetches the speech model into the voice folder while the account
/// has access; without access nothing is fetched and the default folder is reported as the fallback.
/// </summary>
internal sealed class VoiceRecognizerSetup(ILicenseSession session, IProgress<double?> progress)
{
    public async Task<VoiceSetupResult> RunAsync(string folder, bool reinstall)
    {
        // No access left: nothing is downloaded, and the fallback says until when it worked.
        if (session.AccessRemaining is not { } remaining || remaining <= TimeSpan.Zero)
            return new VoiceSetupResult(false, new VoiceFallback(SpeechModels.DefaultFolder, DateTimeOffset.UtcNow));
        var models = new SpeechModels(folder);
        if (reinstall && models.PathOf(SpeechModels.Fast) is { } old)
            File.Delete(old);
        await models.EnsureAsync(SpeechModels.Fast, new Progress<double>(fraction => progress.Report(fraction)), CancellationToken.None);
        return new VoiceSetupResult(true, null);
    }
}

/// <summary>What the voice setup ended with: a managed install, or the folder used instead.</summary>
internal sealed record VoiceSetupResult(bool Managed, VoiceFallback? Fallback);

/// <summary>The models folder used when no managed install exists, and when access to it ended.</summary>
internal sealed record VoiceFallback(string Folder, DateTimeOffset? AccessEnded)
{
    public bool CanWork(DateTimeOffset now) => AccessEnded is not { } ended || now < ended;
}

/// <summary>The folders the voice setup installs into.</summary>
internal static class GmODir
{
    public static string Voz => SpeechModels.DefaultFolder;
}

/// <summary>The line shown when the voice fallback stopped working because access ended.</summary>
internal static class FromAccessLoss
{
    public static string Ln(VoiceFallback fallback) =>
        "Gnome de voz sem acesso desde " + fallback.AccessEnded?.ToLocalTime().ToString("g") + " (" + fallback.Folder + ")";
}
