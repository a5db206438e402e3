using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Core.Entities;

/// <summary>
/// An <c>ATTDEF</c> entity: the block-definition-time "slot" an
/// <see cref="AttributeReference"/> is created from. Reuses <see cref="Text"/>'s
/// text geometry unchanged.
/// </summary>
public sealed class AttributeDefinition : Text
{
    private string tag;
    private string prompt = string.Empty;
    private string defaultValue = string.Empty;
    private AttributeModes modes;
    /// <summary>
    /// Definitions start with their position locked unless changed.
    /// </summary>
    private bool lockPosition = true;

    public AttributeDefinition(Layer layer, string tag, Vector3d insertPoint, double height)
        : base(layer, tag, insertPoint, height)
    {
        Tag = tag;
    }

    public string Tag
    {
        get => tag;
        set => tag = value;
    }

    public string Prompt
    {
        get => prompt;
        set => prompt = value;
    }

    public string DefaultValue
    {
        get => defaultValue;
        set => defaultValue = value;
    }

    public AttributeModes Modes
    {
        get => modes;
        set => modes = value;
    }

    public bool LockPosition
    {
        get => lockPosition;
        set => lockPosition = value;
    }

    public bool IsConstant => Modes.HasFlag(AttributeModes.Constant);

    public override string DxfName => DxfEntityNames.AttributeDefinition;
    public override string DisplayName => EntityKeys.AttributeDefinition;

    /// <summary>
    /// Exposes this entity's text geometry as a plain <see cref="Text"/> carrying
    /// <see cref="DefaultValue"/>.
    /// </summary>
    public Text ToValueText()
    {
        // The constructor's value is DefaultValue, not the tag, and CopyTextFrom leaves Value
        // alone, so the copy shows the default.
        var text = new Text(Layer, DefaultValue, InsertPoint, Height);
        text.CopyTextFrom(this);
        return text;
    }
}
