using System.Security.Cryptography;

namespace JalteTia.Geo.Cadastro;

/// <summary>
/// The register's protector: Windows DPAPI under the current user, so a copied file opens for
/// nobody else. DPAPI exists only on Windows; elsewhere both directions throw, as the other
/// DPAPI stores of the program do, and a protector must be given to the register.
/// </summary>
public sealed class DpapiCadastroProtector : ICadastroProtector
{
    /// <summary>Changing this entropy makes every register written before unreadable.</summary>
    private static readonly byte[] Entropy = "JalteTia.Cadastro.v1"u8.ToArray();

    public byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A proteção de dados só está disponível no Windows.");
        return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("A proteção de dados só está disponível no Windows.");
        return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
    }
}
