// Getters the tool files (Subdivision2, AreaTracing, Schemas, Mcp) use and no table holds; each returns its own name.
namespace Localization;

internal partial class StringTable
{
    public static string ReservesGroupName() => nameof(ReservesGroupName);
    public static string ToolRoleKey() => nameof(ToolRoleKey);
    public static string FloorLayerName() => nameof(FloorLayerName);
}
