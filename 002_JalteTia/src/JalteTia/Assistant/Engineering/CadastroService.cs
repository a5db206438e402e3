using System.IO;
using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The Cadastro database behind the assistant. One instance per session, one
/// preferences' worth of rules (scenario 10.3):
/// <list type="bullet">
/// <item><description>Saving is automatic once a memorial is imported.
/// The backup is the safety net: a daily copy.</description></item>
/// <item><description>The match tolerance is a session preset, 0,5 m by default — SIGEF
/// wants 0,02 m, and a number that strict is wrong as a default for work in the field.
/// Widening it is allowed, with a warning.</description></item>
/// </list>
/// </summary>
public static class CadastroService
{
    /// <summary>The default match tolerance, m: looser than SIGEF's, because in the field a property walked a little to the side is still the same property.</summary>
    public const double DefaultTolerance = 0.5;

    /// <summary>
    /// Read by SaveMemorial and SaveMemorialFile on every import; when false, both return null and
    /// nothing reaches the database.
    /// </summary>
    private static bool autoSave = true;
    private static double tolerance = DefaultTolerance;
    /// <summary>
    /// Null until the first read of Db, and again after Reset; the setter can also put in a
    /// database that is not the default one.
    /// </summary>
    private static CadastroDb database;

    /// <summary>
    /// Saving each memorial to the database as it is imported. On by default —
    /// switching it off is the technician's call, and it's in the preferences.
    /// </summary>
    public static bool AutoSave { get => autoSave; set => autoSave = value; }

    /// <summary>The session's match tolerance, m. 0,5 by default; <see cref="ToleranceWarning"/> complains about going wider.</summary>
    public static double Tolerance { get => tolerance; set => tolerance = value; }

    /// <summary>
    /// The database, opened on first use. Public because the workspace and the
    /// dialogs need it, and so that the preferences can put it in another place.
    /// </summary>
    public static CadastroDb Db
    {
        // Lazy open: a session that never touches the register never opens the file, and after
        // Reset the next read opens the default again.
        get => database ?? (database = CadastroDb.OpenDefault());
        set => database = value;
    }

    /// <summary>Forget the database the session is using — the next call opens it again.</summary>
    public static void Reset()
        => database = null;

    /// <summary>
    /// What the database holds, in words for the screen. Opens it, which is the
    /// point: the panel shows this because it is asked, not because something
    /// went wrong.
    /// </summary>
    public static string Describe()
    {
        var db = Db;
        // A database that does not exist yet is described without counting, so the panel never
        // calls Counts or Backups against a missing file.
        if (!db.Exists)
            return "Base em " + DisplayPath(db.FilePath) + " — vazia: a importação de um memorial cria tudo.";

        var (properties, characters, files) = db.Counts();
        var copies = db.Backups();
        // copies[0] is taken as the newest copy; with no copies the word "nenhuma" replaces the
        // date rather than reading a missing file.
        var copia = copies.Count <= 0 ? "nenhuma" : File.GetLastWriteTime(copies[0]).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        return $"{properties} imóvel(is) em {characters} personagem(ns) e {files} arquivo(s) · {FormatSize(db.SizeBytes())} " +
               $"· {copies.Count} cópia(s) de segurança, a mais recente em {copia} · em {DisplayPath(db.FilePath)}";
    }

    /// <summary>
    /// <paramref name="path"/> with the human folder before the machine one
    /// (scenario 10.26.4) — the application data folder is "Documents and
    /// Settings\...\AppData\Roaming\Cadastro" and the temp one a randomised
    /// folder under "Local\Temp", and nobody can tell either of them by eye.
    /// In that order, because the temp folder sits under the application data
    /// one when "TEMP" points at "...\AppData\Local\Temp". Pure for the tests.
    /// </summary>
    public static string DisplayPath(string path)
    {
        // Order matters: the first root that matches wins, so the application data folder is
        // checked before the temp folder that can sit under it.
        foreach (var (root, legenda) in new[]
                 {
                     (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cadastro"),
                     (Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), "(pasta temporária)"),
                 })
            if (root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return legenda + path[root.Length..];

        return path;
    }

    /// <summary>
    /// A size in the words a technician reads, never megabytes with five decimals
    /// (scenario 10.27). The unit is the one the number needs, and under a kilobyte
    /// the figure is already too small to be worth a unit. Pure for the tests.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes < 1024 ? $"{bytes} bytes"
            : bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " KB"
            : (bytes / 1024.0 / 1024).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB";

    /// <summary>
    /// Store an imported memorial — no-op when auto-save is off or there is
    /// nothing to store. Fails soft: the hand already has the sheet and the
    /// geometry, and a database problem must not bounce that.
    /// </summary>
    public static string SaveMemorial(SigefMemorial memorial, string path)
    {
        // Empty memorials return null, like auto-save being off, so the caller shows no status
        // line instead of a false "salvo".
        if (!AutoSave || memorial is null || memorial.Vertices.Count == 0)
            return null;

        try
        {
            var id = CadastroProject.SaveMemorial(memorial, path, Db);
            return $"Cadastro: {Db.GetProperty(id)?.Name} salvo ({memorial.Vertices.Count} vértices).";
        }
        catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "Cadastro não salvo: " + ex.Message;
        }
    }

    /// <summary>
    /// Store an imported memorial file — the per-memorial path (scenario 10.25),
    /// where each archive is its own preview instead of being collapsed into one
    /// aggregate. No-op when auto-save is off or there is nothing to store, and it
    /// fails soft like its single-memorial sibling: the hand already has both sheets.
    /// </summary>
    public static string SaveMemorialFile(SigefMemorialPreview preview, string path)
    {
        // Unlike SaveMemorial there is no null check here, so preview and preview.File must not be
        // null.
        if (!AutoSave || preview.File.Vertices == 0)
            return null;

        try
        {
            var id = CadastroProject.SaveMemorialFile(preview, path, Db);
            return $"Cadastro: {Db.GetProperty(id)?.Name} salvo ({preview.File.Parcels.Count} memorial(is), {preview.File.Vertices} vértices).";
        }
        catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "Cadastro não salvo: " + ex.Message;
        }
    }

    /// <summary>
    /// Today's safety copy at the application's closing (scenario 10.3) — the
    /// only time the backup is automatic, because opening happens all day and
    /// would otherwise swamp the window of kept copies with copies of the same
    /// morning's database.
    /// </summary>
    public static string DailyBackup()
        => Db.BackupIfDue(DateTime.Now);

    /// <summary>The warning when the match tolerance is wider than the default, or null (scenario 10.3).</summary>
    public static string ToleranceWarning(double tolerance)
        => !(tolerance > DefaultTolerance)
            ? null
            : $"Atenção: {tolerance.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} m é mais folgado que o padrão do SIGEF (0,02 m).";
}

/// <summary>
/// The outcome of applying a technician to the open geo project: the fields
/// written, what was asked and could not be honoured, what was renamed, and
/// what was deliberately left alone — the errors and the notes are sentences for
/// the interaction (scenario 10.5), nothing is reported as done that was not,
/// and nothing is hidden that was declined.
/// </summary>
public sealed record TechnicianApplied(
    int Changed,
    IReadOnlyList<string> Errors,
    IReadOnlyList<VertexRename> Renames,
    IReadOnlyList<string> Notes);
