using System.Globalization;

namespace JalteTia.Core.Model;

/// <summary>
///     A stroke weight. Concrete weights are expressed in hundredths of a millimetre; the negative values are the DXF
///     sentinels for "by layer", "by block" and "the drawing default".
/// </summary>
public readonly record struct LineWeight(short Value)
{
    /// <summary>The DXF default; 0.25 mm.</summary>
    public const short DefaultHundredthsMm = 25;

    public static readonly LineWeight ByLayer = new(-1);
    public static readonly LineWeight ByBlock = new(-2);
    public static readonly LineWeight Default = new(-3);

    public short Value { get; init; } = Value;

    public bool IsByLayer =>
        Value == ByLayer.Value;

    public bool IsByBlock =>
        Value == ByBlock.Value;

    public bool IsDefault =>
        Value == Default.Value;

    /// <summary>
    /// All sentinels report the 0.25 mm default width.
    /// </summary>
    public double Millimeters =>
        Value < 0
            ? DefaultHundredthsMm / 100.0
            : Value / 100.0;

    /// <summary>The ISO 128 weights, ascending.</summary>
    public static IReadOnlyList<short> Standard { get; } = [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];

    public static bool TryParse(string text, out LineWeight weight)
    {
        // Stays ByLayer on every failed parse as well as on a "BYLAYER" match.
        weight = ByLayer;

        var s = text.Trim();
        var upper = s.ToUpperInvariant();
        switch (upper)
        {
            case "BYLAYER":
                return true;
            case "BYBLOCK":
                weight = ByBlock;
                return true;
            case "DEFAULT":
                weight = Default;
                return true;
        }

        // A trailing "mm" in any case is dropped, so "0.25mm" and "0.25 MM" both parse.
        if (upper.EndsWith("MM", StringComparison.OrdinalIgnoreCase))
            s = s[..^2].Trim();
        
        // A comma is read as the decimal point, so "0,35" gives 0.35 mm.
        if (!double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
            return false;
        
        // Accepts 0 to 2.11 mm, the span of the Standard list; values in between are not snapped
        // to a standard weight.
        if (mm < 0 || mm > 2.11)
            return false;
        
        // Rounds to hundredths: 0.254 becomes 25.
        weight = new LineWeight((short) Math.Round(mm * 100));
        return true;
    }

    /// <summary>The displayed weight, e.g. "0.25 mm", "ByLayer", "Default".</summary>
    public override string ToString() =>
        Value switch
        {
            -1 => "ByLayer",
            -2 => "ByBlock",
            -3 => "Default",
            _ => (Value / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " mm"
        };
}
