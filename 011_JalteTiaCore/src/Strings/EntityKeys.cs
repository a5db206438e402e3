// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

/// <summary>
/// Each constant's value is its own name, so TextHeight is "TextHeight". As constants they can
/// serve as switch case labels, and renaming one changes the key string.
/// </summary>
internal static class EntityKeys
{
    public const string Text = nameof(Text);
    public const string Value = nameof(Value);
    public const string TextStyle = nameof(TextStyle);
    public const string TextHeight = nameof(TextHeight);
    public const string Rotation = nameof(Rotation);
    public const string WidthFactor = nameof(WidthFactor);
    public const string Justification = nameof(Justification);
    public const string Geometry = nameof(Geometry);
    public const string Position = nameof(Position);
    public const string AttributeDefinition = nameof(AttributeDefinition);
    public const string AttributeReference = nameof(AttributeReference);
}
