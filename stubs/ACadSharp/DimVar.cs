// Stands in for the dimension-variable table inside ACadSharp's DXF code: the DIMSTYLE group codes and header
// variable names of the dimension style properties, shared by the DXF reader and writer.
using System.Globalization;
using System.Reflection;
using ACadSharp.Tables;

namespace ACadSharp.IO;

internal sealed class DimVar
{
    private DimVar(int code, string name, string property)
    {
        Code = code;
        Name = name;
        Property = typeof(DimensionStyle).GetProperty(property) ?? throw new InvalidOperationException(property);
    }

    /// <summary>Group code in a DIMSTYLE record.</summary>
    public int Code { get; }
    /// <summary>Variable name without the $.</summary>
    public string Name { get; }
    public PropertyInfo Property { get; }
    /// <summary>The value is a reference to a table entry (written as its handle).</summary>
    public bool IsHandle => typeof(CadObject).IsAssignableFrom(Property.PropertyType);

    /// <summary>Group code of the value in the HEADER section.</summary>
    public int HeaderCode => Property.PropertyType == typeof(double) ? 40
        : Property.PropertyType == typeof(string) ? 1
        : Property.PropertyType == typeof(LineWeightType) ? 370
        : 70;

    public string Format(DimensionStyle style)
    {
        object value = Property.GetValue(style);
        return value switch
        {
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            char c => ((int)c).ToString(CultureInfo.InvariantCulture),
            Color c => (c.IsTrueColor ? 256 : c.Index).ToString(CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt32(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            IConvertible v => Convert.ToString(v, CultureInfo.InvariantCulture),
            _ => string.Empty,
        };
    }

    public void Parse(DimensionStyle style, string text)
    {
        Type type = Property.PropertyType;
        object value;
        if (type == typeof(string)) value = text;
        else if (type == typeof(double)) value = double.Parse(text, CultureInfo.InvariantCulture);
        else
        {
            int number = int.Parse(text.Trim(), CultureInfo.InvariantCulture);
            value = type == typeof(bool) ? number != 0
                : type == typeof(char) ? (char)number
                : type == typeof(Color) ? new Color((short)number)
                : type.IsEnum ? Enum.ToObject(type, number)
                : Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
        }
        Property.SetValue(style, value);
    }

    public static readonly IReadOnlyList<DimVar> All =
    [
        new(3, "DIMPOST", nameof(DimensionStyle.PostFix)),
        new(4, "DIMAPOST", nameof(DimensionStyle.AlternateDimensioningSuffix)),
        new(40, "DIMSCALE", nameof(DimensionStyle.ScaleFactor)),
        new(41, "DIMASZ", nameof(DimensionStyle.ArrowSize)),
        new(42, "DIMEXO", nameof(DimensionStyle.ExtensionLineOffset)),
        new(43, "DIMDLI", nameof(DimensionStyle.DimensionLineIncrement)),
        new(44, "DIMEXE", nameof(DimensionStyle.ExtensionLineExtension)),
        new(45, "DIMRND", nameof(DimensionStyle.Rounding)),
        new(46, "DIMDLE", nameof(DimensionStyle.DimensionLineExtension)),
        new(47, "DIMTP", nameof(DimensionStyle.PlusTolerance)),
        new(48, "DIMTM", nameof(DimensionStyle.MinusTolerance)),
        new(140, "DIMTXT", nameof(DimensionStyle.TextHeight)),
        new(141, "DIMCEN", nameof(DimensionStyle.CenterMarkSize)),
        new(142, "DIMTSZ", nameof(DimensionStyle.TickSize)),
        new(143, "DIMALTF", nameof(DimensionStyle.AlternateUnitScaleFactor)),
        new(144, "DIMLFAC", nameof(DimensionStyle.LinearScaleFactor)),
        new(145, "DIMTVP", nameof(DimensionStyle.TextVerticalPosition)),
        new(146, "DIMTFAC", nameof(DimensionStyle.ToleranceScaleFactor)),
        new(147, "DIMGAP", nameof(DimensionStyle.DimensionLineGap)),
        new(148, "DIMALTRND", nameof(DimensionStyle.AlternateUnitRounding)),
        new(71, "DIMTOL", nameof(DimensionStyle.GenerateTolerances)),
        new(72, "DIMLIM", nameof(DimensionStyle.LimitsGeneration)),
        new(73, "DIMTIH", nameof(DimensionStyle.TextInsideHorizontal)),
        new(74, "DIMTOH", nameof(DimensionStyle.TextOutsideHorizontal)),
        new(75, "DIMSE1", nameof(DimensionStyle.SuppressFirstExtensionLine)),
        new(76, "DIMSE2", nameof(DimensionStyle.SuppressSecondExtensionLine)),
        new(77, "DIMTAD", nameof(DimensionStyle.TextVerticalAlignment)),
        new(78, "DIMZIN", nameof(DimensionStyle.ZeroHandling)),
        new(79, "DIMAZIN", nameof(DimensionStyle.AngularZeroHandling)),
        new(170, "DIMALT", nameof(DimensionStyle.AlternateUnitDimensioning)),
        new(171, "DIMALTD", nameof(DimensionStyle.AlternateUnitDecimalPlaces)),
        new(172, "DIMTOFL", nameof(DimensionStyle.TextOutsideExtensions)),
        new(173, "DIMSAH", nameof(DimensionStyle.SeparateArrowBlocks)),
        new(174, "DIMTIX", nameof(DimensionStyle.TextInsideExtensions)),
        new(175, "DIMSOXD", nameof(DimensionStyle.SuppressOutsideExtensions)),
        new(176, "DIMCLRD", nameof(DimensionStyle.DimensionLineColor)),
        new(177, "DIMCLRE", nameof(DimensionStyle.ExtensionLineColor)),
        new(178, "DIMCLRT", nameof(DimensionStyle.TextColor)),
        new(179, "DIMADEC", nameof(DimensionStyle.AngularDimensionDecimalPlaces)),
        new(271, "DIMDEC", nameof(DimensionStyle.DecimalPlaces)),
        new(272, "DIMTDEC", nameof(DimensionStyle.ToleranceDecimalPlaces)),
        new(273, "DIMALTU", nameof(DimensionStyle.AlternateUnitFormat)),
        new(275, "DIMAUNIT", nameof(DimensionStyle.AngularUnit)),
        new(277, "DIMLUNIT", nameof(DimensionStyle.LinearUnitFormat)),
        new(278, "DIMDSEP", nameof(DimensionStyle.DecimalSeparator)),
        new(279, "DIMTMOVE", nameof(DimensionStyle.TextMovement)),
        new(280, "DIMJUST", nameof(DimensionStyle.TextHorizontalAlignment)),
        new(281, "DIMSD1", nameof(DimensionStyle.SuppressFirstDimensionLine)),
        new(282, "DIMSD2", nameof(DimensionStyle.SuppressSecondDimensionLine)),
        new(288, "DIMUPT", nameof(DimensionStyle.CursorUpdate)),
        new(289, "DIMATFIT", nameof(DimensionStyle.DimensionFit)),
        new(340, "DIMTXSTY", nameof(DimensionStyle.Style)),
        new(341, "DIMLDRBLK", nameof(DimensionStyle.LeaderArrow)),
        new(342, "DIMBLK", nameof(DimensionStyle.ArrowBlock)),
        new(343, "DIMBLK1", nameof(DimensionStyle.DimArrow1)),
        new(344, "DIMBLK2", nameof(DimensionStyle.DimArrow2)),
        new(345, "DIMLTYPE", nameof(DimensionStyle.LineType)),
        new(346, "DIMLTEX1", nameof(DimensionStyle.LineTypeExt1)),
        new(347, "DIMLTEX2", nameof(DimensionStyle.LineTypeExt2)),
        new(371, "DIMLWD", nameof(DimensionStyle.DimensionLineWeight)),
        new(372, "DIMLWE", nameof(DimensionStyle.ExtensionLineWeight)),
    ];
}
