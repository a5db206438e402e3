namespace JalteTia.Geo.Points;

public sealed partial class PointProfileLibrary
{
    /// <summary>The name of the profile last used for an import, or null.</summary>
    public string? LastUsed { get; set; }

    /// <summary>
    /// Stores a user profile, replacing the user profile of the same name (case-insensitive). A
    /// blank name or the name of a built-in profile is refused.
    /// </summary>
    public PointProfile Save(PointProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("O perfil precisa de um nome.", nameof(profile));
        var saved = profile with { Name = profile.Name.Trim(), BuiltIn = false };
        int index = _profiles.FindIndex(p => string.Equals(p.Name, saved.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && _profiles[index].BuiltIn)
            throw new ArgumentException($"'{saved.Name}' é um perfil de fábrica; escolha outro nome.", nameof(profile));
        if (index >= 0) _profiles[index] = saved; else _profiles.Add(saved);
        OnChanged();
        return saved;
    }
}
