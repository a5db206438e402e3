namespace JalteTia.Geo.Points;

public sealed partial class PointProfileLibrary
{
    /// <summary>The base name if no profile holds it, else the base name with the first free number (2, 3...).</summary>
    public string FreeName(string baseName)
    {
        var name = baseName.Trim();
        for (int n = 2; Find(name) is not null; n++) name = $"{baseName.Trim()} {n}";
        return name;
    }

    /// <summary>Removes the user profile of that name; false when there is none or it is built-in.</summary>
    public bool Delete(string name) =>
        Find(name) is { BuiltIn: false } profile && _profiles.Remove(profile);

    /// <summary>Stores a copy of the named profile as a user profile under a free name; an unknown name is refused.</summary>
    public PointProfile Duplicate(string name) =>
        Save((Find(name) ?? throw new ArgumentException($"'{name}' não está na biblioteca.", nameof(name))) with { Name = FreeName(name) });
}
