namespace JalteTia.App;

/// <summary>File names the app's dialogs tell apart.</summary>
internal static class FileDialogs
{
    /// <summary>The SIGEF memorial exchange spreadsheet, as opposed to a plain SIGEF .ods.</summary>
    public const string ExchangeOdsExtension = ".memorial.ods";
}

/// <summary>The assistant's request logs.</summary>
internal static class AssistLogPath
{
    /// <summary>The extension the open dialog offers first.</summary>
    public const string FilePickerExtension = "*.assistlog";
}
