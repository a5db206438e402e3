using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>
/// Rede de segurança de fim de processo: regista as excepções não tratadas do processo, das
/// tarefas e do <c>Dispatcher</c>, guarda um relatório e um marcador para o arranque seguinte.
/// </summary>
public static class CrashGuard
{
    private static readonly object _lock = new();
    private static bool _processInstalled;
    private static bool _dispatcherInstalled;
    private static int _reportCount;

    /// <summary>Argumento de arranque do processo que avia o aviso de fim de processo.</summary>
    public const string NoticeArgument = "--aviso-falha";

    /// <summary>A pasta de recuperação por omissão, nos dados locais da aplicação.</summary>
    public static readonly string DefaultRecoveryFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTia", "recovery");

    private static string _recoveryFolder = DefaultRecoveryFolder;

    /// <summary>
    /// Onde se guardam os desenhos recuperados e o marcador do arranque; por omissão é
    /// <see cref="DefaultRecoveryFolder"/>.
    /// </summary>
    public static string RecoveryFolder
    {
        get => _recoveryFolder;
        set => _recoveryFolder = value;
    }

    /// <summary>O marcador que o arranque seguinte lê.</summary>
    public static string LastCrashFile => Path.Combine(RecoveryFolder, "last-crash.json");

    /// <summary>
    /// O número da versão no relatório: a informational se a houver, senão a da assembly.
    /// </summary>
    public static string Version { get; } = typeof(CrashGuard).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(CrashGuard).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>Dá o contexto da aplicação (o desenho atual, os desenhos abertos, os comandos recentes).</summary>
    public static Func<CrashContext>? Context { get; set; }

    /// <summary>
    /// Guarda os desenhos abertos no estado em que estão e devolve os ficheiros guardados.
    /// </summary>
    public static Func<string, IReadOnlyList<RecoveryFile>>? SaveRecovery { get; set; }

    /// <summary>
    /// A janela que mostra o relatório de uma falha do <c>Dispatcher</c>.
    /// </summary>
    public static Action<CrashReport>? ShowDialog { get; set; }

    /// <summary>Se uma falha fatal relança a aplicação para avisar o utilizador.</summary>
    public static bool NoticeOnFatal { get; set; }

    /// <summary>
    /// Entrega o relatório de cada falha relatada por <see cref="Report"/>.
    /// </summary>
    public static event Action<CrashReport>? Reported;

    /// <summary>Relatórios feitos por este processo.</summary>
    public static int ReportCount => Volatile.Read(ref _reportCount);

    /// <summary>
    /// Liga o recorte das excepções não tratadas do processo e das tarefas não observadas.
    /// </summary>
    public static void InstallProcessHandlers()
    {
        // The flag is set under the lock but the subscription happens outside it; only the first
        // caller subscribes, so handlers are never added twice.
        lock (_lock)
        {
            if (_processInstalled) return;
            _processInstalled = true;
        }
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Report(ex, "processo", e.IsTerminating);
        };
        TaskScheduler.UnobservedTaskException += static (_, e) =>
        {
            // Marking the exception observed keeps the runtime's policy for unobserved task
            // exceptions from treating it as fatal; this handler writes only the report, with no
            // context, recovery save, marker or dialog.
            e.SetObserved();
            AppLog.Error("tarefa não observada", e.Exception);
            // Counted here by hand because this path does not go through Report.
            Interlocked.Increment(ref _reportCount);
            try
            {
                var when = DateTime.Now;
                Directory.CreateDirectory(AppLog.Directory);
                File.WriteAllText(Path.Combine(AppLog.Directory, $"crash-{when:yyyyMMdd-HHmmss-fff}.txt"),
                    Read(e.Exception, "tarefa não observada", false, when, null, Array.Empty<RecoveryFile>()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("relatório da falha: " + ex.Message);
            }
        };
    }

    /// <summary>
    /// Liga o recorte do <c>Dispatcher</c>: marca a excepção manipulada e mostra o relatório
    /// pelo <see cref="ShowDialog"/>.
    /// </summary>
    public static void InstallDispatcherHandler()
    {
        lock (_lock)
        {
            if (_dispatcherInstalled) return;
            _dispatcherInstalled = true;
        }
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
    }

    /// <summary>
    /// Desliga o recorte ligado por <see cref="InstallDispatcherHandler"/>.
    /// </summary>
    public static void UninstallDispatcherHandler()
    {
        // Mirrors InstallDispatcherHandler, so an uninstall without a prior install does nothing
        // and install can run again afterwards.
        lock (_lock)
        {
            if (!_dispatcherInstalled) return;
            _dispatcherInstalled = false;
        }
        Dispatcher.UIThread.UnhandledException -= OnDispatcherUnhandledException;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled is set before anything else so the Dispatcher goes on running even if Report or
        // the dialog below throws.
        e.Handled = true;
        var report = Report(e.Exception, "Dispatcher", false);
        var dialog = ShowDialog;
        // The handler is copied first so clearing ShowDialog meanwhile cannot turn the posted call
        // into a null call; posting shows the dialog after this handler returns, not inside it.
        if (dialog is not null) Dispatcher.UIThread.Post(() => dialog(report));
    }

    /// <summary>
    /// Escreve o relatório e o marcador, entrega-o a <see cref="Reported"/> e, numa falha fatal,
    /// relança a aplicação quando <see cref="NoticeOnFatal"/> o pede.
    /// </summary>
    public static CrashReport Report(Exception ex, string source, bool fatal)
    {
        Interlocked.Increment(ref _reportCount);
        var when = DateTime.Now;
        CrashContext? context = null;
        // Context and the recovery save run inside the failing process, so any exception from them
        // is logged and swallowed; the report is still written with what was gathered.
        try { context = Context?.Invoke(); }
        catch (Exception e) { AppLog.Warn("contexto do relatório: " + e.Message); }
        IReadOnlyList<RecoveryFile> snapshot = [];
        // The stamp passed to the saver has second precision, while the report file name below
        // also has milliseconds; two reports in the same second get the same save stamp.
        try { snapshot = SaveRecovery?.Invoke(when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)) ?? []; }
        catch (Exception e) { AppLog.Warn("cuidado dos desenhos: " + e.Message); }
        // The report text is built before the log and the files, so it is ready even if writing
        // fails.
        var full = Read(ex, source, fatal, when, context, snapshot);
        AppLog.Error((fatal ? "falha fatal" : "falha") + " (" + source + ")", ex);
        string? file = null;
        try
        {
            Directory.CreateDirectory(AppLog.Directory);
            file = Path.Combine(AppLog.Directory, $"crash-{when:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(file, full);
            // The marker is written only after the report file succeeded; an I/O failure in either
            // leaves no marker for the next start.
            WriteMarker(when, source, fatal, ex, file, snapshot);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("relatório da falha: " + e.Message);
        }
        var report = new CrashReport(when, source, fatal, ex, full, file, snapshot);
        // Subscribers must not break reporting; their exceptions are logged and dropped.
        try { Reported?.Invoke(report); }
        catch (Exception e) { AppLog.Warn("relatório da falha: " + e.Message); }
        // Relaunch happens only when the report file was written, so the new process has a report
        // to point at.
        if (fatal && NoticeOnFatal && file is not null) Relaunch();
        return report;
    }

    /// <summary>
    /// Relatório completo que vai para o <c>crash-*.txt</c>: excepção, stack, contexto e desenhos
    /// recuperados, passado pela máscara de privacidade.
    /// </summary>
    internal static string Read(Exception ex, string source, bool fatal, DateTime when,
        CrashContext? context, IReadOnlyList<RecoveryFile> snapshot)
    {
        var b = new StringBuilder();
        b.AppendLine(fatal ? "JalteTia — falha fatal de processo" : "JalteTia — falha controlada");
        b.AppendLine(CultureInfo.InvariantCulture, $"Em:       {when:yyyy-MM-dd HH:mm:ss.fff}");
        b.AppendLine(CultureInfo.InvariantCulture, $"Versão:   {Version} (.NET {Environment.Version}, {RuntimeInformation.OSDescription}");
        b.AppendLine(CultureInfo.InvariantCulture, $"Origem:   {source}");
        b.AppendLine(CultureInfo.InvariantCulture, $"Desenho:  {context?.Drawing ?? "(nenhum)"}");
        if (context is { OpenDrawings.Count: > 1 })
            b.AppendLine(CultureInfo.InvariantCulture, $"Abertos:  {string.Join(", ", context.OpenDrawings)}");
        b.AppendLine(CultureInfo.InvariantCulture, $"Comandos: {(context is { RecentCommands.Count: > 0 } ? string.Join(", ", context.RecentCommands) : "(nenhum)")}");
        // A non-empty list goes on indented lines, one per recovered file.
        b.AppendLine(snapshot.Count == 0
            ? "Guardado pelo mero cuidado: nada apanhado na emergência."
            : "Guardado pelo mero cuidado:\n    " + string.Join("\n    ", snapshot.Select(SnapshotLine)));
        b.AppendLine(CultureInfo.InvariantCulture, $"Código:   {CodeFor(ex)}");
        b.AppendLine();
        b.AppendLine(ex.ToString());
        b.AppendLine();
        b.AppendLine("Frames dos componentes JalteTia (se o programa tiver código destrutivo protegido, o stack pode aparecer abreviado):");
        // Frames are listed for the exception and for every inner one, outermost first.
        foreach (var inner in Inner(ex))
            foreach (var frame in new StackTrace(inner, false).GetFrames())
            {
                var method = frame.GetMethod();
                if (method is null) continue;
                b.AppendLine(CultureInfo.InvariantCulture,
                    $"    em {method.DeclaringType?.FullName}.{method.Name}  @ IL_{Math.Max(0, frame.GetILOffset()):X4}  ({method.Module.Name})");
            }
        // The whole text, context included, passes through the privacy mask before it is returned.
        return PrivacyMask.Text(b.ToString());
    }

    /// <summary>Uma linha do relatório por cada ficheiro recuperado.</summary>
    private static string SnapshotLine(RecoveryFile file) => file.Drawing + " — " + file.Path;

    /// <summary>A excepção e todas as suas excepções internas, da exterior para a mais interna.</summary>
    private static IEnumerable<Exception> Inner(Exception top)
    {
        var cursor = top;
        while (cursor is not null)
        {
            yield return cursor;
            cursor = cursor.InnerException;
        }
    }

    /// <summary>
    /// A assinatura curta de uma falha: tipo da excepção, primeiro frame da aplicação, offset e
    /// versão, passados por SHA-256. A mensagem nunca entra nela.
    /// </summary>
    /// <param name="ex">A falha a assinar.</param>
    /// <exception cref="ArgumentNullException"><paramref name="ex"/> é nulo.</exception>
    public static string CodeFor(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Prefer the first frame whose module name starts with "JalteTia", so a fault thrown
        // deep in a library still signs by the app frame that reached it; fall back to the top
        // frame, or to none when the exception was never thrown and has no frames.
        var top = new StackTrace(ex, false).GetFrames()
                      .FirstOrDefault(static f => f.GetMethod()?.Module.Name.StartsWith("JalteTia", StringComparison.Ordinal) ?? false)
                  ?? new StackTrace(ex, false).GetFrames().FirstOrDefault();
        // The message is left out on purpose, so the same fault gives the same code whatever its
        // text or language; the version is in, so one fault gives a different code in each
        // release.
        var key = $"{ex.GetType().FullName}@{top?.GetMethod()?.DeclaringType?.FullName}.{top?.GetMethod()?.Name}+{top?.GetILOffset()}@{Version}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // Only the first 3 bytes of the hash are kept, as 6 hex digits, e.g. "FP9YXP-1A2B3C"; that
        // is about 16.7 million values, so unrelated faults can share a code.
        return "FP9YXP-" + Convert.ToHexString(hash, 0, 3);
    }

    /// <summary>
    /// Escreve o marcador que o arranque seguinte lê: data, origem, gravidade, resumo, relatório e
    /// desenhos recuperados.
    /// </summary>
    private static void WriteMarker(DateTime when, string source, bool fatal, Exception ex, string? reportFile, IReadOnlyList<RecoveryFile> snapshot)
    {
        Directory.CreateDirectory(RecoveryFolder);
        var node = new JsonObject
        {
            ["at"] = when.ToString("o", CultureInfo.InvariantCulture),
            ["source"] = source,
            ["fatal"] = fatal,
            ["summary"] = PrivacyMask.Text(ex.Message) + " · código " + CodeFor(ex) + ")",
            ["report"] = reportFile,
            ["recovery"] = new JsonArray([.. snapshot.Select(RecoveryFileJson)]),
        };
        File.WriteAllText(LastCrashFile, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonNode RecoveryFileJson(RecoveryFile file) => new JsonObject
    {
        ["path"] = file.Path,
        ["drawing"] = file.Drawing,
    };

    private static RecoveryFile RecoveryFileFromJson(JsonObject node) => new(
        node["path"]?.GetValue<string>() ?? string.Empty,
        node["drawing"]?.GetValue<string>() ?? string.Empty);

    /// <summary>
    /// Lê o marcador do processo anterior e apaga-o, para que a falha seja avisada uma só vez.
    /// </summary>
    public static JsonObject? TakeLastCrash()
    {
        try
        {
            // Any missing or unreadable marker gives null, so a start with no earlier crash needs
            // no special case.
            if (!File.Exists(LastCrashFile)) return null;
            var node = JsonNode.Parse(File.ReadAllText(LastCrashFile)) as JsonObject;
            // Deleted right after reading so the notice comes once; if the delete fails the
            // IOException is caught and the marker stays for the next start.
            File.Delete(LastCrashFile);
            return node;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("marcador da falha anterior: " + ex.Message);
            return null;
        }
    }

    /// <summary>Lê o marcador do processo anterior sem o apagar.</summary>
    public static JsonObject? PeekLastCrash()
    {
        try { return File.Exists(LastCrashFile) ? JsonNode.Parse(File.ReadAllText(LastCrashFile)) as JsonObject : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("marcador da falha anterior: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// O relatório da falha a partir do marcador do processo anterior, com o texto do relatório
    /// se o ficheiro ainda existir, senão o resumo, e os desenhos recuperados.
    /// </summary>
    public static CrashReport? ReportFromMarker(JsonObject marker)
    {
        try
        {
            var at = marker["at"]?.GetValue<string>();
            // A marker without "at" is not treated as a crash.
            if (at is null) return null;
            var when = DateTime.Parse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var summary = marker["summary"]?.GetValue<string>() ?? string.Empty;
            var report = marker["report"]?.GetValue<string>();
            // The report file can have been removed since the crash; the summary then stands in as
            // the text.
            var text = report is not null && File.Exists(report) ? File.ReadAllText(report) : summary;
            var snapshot = (marker["recovery"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().Select(RecoveryFileFromJson).ToList();
            return new CrashReport(
                when, marker["source"]?.GetValue<string>() ?? "Dispatcher",
                marker["fatal"]?.GetValue<bool>() ?? true, new InvalidOperationException(summary),
                text, report, snapshot) { SummaryText = summary };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("relatório da falha anterior: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Relança o executável em execução, só para o aviso da falha.
    /// </summary>
    private static void Relaunch()
    {
        try
        {
            // ProcessPath can be null, and then no relaunch is tried.
            var exe = Environment.ProcessPath;
            if (exe is not null)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, NoticeArgument) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            AppLog.Warn("aviar o aviso de falha: " + ex.Message);
        }
    }
}
