using System.Runtime.Versioning;
using Microsoft.Win32;

namespace JalteTia.App.Services;

/// <summary>
/// Registra (ou remove) a abertura de arquivos <c>.dalrodor</c> com duplo clique no
/// Windows, escrevendo as chaves em HKCU\Software\Classes.
///
/// O caminho gravado no comando é <see cref="Environment.ProcessPath"/> (o
/// executável desta instância), de modo que cada cópia do programa registra a sua.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FileAssociation
{
    /// <summary>
    /// The extension and ProgId go verbatim into the key paths, both here and in Remove. Changing
    /// either leaves keys written under the old name behind, because Remove only deletes by the
    /// current names.
    /// </summary>
    public const string Extension = ".dalrodor";
    public const string ProgId = "JalteTia.Projeto.1";
    public const string ContentType = "application/x-cedro-cad-project";
    public const string Description = "Projeto do Cedro CAD";

    private const string ClassesRoot = @"Software\Classes";

    // SHCNE_ASSOCIATIONCHANGED: avisa o Explorer de que as associações mudaram.
    private const int AssociationChanged = 0x08000000;

    /// <summary>
    /// O ícone dos arquivos, instalado junto do programa.
    /// </summary>
    public static string IconPath => Path.Combine(
        AppContext.BaseDirectory,
        "Assets",
        AppIcon.FileIcon);

    /// <summary>
    /// O executável desta instância: o que o comando de abrir chama.
    /// </summary>
    public static string ExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppIdentity.Executable);

    /// <summary>
    /// Plano do registro em relação a CurrentUser — a ligação .dalrodor, a chave de
    /// tipo de arquivo, o ícone, o verbo e os tipos que o programa aceita. O comando
    /// do verbo leva <c>"%1"</c> literal: é como o Explorer substitui o caminho.
    /// </summary>
    public static IReadOnlyList<(string Key, string Name, string Value)> Plan(string exe, string icon) =>
    [
        // A extensão, já com a ligação feita
        (@"Software\Classes\" + Extension, "", ProgId),
        (@"Software\Classes\" + Extension, "Content Type", ContentType),
        (@"Software\Classes\" + Extension + @"\OpenWithProgids", ProgId, ""),

        // O tipo de arquivo
        (@"Software\Classes\" + ProgId, "", Description),
        (@"Software\Classes\" + ProgId, "FriendlyTypeName", Description),

        // O ícone dos arquivos
        ($@"Software\Classes\{ProgId}\DefaultIcon", "", $"\"{icon}\",0"),

        // O verbo "open" e seu caminho de entrada
        ($@"Software\Classes\{ProgId}\shell", "", "open"),
        ($@"Software\Classes\{ProgId}\shell\open\command", "", $"\"{exe}\" \"%1\""),

        // O que o "Abrir com" oferece para o programa
        (@"Software\Classes\Applications\" + Path.GetFileName(exe) + @"\SupportedTypes", Extension, ""),
    ];

    /// <summary>As chaves apontam para o programa que está aqui?</summary>
    public static bool IsRegistered()
    {
        // Both keys are opened read-only. A missing key gives null, so a machine with nothing
        // registered returns false instead of throwing.
        using var association = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Extension);
        using var program = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\shell\open\command");

        // The command is matched with Contains rather than equality because it also holds quotes
        // and "%1". For example, "\"C:\A\cad.exe\" \"%1\"" contains C:\A\cad.exe. The comparison
        // ignores case because Windows paths do.
        return association?.GetValue("") as string == ProgId
               && program?.GetValue("") is string command
               && command.Contains(ExePath, StringComparison.OrdinalIgnoreCase);
    }

    public static string Status() =>
        IsRegistered() ? "Abertura com duplo clique: sim" : "Abertura com duplo clique: não";

    public static string Register()
    {
        // Only access, security and I/O errors become a message. Any other exception reaches the
        // caller.
        try
        {
            // CreateSubKey opens the key if it exists, so registering twice just rewrites the same
            // values. A failure partway leaves the earlier entries already written.
            foreach (var (key, name, value) in Plan(ExePath, IconPath))
                using (var subKey = Registry.CurrentUser.CreateSubKey(key, writable: true))
                    subKey.SetValue(name, value);

            // Explorer is notified only after every value is written, so it rereads the complete
            // set.
            NotifyShell();
            AppLog.Info("File association registered (HKCU).");
            return "Abertura de arquivos .dalrodor registrada para este usuário (HKCU).";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            AppLog.Warn("File association registration failed: " + e.Message);
            return "Não foi possível registrar a abertura com duplo clique: " + e.Message;
        }
    }

    public static string Remove()
    {
        try
        {
            // This is null when the extension key is absent. Every step below accepts null and
            // skips itself.
            var extension = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Extension, writable: true);
            try
            {
                // Só retira a ligação se ela ainda for nossa — outro programa
                // pode tê-la assumido desde o registro.
                if (extension?.GetValue("") as string == ProgId)
                    extension.DeleteValue("", throwOnMissingValue: false);

                // Only our ProgId value is removed here, even when the extension's default now
                // belongs to another program. That program's own entries stay.
                var withProgIds = extension?.OpenSubKey(@"OpenWithProgids", writable: true);
                try
                {
                    withProgIds?.DeleteValue(ProgId, throwOnMissingValue: false);
                }
                finally
                {
                    withProgIds?.Dispose();
                }
            }
            finally
            {
                extension?.Dispose();
            }

            // As chaves de tipo e de programa são de nomes nossos: retira inteiras.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, throwOnMissingSubKey: false);
            // This key is named by the executable's file name alone. Another copy with the same
            // file name shares it and loses it too.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\" + Path.GetFileName(ExePath), throwOnMissingSubKey: false);

            NotifyShell();
            AppLog.Info("File association removed (HKCU).");
            return "Abertura de arquivos .dalrodor removida para este usuário.";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            AppLog.Warn("File association removal failed: " + e.Message);
            return "Não foi possível remover a abertura com duplo clique: " + e.Message;
        }
    }

    /// <summary>
    /// Flags 0 and two null items: the event concerns the associations as a whole, not a particular
    /// file.
    /// </summary>
    private static void NotifyShell() =>
        SHChangeNotify(AssociationChanged, 0, IntPtr.Zero, IntPtr.Zero);

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHChangeNotify", ExactSpelling = true)]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
