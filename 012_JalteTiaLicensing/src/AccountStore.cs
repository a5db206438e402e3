using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalteTia.Licensing;

/// <summary>
/// Guarda sessão, licença e foto em arquivos JSON, cifrados com DPAPI no Windows.
/// Protege do usuário comum, não de quem administra a máquina.
/// </summary>
public sealed class AccountStore
{
    public const string SessionFile = "sessao.dat";
    public const string LicenseFile = "licenca.dat";
    public const string PhotoFile = "foto.dat";
    public const string ClockFile = "relogio.dat";

    /// <summary>Entropia extra do DPAPI — impede que outro programa decifre se copiar o arquivo.</summary>
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("jaltetia-conta-v1");

    private readonly IClockMirror? _mirror;

    public AccountStore(string folder, IClockMirror? mirror = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        Folder = folder;
        _mirror = mirror;
    }

    /// <summary>Pasta padrão: <c>%LOCALAPPDATA%\JalteTia\Account</c>.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalteTia", "Account");

    public string Folder { get; }

    public StoredSession? LoadSession() => Read<StoredSession>(SessionFile);
    public void SaveSession(StoredSession session) => Write(SessionFile, session);

    public StoredLicense? LoadLicense() => Read<StoredLicense>(LicenseFile);
    public void SaveLicense(StoredLicense license) => Write(LicenseFile, license);
    public void DeleteLicense() => Delete(LicenseFile);

    public StoredPhoto? LoadPhoto() => Read<StoredPhoto>(PhotoFile);
    public void SavePhoto(StoredPhoto photo) => Write(PhotoFile, photo);
    public void DeletePhoto() => Delete(PhotoFile);

    /// <summary>
    /// Último horário conhecido. Aceita a cópia do espelho como se valesse tanto quanto
    /// o arquivo — mais antigos nunca valem mais —, e devolve o maior dos dois.
    /// </summary>
    public DateTimeOffset? LoadLastSeen()
    {
        var mark = Read<ClockMark>(ClockFile);
        var mirror = _mirror?.Load();

        // The mirror wins only when it is strictly later, e.g. file 10:00 and mirror 10:05 gives
        // 10:05; a file with no mark takes the mirror as is.
        if (mirror is { } mirrored && (mark is null || mirrored > mark.MaxUtc))
        {
            // Writes the mirror's higher time back into the file while keeping any recorded site
            // time. A failed write is ignored because the returned value is still correct.
            try { Write(ClockFile, (mark ?? new ClockMark(mirrored)) with { MaxUtc = mirrored }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return mirrored;
        }

        return mark?.MaxUtc;
    }

    /// <summary>
    /// Replaces the maximum with this time even when it is earlier than the stored one; only the
    /// mirror keeps its own maximum.
    /// </summary>
    public void SaveLastSeen(DateTimeOffset utc)
    {
        var mark = Read<ClockMark>(ClockFile) ?? new ClockMark(utc);
        Write(ClockFile, mark with { MaxUtc = utc.ToUniversalTime() });
        _mirror?.Save(utc.ToUniversalTime());
    }

    /// <summary>Último horário informado pelo site, em UTC.</summary>
    public DateTimeOffset? LoadSiteSeen() => Read<ClockMark>(ClockFile)?.SiteUtc;

    /// <summary>
    /// Grava o horário do site e alimenta o máximo conhecido: resposta do site nenhuma
    /// pode fazer esse máximo andar para trás, nem no arquivo nem no espelho.
    /// </summary>
    public void SaveSiteSeen(DateTimeOffset utc)
    {
        var u = utc.ToUniversalTime();
        var mark = Read<ClockMark>(ClockFile);
        // Takes the later of the site time and the stored maximum, e.g. stored 12:00 and site
        // 11:00 keeps 12:00 while the site time itself is still recorded.
        var max = mark is null || u > mark.MaxUtc ? u : mark.MaxUtc;
        Write(ClockFile, new ClockMark(max, u));
        _mirror?.Save(max);
    }

    /// <summary>
    /// The clock file is left in place, so clearing the account does not reset the detection of a
    /// turned-back clock.
    /// </summary>
    public void Clear()
    {
        Delete(SessionFile);
        Delete(LicenseFile);
        Delete(PhotoFile);
    }

    /// <summary>
    /// Null means missing, unreadable, undecryptable or malformed; callers cannot tell these cases
    /// apart.
    /// </summary>
    private T? Read<T>(string file) where T : class
    {
        var path = Path.Combine(Folder, file);
        if (!File.Exists(path)) return null;

        try
        {
            var json = Unprotect(File.ReadAllBytes(path));
            return JsonSerializer.Deserialize<T>(json, AppJson.Options);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException
            or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Arquivo ilegível não pode derrubar o aplicativo: trata como ausente.
            return null;
        }
    }

    /// <summary>
    /// Failures here are not caught, so they reach the caller, including the platform error outside
    /// Windows.
    /// </summary>
    private void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, file);

        // Escreve em arquivo temporário e troca: queda de energia no meio não deixa
        // um JSON pela metade.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, Protect(JsonSerializer.SerializeToUtf8Bytes(value, AppJson.Options)));
        // Replacing via move keeps the old file intact until the new content is fully written.
        File.Move(temp, path, overwrite: true);
    }

    private void Delete(string file)
    {
        var path = Path.Combine(Folder, file);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Outside Windows every write throws, while reads return null because a file that cannot be
    /// read is treated as absent.
    /// </summary>
    private static byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A proteção de dados só está disponível no Windows.");
        return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A proteção de dados só está disponível no Windows.");
        return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    private sealed record ClockMark(DateTimeOffset MaxUtc, DateTimeOffset? SiteUtc = null);
}
