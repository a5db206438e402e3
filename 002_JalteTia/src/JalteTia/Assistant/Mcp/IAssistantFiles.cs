/*
 * Declares the drawing-file operations the assistant uses: new, open, save, close, switch and
 * export, mostly answering with text. ExportAsync throws InvalidOperationException unless an
 * implementation overrides it.
 */
namespace JalteTia.Assistant.Mcp;

/// Estado resumido de um DXF carregado no CAD.
public sealed record OpenDrawingInfo(int Index, string Name, string? Path, bool Modified, bool Active);

public interface IAssistantFiles {
    IReadOnlyList<string> AllowedFolders { get; }
    IReadOnlyList<OpenDrawingInfo> OpenDrawings { get; }
    Task<string> NewDrawingAsync(string? templatePath);
    Task<string> OpenAsync(string path);
    Task<string> SaveAsync(string? path, string? kind, int version);
    /// <summary>
    /// Takes SaveAsync's arguments but answers synchronously.
    /// </summary>
    string SaveWarning(string? path, string? kind, int version);
    (string Family, int Version) CurrentFormat { get; }
    Task<string> CloseAsync(int index);
    string Switch(int index);

    /// Exporta o desenho ativo.
    Task<string> ExportAsync(string kind, string path) =>
        throw new InvalidOperationException("exportação indisponível");
}
