using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Localization;
using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Criptografia do conhecimento do nucleo.
/// Modelo hibrido:
/// - chave aleatoria por nucleo, gerada na criacao e envelopada por usuario
///   com DPAPI do usuario (CurrentUser);
/// - senha do nucleo (opcional) guarda A MESMA CHAVE num cofre de senha;
/// - cifragem **AES-256-GCM**: confidencialidade + autenticacao.
/// </summary>
public static class ReurbCrypto
{
    /// <summary>Prefixo dos textos cifrados (sinaliza, no proprio texto).</summary>
    public const string Prefix = "UCRB1:";

    /// <summary>
    /// Bound into every tag: text sealed with other associated data never opens here, so changing
    /// this value makes all existing texts unreadable.
    /// </summary>
    private static readonly byte[] AssociatedData = Encoding.ASCII.GetBytes("umbrella-reurb");
    /// <summary>
    /// Must stay identical for Protect and Unprotect, or every existing user envelope stops
    /// opening.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("jaltetia-reurb");

    /// <summary>Chaves ja resolvidas, por nucleo (evita DPAPI a cada abertura).</summary>
    private static readonly ConcurrentDictionary<string, byte[]> _cache =
        new(StringComparer.Ordinal);

    /// <summary>Identidade ESTAVEL do usuario de Windows (hash de dominio\usuario).</summary>
    public static string UserTag
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (Environment.UserDomainName + @"\" + Environment.UserName).ToUpperInvariant()))).Substring(0, 16);

    /// <summary>Chave decifrada do nucleo, se disponivel — nunca cria.</summary>
    public static bool TryKey(ReurbNucleus n, out byte[] key) => TryOpen(n.Id, n.Keys, out key);

    /// <summary>Abre a chave de um anel (cache ou envelope DPAPI deste usuario) — so abertura, nunca cria.</summary>
    public static bool TryOpen(string id, ReurbKeyRing? keys, out byte[] key)
    {
        // A cached key wins even if the ring has changed since; Forget is the only way to drop it.
        if (_cache.TryGetValue(id, out key!))
            return true;
        // Envelopes are found by UserTag, so a change of domain or user name hides this user's
        // envelope.
        if (keys?.Users.GetValueOrDefault(UserTag) is { } env
            && OperatingSystem.IsWindows())
        {
            try
            {
                key = ProtectedData.Unprotect(Convert.FromBase64String(env),
                    DpapiEntropy, DataProtectionScope.CurrentUser);
                _cache[id] = key;
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // envelope de outro usuario/PC, ou corrompido: cai adiante
            }
        }
        // On failure key is an empty array, never null, so callers must check the return value.
        key = Array.Empty<byte>();
        return false;
    }

    /// <summary>Ha envelopes de chave no nucleo?</summary>
    public static bool HasKey(ReurbNucleus n) => HasRing(n.Keys);

    /// <summary>Ha envelopes (de usuario ou de senha) no anel?</summary>
    public static bool HasRing(ReurbKeyRing? keys) => keys is not null && (keys.Users.Count > 0 || keys.Password is not null);

    /// <summary>O nucleo tem SENHA de criptografia?</summary>
    public static bool HasPassword(ReurbNucleus n) => HasRingPassword(n.Keys);

    /// <summary>TRUE se o anel tem cofre de senha.</summary>
    public static bool HasRingPassword(ReurbKeyRing? keys) => keys?.Password is not null;

    /// <summary>Abre/cria o envelope de chave do usuario (sem semear).</summary>
    public static bool EnsureKey(ReurbNucleus n, out byte[] key)
    {
        var ring = n.Keys;
        // The ref local lets EnsureRing replace a null ring; writing it back to n.Keys keeps the
        // new ring.
        var created = EnsureRing(n.Id, ref ring, out key, StringTable.bVT());
        n.Keys = ring;
        return created;
    }

    /// <summary>Abre a chave do anel e garante o envelope deste usuario; sem anel, cria uma chave nova. Anel existente que nao abre lanca ReurbLockedException (com lockedMessage, se dado).</summary>
    public static bool EnsureRing(string id, ref ReurbKeyRing? keys, out byte[] key, string? lockedMessage = null)
    {
        if (TryOpen(id, keys, out key))
            return AddUserEnvelope(ref keys, key);
        // A ring with envelopes that do not open must not be replaced: a new key would orphan all
        // text sealed with the old one.
        if (HasRing(keys))
            throw new ReurbLockedException(lockedMessage ?? StringTable.bVt());
        // 32 bytes selects AES-256 in AesGcm.
        key = RandomNumberGenerator.GetBytes(32);
        keys = new ReurbKeyRing();
        // Cached before enveloping so the key stays usable this session even where DPAPI is
        // unavailable and no envelope gets written.
        _cache[id] = key;
        AddUserEnvelope(ref keys, key);
        return true;
    }

    /// <summary>Libera a chave por SENHA de criptografia (cofre do nucleo).</summary>
    public static bool Unlock(ReurbNucleus n, string password) => UnlockRing(n.Id, n.Keys, password);

    /// <summary>Libera a chave de um anel por SENHA de criptografia.</summary>
    public static bool UnlockRing(string id, ReurbKeyRing? keys, string password)
    {
        if (keys?.Password is null) return false;
        try
        {
            // Caches whatever key the password vault returns; a wrong password is expected to
            // surface as CadastroException and leaves the cache untouched.
            _cache[id] = CadastroPasswordBox.Open(Convert.FromBase64String(keys.Password), password);
            return true;
        }
        catch (Exception ex) when (ex is CadastroException or FormatException)
            { return false;}
    }

    /// <summary>Define/troca a senha de criptografia: exige o nucleo desbloqueado.</summary>
    public static void SetPassword(ReurbNucleus n, string password)
    {
        var ring = n.Keys;
        SetPasswordRing(n.Id, ref ring, password, StringTable.bVU());
        n.Keys = ring;
    }

    /// <summary>Define/troca a senha de criptografia de um anel: exige a chave aberta (ou um anel ainda vazio). lockedMessage e do chamador.</summary>
    public static void SetPasswordRing(string id, ref ReurbKeyRing? keys, string password, string? lockedMessage = null)
    {
        // Refuses to seal a fresh key under a password when a locked ring exists; otherwise the
        // vault would hold a different key from the user envelopes.
        if (!OpenOrCreateRing(id, ref keys, out var key))
            throw new ReurbLockedException(lockedMessage ?? StringTable.bVu());
        // Still needed on non-Windows, where an empty ring may have no envelope after creation.
        keys ??= new ReurbKeyRing();
        // Overwrites any previous vault, so the old password stops working once the ring is saved.
        keys.Password = Convert.ToBase64String(CadastroPasswordBox.Seal(key, password));
    }

    /// <summary>Abre a chave do anel; sem envelopes, cria uma nova. FALSE se o anel existe mas nao abre.</summary>
    private static bool OpenOrCreateRing(string id, ref ReurbKeyRing? keys, out byte[] key)
    {
        if (TryOpen(id, keys, out key))
            return true;
        if (HasRing(keys))
            return false;
        // Here the ring is empty, so EnsureRing always creates and never throws.
        EnsureRing(id, ref keys, out key);
        return true;
    }

    /// <summary>Esquece as chaves do cache (nao apaga envelopes).</summary>
    public static void Forget(string? nucleusId = null)
    {
        if (nucleusId is null)
            _cache.Clear();
        else
            _cache.TryRemove(nucleusId, out _);
    }

    /// <summary>Envelopa a chave para este usuario via DPAPI do usuario. Devolve TRUE so se ADICIONOU.</summary>
    private static bool AddUserEnvelope(ref ReurbKeyRing? keys, byte[] key)
    {
        keys ??= new ReurbKeyRing();
        var tag = UserTag;
        // Returns false without checking that the existing envelope opens or holds this key.
        if (keys.Users.ContainsKey(tag))
            return false; // ja ha envelope deste usuario
        if (!OperatingSystem.IsWindows())
            return false; // DPAPI e do Windows: o nucleo segue sem envelope
        keys.Users[tag] = Convert.ToBase64String(
            ProtectedData.Protect(key, DpapiEntropy, DataProtectionScope.CurrentUser));
        return true;
    }

    /// <summary>
    /// Cifra <paramref name="plain"/> e devolve o prefixo + base64(nonce | tag | cifrado).
    /// </summary>
    public static string Seal(byte[] key, string plain)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize); // 12
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize]; // 16
        using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            aes.Encrypt(nonce, plainBytes, cipher, tag, AssociatedData);
        // Only the plaintext copy is wiped; the caller's string and the key are left as they are.
        CryptographicOperations.ZeroMemory(plainBytes);
        // Layout is nonce | tag | ciphertext, e.g. 5 UTF-8 bytes give a 33-byte blob, 44 base64
        // characters after the prefix.
        byte[] blob = [.. nonce, .. tag, .. cipher];
        return StringTable.bVV() + Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Decifra algo produzido por <see cref="Seal"/>; devolve o texto em claro,
    /// ou null se o texto nao tiver o prefixo ou nao decifrar.
    /// </summary>
    public static string? Unseal(byte[] key, string sealedText)
    {
        if (sealedText is null || !sealedText.StartsWith(StringTable.bVV(), StringComparison.Ordinal))
            return null;
        try
        {
            var blob = Convert.FromBase64String(sealedText[StringTable.bVV().Length..]);
            // A blob shorter than nonce plus tag cannot be valid; exactly 28 bytes decrypts to an
            // empty string.
            if (blob.Length < 12 + 16)
                return null;
            var plainBytes = new byte[blob.Length - 12 - 16];
            using var aes = new AesGcm(key, 16);
            // Slices must match the Seal layout: nonce 0..11, tag 12..27, ciphertext from 28; a
            // wrong key, tampered bytes or different associated data throws and yields null.
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plainBytes, AssociatedData);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
            { return null; }
    }

}
