namespace JalteTia.Assistant.Engineering;

/// <summary>One laid-out page. The layout is the single source of truth: it is
/// drawn identically on screen, in print and in the exported PDF, and hit
/// testing maps a canvas point back to the document entity it paints.</summary>
public sealed class DocPage
{
    private readonly List<DocDraw> items = [];
    private readonly List<DocHit> hits = [];

    /// <summary>Primitives in paint order.</summary>
    public List<DocDraw> Items
    {
        get { return items; }
    }

    /// <summary>Paragraph → rectangle, for hit testing and the edited mark.</summary>
    public List<DocHit> Hits
    {
        get { return hits; }
    }

    /// <summary>
    /// Page number as set by the layout that built the page.
    /// </summary>
    public int Number { get; init; }
    /// <summary>
    /// Width and height default to A4 portrait in points; Raster, Picture and the PDF page all size
    /// themselves from these.
    /// </summary>
    public float Width { get; init; } = DocLayout.PageWidth;
    public float Height { get; init; } = DocLayout.PageHeight;

    /// <summary>X of the mark bar for paragraphs changed after the engineer's save.</summary>
    public float MarkX { get; init; } = DocLayout.Mm(20);

    /// <summary>The page as the engineer reads it, in reading order.</summary>
    public string PlainText
    {
        get
        {
            // Only text that belongs to a paragraph or is marked as body enters the plain text;
            // headers, labels and other decorative runs are left out. Runs keep paint order, so
            // the join follows the order of Items.
            return string.Join(Lang.t("z1195PGCXcFgQoVOGkvj0bD4"), [.. Items.Where(d => d.Kind == DocDrawKind.Text && (d.Paragraph is not null || d.Body)).Select(d => d.Text)]);
        }
    }
}
