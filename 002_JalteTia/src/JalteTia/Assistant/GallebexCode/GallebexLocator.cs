using Localization;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// Finds the Gallebex Code executable.
/// </summary>
/// <param name="fileExists">Injected so discovery can be tested without the real filesystem.</param>
/// <param name="pathVariable">The <c>PATH</c> value to search. <c>null</c> or empty searches nothing.</param>
/// <param name="userProfile">The user's profile directory, where the native installer puts gallebex.</param>
/// <param name="localAppData">Windows' local application data directory, the secondary install location.</param>
public sealed class GallebexLocator(
    Func<string, bool> fileExists,
    string? pathVariable,
    string userProfile,
    string localAppData)
{
    /// <summary>The executable file name.</summary>
    public const string ExeName = "gallebex.exe";

    /// <summary>Production locator: the real filesystem and the real environment.</summary>
    public static GallebexLocator Default() => new(
        File.Exists,
        Environment.GetEnvironmentVariable(StringTable.ResourceText12856()),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>Where the native installer puts gallebex — tried before anything else.</summary>
    public string NativePath => Path.Combine(userProfile, StringTable.ResourceText12857(), StringTable.ResourceText12858(), StringTable.ResourceText12859());

    /// <summary>
    /// Every plausible location, in preference order. The native installer comes first so a
    /// stale shim earlier on <c>PATH</c> cannot shadow the native binary.
    /// </summary>
    public IEnumerable<string> Candidates()
    {
        yield return NativePath;
        // The secondary install location, tried after the native one and before anything on PATH,
        // so preference order stays fixed regardless of the environment.
        yield return Path.Combine(localAppData, StringTable.StringAt17300(), StringTable.StringAt17301(), StringTable.StringAt17302(), StringTable.ResourceText12859());

        // A null PATH becomes empty and yields no directories; empty and whitespace-only entries
        // are dropped, so no candidate resolves against the current directory.
        foreach (var directory in (pathVariable ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Declared outside the try because a yield cannot sit inside a try that has a catch
            // clause.
            string candidate;
            // Quotes are stripped because PATH entries may be quoted when they contain separators
            // or spaces; Combine rejects some malformed entries by throwing.
            try { candidate = Path.Combine(directory.Trim('"'), StringTable.ResourceText12859()); }
            catch (ArgumentException) { continue; } // a malformed PATH entry is skipped
            yield return candidate;
        }
    }

    /// <summary>The first candidate that exists, or <c>null</c> when Gallebex Code is not installed.</summary>
    public string? Find() => Candidates().FirstOrDefault(fileExists);
}
