using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.App.Services;

/// <summary>Uma entrada do set de publicação: um DXF/DWG e a aba/layout a exportar dele.</summary>
public sealed record PublishEntry(string Drawing = "", string Layout = "", string PageSetup = "")
{
    string? _sheetName;

    /// <summary>
    /// The name given, else: an empty Drawing shows "sem-arquivo"; "C:\p\planta.dwg" with layout "A1"
    /// gives "planta · A1".
    /// </summary>
    [JsonIgnore] public string SheetName { get => _sheetName ?? (Drawing.Length > 0 ? Path.GetFileNameWithoutExtension(Drawing) : "sem-arquivo") + " · " + Layout; init => _sheetName = value; }
}
