using System.Text.Json.Serialization;

namespace JalteTia.App.Services;

/// <summary>
/// One sheet of a publish list: a drawing, the layout to plot from it and the page setup pinned for
/// it (empty keeps the layout's own). Entries are replaced with <c>with</c>, never changed in place.
/// </summary>
public sealed record PublishEntry(string Drawing = "", string Layout = "", string PageSetup = "")
{
    string? _sheetName;

    /// <summary>
    /// The name shown in the list: the one given, else the drawing's file name and the layout
    /// ("planta · A1"); a drawing not yet saved shows "sem-arquivo".
    /// </summary>
    [JsonIgnore]
    public string SheetName
    {
        get => _sheetName ?? (Drawing.Length > 0 ? Path.GetFileNameWithoutExtension(Drawing) : "sem-arquivo") + " · " + Layout;
        init => _sheetName = value;
    }
}
