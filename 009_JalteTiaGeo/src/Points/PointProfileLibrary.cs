namespace JalteTia.Geo.Points;

/// <summary>
/// The point-file profiles a host offers: the built-in templates first, then the user's own.
/// </summary>
public sealed partial class PointProfileLibrary
{
    readonly List<PointProfile> _profiles = [.. PointProfile.Templates];

    /// <summary>Every profile, built-in ones first.</summary>
    public IReadOnlyList<PointProfile> All => _profiles;

    /// <summary>The profile used when none is named.</summary>
    public PointProfile Default => _profiles[0];

    /// <summary>The profile of that name (case-insensitive), or null.</summary>
    public PointProfile? Find(string name) =>
        _profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
