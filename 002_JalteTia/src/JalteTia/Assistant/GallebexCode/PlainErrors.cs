namespace JalteTia.Assistant.GallebexCode;

/// <summary>Turns the raw error output of the Gallebex CLI or an installer into one short line
/// for the user.</summary>
public static class PlainErrors
{
    private const int MaxLength = 300;

    /// <summary>The first non-empty line of the CLI's error text, cut short; a fixed message when
    /// there is none.</summary>
    public static string FromGallebex(string? text) =>
        FirstLine(text) ?? "Gallebex Code failed without a message.";

    /// <summary>The installer's exit code with the first line of what it printed.</summary>
    public static string FromInstaller(int exitCode, string? text) =>
        "The installer ended with code " + exitCode + (FirstLine(text) is { } line ? ": " + line : ".");

    private static string? FirstLine(string? text)
    {
        var line = text?.Split('\n').Select(static l => l.Trim()).FirstOrDefault(static l => l.Length > 0);
        return line is null ? null : line.Length <= MaxLength ? line : line[..MaxLength] + "…";
    }
}
