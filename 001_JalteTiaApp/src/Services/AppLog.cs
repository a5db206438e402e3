using System.Globalization;
using System.Text;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>
/// Local diagnostic log (information, warnings and errors) kept next to
/// preferences. It is written in append mode (avoiding the need for exclusive
/// access to the file) and contains no information from the drawing.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Default folder: <c>%LocalAppData%\JalteTia\Logs</c>.</summary>
    public static string DefaultDirectory { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteTia",
            "Logs");

    /// <summary>Folder used; defaults to <see cref="DefaultDirectory"/>.</summary>
    public static string Directory { get; set; } = DefaultDirectory;

    /// <summary>Disables writing (used in tests).</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Path of the current day's file.</summary>
    public static string CurrentFile =>
        Path.Combine(Directory, $"jaltetia-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Records an information entry.</summary>
    public static void Info(string message) => Write("INFO", message);

    /// <summary>Records a warning.</summary>
    public static void Warn(string message) => Write("WARN", message);

    /// <summary>Records an error, with optional exception details.</summary>
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message} -> {ex}");

    private static void Write(string level, string message)
    {
        if (!Enabled)
        {
            return;
        }
        // Masking happens before the timestamp and level are added, so only the caller's text
        // passes through PrivacyMask; the prefix is left as written.
        message = PrivacyMask.Text(message);
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        var bytes = Encoding.UTF8.GetBytes(line);
        // One lock for the whole process keeps lines from different threads from interleaving
        // inside one file; other processes are handled by the retry below.
        lock (Gate)
        {
            // At most five attempts, waiting 10, 20, 30, 40 and 50 ms (150 ms in all); if every
            // one fails the entry is dropped without an exception.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Recreated on every write so that deleting the folder while the application
                    // runs does not stop logging.
                    System.IO.Directory.CreateDirectory(Directory);
                    using FileStream stream = new(
                        CurrentFile,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    // The line is written in one call so that a reader sharing the file sees whole
                    // lines only.
                    stream.Write(bytes);
                    return;
                }
                catch (IOException)
                {
                    // Open by another JalteTia instance; try again shortly.
                    Thread.Sleep(10 * (attempt + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    return; // Without write permission: ignore.
                }
            }
        }
    }
}
