/*
 * Lowercase kind names that the main window's menus set on Icon.Kind; Kind accepts any string, so
 * a misspelled name is not rejected here.
 */
namespace JalteTia.App;

/// <summary>Icon kinds the main window's menus name (see <see cref="Icon.Kind"/>).</summary>
internal static class Icons
{
    public const string Alert = "alert";
    public const string Dxf = "dxf";
    public const string Edit = "edit";
    public const string Gallebex = "gallebex";
    public const string Gleba = "gleba";
    public const string Image = "image";
    public const string Mail = "mail";
    public const string Print = "print";
    public const string Ruler = "ruler";
    public const string Save = "save";
    public const string Settings = "settings";
    /// <summary>
    /// Multi-word kinds are hyphenated, as in sign-out.
    /// </summary>
    public const string SignOut = "sign-out";
    public const string Table = "table";
}
