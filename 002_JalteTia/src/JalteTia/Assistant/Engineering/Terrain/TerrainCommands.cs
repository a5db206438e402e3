/*
 * Holds one fixed list of terrain command instances, built once when the class is first used.
 * Several command classes appear more than once with different constructor arguments, giving one
 * registered command per mode or direction. EnsureRegistered hands the whole list to the editor's
 * registry at most once per process. Find looks a command up in the same list by name, local name
 * or alias.
 */
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Registers the Surface commands once per process.</summary>
public static class TerrainCommands
{
    // Surface analysis and visualization share one command per mode.
    private static readonly IReadOnlyList<EditorCommand> all = new System.Collections.ObjectModel.ReadOnlyCollection<EditorCommand>(new EditorCommand[]
    {
        new CreateSurfaceCommand(),
        new SurfaceFromDemCommand(),
        new AddSurfacePointFileCommand(),
        new SurfaceElevationCommand(),
        new SurfaceStatisticsCommand(),
        new RebuildSurfaceCommand(),
        new SurfaceEditCommand(Localization.StringTable.GetString9239()),
        new SurfaceEditCommand(Localization.StringTable.GetString9240()),
        new SurfaceEditCommand(Localization.StringTable.GetString9310()),
        new SurfaceOptionsCommand(),
        new SurfacePropertiesCommand(),
        new SurfaceDefinitionCommand(),
        new SurfaceLowPointsCommand(),
        new ContoursCommand(),
        new SurfaceLabelCommand(Localization.StringTable.GetString9179()),
        new SurfaceLabelCommand(Localization.StringTable.GetString9267()),
        new SurfaceLabelCommand(Localization.StringTable.GetString9311()),
        new SurfaceAnalysisCommand(null),
        new SurfaceAnalysisCommand(Localization.StringTable.GetString9277()),
        new SurfaceAnalysisCommand(Localization.StringTable.GetString9278()),
        new SurfaceAnalysisCommand(Localization.StringTable.GetString9279()),
        new TerrainViewCommand(Localization.StringTable.GetString3027()),
        new TerrainViewCommand(Localization.StringTable.GetString9139()),
        new ProfileSectionsCommand(),
        new PlatformCommand(),
        new SurfaceVolumesCommand(),
        new LandXmlCommand(import: true),
        new LandXmlCommand(import: false),
        new WaterToDrawingCommand(),
        new DrainageStudyCommand(),
        new DrainageMarkCommand(),
        new DrainageRouteCommand(),
        new DrainageCompareCommand(),
        new DrainageTableCommand(),
        new PointGroupDisplayCommand(),
        new PointLabelStyleCommand(),
        new PointCodesCommand(),
        new PointGroupCommand(),
        new SurfaceBreaklineCommand(),
        new SurfaceContourDataCommand(),
        new SurfaceBoundaryCommand(),
        new TopoSheetCommand(),
    });

    /// <summary>
    /// Returns the same read-only list instance on every call.
    /// </summary>
    public static IReadOnlyList<EditorCommand> All => all;
    /// <summary>
    /// Stays 0 until the first EnsureRegistered call sets it to 1.
    /// </summary>
    private static int registered;

    public static void EnsureRegistered()
    {
        // Exchange swaps in 1 atomically, so only the single caller that sees the old 0 registers;
        // later or concurrent callers see 1 and skip.
        if (Interlocked.Exchange(ref registered, 1) == 0)
            EditorCommands.Register(All);
    }

    public static EditorCommand? Find(string name)
    {
        // Strips any leading run of '_', '-' or '.', e.g. "_-.Foo" becomes "Foo".
        var key = name.TrimStart('_', '-', '.');
        // Matching is ordinal and case-insensitive, and the first command in list order wins if
        // several match. Returns null when nothing matches.
        return All.FirstOrDefault(d => string.Equals(d.Name, key, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(d.LocalName, key, StringComparison.OrdinalIgnoreCase)
                                       || d.Aliases.Any(a => string.Equals(a, key, StringComparison.OrdinalIgnoreCase)));
    }
}
