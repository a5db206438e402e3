/*
 * Groups the injected delegates for the cadastro browser's actions; all five must be set when the
 * object is created, because each is required and init-only.
 */
using System;
using System.Threading.Tasks;
using JalteTia.Geo.Cadastro;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Ações injetáveis usadas pelo navegador de cadastro.
/// </summary>
public sealed class CadastroBrowserActions
{
    public required Func<CadProperty, Task<string>> OpenReference { get; init; }
    public required Func<CadProperty, Task<string>> OpenProject { get; init; }
    public required Func<CadProperty, Task<string>> Boundary { get; init; }
    /// <summary>
    /// Unlike the three delegates above, this one takes no CadProperty argument.
    /// </summary>
    public required Func<Task<string>> Technicians { get; init; }
    public required Func<string, Task<bool>> Confirm { get; init; }
}
