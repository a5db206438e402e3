using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ml = DocumentFormat.OpenXml.Math;
using Localization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

// ---------------------------------------------------------------- modelos ---

/// <summary>Os modelos Word dos documentos que o programa emite: o de
/// fábrica, o da empresa e o do projeto.</summary>
public static partial class DocModels
{
    /// <summary>
    /// Only declared here; nothing in this class reads it, so its meaning rests on the code that
    /// does.
    /// </summary>
    public const string SketchMarker = "croqui";

    /// <summary>A pasta dos modelos da empresa.</summary>
    public static string UserFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetString314(),
        StringTable.GetString5744());

    /// <summary>O que costumam levar do profissional. <b>Sugerido</b>,
    /// não exigido: o que se reporta como ausente é só o de
    /// <see cref="RequiredMarkers">exigido</see>.</summary>
    public static IReadOnlyList<string> CompanyMarkers { get; } =
    [
        StringTable.GetString5275(), StringTable.GetString5278(), StringTable.GetString5276(),
        StringTable.GetString5280(), StringTable.GetString5282(), StringTable.GetString5281(),
        StringTable.GetString5279(), StringTable.GetString5277(),
    ];

    /// <summary>Os documentos que o programa sabe empacotar.</summary>
    public static IReadOnlyList<DocKind> GeoKinds { get; } = [DocKind.Memorial, DocKind.Carta, DocKind.Termo];

    /// <summary>
    /// Keyed by every member of GeoKinds. Check indexes this map directly and throws
    /// KeyNotFoundException for any other kind, while RequiredMarkers falls back to an empty list.
    /// </summary>
    private static readonly Dictionary<DocKind, string[]> Required = new()
    {
        [DocKind.Memorial] =
        [
            StringTable.GetString35(), StringTable.GetString40(), StringTable.GetString5745(),
            StringTable.GetString5746(), StringTable.GetString5747(), StringTable.GetString5748(),
            StringTable.GetString5749(), StringTable.GetString5750(), StringTable.GetString5751(),
            StringTable.GetString5752(), StringTable.GetString5753(), StringTable.GetString5754(),
            StringTable.GetString5755(), StringTable.GetString3995(), StringTable.GetString5756(),
            StringTable.GetString2492(), StringTable.GetString1108(),
        ],
        [DocKind.Carta] =
        [
            StringTable.GetString5757(), StringTable.GetString1237(), StringTable.GetString5758(),
            StringTable.GetString1258(), StringTable.GetString5759(), StringTable.GetString5760(),
            StringTable.GetString5761(), StringTable.GetString1674(),
        ],
        [DocKind.Termo] = [StringTable.GetString5762(), StringTable.GetString5763()],
    };

    /// <summary>Avisa, com o caminho do desenho, que um modelo do projeto
    /// foi gravado ou apagado.</summary>
    public static event Action<string>? PackagedModelChanged;

    /// <summary>O nome do arquivo do modelo.</summary>
    public static string FileName(DocKind kind)
        => kind switch
        {
            DocKind.Memorial => StringTable.GetString5722(),
            DocKind.Carta => StringTable.GetString5723(),
            DocKind.Termo => StringTable.GetString5724(),
            _ => throw new ArgumentOutOfRangeException(
                StringTable.GetString2107(), kind, StringTable.GetString5725()),
        };

    /// <summary>
    /// Unlike FileName, an unlisted kind does not throw: it falls back to the enum name, so labels
    /// can be shown for any value.
    /// </summary>
    public static string Label(DocKind kind)
        => kind switch
        {
            DocKind.Memorial => StringTable.GetString5726(),
            DocKind.Carta => StringTable.GetString5727(),
            DocKind.Termo => StringTable.GetString5728(),
            _ => kind.ToString(),
        };

    /// <summary>
    /// Empty for a kind with no required list, so callers may iterate without checking the key.
    /// </summary>
    public static IReadOnlyList<string> RequiredMarkers(DocKind kind)
        => Required.TryGetValue(kind, out var markers) ? markers : [];

    /// <summary>
    /// Every kind shares CompanyMarkers plus one common extra; Memorial and Carta each add two of
    /// their own. An unlisted kind gets an empty list.
    /// </summary>
    public static IReadOnlyList<string> OptionalMarkers(DocKind kind)
        => kind switch
        {
            DocKind.Memorial =>
            [
                .. CompanyMarkers, StringTable.GetString5729(),
                StringTable.GetString5730(), StringTable.GetString5731(),
            ],
            DocKind.Carta =>
            [
                .. CompanyMarkers, StringTable.GetString5729(),
                StringTable.GetString5732(), StringTable.GetString5733(),
            ],
            DocKind.Termo => [.. CompanyMarkers, StringTable.GetString5729()],
            _ => [],
        };

    /// <summary>
    /// Depends on UserFolder at call time, so changing UserFolder moves every company model at
    /// once.
    /// </summary>
    public static string UserPath(DocKind kind)
        => Path.Combine(UserFolder, FileName(kind));

    public static bool IsUser(DocKind kind) => File.Exists(UserPath(kind));

    /// <summary>O modelo que vem no programa.</summary>
    public static byte[] Factory(DocKind kind)
    {
        // The resource name is a fixed prefix plus the file name, so renaming a file in FileName
        // also requires renaming the embedded resource.
        var name = StringTable.GetString5734() + FileName(kind);
        // A missing resource throws instead of returning empty bytes, because an empty model would
        // later fail to open as a package.
        using var stream = typeof(DocModels).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(StringTable.GetString5735() + name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static void Export(DocKind kind, string path)
        => File.WriteAllBytes(path, Factory(kind));

    /// <summary>Lê o arquivo e, se abrir, grava-o como modelo da empresa.</summary>
    public static DocModelImport Import(DocKind kind, string path)
    {
        byte[] docx;
        IReadOnlyList<string> markers;
        try
        {
            // Both the read and the marker scan sit in the try, so an unreadable or malformed
            // package is rejected before anything is written.
            docx = File.ReadAllBytes(path);
            markers = Markers(docx);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or OpenXmlPackageException or InvalidDataException or ArgumentException)
        {
            return new DocModelImport(false, [$"O arquivo não pôde ser lido: {ex.Message}"]);
        }

        // Missing or unknown markers do not block the import; they only go into the report
        // returned with success.
        var report = Check(kind, markers);
        // Creating the folder first lets the first import work on a machine where it does not
        // exist yet.
        Directory.CreateDirectory(UserFolder);
        File.WriteAllBytes(UserPath(kind), docx);
        return new DocModelImport(true, report);
    }

    /// <summary>Os marcadores exigidos que o modelo não traz e, depois, os
    /// que ele traz e o documento não conhece.</summary>
    public static List<string> Check(
        DocKind kind,
        IReadOnlyCollection<string> markers)
    {
        // Known means required plus optional; anything else found in the model is reported as
        // unknown.
        var known = Required[kind].Concat(OptionalMarkers(kind))
                                  .ToHashSet(StringComparer.Ordinal);

        // Missing markers come first, in the order of the required list, then unknown ones in the
        // order found. Duplicates in the input are collapsed by Distinct.
        var report = Required[kind]
            .Where(m => !markers.Contains(m))
            .Select(m => StringTable.GetString15312() + m + StringTable.GetString15313())
            .ToList();
        report.AddRange(markers
            .Where(m => !known.Contains(m))
            .Distinct(StringComparer.Ordinal)
            .Select(m => StringTable.GetString15314() + m + StringTable.GetString15315()));
        return report;
    }

    /// <summary>Apaga o modelo do usuário, e assim o programa volta ao
    /// que traz consigo. <c>false</c> se não havia o que apagar.</summary>
    public static bool Restore(DocKind kind)
    {
        var file = UserPath(kind);
        // Returning false without deleting lets the caller tell "nothing to restore" from a real
        // restore.
        if (!File.Exists(file))
        {
            return false;
        }

        File.Delete(file);
        return true;
    }

    /// <summary>De onde um modelo veio.</summary>
    public static string LevelLabel(DocModelLevel level)
        => level switch
        {
            DocModelLevel.Company => "da empresa",
            DocModelLevel.Project => "do projeto",
            _ => "de fábrica",
        };

    // ----------------------- o modelo do projeto -----------------------------

    /// <summary>A pasta dos modelos do projeto, ao lado do desenho.
    /// Sem desenho, não há pasta do projeto.</summary>
    public static string? ProjectFolder(string? drawingPath)
        => DocumentFiles.ModelsFolder(drawingPath)
           ?? (string.IsNullOrEmpty(drawingPath)
               || Path.GetDirectoryName(Path.GetFullPath(drawingPath)) is not { } folder
                ? null
                : Path.Combine(folder,
                               Path.GetFileNameWithoutExtension(drawingPath)
                               + StringTable.GetString5740()));

    /// <summary>Onde fica o modelo do projeto, ou <c>null</c> sem pasta do projeto.</summary>
    public static string? ProjectPath(string? drawingPath, DocKind kind)
        => ProjectFolder(drawingPath) is { } folder
            ? Path.Combine(folder, FileName(kind))
            : null;

    // ---------------------------------------- a cascata dos modelos ---------

    /// <summary>Onde moraria o modelo <paramref name="level"/> deste documento.
    /// <c>null</c> para o de fábrica, que vive no programa.</summary>
    public static string? PathOf(DocModelLevel level, DocKind kind, string? drawingPath)
        => level switch
        {
            DocModelLevel.Company => UserPath(kind),
            DocModelLevel.Project => ProjectPath(drawingPath, kind),
            _                     => null,
        };

    /// <summary>
    /// The factory model always exists because it is embedded, so this never touches the disk for
    /// that level.
    /// </summary>
    public static bool Exists(DocModelLevel level, DocKind kind, string? drawingPath)
        => level == DocModelLevel.Factory
           || PathOf(level, kind, drawingPath) is { } path && File.Exists(path);

    /// <summary>Qual modelo vale: o <paramref name="chosen"/> se de fato existe;
    /// senão o do projeto, o da empresa ou o de fábrica.</summary>
    public static DocModelLevel InUse(
        DocKind kind, string? drawingPath, DocModelLevel? chosen)
    {
        // An explicit choice wins only if its file is still there; a deleted choice silently falls
        // through to the cascade.
        if (chosen is { } level && Exists(level, kind, drawingPath))
        {
            return level;
        }
        // Precedence is project, then company, then factory, so a project model hides the company
        // one.
        return Exists(DocModelLevel.Project, kind, drawingPath)
            ? DocModelLevel.Project
            : Exists(DocModelLevel.Company, kind, drawingPath)
                ? DocModelLevel.Company
                : DocModelLevel.Factory;
    }

    /// <summary>Os bytes de um nível: o arquivo, se houver e puder ser lido;
    /// senão o de fábrica.</summary>
    public static byte[] Bytes(DocModelLevel level, DocKind kind, string? drawingPath)
    {
        // A file that exists but cannot be read falls back to the factory bytes instead of failing
        // the document.
        if (PathOf(level, kind, drawingPath) is { } path && File.Exists(path))
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { }
        }
        return Factory(kind);
    }

    // ------------------------------------------------ escrever e ler modelo --

    /// <summary>Lê o arquivo e avisa o que o documento traz de estranho,
    /// sem gravar nada.</summary>
    public static (DocModelImport Report, byte[] Docx) Inspect(DocKind kind, string path)
    {
        try
        {
            var docx = File.ReadAllBytes(path);
            return (new DocModelImport(true,
                    Check(kind, Markers(docx))), docx);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or OpenXmlPackageException or InvalidDataException or ArgumentException)
        {
            return (new DocModelImport(false, [$"O arquivo não pôde ser lido: {ex.Message}"]),
                    []);
        }
    }

    /// <summary>Grava o modelo do nível, criando a pasta se preciso.</summary>
    public static void Write(DocModelLevel level, DocKind kind, string? drawingPath, byte[] bytes)
    {
        // PathOf returns null for the factory level and for a project level without a saved
        // drawing, so neither can be written.
        if (PathOf(level, kind, drawingPath) is not { } path)
        {
            throw new InvalidOperationException(
                level == DocModelLevel.Project
                    ? "Primeiro salve o desenho: o modelo do projeto mora no lado dele."
                    : "Não há onde gravar o modelo.");
        }

        // GetDirectoryName is non-null here because the path was built with Path.Combine from a
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // Notify only after the write succeeds, so listeners never see a change that failed.
        Settled(level, drawingPath);
    }

    /// <summary>Avisa quando um modelo do projeto de um desenho com pasta
    /// de modelos muda.</summary>
    private static void Settled(DocModelLevel level, string? drawingPath)
    {
        // Only project models of drawings whose models folder comes from DocumentFiles raise the
        // event; a folder derived from the file name stays silent.
        if (level == DocModelLevel.Project && drawingPath is not null
            && DocumentFiles.ModelsFolder(drawingPath) is not null)
        {
            PackagedModelChanged?.Invoke(drawingPath);
        }
    }

    /// <summary>Apaga o modelo daquele nível. <c>false</c> se não havia o que
    /// apagar.</summary>
    public static bool Remove(DocModelLevel level, DocKind kind, string? drawingPath)
    {
        if (PathOf(level, kind, drawingPath) is not { } path || !File.Exists(path))
        {
            return false;
        }
        File.Delete(path);
        Settled(level, drawingPath);
        return true;
    }

    // ------------------------------------------------ os marcadores ---------

    /// <summary>Os marcadores de um modelo, na ordem em que aparecem e sem
    /// repetição: o corpo, os cabeçalhos e os rodapés, lidos parágrafo a
    /// parágrafo.</summary>
    public static IReadOnlyList<string> Markers(byte[] docx)
    {
        // The bytes are copied into a resizable stream because the package is opened writable for
        // Upgrade. Changes stay in the copy and never reach the caller's array.
        using var copy = new MemoryStream();
        copy.Write(docx, 0, docx.Length);
        copy.Position = 0;
        using var doc = WordprocessingDocument.Open(copy, true);
        var main = doc.MainDocumentPart
            ?? throw new InvalidDataException("Sem parte principal.");
        DocxFill.Upgrade(main);
        // The body may be null; the OfType filter below drops null entries, so a document without
        // a body still has its headers and footers scanned.
        var parts = new List<OpenXmlElement> { main.Document?.Body! };
        parts.AddRange(main.HeaderParts.Select(h => (OpenXmlElement)h.Header));
        parts.AddRange(main.FooterParts.Select(f => (OpenXmlElement)f.Footer));

        var found = new List<string>();
        foreach (var box in parts.OfType<OpenXmlElement>())
        {
            foreach (var paragraph in box.Descendants<Paragraph>())
            {
                // Text is joined across runs within a paragraph so that a marker split by Word
                // into several runs is still matched. Markers never span paragraphs.
                var text = string.Concat(paragraph.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>()
                                                  .Select(t => t.Text));
                found.AddRange(Pattern().Matches(text).Select(m => m.Groups[1].Value));
            }
        }
        // Ordinal Distinct keeps the first occurrence, so the order is body, then headers, then
        // footers.
        return [.. found.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// A marker is 1 to 60 characters between braces, with no braces or line breaks inside. For
    /// example, "{{x}}" yields "x", and a 61-character name is ignored.
    /// </summary>
    [GeneratedRegex(@"\{([^{}\r\n]{1,60})\}")]
    private static partial Regex Pattern();
}
