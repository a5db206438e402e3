using Localization;

namespace AreaTracing;

/// <summary>The group that holds the reserve areas a layout leaves as they are.</summary>
internal static class Zone
{
    public static string Reserves => StringTable.ReservesGroupName();
}

/// <summary>The app-data key under which a tool marks the role of a polyline it made.</summary>
internal static class ToolAppData
{
    public static string Role => StringTable.ToolRoleKey();
}
