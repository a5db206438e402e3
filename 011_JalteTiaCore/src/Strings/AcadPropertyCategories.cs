// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class AcadPropertyCategories
{
    public const string Geometry = nameof(Geometry);
    public const string Misc = nameof(Misc);
}
