/*
 * Commands that open terrain, point-table and palette windows through context.Host. The two
 * terrain commands share ShowTerrain3DAsync, differ only in its boolean argument, and return the
 * host's task. The other commands call a synchronous Show method and return a completed task. Each
 * command lists its LocalName again among its Aliases, so the same text is also registered as an
 * alias.
 */
using JalteTia.App.Supplemental;

namespace JalteTia.App.Commands;

/// <summary>Superfície 3D — abre a janela Terrain3D.</summary>
public sealed class Surface3DCommand : CadCommand
{
    public override string Name => CadCommandNames.Surface;
    public override string LocalName => CadCommandNames.SurfaceLocalAlias;
    /// <summary>
    /// This command passes false. Only Drainage3DCommand, which also owns the Drainage3D alias, turns
    /// the drainage option on.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.SurfaceLocalAlias };
    public override string Description => "Visualiza a superfície 3D (Terrain3D).";
    /// <summary>
    /// The first argument is null in both terrain commands, and the host's task is returned without
    /// awaiting.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowTerrain3DAsync(null, false);
}

/// <summary>Drenagem 3D — abre a mesma janela Terrain3D com a opção de drenagem ligada.</summary>
public sealed class Drainage3DCommand : CadCommand
{
    public override string Name => CadCommandNames.Drainage;
    public override string LocalName => CadCommandNames.DrainageLocalAlias;
    /// <summary>
    /// Besides the local alias, this command claims the Drainage3D name, so that name resolves here
    /// and not to Surface3DCommand.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.DrainageLocalAlias, CadCommandNames.Drainage3D };
    public override string Description => "Visualiza as curvas de nível/drenagem 3D (Terrain3D).";
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowTerrain3DAsync(null, true);
}

/// <summary>Tabela de Pontos — abre a janela dedicada.</summary>
public sealed class PointTableCommand : CadCommand
{
    public override string Name => CadCommandNames.PointTable;
    public override string LocalName => CadCommandNames.PointTableLocalAlias;
    /// <summary>
    /// There are two aliases: the local alias, repeated from LocalName, and a second alias
    /// constant.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.PointTableLocalAlias, CadCommandNames.PointTableAlias };
    public override string Description => "Abre a janela com a tabela de pontos (pesquisa, filtros e controle).";
    public override Task ExecuteAsync(CommandContext context)
    {
        // ShowPointTable takes no argument, unlike the palette Show methods, which are all passed
        // true.
        context.Host.ShowPointTable();
        return Task.CompletedTask;
    }
}

/// <summary>Paleta de Superfícies — exibe a paleta.</summary>
public sealed class SurfacesPaletteCommand : CadCommand
{
    public override string Name => CadCommandNames.Surfaces;
    public override string LocalName => CadCommandNames.SurfacesLocalAlias;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.SurfacesLocalAlias, CadCommandNames.SurfacesAlias };
    public override string Description => "Abre a paleta de superfícies (troca de superfície, mesmos toggles do Planialtimétrico).";
    public override Task ExecuteAsync(CommandContext context)
    {
        // The true argument is passed the same way by the urban and reurb palettes.
        context.Host.ShowSurfaces(true);
        return Task.CompletedTask;
    }
}

/// <summary>Paleta de Urbanístico — exibe a paleta.</summary>
public sealed class UrbanPaletteCommand : CadCommand
{
    public override string Name => CadCommandNames.Urban;
    public override string LocalName => CadCommandNames.UrbanLocalAlias;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.UrbanLocalAlias };
    public override string Description => "Abre a paleta de urbanístico (AC / Trecho em modo de edição a partir de seleção).";
    public override Task ExecuteAsync(CommandContext context)
    {
        context.Host.ShowUrban(true);
        return Task.CompletedTask;
    }
}

/// <summary>Paleta de Reurbanismo — exibe a paleta.</summary>
public sealed class ReurbPaletteCommand : CadCommand
{
    public override string Name => CadCommandNames.Reurb;
    public override string LocalName => CadCommandNames.ReurbLocalAlias;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.ReurbLocalAlias };
    public override string Description => "Abre a paleta de reurbanismo (AC de Reurb em modo de edição a partir de seleção).";
    public override Task ExecuteAsync(CommandContext context)
    {
        // Each palette command follows the same synchronous pattern and differs only in which host
        // method it calls.
        context.Host.ShowReurb(true);
        return Task.CompletedTask;
    }
}
