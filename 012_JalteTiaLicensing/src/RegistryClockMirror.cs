using System.Security.Cryptography;
using Microsoft.Win32;

namespace JalteTia.Licensing;

/// <summary>
/// Cópia do máximo de horário vista na máquina, guardada (cifrada) no registro do
/// Windows. Nos outros sistemas operacionais não faz nada.
/// </summary>
public sealed class RegistryClockMirror : IClockMirror
{
    public const string DefaultKey = @"Software\JalteTia\Estado";

    /// <summary>Nome do valor dentro da chave.</summary>
    private const string ValueName = "m";

    private readonly string _key;

    public RegistryClockMirror(string key = DefaultKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        _key = key;
    }

    public DateTimeOffset? Load()
    {
        // Returning null means no mirror, which callers treat as having no second opinion on the
        // clock.
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_key);
            if (key?.GetValue(ValueName) is not byte[] encrypted) return null;

            var bytes = ProtectedData.Unprotect(
                encrypted, AccountStore.Entropy, DataProtectionScope.CurrentUser);

            // Only a value of exactly eight bytes counts as a Unix time in milliseconds; any other
            // length is treated as absent rather than misread.
            return bytes.Length == sizeof(long)
                ? DateTimeOffset.FromUnixTimeMilliseconds(BitConverter.ToInt64(bytes))
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException
            or UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always pass the highest UTC time known. The method never lowers the stored value, so a
    /// smaller argument changes nothing.
    /// </summary>
    public void Save(DateTimeOffset maxUtc)
    {
        if (!OperatingSystem.IsWindows()) return;

        // O registro só cresce: um espelho mais antigo não pode encobrir um mais novo.
        var current = Load();
        // Equal counts as known: rewriting the same instant would only cost a registry write.
        if (current is { } known && known >= maxUtc) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_key, writable: true);
            var encrypted = ProtectedData.Protect(
                BitConverter.GetBytes(maxUtc.ToUnixTimeMilliseconds()),
                AccountStore.Entropy, DataProtectionScope.CurrentUser);
            key.SetValue(ValueName, encrypted, RegistryValueKind.Binary);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // O arquivo já guarda o horário; o espelho é um reforço, não crítico.
        }
    }
}
