/*
 * Lists one plot style table by name, source and path; non-user ones are read-only.
 */
namespace JalteTia.Rendering.Plotting;

public sealed record PlotStyleEntry(string Name, PlotStyleSource Source, string Path)
{
    public bool IsColorDependent => Name.EndsWith("RW5TdHBW", StringComparison.OrdinalIgnoreCase);
    public bool ReadOnly => Source != PlotStyleSource.User;
}
