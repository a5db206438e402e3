// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class Tr
{
    /// <summary>
    /// The arguments are never read; callers get the member name whatever they pass.
    /// </summary>
    public static string DrainageDepthCappedByWidth(params object?[] args) => nameof(DrainageDepthCappedByWidth);
    public static string DrainageDepthCapped(params object?[] args) => nameof(DrainageDepthCapped);
    public static string DrainageBottomCheckRising(params object?[] args) => nameof(DrainageBottomCheckRising);
    /// <summary>
    /// These two are constants, not methods, so they take no arguments.
    /// </summary>
    public const string DrainageRisingRashBeginning = nameof(DrainageRisingRashBeginning);
    public const string DrainageRisingAtHighEnd = nameof(DrainageRisingAtHighEnd);
    public static string DrainageBottomCheckSlow(params object?[] args) => nameof(DrainageBottomCheckSlow);
    public static string DrainageStretch(params object?[] args) => nameof(DrainageStretch);
    public static string DrainageStretches(params object?[] args) => nameof(DrainageStretches);
}
