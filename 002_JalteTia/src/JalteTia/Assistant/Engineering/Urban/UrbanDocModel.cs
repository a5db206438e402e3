using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.Assistant.Engineering.Reurb;
using Localization;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>The standing model — the base document the user fills, one per service. The mechanism is
/// <see cref="DocModels"/>'; this supplies each service's own file name and factory copy.</summary>
public static class UrbanDocModel
{
    // The file names and factory titles of the services other than REURB, after the REURB model's own.
    const string FileNameBaseGeral = "USUCAPIAO - Documento.docx";
    const string FileNameBaseCondominio = "DESMEMBRAMENTO - Documento.docx";
    const string FactoryTemplateGeral = "MEMORIAL DESCRITIVO - USUCAPIAO";
    const string FactoryTemplateCondominio = "MEMORIAL DESCRITIVO - DESMEMBRAMENTO";

    /// <summary>A service's file name, by the owning application's convention.</summary>
    public static string FileName(string service)
        => service == UrbanServices.Usucapiao ? FileNameBaseGeral
            : service == UrbanServices.Desmembramento ? FileNameBaseCondominio
            : Reurb.ReurbDocModel.FileName;

    /// <summary>The model's bytes — factory copy when nothing is standing.</summary>
    public static byte[] Factory(string service)
        => service == UrbanServices.Usucapiao ? factoryGeral.Value
            : service == UrbanServices.Desmembramento ? factoryCondominio.Value
            : factoryReurb.Value;
    /// <summary>
    /// Built once on first use and then shared, so every later call for the same service hands back
    /// the same array instance.
    /// </summary>
    private static readonly Lazy<byte[]> factoryReurb = new(() => Reurb.ReurbDocModel.Factory());
    private static readonly Lazy<byte[]> factoryGeral = new(() => Reurb.ReurbDocModel.BuildMemorialDocx(FactoryTemplateGeral));
    private static readonly Lazy<byte[]> factoryCondominio = new(() => Reurb.ReurbDocModel.BuildMemorialDocx(FactoryTemplateCondominio));

    /// <summary>Where <paramref name="service"/>'s firm-wide model stands.</summary>
    public static string CompanyPath(string service) => Path.Combine(DocModels.UserFolder, FileName(service));

    /// <summary>Where the standing model lives when the current drawing's project keeps one.</summary>
    public static string? ProjectPath(string service, string drawingPath) =>
        DocModels.ProjectFolder(drawingPath) is { } folder ? Path.Combine(folder, FileName(service)) : null;

    /// <summary>Which model <paramref name="service"/> uses now: project overrides user, user overrides the factory copy.</summary>
    public static DocModelLevel InUse(string service, string drawingPath)
    {
        // A project path only exists when the drawing's project has a folder; without one the
        // choice falls through to the firm-wide copy, then the factory copy.
        var project = ProjectPath(service, drawingPath);
        return project != null && File.Exists(project) ? DocModelLevel.Project
            : File.Exists(CompanyPath(service)) ? DocModelLevel.Company : DocModelLevel.Factory;
    }

    /// <summary>The bytes in use now — never null, the factory copy being the floor.</summary>
    public static byte[] Bytes(string service, string drawingPath)
    {
        // The factory level maps to no path, so the read below is skipped and the built-in copy is
        // returned.
        var path = InUse(service, drawingPath) switch
        {
            DocModelLevel.Project => ProjectPath(service, drawingPath),
            DocModelLevel.Company => CompanyPath(service),
            _ => null,
        };
        if (path != null)
        {
            // A standing file that was found but can't be read (locked, permission denied) falls
            // back to the factory copy instead of failing the export.
            try { return File.ReadAllBytes(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return Factory(service);
    }

    /// <summary>Imports a .docx as the standing model at the chosen level and returns whether it checked out (markers, parts).</summary>
    public static DocModelImport Import(string service, DocModelLevel level, string drawingPath, string path)
    {
        byte[] data;
        IReadOnlyList<string> markers;
        try
        {
            // Reading and marker extraction share one guard, so an unreadable file and a malformed
            // package both come back as a failed import and nothing is written.
            data = File.ReadAllBytes(path);
            markers = DocModels.Markers(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException
                                      or InvalidDataException or FormatException or ArgumentException)
        {
            return new DocModelImport(false, new[] { "Não foi possível abrir o arquivo: " + e.Message });
        }
        // Any level other than Company goes to the project path, which throws if the drawing has
        // no project folder.
        var target = level == DocModelLevel.Company ? CompanyPath(service)
            : ProjectPath(service, drawingPath) ?? throw new InvalidOperationException(
                level == DocModelLevel.Project ? "O projeto não tem pasta associada." : "O Contoso não está configurado.");
        // The firm or project folder may not exist yet on first import.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The bytes are stored even when Check reports problems; the result carries those messages
        // back to the caller.
        File.WriteAllBytes(target, data);
        return new DocModelImport(true, Reurb.ReurbDocModel.Check(markers));
    }

    /// <summary>Takes the standing model down at <paramref name="level"/>.</summary>
    public static bool Remove(string service, DocModelLevel level, string drawingPath)
    {
        // Any level other than Company removes the project copy; with no project folder there is
        // nothing to delete and false is returned.
        var path = level == DocModelLevel.Company ? CompanyPath(service) : ProjectPath(service, drawingPath);
        if (path == null || !File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}

/// <summary>Where a .docx the office produces goes next to a drawing's .dalrodor — one folder per package, plus an Urbano one.</summary>
public static class UrbanExport
{
    /// <summary>The folder alongside <paramref name="d"/>' own file.</summary>
    public static string Folder(JalteTia.Core.Model.Document d)
    {
        // An unsaved drawing has no path, so its output goes under the user's Documents folder
        // instead.
        var dir = string.IsNullOrEmpty(d.FilePath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(d.FilePath)!;
        return Path.Combine(dir, "Urbano");
    }

    /// <summary>Writes the documents the form has — all of them, or only <paramref name="only"/>'s package — and their lay-out <c>.pdf</c>. Returns the paths.</summary>
    public static IReadOnlyList<string> Write(JalteTia.Core.Model.Document d, string folder, bool showPersonal, DocKind? only = null, string? onlyId = null)
    {
        var set = UrbanDocBuilder.Build(d, showPersonal);
        var drawing = DocBrand.Of(d);
        var paths = new List<string>();
        // When onlyId is given it decides alone and only is ignored; otherwise a null only means
        // every document is written.
        foreach (var doc in set.Documents.Where(doc => (onlyId == null || string.Equals(doc.Id, onlyId, StringComparison.Ordinal))
                                                       && (onlyId != null || only is not { } kind || doc.Kind == kind)))
        {
            var sub = Path.Combine(folder, doc.Folder);
            Directory.CreateDirectory(sub);
            var stem = Path.Combine(sub, Safe(doc.FileName));
            // A plan with an active batch and scene is drawn as a vector PDF from the scene; only
            // the .pdf path is returned for it.
            if (doc.Kind == DocKind.UrbanPlan && UrbanStore.Active(d) is { } batch && UrbanScene.Of(d, batch) is { } scene)
            {
                // The sheet date is formatted in Brazilian day/month/year without padding, e.g.
                // 5/3/2025.
                var date = DateTime.Today.ToString("d/M/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                File.WriteAllBytes(stem + StringTable.PdfExtension(),
                    ReurbPlans.UrbanPdf(scene, ReurbSheetInfo.Of(drawing, date), showPersonal));
                paths.Add(stem + StringTable.PdfExtension());
                continue;
            }
            if (doc.Kind == DocKind.UrbanPlan)
            {
                // No batch → no drawing to lay out.
                using var pagesStream = new MemoryStream();
                DocLayout.WritePdf(pagesStream, UrbanDocLayout.Pages(doc, drawing), doc.Title);
                File.WriteAllBytes(stem + StringTable.PdfExtension(), pagesStream.ToArray());
                paths.Add(stem + StringTable.PdfExtension());
                continue;
            }
            // A document with no service field is composed against the REURB adjudication model.
            var service = doc.Fields.TryGetValue(UrbanDocs.FieldServico, out var sf) ? sf.Text : UrbanDocs.ServiceAdjudicacaoReurb;
            // The model is looked up per document, so documents of different services each take
            // their own project, firm or factory copy.
            var composed = ReurbDocModel.Compose(ReurbDocLayout.ToPiece(doc), drawing, UrbanDocModel.Bytes(service, drawing.DrawingPath));
            File.WriteAllBytes(stem + StringTable.DocxExtension(), composed.Bytes);
            File.WriteAllBytes(stem + StringTable.PdfExtension(), ReurbDocModel.Pdf(composed.Bytes, doc.Title, composed.Vectors));
            paths.Add(stem + StringTable.DocxExtension());
            paths.Add(stem + StringTable.PdfExtension());
        }
        return paths;
    }

    private static string Safe(string name)
    {
        var s = name.Trim();
        // Each character that can't appear in a file name becomes a dash, e.g. "Lote 1/2" becomes
        // "Lote 1-2".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        // A name that is blank after trimming still yields a file name.
        return s.Length > 0 ? s : "Documento";
    }
}
