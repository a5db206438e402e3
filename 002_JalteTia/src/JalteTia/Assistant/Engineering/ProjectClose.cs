using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>O resultado do fechamento: a pasta, os arquivos escritos, os arquivados e as notas.</summary>
public sealed record CloseResult(string Root, IReadOnlyList<string> Written, IReadOnlyList<string> Archived, IReadOnlyList<string> Notes);

/// <summary>Fechamento do projeto: planeja e escreve a pasta de entrega ao lado do desenho.</summary>
public static class ProjectClose
{
    private const string DocsFolder = "Documentos";
    private const string DrawingFolder = "Desenho";
    private const string ArchiveFolder = "Anteriores";

    /// <summary>Nome da pasta de entrega: o nome do arquivo do projeto, sem extensão.</summary>
    public static string PropertyName(Document document, string filePath) => Path.GetFileNameWithoutExtension(filePath);

    /// <summary>Monta o plano: uma parcela por documento e uma para o desenho.</summary>
    public static ClosePlan Plan(Document drawing, string filePath, DocSet set, IProjectPackager? packager)
    {
        string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? string.Empty, PropertyName(drawing, filePath));
        var pieces = set.Documents.Select(doc => new ClosePiece(DocsFolder, DocFileName(doc), doc.Title)).ToList();
        pieces.Add(new ClosePiece(DrawingFolder, Path.GetFileName(filePath), nameof(Document)));
        var problems = new List<string>();
        if (set.Documents.Count == 0)
            problems.Add(set.Warnings.FirstOrDefault()?.Text ?? nameof(DocSet.Documents));
        return new ClosePlan(root, pieces, set.Warnings, problems, []);
    }

    /// <summary>Escreve as parcelas do plano; um arquivo já existente é movido antes para a pasta de anteriores.</summary>
    public static CloseResult Write(Document drawing, ClosePlan plan, DocSet set, DocBrand brand, string projectPath,
        IAssistantPlotter? plotter, bool originalColors, DateTime now, IProgress<WorkProgress> progress,
        CancellationToken cancellation, IProjectPackager? packager)
    {
        var written = new List<string>();
        var archived = new List<string>();
        var docs = set.Documents.ToDictionary(DocFileName, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < plan.Pieces.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var piece = plan.Pieces[i];
            progress.Report(new WorkProgress(piece.What, i, plan.Pieces.Count));
            string target = plan.FullPath(piece);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                string old = Path.Combine(plan.Root, ArchiveFolder, now.ToString("yyyyMMdd-HHmmss"), piece.Folder, piece.File);
                Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                File.Move(target, old, true);
                archived.Add(old);
            }
            if (piece.Folder == DocsFolder && docs.TryGetValue(piece.File, out var doc))
                File.WriteAllBytes(target, DocDocx.Bytes(doc, brand));
            else if (packager != null)
                packager.WritePackage(projectPath, target);
            else
                File.Copy(projectPath, target, true);
            written.Add(target);
        }
        return new CloseResult(plan.Root, written, archived, plan.Notes);
    }

    /// <summary>Registra o fechamento no histórico dos documentos do desenho.</summary>
    public static void MarkClosed(Document document, string user, DocOrigin origin, DateTime at)
    {
        using var transaction = document.StartTransaction(nameof(MarkClosed));
        var state = DocState.Read(document).Log(string.Empty, origin, $"{nameof(MarkClosed)}: {user}", at);
        if (DocState.Write(transaction, document, state))
            transaction.Commit();
    }

    /// <summary>Resumo de uma linha: pasta, arquivos escritos e arquivados.</summary>
    public static string Summary(CloseResult result) =>
        $"{result.Root}: {result.Written.Count} / {result.Archived.Count}";

    private static string DocFileName(GeoDoc doc) =>
        Path.HasExtension(doc.FileName) ? doc.FileName : doc.FileName + ".docx";
}
