// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

/// <summary>
/// Each constant holds the text of its own member name, taken from nameof. Renaming a member
/// therefore changes the string that callers match on.
/// </summary>
internal static class AcadPropertyNames
{
    public const string StyleName = nameof(StyleName);
    public const string VertexCount = nameof(VertexCount);
    public const string Arrowhead = nameof(Arrowhead);
    public const string StartPoint = nameof(StartPoint);
    public const string EndPoint = nameof(EndPoint);
    public const string Length = nameof(Length);
    public const string BlockName = nameof(BlockName);
    public const string InsertionPoint = nameof(InsertionPoint);
    /// <summary>
    /// The three axis scales are separate names, one per axis, rather than one shared scale.
    /// </summary>
    public const string ScaleX = nameof(ScaleX);
    public const string ScaleY = nameof(ScaleY);
    public const string ScaleZ = nameof(ScaleZ);
    public const string Rotation = nameof(Rotation);
    public const string AttributeCount = nameof(AttributeCount);
}
