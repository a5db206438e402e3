using System.Security.Cryptography;

namespace JalteTia.Geo.Cadastro;

/// <summary>
/// The password vault of a key: the key sealed with AES-256-GCM under a key derived from the
/// password (PBKDF2-SHA256). Layout: salt (16) | nonce (12) | tag (16) | sealed key.
/// </summary>
public static class CadastroPasswordBox
{
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Iterations = 200_000;

    public static byte[] Seal(byte[] key, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var sealedKey = new byte[key.Length];
        using (var aes = new AesGcm(Derive(password, salt), TagSize))
            aes.Encrypt(nonce, key, sealedKey, tag);
        return [.. salt, .. nonce, .. tag, .. sealedKey];
    }

    /// <summary>Opens the vault; a wrong password or a damaged vault throws CadastroException.</summary>
    public static byte[] Open(byte[] box, string password)
    {
        if (box.Length <= SaltSize + NonceSize + TagSize)
            throw new CadastroException(nameof(Open));
        var salt = box.AsSpan(0, SaltSize);
        var nonce = box.AsSpan(SaltSize, NonceSize);
        var tag = box.AsSpan(SaltSize + NonceSize, TagSize);
        var sealedKey = box.AsSpan(SaltSize + NonceSize + TagSize);
        var key = new byte[sealedKey.Length];
        try
        {
            using var aes = new AesGcm(Derive(password, salt.ToArray()), TagSize);
            aes.Decrypt(nonce, sealedKey, tag, key);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new CadastroException(nameof(Open), ex);
        }
        return key;
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
