namespace JalteTia.App.Controls;

/// <summary>Icon kinds (<see cref="Icon.Kind"/>) the main window's account, table and file menus name.</summary>
public static class Icons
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
    public const string SignOut = "sign-out";
    public const string Table = "table";
}
