using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>The plot devices the page setup manager describes apart from configured printers.</summary>
internal static class DeviceNames
{
    public const string NoneDevice = PageSetup.NoDevice;
    public const string PdfExport = PageSetup.PdfDevice;
    /// <summary>The program's own default output device (its configuration file ships with it).</summary>
    public const string Default = PageSetup.PngDevice;
}
