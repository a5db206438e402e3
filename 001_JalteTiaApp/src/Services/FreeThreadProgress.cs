namespace JalteTia.App.Services;

/// <summary>
/// The marker that publish progress puts before each line that reports a finished sheet file, so
/// the Publish dialog steps its bar once per such line and only logs the other lines.
/// </summary>
public static class FreeThreadProgress
{
    public const string FileProgressPrefix = "» ";
}
