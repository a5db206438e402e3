/*
 * Has each of five engineering modules in the Assistant project register its own commands; unlike
 * the other registration hooks, this one takes no registry, so nothing here hands one to the
 * modules.
 */
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.App.Commands;

public static partial class BuiltInCommands
{
    static partial void RegisterEngineeringModules()
    {
        // Engineering modules in the Assistant project register their own commands.
        TerrainCommands.EnsureRegistered();

        ReurbCommands.EnsureRegistered();

        UrbanCommands.EnsureRegistered();

        LoteamentoCommands.EnsureRegistered();

        SigefParcelCommands.EnsureRegistered();
    }
}
