/*
 * Holds the fixed list of urban editor commands and registers it with the editor once per process.
 */
using System.Collections.Generic;
using System.Threading;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Urban;

public static class UrbanCommands
{
    public static IReadOnlyList<EditorCommand> All { get; } =
    [
        new UrbanDataCommand(),
        new UrbanLotCommand(),
        new UrbanLotDataCommand(),
        new UrbanConfrontantsCommand(),
        new UrbanMissingCommand(),
        new UrbanCheckCommand(),
        new UrbanDivideCommand(),
        new UrbanExportCommand(),
        new UrbanDwgCommand(),
        new UrbanModelCommand()
    ];

    private static int registered;

    public static void EnsureRegistered()
    {
        // Interlocked.Exchange lets only the first caller, across threads too, see 0 and register;
        // later calls do nothing.
        if (Interlocked.Exchange(ref registered, 1) == 0)
            EditorCommands.Register(All);
    }
}
