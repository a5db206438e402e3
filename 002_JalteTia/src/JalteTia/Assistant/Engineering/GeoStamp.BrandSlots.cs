namespace JalteTia.Assistant.Engineering;

// The brand slot tags of the stamp (StampTag stands with the stamp blocks) and the stamp fields whose
// boxes the slots measure. The tags are
// hidden strings no table holds: each returns its own name; the fields are the keys of the stamp
// catalogue's picture fields.
public static partial class GeoStamp
{
    public const string AssinaturaTag = nameof(AssinaturaTag);
    public const string VerifiedTag = nameof(VerifiedTag);
    public const string SealTag = nameof(SealTag);
    public const string BrandTag = nameof(BrandTag);

    /// <summary>The designer's own mark.</summary>
    public const string MarkField = "Engineering.Drawing.Logo";

    /// <summary>The stamp sheet picture.</summary>
    public const string StampField = "Engineering.Drawing.Image";

    /// <summary>The company logo.</summary>
    public const string BrandField = "Project.Logo";
}

/// <summary>The id of the built-in stamp model that carries the program's mark; a hidden string no
/// table holds, returning its own name.</summary>
internal static class BuiltInExt
{
    public static string MarkId => nameof(MarkId);
}
