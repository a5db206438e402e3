// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class UiStrings
{
    public const string CircleName = nameof(CircleName);
    public const string Geometry = nameof(Geometry);
    public const string Center = nameof(Center);
    public const string Radius = nameof(Radius);
    public const string Diameter = nameof(Diameter);
    public const string ArcName = nameof(ArcName);
    public const string StartAngle = nameof(StartAngle);
    public const string EndAngle = nameof(EndAngle);
    public const string StartPoint = nameof(StartPoint);
    public const string EndPoint = nameof(EndPoint);
}
