using Avalonia;
using Avalonia.Controls;

namespace JalteTia.App.Controls;

/// <summary>
/// The ribbon's and panels' small icon, named by <see cref="Kind"/>. The icon art is not in the
/// repository: an icon is a blank placeholder of its size, so layouts keep their shape.
/// </summary>
public sealed class Icon : Control
{
    public static readonly StyledProperty<string?> KindProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Kind));

    // Kinds the surfaces panel names.
    public const string Arrow = "arrow";
    public const string Boundary = "boundary";
    public const string Breakline = "breakline";
    public const string Display = "display";
    public const string Dtm = "dtm";
    public const string Grid = "grid";
    public const string Move = "move";
    public const string Point = "point";
    public const string Stop = "stop";
    public const string Triangulation = "triangulation";
    public const string Web = "web";

    static Icon()
    {
        AffectsRender<Icon>(KindProperty);
    }

    public Icon()
    {
        Width = 16;
        Height = 16;
    }

    /// <summary>Which icon.</summary>
    public string? Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}

/// <summary>Icon kinds the windows name.</summary>
public static class IconKind
{
    public const string AlertCircle = "alert-circle";
    public const string ArrowDown = "arrow-down";
    public const string CopyToClipboard = "copy-to-clipboard";
    public const string GraphicsCard = "graphics-card";
    public const string JalteTia = "jaltetia";
    public const string Pin = "pin";
    public const string Robot = "robot";
    public const string Search = "search";
}
