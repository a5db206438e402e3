namespace JalteTia.Core.Model;

/// <summary>The line type a new layer starts with.</summary>
internal static class Linetype
{
    public const string Continuous = "Continuous";
}

/// <summary>Block names of the paper-space layouts.</summary>
internal static class LayoutDefinition
{
    public const string PaperSpacePrefix = "*Paper_Space";
}
