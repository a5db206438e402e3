using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalteTia.Licensing;

/// <summary>
/// Identifica a máquina. Ancora no SMBIOS (placa-mãe) e, na falta dele, no machine
/// guid do Windows ou no nome da máquina. O id é o hash da âncora.
/// </summary>
public static class ComputerIdentity
{
    /// <summary>Prefixo fixo do hash.</summary>
    private const string Domain = "jaltetia|";

    /// <summary>Nome amigável desta máquina.</summary>
    public static string CurrentName => Environment.MachineName;

    /// <summary>
    /// Id desta máquina: SHA-256 da âncora do SMBIOS, do machine guid do
    /// Windows ou, por fim, do nome da máquina.
    /// </summary>
    public static string CurrentId()
    {
        // The order sets priority: the SMBIOS anchor first, then the machine guid, then
        // the machine name. A change in which source is available changes the id.
        var anchor = HardwareIdentity.HardwareFingerprint.ReadSystemFingerprint()?.Anchor ?? ReadMachineGuid() ?? "fallback:" + Environment.MachineName;
        return ComputeId(anchor);
    }

    /// <summary>Id para uma determinada âncora.</summary>
    public static string ComputeId(string anchor)
    {
        // An empty anchor is accepted and hashed with the prefix alone.
        ArgumentNullException.ThrowIfNull(anchor);

        // The fixed prefix keeps these hashes distinct from a plain SHA-256 of the same anchor.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Domain + anchor));
        var sb = new StringBuilder(hash.Length * 2);
        // Gives 64 lowercase hex characters; invariant culture keeps the output the same whatever
        // the locale.
        foreach (var b in hash) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Machine guid do Windows, ou <c>null</c> fora dele ou quando não pode ser lido.
    /// </summary>
    public static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            // The 64-bit view reads the same key whether the process is 32-bit or 64-bit.
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // An empty or non-string value counts as missing, so the next fallback is used.
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
