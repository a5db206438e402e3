using HardwareIdentity;

namespace JalteTia.Licensing;

/// <summary>
/// Evidência da máquina para a prova do Período de Avaliação: os sinais de hardware, a chave de
/// endosso do TPM com seus certificados e se a máquina parece virtual.
/// </summary>
public sealed record HardwareEvidence(
    IReadOnlyList<HardwareSignal> Signals,
    byte[]? TpmEndorsementKey,
    IReadOnlyList<byte[]> TpmCertificates,
    bool VirtualMachine)
{
    /// <summary>Lê a evidência desta máquina (SMBIOS e TPM; fora do Windows, vazia).</summary>
    public static HardwareEvidence Collect()
    {
        var signals = new List<HardwareSignal>();
        var smbios = HardwareFingerprint.ReadSystemFingerprint();
        void Add(string kind, string? value)
        {
            if (!string.IsNullOrEmpty(value)) signals.Add(new HardwareSignal(kind, value));
        }
        Add("smbios-uuid", smbios?.Uuid);
        Add("system-maker", smbios?.SystemMaker);
        Add("system-model", smbios?.SystemModel);
        Add("system-serial", smbios?.SystemSerial);
        Add("board-maker", smbios?.BoardMaker);
        Add("board-model", smbios?.BoardModel);
        Add("board-serial", smbios?.BoardSerial);
        Add("bios-maker", smbios?.BiosMaker);

        var tpm = TpmEndorsementReader.Read();
        var model = (smbios?.SystemMaker + " " + smbios?.SystemModel).ToLowerInvariant();
        bool virtualMachine = new[] { "vmware", "virtualbox", "virtual machine", "kvm", "qemu", "xen", "parallels" }
            .Any(model.Contains);
        return new HardwareEvidence(signals, tpm?.EndorsementKey, tpm?.Certificates ?? Array.Empty<byte[]>(), virtualMachine);
    }
}
