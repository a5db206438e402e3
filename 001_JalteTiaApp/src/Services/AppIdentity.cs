namespace JalteTia.App.Services;

/// <summary>
/// The program's own file names, as the installer lays them out beside the executable.
/// </summary>
internal static class AppIdentity
{
    /// <summary>
    /// The executable's file name: the assembly name, with ".exe" on Windows.
    /// </summary>
    public static string Executable =>
        typeof(AppIdentity).Assembly.GetName().Name + (OperatingSystem.IsWindows() ? ".exe" : string.Empty);
}

/// <summary>
/// Icon files installed under Assets.
/// </summary>
internal static class AppIcon
{
    /// <summary>
    /// The icon shown for the program's project files.
    /// </summary>
    public const string FileIcon = "project.ico";
}
