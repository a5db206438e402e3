namespace JalteTia.App;

/// <summary>File-system-safe names.</summary>
internal static class Path_native
{
    /// <summary>The title with characters a file name cannot hold replaced by '_'.</summary>
    public static string SafeTitle(string? title) =>
        new([.. (title ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
}
