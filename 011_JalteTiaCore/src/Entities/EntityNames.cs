namespace JalteTia.Core.Entities;

/// <summary>DXF record names of the entities.</summary>
internal static class DxfNames
{
    public const string Circle = "CIRCLE";
    public const string Arc = "ARC";
    public const string Solid = "SOLID";
    public const string Spline = "SPLINE";
    public const string RasterImage = "IMAGE";
}

/// <summary>DXF record names of the text entities.</summary>
internal static class DxfEntityNames
{
    public const string Text = "TEXT";
    public const string AttributeDefinition = "ATTDEF";
    public const string AttributeReference = "ATTRIB";
}

/// <summary>DXF record names of leader, line and insert.</summary>
internal static class AcadObjectIds
{
    public const string EntityLeader = "LEADER";
    public const string EntityLine = "LINE";
    public const string EntityInsert = "INSERT";
}

/// <summary>The name of the standard (default) style.</summary>
internal static class AcadNames
{
    public const string Standard = "Standard";
}

/// <summary>The name of the standard dimension style.</summary>
internal static class StandardNames
{
    public const string Style = "Standard";
}

/// <summary>Line type names an entity can take besides a named one.</summary>
internal static class LineTypes
{
    public const string ByLayer = "ByLayer";
}

/// <summary>The hatch pattern a new hatch starts with.</summary>
internal static class DefaultPatternName
{
    public static string Raw() => "ANSI31";
}
