namespace JalteTia.Rendering.Settings;

/// <summary>The folder the user settings file lives in.</summary>
public static class SettingsDirectory
{
    public static string Path => System.IO.Path.GetDirectoryName(JalteTiaSettings.DefaultPath)!;
}
