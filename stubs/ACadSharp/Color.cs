// Stands in for ACadSharp's Color, Transparency, LineWeightType and ACadVersion value types.
namespace ACadSharp;

/// <summary>An entity colour: ByLayer (index 256), ByBlock (index 0), an ACI index 1..255 or a true colour.</summary>
public readonly struct Color : IEquatable<Color>
{
    private readonly short index;
    private readonly int rgb; // 0x01RRGGBB when true colour

    public static Color ByLayer => new((short)256);
    public static Color ByBlock => new((short)0);
    public static Color White => new((short)7);

    public Color(short index) { this.index = index; rgb = 0; }
    public Color(byte r, byte g, byte b) { index = -1; rgb = 0x1000000 | (r << 16) | (g << 8) | b; }

    public bool IsByLayer => !IsTrueColor && index == 256;
    public bool IsByBlock => !IsTrueColor && index == 0;
    public bool IsTrueColor => rgb != 0;
    /// <summary>ACI index; -1 for a true colour.</summary>
    public short Index => index;
    public byte R => (byte)(rgb >> 16);
    public byte G => (byte)(rgb >> 8);
    public byte B => (byte)rgb;
    /// <summary>The 24-bit RGB value of a true colour (DXF group 420).</summary>
    public int TrueColor => IsTrueColor ? rgb & 0xFFFFFF : -1;

    public static Color FromTrueColor(int value) => new((byte)(value >> 16), (byte)(value >> 8), (byte)value);

    public bool Equals(Color other) => index == other.index && rgb == other.rgb;
    public override bool Equals(object obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(index, rgb);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public override string ToString() => IsTrueColor ? $"{R},{G},{B}" : index.ToString();
}

/// <summary>Entity transparency: ByLayer, ByBlock or a value 0 (opaque) .. 90.</summary>
public readonly struct Transparency : IEquatable<Transparency>
{
    public static Transparency ByLayer => new(-1);
    public static Transparency ByBlock => new(100);

    public Transparency(short value) { Value = value; }

    /// <summary>-1 ByLayer, 100 ByBlock, else the percentage.</summary>
    public short Value { get; }
    public bool IsByLayer => Value == -1;
    public bool IsByBlock => Value == 100;

    /// <summary>DXF group 440 value: 0x02000000 | alpha, ByBlock 0x01000000, ByLayer 0.</summary>
    public static int ToAlphaValue(Transparency t) => t.IsByLayer ? 0 : t.IsByBlock ? 0x01000000
        : 0x02000000 | (int)Math.Round((100 - t.Value) / 100.0 * 255);

    public static Transparency FromAlphaValue(int value)
    {
        if ((value & 0x01000000) != 0 && (value & 0x02000000) == 0) return ByBlock;
        if ((value & 0x02000000) == 0) return ByLayer;
        return new Transparency((short)Math.Round(100 - (value & 0xFF) / 255.0 * 100));
    }

    public bool Equals(Transparency other) => Value == other.Value;
    public override bool Equals(object obj) => obj is Transparency other && Equals(other);
    public override int GetHashCode() => Value;
}

/// <summary>Line weight in hundredths of a millimetre; negative values are the special weights.</summary>
public enum LineWeightType : short
{
    Default = -3,
    ByBlock = -2,
    ByLayer = -1,
    W0 = 0, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30, W35 = 35, W40 = 40,
    W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106, W120 = 120,
    W140 = 140, W158 = 158, W200 = 200, W211 = 211,
}

/// <summary>Drawing file versions by their on-disk code.</summary>
public enum ACadVersion
{
    Unknown = -1,
    MC0_0, AC1_2, AC1_4, AC1_50, AC2_10, AC1001, AC1002, AC1003, AC1004, AC1006, AC1009,
    AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032,
}
