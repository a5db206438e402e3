namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// The parcel table of a division: the root cut, the rows of the parcels, the area of the
/// source parcel and the access of the division.
/// </summary>
public sealed record ParcelTable(
    DivisionRecord Root,
    IReadOnlyList<ParcelRow> Rows,
    double MatrixAreaM2,
    bool Sgl,
    string Access) {

    /// <summary>Σύνολο τεμαχίου – the sum of the rows.</summary>
    public double Sum => Rows.Sum(d => d.AreaM2);

    /// <summary>
    /// Sum minus matrix area; positive when the rows claim more ground than the source holds.
    /// </summary>
    public double Difference => Sum - MatrixAreaM2;
}

/// <summary>
/// The result of confirming one division on the file: the parcels written back and the
/// new vertices, with notes.
/// </summary>
public sealed record DivisionApplied(
    DivisionRecord Record,
    IReadOnlyList<GeoState> Parcels,
    IReadOnlyList<string> NewVertices,
    IReadOnlyList<string> Notes);
