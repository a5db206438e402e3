// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class CadCommands
{
    public const string Leader = nameof(Leader);
    public const string Line = nameof(Line);
    public const string Insert = nameof(Insert);
}
