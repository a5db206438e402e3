using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace JalteTia.App.Controls;

/// <summary>The account's round picture: the profile photo when there is one that decodes, else the initials.</summary>
public sealed class AccountAvatar : Border
{
    private byte[]? _photo;
    private string? _initials;

    public AccountAvatar()
    {
        ClipToBounds = true;
        Background = Brushes.SteelBlue;
        PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) CornerRadius = new CornerRadius(Bounds.Width / 2); };
    }

    /// <summary>The photo file's bytes (PNG/JPEG), or null.</summary>
    public byte[]? Photo { get => _photo; set { _photo = value; Refresh(); } }

    public string? Initials { get => _initials; set { _initials = value; Refresh(); } }

    /// <summary>Whether the account has a warning; the avatar carries the "warning" class then.</summary>
    public bool Warning { get => Classes.Contains("warning"); set => Classes.Set("warning", value); }

    private void Refresh()
    {
        Bitmap? bitmap = null;
        if (_photo is { Length: > 0 })
        {
            try { bitmap = new Bitmap(new System.IO.MemoryStream(_photo)); }
            catch (System.Exception) { bitmap = null; }
        }
        Child = bitmap is not null
            ? new Image { Source = bitmap, Stretch = Stretch.UniformToFill }
            : new TextBlock
            {
                Text = _initials ?? string.Empty,
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
    }
}
