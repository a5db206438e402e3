namespace JalteTia.Geo.Sigef;

/// <summary>
/// One row of a SIGEF limits CSV: the side of a parcel from vertex <paramref name="From"/> to
/// <paramref name="To"/>, its limit type, azimuth, length and neighbour, whether it bounds an
/// inner ring, its declared order, the CSV line, and the start and end of its geometry
/// (degrees).
/// </summary>
public sealed record SigefLimitRow(
    string Parcel,
    string From,
    string To,
    string Type,
    double? Azimuth,
    double? Length,
    string Confrontante,
    bool Internal,
    int? Index,
    int Line,
    double? StartLon,
    double? StartLat,
    double? EndLon,
    double? EndLat);
