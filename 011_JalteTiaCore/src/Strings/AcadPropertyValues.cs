// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class AcadPropertyValues
{
    public const string On = nameof(On);
    public const string Off = nameof(Off);
}
