namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One traverse leg: the measured clockwise bearing from north and the horizontal distance.
/// </summary>
public sealed record TraverseLeg(double Azimuth, double Distance);

/// <summary>The unadjusted and adjusted departures and latitudes for one closed leg.</summary>
public sealed record TraverseLegResult(int Index, double Azimuth, double Distance, double DeltaE, double DeltaN, double CorrectionE, double CorrectionN)
{
    /// <summary>
    /// The adjusted components are the raw component plus its correction and are worked out afresh
    /// on each read.
    /// </summary>
    public double AdjustedE => DeltaE + CorrectionE;

    public double AdjustedN => DeltaN + CorrectionN;

    /// <summary>The true start to end distance after the adjustment.</summary>
    public double AdjustedDistance => Math.Sqrt(AdjustedE * AdjustedE + AdjustedN * AdjustedN);

    /// <summary>The true start to end bearing after the adjustment, clockwise from north in degrees.</summary>
    public double AdjustedAzimuth => SurveyAngles.Azimuth(Math.Atan2(AdjustedE, AdjustedN) * 180.0 / Math.PI);
}

/// <summary>A field that stands apart from the rest of the survey, with a redundant value to compare it to.</summary>
public sealed record TraverseSuspect(int Index, string Kind, double Read, double Suggested, double Residual);
