namespace JalteTia.Core.Model;

/// <summary>
/// The drawing's length-unit system: the length of each insertion unit in meters and the unit names.
/// Values are the unit enum: inches, feet, miles, millimeters, centimeters, meters,
/// kilometers, microinches, mils, yards, angstroms, nanometers, microns, decimeters, decameters,
/// hectometers, gigameters, astronomical units, light years, parsecs, US survey feet.
/// Pure model component - no UI references.
/// </summary>
public static class DrawingUnits
{
    /// <summary>Length of one drawing unit in meters for a unit enum value; <c>null</c> for zero (unitless) and reserved values.</summary>
    public static double? Meters(int units) => units switch
    {
        1 => 0.0254,
        2 => 0.3048,
        3 => 1609.344,
        4 => 0.001,
        5 => 0.01,
        6 => 1.0,
        7 => 1000.0,
        8 => 0.0254e-6,
        9 => 0.0254e-3,
        10 => 0.9144,
        11 => 1e-10,
        12 => 1e-9,
        13 => 1e-6,
        14 => 0.1,
        15 => 10.0,
        16 => 100.0,
        17 => 1e9,
        18 => 1.495978707e11,
        19 => 299792458.0 * 365.25 * 86400.0,
        20 => 3.085677581491367e16,
        21 => 1200.0 / 3937.0,
        _ => null,
    };

    /// <summary>The unit's name.</summary>
    public static string Name(int units) => units switch
    {
        1 => Strings.DrawingUnits_Inches,
        2 => Strings.DrawingUnits_Feet,
        3 => Strings.DrawingUnits_Miles,
        4 => Strings.DrawingUnits_Millimeters,
        5 => Strings.DrawingUnits_Centimeters,
        6 => Strings.DrawingUnits_Meters,
        7 => Strings.DrawingUnits_Kilometers,
        8 => Strings.DrawingUnits_Microinches,
        9 => Strings.DrawingUnits_Mils,
        10 => Strings.DrawingUnits_Yards,
        11 => Strings.DrawingUnits_Angstroms,
        12 => Strings.DrawingUnits_Nanometers,
        13 => Strings.DrawingUnits_Microns,
        14 => Strings.DrawingUnits_Decimeters,
        15 => Strings.DrawingUnits_Decameters,
        16 => Strings.DrawingUnits_Hectometers,
        17 => Strings.DrawingUnits_Gigameters,
        18 => Strings.DrawingUnits_AstronomicalUnits,
        19 => Strings.DrawingUnits_LightYears,
        20 => Strings.DrawingUnits_Parsecs,
        21 => Strings.DrawingUnits_USSurveyFeet,
        _ => Strings.DrawingUnits_Unitless,
    };
}

/// <summary>
/// The drawing's unit system as the Units dialog edits it: linear and angular display units
/// with their precisions, angle 0 and direction, and the insertion-scale unit. A record so the
/// dialog's unsaved draft compares against the saved settings with <c>==</c>.
/// Pure model component - no UI references.
/// </summary>
public sealed record DrawingUnitSettings(
    int LinearUnits, int LinearPrecision,
    int AngularUnits, int AngularPrecision,
    double AngleBase, bool Clockwise, int InsertionUnits)
{
    /// <summary>The values a settings object currently holds.</summary>
    public static DrawingUnitSettings From(DrawingSettings s) => new(
        s.LinearUnits, s.LinearUnitPrecision, s.AngularUnits, s.AngularUnitPrecision,
        s.AngleBase, s.AngleClockwise, s.InsertionUnits);

    /// <summary>
    /// This instance with every value clamped to its valid range and the angle base normalized to
    /// [0, 2π) - the state the Units dialog hands back as the drawing's new unit system.
    /// </summary>
    public DrawingUnitSettings Normalized()
    {
        // The remainder can be negative for a negative base, so one turn is added back: -π/2
        // becomes 3π/2.
        var angle = AngleBase % (2.0 * Math.PI);
        if (angle < 0.0) angle += 2.0 * Math.PI;
        return new DrawingUnitSettings(
            LinearUnits: Math.Clamp(LinearUnits, 1, 5),
            LinearPrecision: Math.Clamp(LinearPrecision, 0, 8),
            AngularUnits: Math.Clamp(AngularUnits, 0, 4),
            AngularPrecision: Math.Clamp(AngularPrecision, 0, 8),
            AngleBase: angle,
            Clockwise: Clockwise,
            InsertionUnits: Math.Clamp(InsertionUnits, 0, 21));
    }

    /// <summary>Writes every field onto <paramref name="s"/> - the Units dialog's OK.</summary>
    public void ApplyTo(DrawingSettings s)
    {
        // The values are written as they stand, so call Normalized first if the draft may be out
        // of range.
        s.LinearUnits = LinearUnits;
        s.LinearUnitPrecision = LinearPrecision;
        s.AngularUnits = AngularUnits;
        s.AngularUnitPrecision = AngularPrecision;
        s.AngleBase = AngleBase;
        s.AngleClockwise = Clockwise;
        s.InsertionUnits = InsertionUnits;
    }

    /// <summary>A sample length in the chosen units and precision - the dialog's "Sample output" line.</summary>
    public string SampleDistance(double value = 1.5) =>
        UnitFormat.Distance(value, LinearUnits, LinearPrecision, 0, false);

    /// <summary>A sample angle in the chosen units, precision, base and direction - the dialog's "Sample output" line.</summary>
    public string SampleAngle() =>
        UnitFormat.Angle(Math.PI / 4.0, AngularUnits, AngularPrecision, AngleBase, Clockwise, 0, false);

    /// <summary>The example text for each precision entry of the linear-units combo - indexed 0..8.</summary>
    public static string[] LinearPrecisionSamples(int linearUnits) =>
        Enumerable.Range(0, 9).Select(d => LinearPrecisionSample(linearUnits, d)).ToArray();

    /// <summary>The example text for each precision entry of the angular-units combo - indexed 0..8.</summary>
    public static string[] AngularPrecisionSamples(int angularUnits) =>
        Enumerable.Range(0, 9).Select(d => angularUnits == 4
            ? Strings.DrawingUnits_AngleRtPrefix + UnitFormat.Angle(0.0, 1, d, 0.0, false, 0, false) + Strings.DrawingUnits_AngleRtSuffix
            : UnitFormat.Angle(0.0, angularUnits, d, 0.0, false, 0, false)).ToArray();

    /// <summary>One linear precision example for <paramref name="linearUnits"/> at precision <paramref name="d"/>.</summary>
    private static string LinearPrecisionSample(int linearUnits, int d) => linearUnits switch
    {
        1 => d == 0 ? Strings.DrawingUnits_LinearSampleInches : Strings.DrawingUnits_PrecisionDecimalPrefix + new string('0', d) + Strings.DrawingUnits_ScientificSuffix,
        3 => d == 0 ? Strings.DrawingUnits_LinearSampleMillimeters : Strings.DrawingUnits_EngineeringPrefix + new string('0', d) + Strings.DrawingUnits_LinearSampleScientific,
        4 => d == 0 ? Strings.DrawingUnits_LinearSampleMillimeters : Strings.DrawingUnits_ArchitecturalPrefix + (1 << d) + Strings.DrawingUnits_LinearSampleScientific,
        5 => d == 0 ? Strings.Zero : Strings.DrawingUnits_LinearArchitecturalPrefix + (1 << d),
        _ => d == 0 ? Strings.Zero : Strings.DrawingUnits_PrecisionDecimalPrefix + new string('0', d),
    };

    /// <summary>
    /// The linear display-unit names, indexed by the unit value minus one:
    /// Scientific, Decimal, Engineering, Architectural, Fractional.
    /// </summary>
    public static readonly string[] LinearNames =
        [
        Strings.DrawingUnits_LinearScientific,
        Strings.DrawingUnits_LinearDecimal,
        Strings.DrawingUnits_LinearEngineering,
        Strings.DrawingUnits_LinearArchitectural,
        Strings.DrawingUnits_LinearFractional,
    ];

    /// <summary>The angular display-unit names, indexed by the angular unit value.</summary>
    public static readonly string[] AngularNames =
        [
        Strings.DrawingUnits_AngularDecimalDegrees,
        Strings.DrawingUnits_AngularDegreesMinutesSeconds,
        Strings.DrawingUnits_AngularGradians,
        Strings.DrawingUnits_AngularRadians,
        Strings.DrawingUnits_AngularSurveyorsUnits,
    ];
}
