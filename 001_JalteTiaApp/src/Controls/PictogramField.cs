namespace JalteTia.App.Controls;

using Avalonia.Controls;
using Cryptography.Anatomy;

/// <summary>
/// A numeric field with its pictogram out front. The pictogram carries the
/// tooltip that names the value.
/// </summary>
public sealed class PictogramField : StackPanel
{
    private readonly Control _field;

    public PictogramField(string pictogram, Control field, string tip)
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 4;
        // The pictogram name is passed to the Icon as its kind, and the tooltip is attached to the
        // glyph, not to the field.
        var glyph = new Icon { Kind = pictogram, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        glyph.Classes.Add(Uoi.afK());
        ToolTip.SetTip(glyph, tip);
        Children.Add(glyph);
        Children.Add(field);
        _field = field;
    }

    public Control Field => _field;
}
