/*
 * Bundles optional async callbacks that the caller supplies for technician actions such as use,
 * export, import, confirmation and signature picking and cropping. Any of them may be left null,
 * so code that calls them must check before invoking.
 */
namespace JalteTia.App.Dialogs;

public sealed class CadastroTechnicianActions
{
    public System.Func<JalteTia.Geo.Cadastro.CadTechnician,
        System.Threading.Tasks.Task<string>>? Use { get; init; }

    public System.Func<System.Collections.Generic.IReadOnlyList<
            JalteTia.Geo.Cadastro.CadTechnician>,
        System.Threading.Tasks.Task<string>>? Export { get; init; }

    public System.Func<System.Threading.Tasks.Task<string>>? Import
    { get; init; }

    /// <summary>Asks in the UI; returns whether the act was confirmed.
    /// </summary>
    public System.Func<string, System.Threading.Tasks.Task<bool>>?
        Confirm { get; init; }

    public System.Func<System.Threading.Tasks.Task<string>>?
        PickSignature { get; init; }

    public System.Func<string,
        System.Threading.Tasks.Task<string>>? CropSignature
    { get; init; }
}
