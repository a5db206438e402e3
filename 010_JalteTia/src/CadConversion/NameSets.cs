namespace CadConversion;

/// <summary>
/// Names still in use, gathered before unused table entries are purged: layer names that must
/// stay, line type names that exist in use, and text style names the purge ignores.
/// </summary>
internal struct NameSets
{
    public HashSet<string> ReservedNames;
    public HashSet<string> ExistingNames;
    public HashSet<string> IgnoredNames;
}
