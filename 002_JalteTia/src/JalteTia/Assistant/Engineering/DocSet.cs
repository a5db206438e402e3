namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One document of the set: its id, kind, title, file name and paragraphs, the fields its
/// model fills, the sketch it carries and the paragraphs the structure took out.
/// </summary>
public sealed record GeoDoc(string Id, DocKind Kind, string Title, string FileName, IReadOnlyList<DocParagraph> Paragraphs)
{
    /// <summary>The paragraphs; a copy made with <c>with</c> may be given its own list.</summary>
    public IReadOnlyList<DocParagraph> Paragraphs { get; set; } = Paragraphs;

    /// <summary>Model fields (<c>{campo}</c>) and their values.</summary>
    public IReadOnlyDictionary<string, DocField> Fields { get; init; } = new Dictionary<string, DocField>(StringComparer.Ordinal);

    public DocSketchData? Sketch { get; init; }

    /// <summary>Ids of the generated paragraphs the user removed from this document.</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];

    /// <summary>Sub-folder the document is written to, inside the output folder; empty: the folder itself.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>The label the documents panel lists the document under: its title.</summary>
    public string Label => Title;

    /// <summary>Handle of the lot (parcel) the document was built for; null when none.</summary>
    public ulong? ParcelHandle { get; init; }

    /// <summary>The set's main document: the memorial.</summary>
    public bool IsPrimary => Kind == DocKind.Memorial;
}

/// <summary>A problem found while building the documents: the text, what it points at, and the document (null: the whole set).</summary>
public sealed record DocWarning(string Text, string Target = "", string? DocumentId = null);

/// <summary>The documents built for a drawing and the warnings found while building them.</summary>
public sealed record DocSet(IReadOnlyList<GeoDoc> Documents, IReadOnlyList<DocWarning> Warnings)
{
    public static DocSet Empty { get; } = new([], []);

    public GeoDoc? Find(string id) => Documents.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>The document and paragraph with <paramref name="paragraphId"/>; null when no document has it.</summary>
    public (GeoDoc Doc, DocParagraph Paragraph)? FindParagraph(string paragraphId)
    {
        foreach (var doc in Documents)
            foreach (var p in doc.Paragraphs)
                if (string.Equals(p.Id, paragraphId, StringComparison.Ordinal))
                    return (doc, p);
        return null;
    }
}

/// <summary>The parameters of the act that decide what goes out.</summary>
public sealed record DocOptions
{
    /// <summary>One memorial of the whole property instead of one per gleba.</summary>
    public bool WholeProperty { get; init; }

    public bool VertexTable { get; init; } = true;

    /// <summary>Elevation of the reservoir level, in metres; vertices below it are reported.</summary>
    public double ReservoirLevel { get; init; } = 392.5;

    /// <summary>The date the documents carry; null: today.</summary>
    public DateTime? Date { get; init; }

    public bool OwnerSignsMemorial { get; init; } = true;
    public bool SketchMemorial { get; init; } = true;
    public bool SketchCarta { get; init; } = true;

    /// <summary>Public confrontants that get no letter.</summary>
    public IReadOnlyList<string> PublicsOut { get; init; } = [];

    public bool IsPublicOut(string name) => PublicsOut.Contains(name, StringComparer.OrdinalIgnoreCase);
}

/// <summary>The result of importing a DOCX model: whether it was taken, and what the check found in it.</summary>
public sealed record DocModelImport(bool Ok, IReadOnlyList<string> Warnings);
