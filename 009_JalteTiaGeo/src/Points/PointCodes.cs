namespace JalteTia.Geo.Points;

/// <summary>Recognises the codes found in point files.</summary>
public static class PointCodes
{
    /// <summary>
    /// The kind of GNSS solution a receiver writes ("FIXED", "FIX", "FLOAT", "AUTONOMOUS", "SINGLE",
    /// "DGPS"...), case-insensitive; Unknown for anything else.
    /// </summary>
    public static SolutionKind ClassifySolution(string? text)
    {
        var t = (text ?? string.Empty).Trim().ToUpperInvariant();
        return t switch
        {
            "FIXED" or "FIX" or "FIXO" or "RTK" or "RTK FIXED" or "FIXA" => SolutionKind.Fixed,
            "FLOAT" or "FLOATING" or "FLUTUANTE" or "RTK FLOAT" => SolutionKind.Float,
            "AUTONOMOUS" or "AUTONOMO" or "AUTÔNOMO" or "SINGLE" or "STANDALONE" or "DGPS" or "SBAS" => SolutionKind.Autonomous,
            _ => SolutionKind.Unknown,
        };
    }
}
