namespace JalteTia.Assistant.Terminal;

/// <summary>A foreground color: the terminal default, one of the 256 indexed colors, or RGB.</summary>
public readonly record struct VtColor(VtColorKind Kind, int Index, byte R, byte G, byte B)
{
    public static VtColor Default => default;

    public static VtColor Indexed(int index) => new(VtColorKind.Indexed, Math.Clamp(index, 0, 255), 0, 0, 0);

    public static VtColor Rgb(int r, int g, int b) =>
        new(VtColorKind.Rgb, 0, (byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255));
}

/// <summary>How a <see cref="VtColor"/> is given.</summary>
public enum VtColorKind { Default, Indexed, Rgb }

/// <summary>One character cell of the screen with its attributes.</summary>
public readonly record struct VtCell(char Char, VtColor Foreground, bool Bold, bool Inverse)
{
    public static VtCell Blank => new(' ', VtColor.Default, false, false);
}
