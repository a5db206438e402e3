using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Core.Entities;

/// <summary>
/// A concrete, value-bearing attribute instance nested inside a block
/// <see cref="Insert"/>.
/// </summary>
public sealed class AttributeReference : Text
{
    private string tag;
    private AttributeModes modes;
    private bool lockPosition;

    public AttributeReference(Layer layer, string tag, string value, Vector3d insertPoint, double height)
        : base(layer, value, insertPoint, height)
    {
        Tag = tag;
    }

    public string Tag
    {
        get => tag;
        set => tag = value;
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

    public bool IsHidden => Modes.HasFlag(AttributeModes.Invisible);

    public override string DxfName => DxfEntityNames.AttributeReference;
    public override string DisplayName => EntityKeys.AttributeReference;

    /// <summary>
    /// Copies every text-entity geometry field from <paramref name="def"/>
    /// into a new <see cref="AttributeReference"/> carrying
    /// <paramref name="value"/>, then transforms it from the block-definition
    /// frame into world space by <paramref name="blockToWorld"/>. A definition on
    /// the standard layer takes the insert's own layer.
    /// </summary>
    public static AttributeReference FromDefinition(
        AttributeDefinition def,
        string value,
        Matrix3d blockToWorld,
        Layer insertLayer,
        TextTransformOptions? options = null)
    {
        // The constructor sets the tag and value; CopyTextFrom then overwrites every geometry
        // field from the definition.
        var reference = new AttributeReference(def.Layer, def.Tag, value, def.InsertPoint, def.Height);
        reference.CopyTextFrom(def);
        // Definitions on the standard layer follow the layer of the insert they are placed by.
        if (def.Layer.Name == Layer.StandardLayerName)
        {
            reference.Layer = insertLayer;
        }

        // The reference carries its value directly, so this mode bit is stripped.
        reference.Modes = def.Modes & ~AttributeModes.Preset;
        reference.LockPosition = def.LockPosition;
        // With options the measured transform is used, so justified text is placed again from its
        // real width; without them only the plain geometric transform runs.
        if (options is not null)
        {
            reference.TransformBy(blockToWorld, options.Measurer);
        }
        else
        {
            reference.TransformBy(blockToWorld);
        }

        return reference;
    }
}
