using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.App.Services.Publish;

/// <summary>Uma entrada do set de publicação: um DXF/DWG e a aba/layout a exportar dele.</summary>
public sealed record PublishEntry(string Drawing, string Layout, string PageSetup = "")
{
    /// <summary>
    /// An empty Drawing shows "sem-arquivo"; "C:\p\planta.dwg" with layout "A1" gives "planta ·
    /// A1".
    /// </summary>
    [JsonIgnore] public string SheetName => (Drawing.Length > 0 ? Path.GetFileNameWithoutExtension(Drawing) : "sem-arquivo") + " · " + Layout;
}
