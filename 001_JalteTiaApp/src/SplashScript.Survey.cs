namespace JalteTia.App.Controls;

using Avalonia;

internal sealed partial class SplashScript
{
    /// <summary>
    /// A world point as survey coordinates: <see cref="Origin"/> sits on (OriginEasting,
    /// OriginNorthing), one world unit is <see cref="MetersPerUnit"/> metres, and the world's y
    /// grows downward while the northing grows upward.
    /// </summary>
    private static (double Easting, double Northing) ToSurveyCoordinates(Point point) =>
        (OriginEasting + (point.X - Origin.X) * MetersPerUnit,
         OriginNorthing - (point.Y - Origin.Y) * MetersPerUnit);
}
