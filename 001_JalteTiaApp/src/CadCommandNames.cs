namespace JalteTia.App;

// Command names shared by the command registry and the ribbon; the names the commands use live in partial files beside it
// (each its own name, so every command keeps a unique one).
internal static partial class CadCommandNames
{
}
