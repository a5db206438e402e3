using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>The account a drawing is made under.</summary>
internal static class DocumentAccount
{
    /// <summary>The accredited professional the drawing names (its project's credential), or null.</summary>
    public static string? ActiveLeceUser(this Document document) =>
        document.Settings.Project[ProjectData.CredentialTag] is { Length: > 0 } user ? user : null;
}
