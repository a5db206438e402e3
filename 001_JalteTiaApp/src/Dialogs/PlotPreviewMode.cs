namespace JalteTia.App.Dialogs;

/// <summary>What a drag does on the plot preview: pan the sheet, zoom it, or pick a zoom window.</summary>
public enum PlotPreviewMode
{
    Pan,
    Zoom,
    Window,
}
