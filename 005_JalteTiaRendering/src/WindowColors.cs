using System;
using System.Collections.Generic;
using System.Globalization;

using JalteTia.Core.Colors;

namespace JalteTia.Rendering;

/// <summary>
/// A colour of the application's own window chrome: an indexed (ACI) colour, a true colour, or
/// one of the keywords ByLayer and ByBlock.
/// </summary>
public readonly record struct WindowColor(int Aci, RgbColor Rgb)
    {
    private readonly int _aci = Aci;

    /// <summary>1 to 255 for an indexed colour, which is where <see cref="Rgb"/> came from; 0 for a true colour; 256 for ByLayer and -1 for ByBlock.</summary>
    public int Aci { get => _aci; init => _aci = value; }

    private readonly RgbColor _rgb = Rgb;
    public RgbColor Rgb { get => _rgb; init => _rgb = value; }

    public static WindowColor FromAci(int index) => new(index, AciPalette.ToRgb(index));
    public static WindowColor FromRgb(byte r, byte g, byte b) => new(0, new RgbColor(r, g, b));

    /// <summary>
    /// The keyword colours carry white only so that Rgb is never left unset; the keyword is told
    /// apart by Aci alone.
    /// </summary>
    private static readonly WindowColor _byLayer = new(256, new RgbColor(255, 255, 255));
    public static WindowColor ByLayer { get => _byLayer; }

    private static readonly WindowColor _byBlock = new(-1, new RgbColor(255, 255, 255));
    public static WindowColor ByBlock { get => _byBlock; }

    /// <summary>
    /// The four tests are disjoint; a value outside -1 to 256 and not an indexed one matches none
    /// and prints as a true colour.
    /// </summary>
    public bool IsAci => Aci is >= 1 and <= 255;
    public bool IsByLayer => Aci == 256;
    public bool IsByBlock => Aci == -1;
    public bool IsTrueColor => Aci == 0;

    /// <summary>The settings form: the keywords, an indexed colour as its number, a true colour by its components.</summary>
    public override string ToString() => IsByLayer ? fa.gx.an() : IsByBlock ? fa.gx.aN()
        : IsAci ? Aci.ToString(CultureInfo.InvariantCulture)
        : string.Create(CultureInfo.InvariantCulture, $"{fa.gx.aM()}{Rgb.R.ToString(fa.gx.am(), CultureInfo.InvariantCulture)}{Rgb.G.ToString(fa.gx.am(), CultureInfo.InvariantCulture)}{Rgb.B.ToString(fa.gx.am(), CultureInfo.InvariantCulture)}");

    /// <summary>A human label for a dialog: the keywords' names, names for the common indexed colours and the number for the others, the components of a true colour.</summary>
    public string DisplayName => IsByLayer ? fa.gx.aO() : IsByBlock ? fa.gx.ao()
        : IsAci ? Aci switch { 1 => fa.gx.aP(), 2 => fa.gx.ap(), 3 => fa.gx.aQ(), 4 => fa.gx.aq(), 5 => fa.gx.aR(), 6 => fa.gx.ar(), 7 => fa.gx.aS(), _ => string.Create(CultureInfo.InvariantCulture, $"{fa.gx.@as()}{Aci}") }
        : string.Create(CultureInfo.InvariantCulture, $"{Rgb.R}{fa.gx.aT()}{Rgb.G}{fa.gx.aT()}{Rgb.B}");

    /// <summary>Parses the settings form back: keywords (case-insensitive), an ACI number, <c>R,G,B</c>, or <c>#RRGGBB</c>.</summary>
    public static bool TryParse(string? text, out WindowColor color)
        {
        color = default;
        // Null reads as empty and is refused, like whitespace.
        string s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
            return false;
        // Both the settings keyword and the display name are accepted, so a label copied from a
        // dialog parses back.
        if (s.Equals(fa.gx.an(), StringComparison.OrdinalIgnoreCase) || s.Equals(fa.gx.aO(), StringComparison.OrdinalIgnoreCase)) { color = ByLayer; return true; }
        if (s.Equals(fa.gx.aN(), StringComparison.OrdinalIgnoreCase) || s.Equals(fa.gx.ao(), StringComparison.OrdinalIgnoreCase)) { color = ByBlock; return true; }
        // A plain number is taken as an indexed colour before trying the other forms; 0, 256 and
        // negative numbers are refused rather than read as true colour or keywords.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int aci))
            { if (aci is < 1 or > 255) return false; color = FromAci(aci); return true; }
        string[] p = s.Split(',');
        if (p.Length == 3)
            {
            // Each component must fit a byte, so "256,0,0" fails instead of wrapping.
            var c = new byte[3];
            for (int i = 0; i < 3; i++)
                if (!byte.TryParse(p[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out c[i]))
                    return false;
            color = FromRgb(c[0], c[1], c[2]);
            return true;
            }
        // The leading # is optional and several are all removed; exactly six hex digits are
        // needed, so "#FFF" fails.
        string hex = s.TrimStart('#');
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            return false;
        // Bits 16 to 23 are red, 8 to 15 green, 0 to 7 blue: 0x336699 gives 51, 102, 153.
        color = FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
        }
    }

/// <summary>One characteristic of the chrome: its key, its name for a dialog, and the colour it ships with.</summary>
public sealed record WindowColorElement(string Key, string Name, WindowColor Default, WindowColor? Classic = null)
    {
    private readonly string _key = Key;
    public string Key { get => _key; init => _key = value; }

    private readonly string _name = Name;
    public string Name { get => _name; init => _name = value; }

    private readonly WindowColor _default = Default;
    public WindowColor Default { get => _default; init => _default = value; }

    /// <summary>An optional second colour for the classic look; null where there is none.</summary>
    private readonly WindowColor? _classic = Classic;
    /// <summary>
    /// Null marks an element with no classic colour; callers then use Default.
    /// </summary>
    public WindowColor? Classic { get => _classic; init => _classic = value; }
    }

/// <summary>A named group of chrome elements, as a colour dialog lists them.</summary>
public sealed record WindowColorContext(string Key, string Name, bool Enabled, IReadOnlyList<WindowColorElement> Elements)
    {
    private readonly string _key = Key;
    public string Key { get => _key; init => _key = value; }

    private readonly string _name = Name;
    public string Name { get => _name; init => _name = value; }

    private readonly bool _enabled = Enabled;
    public bool Enabled { get => _enabled; init => _enabled = value; }

    /// <summary>
    /// The list is kept as given, not copied, so the caller must not change it afterwards.
    /// </summary>
    private readonly IReadOnlyList<WindowColorElement> _elements = Elements;
    public IReadOnlyList<WindowColorElement> Elements { get => _elements; init => _elements = value; }
    }
