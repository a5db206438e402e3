using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// One classified vertex of a regularized parcel polygon.
/// </summary>
public sealed record SigefParcelVertex
{
    /// <summary>Survey monument code; empty by default.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Longitude.</summary>
    public required double Lon { get; init; }

    /// <summary>Latitude.</summary>
    public required double Lat { get; init; }

    /// <summary>Elevation, when known.</summary>
    public double? Alt { get; init; }

    /// <summary>Longitude standard deviation.</summary>
    public double? SigmaLon { get; init; }

    /// <summary>Latitude standard deviation.</summary>
    public double? SigmaLat { get; init; }

    /// <summary>Elevation standard deviation.</summary>
    public double? SigmaAlt { get; init; }

    /// <summary>Position-acquisition method.</summary>
    public string Method { get; init; } = string.Empty;

    /// <summary>Accuracy class.</summary>
    public string Limit { get; init; } = string.Empty;

    /// <summary>"Confrontação" field — the neighbouring parcel description.</summary>
    public string Confrontante { get; init; } = string.Empty;

    /// <summary>Registry office code.</summary>
    public string Cns { get; init; } = string.Empty;

    /// <summary>Area registry reference.</summary>
    public string Matricula { get; init; } = string.Empty;

    /// <summary>Monument type.</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>Azimuth, when known.</summary>
    public double? Azimuth { get; init; }

    /// <summary>Distance, when known (same rule as <see cref="Azimuth"/>).</summary>
    public double? Distance { get; init; }

    /// <summary>
    /// The monument kind: the explicit <see cref="Type"/> text, or — when that is empty —
    /// the segment that precedes the number in the code, if it is one of the known kinds.
    /// </summary>
    public string Kind
    {
        get
        {
            // Trim and upper-case so that " m " and "M" count as the same explicit type. A
            // whitespace-only type counts as empty and falls through to the code.
            string explicitType = Type.Trim().ToUpperInvariant();
            if (explicitType.Length > 0)
                return explicitType;

            // Split on '-' and take the second-to-last segment, so a code shaped like "X-KIND-12"
            // yields "KIND". Fewer than three segments gives no kind, which also covers an empty
            // code.
            string[] segments = Code.Split('-');
            string fromCode = segments.Length >= 3
                ? segments[segments.Length - 2].Trim().ToUpperInvariant()
                : string.Empty;

            // Only a segment equal to one of the three table strings is accepted. Any other
            // segment returns empty, not the raw text, so callers see either a known kind or
            // nothing.
            return fromCode == StringTable.GetString258()
                || fromCode == StringTable.GetString259()
                || fromCode == StringTable.GetString260()
                ? fromCode
                : string.Empty;
        }
    }
}
