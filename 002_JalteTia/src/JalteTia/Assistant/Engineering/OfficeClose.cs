
namespace JalteTia.Assistant.Engineering;

/// <summary>Uma parcela do fechamento: a pasta, o arquivo e o que ele é.</summary>
public sealed record ClosePiece(string Folder, string File, string What);

/// <summary>O plano do fechamento, antes de executar.</summary>
public sealed record ClosePlan(
    string Root,
    IReadOnlyList<ClosePiece> Pieces,
    IReadOnlyList<DocWarning> Warnings,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Notes)
{
    /// <summary>Posso seguir com o fechamento?</summary>
    public bool CanClose => Problems.Count == 0;

    /// <summary>Caminho completo de uma parcela.</summary>
    public string FullPath(ClosePiece p) => Path.Combine(Root, p.Folder, p.File);
}
