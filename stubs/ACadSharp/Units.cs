// Stands in for ACadSharp.Types and ACadSharp.Types.Units: the unit and association enums of the header.
namespace ACadSharp.Types.Units
{
    public enum UnitsType : short
    {
        Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        Microinches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Decameters = 15, Hectometers = 16, Gigameters = 17, AstronomicalUnits = 18, LightYears = 19, Parsecs = 20,
        USSurveyFeet = 21, USSurveyInch = 22, USSurveyYard = 23, USSurveyMile = 24,
    }

    public enum LinearUnitFormat : short
    {
        None = 0, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5, WindowsDesktop = 6,
    }

    public enum AngularUnitFormat : short
    {
        DecimalDegrees = 0, DegreesMinutesSeconds = 1, Gradians = 2, Radians = 3, SurveyorsUnits = 4,
    }

    public enum AngularDirection : short
    {
        CounterClockWise = 0,
        ClockWise = 1,
    }
}

namespace ACadSharp.Types
{
    public enum DimensionAssociation : short
    {
        NoAssociationExploded = 0,
        NoAssociationNonExploded = 1,
        CreateAssociativeDimensions = 2,
    }
}
