using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>
/// Verifica o token de licença (<c>BASE64URL(payloadJson) + "." + BASE64URL(assinatura)</c>). A chave
/// pública que o verifica vem de <see cref="LicenseKeys.Find"/>, pelo <c>Kid</c> do payload.
/// </summary>
public static class LicenseToken
{
    /// <summary>Valor fixo de <see cref="LicensePayload.App"/> para este projeto.</summary>
    public const string AppName = "jaltetia";

    /// <summary>Folga tolerada quando <see cref="LicensePayload.EmitidaEm"/> está no futuro.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(5);

    /// <summary>Valida só o token em si: formato, assinatura e interpretação do payload — checa
    /// <c>V == 1</c>, <c>App == AppName</c>, <paramref name="computerId"/>, <c>ValidaAte</c> e folga
    /// para <c>EmitidaEm</c> no futuro e devolve no máximo um <see cref="LicenseProblem"/>
    /// (o primeiro que falhar), sem consultar rede.</summary>
    public static LicenseCheck Verify(string token, LicenseKeys keys, string computerId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (string.IsNullOrWhiteSpace(token))
        {
            return new(LicenseProblem.Formato, null);
        }

        // Exactly one dot is allowed; an extra segment is reported as Formato, not Assinatura.
        var parts = token.Split('.');
        if (parts.Length != 2)
        {
            return new(LicenseProblem.Formato, null);
        }

        byte[] payloadBytes;
        byte[] signature;
        LicensePayload? p;
        try
        {
            payloadBytes = LicenseJson.Base64UrlDecode(parts[0]);
            signature = LicenseJson.Base64UrlDecode(parts[1]);
            // A JSON null payload deserializes to null and is caught just below.
            p = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, LicenseJson.Options);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return new(LicenseProblem.Formato, null);
        }

        if (p is null)
        {
            return new(LicenseProblem.Formato, null);
        }

        // The key is chosen from the unverified payload's Kid, so an unknown Kid is reported
        // before the signature is checked.
        var key = keys.Find(p.Kid);
        if (key is null)
        {
            return new(LicenseProblem.KidDesconhecido, p);
        }

        bool ok;
        try
        {
            // The signature covers the decoded payload bytes exactly as sent, not a re-serialized
            // form; it must be a fixed-length r||s pair over SHA-256.
            ok = key.VerifyData(payloadBytes, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A malformed signature counts as Assinatura rather than throwing.
            ok = false;
        }

        if (!ok)
        {
            return new(LicenseProblem.Assinatura, p);
        }

        // Order decides the single reported problem: a token that is both expired and for another
        // machine reports Maquina. The machine compare ignores case; the App compare does not.
        LicenseProblem problem =
            p.V != 1 ? LicenseProblem.Versao :
            !string.Equals(p.App, AppName, StringComparison.Ordinal) ? LicenseProblem.App :
            !string.Equals(p.Computador, computerId, StringComparison.OrdinalIgnoreCase) ? LicenseProblem.Maquina :
            now >= p.ValidaAte ? LicenseProblem.Expirada :
            p.EmitidaEm > now + FutureTolerance ? LicenseProblem.EmissaoFutura :
            LicenseProblem.None;

        return new(problem, p);
    }
}
