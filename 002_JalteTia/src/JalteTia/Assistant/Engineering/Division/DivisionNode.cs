namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// One node of an expanded division: its name, area and depth, the cut that produced it,
/// the leaf when there is one, and an error where division stopped.
/// </summary>
public sealed record DivisionNode(
    string Name,
    double AreaM2,
    int Depth,
    DivisionRecord Cut,
    GeoGleba? Leaf,
    string? Error = null) {
    /// <summary>True when the node's cut is locked.</summary>
    public bool Locked => Cut?.Locked ?? false;
}
