namespace JalteTia.Geo.Licenca;

/// <summary>
/// Gate for the licensed Geo features (the SIGEF workbook, the official area layers), the same
/// check as the engineering seal: the installation's files must carry the expected Windows code
/// signature and a signed, device-bound licence must be present. Off Windows the signature cannot
/// be verified, so the gate refuses; this build holds no licence verification, so it refuses
/// everywhere.
/// </summary>
public static class GeoSeal
{
    /// <summary>Throws with the reason when the gate refuses <paramref name="what"/>.</summary>
    public static void Require(string what)
    {
        if (Problem() is { } problem)
            throw new UnauthorizedAccessException(what + ": " + problem);
    }

    /// <summary>Why the gate refuses, or null when it lets through.</summary>
    public static string? Problem() =>
        OperatingSystem.IsWindows() ? "GeoSeal.MissingLicense" : "GeoSeal.UnsupportedPlatform";
}
