namespace JalteTia.Geo.Points;

/// <summary>Texts of the point import. Each phrase reads as its own name.</summary>
public static class Phrases
{
    /// <summary>
    /// Each read rebuilds the name, so a phrase is never null or empty, and renaming the property
    /// changes the text shown.
    /// </summary>
    public static string CoordinateMissing => nameof(CoordinateMissing);
    public static string ParserFileHas => nameof(ParserFileHas);
    /// <summary>
    /// Key and Label members differ in name and so in text. A key never equals its label.
    /// </summary>
    public static string PointFieldAntennaHeightKey => nameof(PointFieldAntennaHeightKey);
    public static string PointFieldAntennaHeightLabel => nameof(PointFieldAntennaHeightLabel);
    public static string PointFieldDateLabel => nameof(PointFieldDateLabel);
    public static string PointFieldDescriptionLabel => nameof(PointFieldDescriptionLabel);
    public static string PointFieldEastLabel => nameof(PointFieldEastLabel);
    public static string PointFieldElevationLabel => nameof(PointFieldElevationLabel);
    public static string PointFieldEllipsoidalHeightLabel => nameof(PointFieldEllipsoidalHeightLabel);
    public static string PointFieldIgnoreKey => nameof(PointFieldIgnoreKey);
    public static string PointFieldIgnoreLabel => nameof(PointFieldIgnoreLabel);
    public static string PointFieldLatitudeLabel => nameof(PointFieldLatitudeLabel);
    public static string PointFieldLongitudeLabel => nameof(PointFieldLongitudeLabel);
    public static string PointFieldNameLabel => nameof(PointFieldNameLabel);
    public static string PointFieldNorthLabel => nameof(PointFieldNorthLabel);
    public static string PointFieldPdopLabel => nameof(PointFieldPdopLabel);
    public static string PointFieldSatellitesKey => nameof(PointFieldSatellitesKey);
    public static string PointFieldSatellitesLabel => nameof(PointFieldSatellitesLabel);
    public static string PointFieldSigmaHLabel => nameof(PointFieldSigmaHLabel);
    public static string PointFieldSigmaXLabel => nameof(PointFieldSigmaXLabel);
    public static string PointFieldSigmaYLabel => nameof(PointFieldSigmaYLabel);
    public static string PointFieldSigmaZLabel => nameof(PointFieldSigmaZLabel);
    public static string PointFieldSolutionKey => nameof(PointFieldSolutionKey);
    public static string PointFieldSolutionLabel => nameof(PointFieldSolutionLabel);
    public static string PointFieldTimeLabel => nameof(PointFieldTimeLabel);
    /// <summary>
    /// The letter and its end marker are separate phrases with distinct texts.
    /// </summary>
    public static string PointFieldUnknownLetter => nameof(PointFieldUnknownLetter);
    public static string PointFieldUnknownLetterEnd => nameof(PointFieldUnknownLetterEnd);
    public static string PointsConversionCollecting => nameof(PointsConversionCollecting);
    public static string PointsConversionSuffix => nameof(PointsConversionSuffix);
    public static string PointsConvertingSourcePrefix => nameof(PointsConvertingSourcePrefix);
    public static string PointsGeographicCoordinatesPrefix => nameof(PointsGeographicCoordinatesPrefix);
    public static string PointsLocalCoordinatesNoReference => nameof(PointsLocalCoordinatesNoReference);
    public static string PointsNoKnownGeographicGeoreference => nameof(PointsNoKnownGeographicGeoreference);
    public static string PointsNoReferencePoint => nameof(PointsNoReferencePoint);
    public static string PointsNoTargetGeoreference => nameof(PointsNoTargetGeoreference);
    public static string PointsProjectedCoordinatesPrefix => nameof(PointsProjectedCoordinatesPrefix);
    public static string PointsProjectedToTargetPrefix => nameof(PointsProjectedToTargetPrefix);
    public static string PointsSourceGeographicSystem => nameof(PointsSourceGeographicSystem);
    public static string PointsToTargetPrefix => nameof(PointsToTargetPrefix);
    public static string PointsUtmPrefix => nameof(PointsUtmPrefix);
}
