/*
 * Seals bytes for an embedded P-256 public key: a fresh ephemeral key agrees a secret with it,
 * HKDF-SHA256 turns that secret into an AES-256-GCM key, and the result is a five-part
 * dot-separated string of marker, kid, ephemeral point, nonce, and ciphertext with tag. Abrir
 * reverses this with the matching private key, re-deriving the same key from the envelope's
 * ephemeral point. Cifra is bound into the derivation, and Cifra plus the kid into the
 * authenticated data, so changing either on one side makes the tag check fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalteTia.Licensing;

/// <summary>
/// Chave pública P-256 embutida que protege a prova do Período de Avaliação.
/// </summary>
public sealed class TrialProofKey : IDisposable
{
    public const string ResourceName = "JalteTia.Licensing.ChaveProva.json";

    private const string Cifra = "jaltetia-prova-v1";
    private const int PontoNaoComprimido = 65;
    private const int TamanhoNonce = 12;
    private const int TamanhoTag = 16;

    private readonly ECDiffieHellman _chavePublica;

    /// <summary>
    /// Rejects PEMs whose public point lacks 32-byte coordinates and disposes the key before
    /// rethrowing.
    /// </summary>
    public TrialProofKey(string kid, string publicPem)
    {
        ArgumentException.ThrowIfNullOrEmpty(kid);
        Kid = kid;
        _chavePublica = ECDiffieHellman.Create();
        try
        {
            _chavePublica.ImportFromPem(publicPem);
            PontoNaoComprimido_(_chavePublica);
        }
        catch
        {
            _chavePublica.Dispose();
            throw;
        }
    }

    public string Kid { get; }

    /// <summary>
    /// Throws if the resource is missing, and returns null unless both values read are non-empty.
    /// </summary>
    public static TrialProofKey? LoadEmbedded()
    {
        using var recurso = typeof(TrialProofKey).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(FrasesSistema.ChaveProvaAusente);
        using var json = JsonDocument.Parse(recurso);
        var kid = Codificacao.Json(json.RootElement, FrasesClienteLicenca.CmpOisCampo4);
        var pem = Codificacao.Json(json.RootElement, FrasesClienteLicenca.CmpRandomSalt8NoMostrarNome);
        return kid is [_, ..] && pem is [_, ..] ? new TrialProofKey(kid, pem) : null;
    }

    /// <summary>Sela o conteúdo para a chave pública embutida.</summary>
    public string Seal(byte[] content)
    {
        // Each call uses a new ephemeral key and nonce; for 100 content bytes the last part
        // encodes 116 bytes, ciphertext then tag, and the derived key is zeroed afterwards.
        ArgumentNullException.ThrowIfNull(content);
        using ECDiffieHellman efemera = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var pontoEfemero = PontoNaoComprimido_(efemera);
        var chave = Derivar(efemera, _chavePublica.PublicKey, pontoEfemero, PontoNaoComprimido_(_chavePublica));
        var nonce = RandomNumberGenerator.GetBytes(TamanhoNonce);
        var cifrado = new byte[content.Length];
        var tag = new byte[TamanhoTag];
        using (var aesGcm = new AesGcm(chave, TamanhoTag))
        {
            aesGcm.Encrypt(nonce, content, cifrado, tag, Encoding.ASCII.GetBytes(Cifra + Kid));
        }

        CryptographicOperations.ZeroMemory(chave);
        return string.Join('.', [FrasesSistema.MAIUSCULA_A, Kid,
            Codificacao.Base64Url(pontoEfemero), Codificacao.Base64Url(nonce),
            Codificacao.Base64Url([.. cifrado, .. tag])]);
    }

    internal static byte[] Abrir(string envelope, ECDiffieHellman privada)
    {
        var partes = envelope.Split('.', StringSplitOptions.None);
        // Checks only the shape; the kid in part 1 is not matched against a key here, but a kid
        // other than the sealing one fails the tag because it is in the authenticated data.
        if (partes.Length != 5 || partes[0] != FrasesSistema.MAIUSCULA_A)
        {
            throw new FormatException(FrasesClienteLicenca.AprovacaoForaDoFormato);
        }
        var pontoEfemero = Codificacao.UnBase64Url(partes[2]);
        var nonce = Codificacao.UnBase64Url(partes[3]);
        var restante = Codificacao.UnBase64Url(partes[4]);
        // The point must be 65 bytes starting with 4, followed by a 32-byte X and a 32-byte Y.
        if (pontoEfemero.Length != PontoNaoComprimido || pontoEfemero[0] != 4
            || nonce.Length != TamanhoNonce || restante.Length < TamanhoTag)
        {
            throw new FormatException(FrasesClienteLicenca.AprovacaoForaDoFormato);
        }
        using var efemera = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = pontoEfemero[1..33],
                Y = pontoEfemero[33..PontoNaoComprimido]
            }
        });
        // The receiver point comes from the private key, so the salt matches the sealer's
        // ephemeral-then-recipient order.
        var chave = Derivar(privada, efemera.PublicKey, pontoEfemero, PontoNaoComprimido_(privada));
        var cifrado = new byte[restante.Length - TamanhoTag];
        using var aesGcm = new AesGcm(chave, TamanhoTag);
        // AesGcm throws on a tag mismatch, so no unauthenticated plaintext is returned.
        aesGcm.Decrypt(nonce, restante.AsSpan(0, cifrado.Length),
            restante.AsSpan(cifrado.Length), cifrado, Encoding.ASCII.GetBytes(Cifra + partes[1]));
        return cifrado;
    }

    public void Dispose() => _chavePublica.Dispose();

    /// <summary>
    /// Hashes the raw agreement with SHA-256, then expands it to 32 bytes with HKDF, using both
    /// points as salt and Cifra as info.
    /// </summary>
    private static byte[] Derivar(
        ECDiffieHellman privada,
        ECDiffieHellmanPublicKey publica,
        byte[] pontoEfemero,
        byte[] pontoPublicoReceptor)
    {
        var segredoPartilhado = privada.DeriveKeyFromHash(publica, HashAlgorithmName.SHA256);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, segredoPartilhado, 32,
            [.. pontoEfemero, .. pontoPublicoReceptor], Encoding.ASCII.GetBytes(Cifra));
    }

    /// <summary>
    /// Throws unless X and Y are 32 bytes each, then returns 0x04 followed by X and Y, 65 bytes in
    /// total.
    /// </summary>
    private static byte[] PontoNaoComprimido_(ECDiffieHellman chave)
    {
        var ponto = chave.ExportParameters(false).Q;
        if (ponto.X?.Length != 32 || ponto.Y?.Length != 32)
        {
            throw new CryptographicException(FrasesClienteLicenca.ChavePublicaDeProvaInvalida);
        }

        const byte naoComprimido = 4;
        return [naoComprimido, .. ponto.X, .. ponto.Y];
    }
}
