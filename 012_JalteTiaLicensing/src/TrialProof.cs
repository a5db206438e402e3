/*
 * Serializes a trial-period proof as UTF-8 JSON containing the account, computer id, challenge and
 * UTC timestamp, the client report's fields, the virtual-machine flag, each hardware signal as a
 * kind/value object, and an optional TPM object holding the Base64 endorsement key and
 * certificates.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace JalteTia.Licensing;

/// <summary>Prova do Período de Avaliação: o relatório do cliente mais a evidência da máquina.</summary>
public static class TrialProof
{
    public static byte[] Build(
        string account,
        string computerId,
        string challenge,
        DateTimeOffset now,
        LicenseClientReport report,
        HardwareEvidence evidence)
    {
        // Only report and evidence are null-checked; the string arguments go in as given.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(evidence);

        var sinais = new JsonArray();
        foreach (var sinal in evidence.Signals)
        {
            sinais.Add(new JsonObject
            {
                [FrasesClienteLicenca.CmpSi] = sinal.Kind,
                [FrasesClienteLicenca.CmpSecurityInformation] = sinal.Value
            });
        }
        // Stays null without an endorsement key, so the TPM field serializes as JSON null and the
        // certificates are left out even if present.
        JsonObject? evidenciaTpm = null;
        if (evidence.TpmEndorsementKey is { } chaveEndosso)
        {
            var certificados = new JsonArray();
            foreach (var certificado in evidence.TpmCertificates)
            {
                certificados.Add(Convert.ToBase64String(certificado));
            }

            evidenciaTpm = new JsonObject
            {
                [FrasesClienteLicenca.CmpOis] = Convert.ToBase64String(chaveEndosso),
                [FrasesClienteLicenca.CmpAuthenticodeSignatures] = certificados
            };
        }
        var corpo = new JsonObject
        {
            [FrasesClienteLicenca.GuidS1Corp] = 1,
            [FrasesClienteLicenca.Conta] = account,
            [FrasesClienteLicenca.CmpSecurityInfo] = computerId,
            [FrasesClienteLicenca.CmpChallenge] = challenge,
            [FrasesClienteLicenca.EXCompatFlags] = now.ToUniversalTime().ToString(FrasesSistema.FormatoFusoDataHora, CultureInfo.InvariantCulture),
            [FrasesClienteLicenca.CmpMega] = report.Version,
            [FrasesClienteLicenca.GuidRel] = report.Integrity,
            [FrasesClienteLicenca.S1CORP] = report.Debugger,
            [FrasesClienteLicenca.CmpInstant] = evidence.VirtualMachine,
            [FrasesClienteLicenca.CmpSecurityInformation3] = sinais,
            [FrasesClienteLicenca.ConexuntoNome] = evidenciaTpm
        };
        return Encoding.UTF8.GetBytes(corpo.ToJsonString());
    }
}
