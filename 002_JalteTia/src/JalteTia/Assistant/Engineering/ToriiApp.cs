using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>The program's name and the time format the change report prints.</summary>
internal static class ToriiApp
{
    public static string AppName => StringTable.ProductName();

    public const string TimeFormat = "dd/MM/yyyy HH:mm";
}
