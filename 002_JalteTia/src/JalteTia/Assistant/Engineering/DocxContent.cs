namespace JalteTia.Assistant.Engineering;

using JalteTia.Assistant;
using JalteTia.Geo;
using SkiaSharp;

/// One body block of a document: a paragraph's text, its span runs, or an image, or a page
/// break, or a table.
public sealed record DocxBlock(string Text, string? Id = null)
{
    /// Nested parts of the block; absent for plain text.
    public IReadOnlyList<DocxBlock>? Parts { get; init; }

    /// Keep this block's paragraph together with the one that follows it.
    public bool KeepNext { get; init; }

    /// Pin this block to the left page margin.
    public bool Left { get; init; }

    /// The block's text as runs, one span per piece; absent for plain text.
    public IReadOnlyList<DocxSpan>? Spans { get; init; }

    /// A background shade color.
    public string? Shade { get; init; }

    /// <summary>
    /// Set at init; false unless the caller opts in.
    /// </summary>
    public bool Tight { get; init; }

    /// Horizontal alignment (left, right, center, justify).
    public string? Align { get; init; }

    /// An image value: the image bytes.
    public byte[]? Image { get; init; }

    /// A printed width, millimeters, for an image; zero for the writer's own default.
    public double ImageWidthMm { get; init; }

    /// An image block's own width-over-height proportion, 1 for a square.
    public double ImageAspect { get; init; } = 1;

    /// A page break block.
    public bool PageBreak { get; init; }

    /// A table block: its rows of cell text.
    public IReadOnlyList<IReadOnlyList<string>>? Rows { get; init; }

    /// <summary>
    /// Set at init; false unless the caller opts in.
    /// </summary>
    public bool Fit { get; init; }

    /// An image, page break or table block.
    public bool Special => Image is not null || PageBreak || Rows is not null;
}

/// One run of text within a block, with its own emphasis and color.
public sealed record DocxSpan(string Text, bool Bold = false, bool Strike = false, string? Shade = null, string? Color = null);

/// The value a document's content returns for one marker instance.
public sealed class DocxValue
{
    private readonly bool remove;

    /// <summary>
    /// Starts as an empty list rather than null, so a value built without Blocks, such as Nothing,
    /// can be enumerated without a null check.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<DocxBlock> blocks = [];

    /// Typed text blocks, one per paragraph.
    public System.Collections.Generic.IReadOnlyList<DocxBlock> Blocks
    {
        get
        {
            return blocks;
        }

        init
        {
            blocks = value;
        }
    }

    /// <summary>
    /// Default printed width of an image value, in millimeters; an init on ImageMm replaces it,
    /// otherwise every image value prints at 27.5 mm.
    /// </summary>
    private readonly double imageMm = 27.5;

    /// The nothing value: the marker displays nothing.
    public bool Remove
    {
        get
        {
            return remove;
        }

        init
        {
            remove = value;
        }
    }

    private readonly bool spaced;

    public bool Spaced
    {
        get
        {
            return spaced;
        }

        init
        {
            spaced = value;
        }
    }

    private readonly bool justify;

    /// Justified alignment instead of the left default.
    public bool Justify
    {
        get
        {
            return justify;
        }

        init
        {
            justify = value;
        }
    }

    public static DocxValue Text(string text, string? id = null)
    {
        // Wraps the text in exactly one block, so a text value always has a single paragraph; the
        // id rides on that block, not on the value.
        return new DocxValue() { Blocks = new[] { new DocxBlock(text, id) } };
    }

    private readonly byte[]? image;

    /// The image value: the bytes of an inline image.
    public byte[]? Image
    {
        get
        {
            return image;
        }

        init
        {
            image = value;
        }
    }

    /// A printed width, millimeters, for an image value.
    public double ImageMm
    {
        get
        {
            return imageMm;
        }

        init
        {
            imageMm = value;
        }
    }

    public static DocxValue Nothing
    {
        get
        {
            return nothing;
        }
    }

    /// <summary>
    /// One shared instance serves every Nothing read, so callers get the same object each time; it
    /// carries no blocks and no image, only Remove set.
    /// </summary>
    private static readonly DocxValue nothing = new DocxValue() { Remove = true };
}

/// The sketch section's contract with the document assembly: a title stamp, a drawn image,
/// a model stamp and a line of text after it.
public sealed class DocxSketch
{
    private readonly string title;

    private readonly string titleModel;

    /// Drawing name.
    public const string DrawingName = "UmbrellaCroqui";

    /// The section's title line above the picture.
    public required string Title
    {
        get
        {
            return title;
        }

        init
        {
            title = value;
        }
    }

    /// The model stamp beneath the picture.
    public required string TitleModel
    {
        get
        {
            return titleModel;
        }

        init
        {
            titleModel = value;
        }
    }

    /// Renders the sketch into the target rectangle.
    public required System.Action<SKCanvas, SKRect> Draw
    {
        get
        {
            return draw;
        }

        init
        {
            draw = value;
        }
    }

    /// <summary>
    /// Defaults to "Croqui" unless the caller sets AnchorHeader at creation.
    /// </summary>
    private readonly string anchorHeader = "Croqui";

    private readonly System.Action<SKCanvas, SKRect> draw;

    /// <summary>
    /// Left at 0 unless set at init, so a caller that lays out by proportion needs to supply it.
    /// </summary>
    private readonly double aspect;

    /// The proportions of the picture.
    public double Aspect
    {
        get
        {
            return aspect;
        }

        init
        {
            aspect = value;
        }
    }

    private readonly bool inline;

    /// Lay the object inline with the text.
    public bool Inline
    {
        get
        {
            return inline;
        }

        init
        {
            inline = value;
        }
    }

    private readonly string afterText;

    /// The line of text after the picture.
    public string AfterText
    {
        get
        {
            return afterText;
        }

        init
        {
            afterText = value;
        }
    }

    /// The anchor line of the section's own header stamp.
    public string AnchorHeader
    {
        get
        {
            return anchorHeader;
        }

        init
        {
            anchorHeader = value;
        }
    }

    /// <summary>
    /// Left at 0 unless set at init.
    /// </summary>
    private readonly double heightRatio;

    /// Relative height of the target box.
    public double HeightRatio
    {
        get
        {
            return heightRatio;
        }

        init
        {
            heightRatio = value;
        }
    }
}

/// Everything one document's assembly needs.
public sealed class DocxContent
{
    /// <summary>
    /// Called once per marker instance; a marker with nothing to show should get DocxValue.Nothing
    /// rather than an empty text value, since only Remove marks it as displaying nothing.
    /// </summary>
    private readonly System.Func<DocxMarker, DocxValue> value;

    /// The marker values, resolved by marker.
    public required System.Func<DocxMarker, DocxValue> Value
    {
        get
        {
            return value;
        }

        init
        {
            this.value = value;
        }
    }

    /// <summary>
    /// Null means the body has no table; an empty list is still non-null and so still counts as a
    /// table.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<DocCell>>? rows;

    /// A printed table: when non-null the body region renders these cells.
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<DocCell>>? Rows
    {
        get
        {
            return rows;
        }

        init
        {
            rows = value;
        }
    }

    /// Center the table block in the print column instead of flowing at the left margin.
    public bool CenterRows
    {
        get
        {
            return centerRows;
        }

        init
        {
            centerRows = value;
        }
    }

    private readonly bool centerRows;

    /// The table value's id.
    public string? RowsId
    {
        get
        {
            return rowsId;
        }

        init
        {
            rowsId = value;
        }
    }

    private readonly string? rowsId;

    /// <summary>
    /// Starts empty, so a document with a table but no trailing prose needs no extra setting.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<DocxBlock> afterRows = [];

    /// Prose blocks flowing below the table block inside the body.
    public System.Collections.Generic.IReadOnlyList<DocxBlock> AfterRows
    {
        get
        {
            return afterRows;
        }

        init
        {
            afterRows = value;
        }
    }

    /// <summary>
    /// Factory is the brand a document gets when the caller sets none.
    /// </summary>
    private readonly DocBrand brand = DocBrand.Factory;

    /// The document's brand.
    public DocBrand Brand
    {
        get
        {
            return brand;
        }

        init
        {
            brand = value;
        }
    }

    private readonly DocxSketch? sketch;

    /// The document's sketch section, when it has one.
    public DocxSketch? Sketch
    {
        get
        {
            return sketch;
        }

        init
        {
            sketch = value;
        }
    }

    /// <summary>
    /// Starts empty, which prints no signature rows; each inner list is one row of blocks.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<DocxBlock>> signatures = [];

    /// The signature rows at the foot of the last body page; empty when none apply.
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<DocxBlock>> Signatures
    {
        get
        {
            return signatures;
        }

        init
        {
            signatures = value;
        }
    }

    /// <summary>
    /// Empty by default, matching an empty Signatures list.
    /// </summary>
    private readonly string signaturesId = string.Empty;

    public string SignaturesId
    {
        get
        {
            return signaturesId;
        }

        init
        {
            signaturesId = value;
        }
    }

    /// <summary>
    /// Uses ordinal comparison, so keys match by exact characters and case. A dictionary passed at
    /// init replaces this one along with its comparer.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, string> running = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

    public System.Collections.Generic.IReadOnlyDictionary<string, string> Running
    {
        get
        {
            return running;
        }

        init
        {
            running = value;
        }
    }

    private readonly bool marks;

    /// Print the anchor keys as marks at the side of the text.
    public bool Marks
    {
        get
        {
            return marks;
        }

        init
        {
            marks = value;
        }
    }

    /// <summary>
    /// Empty rather than null, so the title can be tested for length without a null check.
    /// </summary>
    private readonly string title = string.Empty;

    /// The document title; empty prints none.
    public string Title
    {
        get
        {
            return title;
        }

        init
        {
            title = value;
        }
    }
}

/// One of the output forms, rendered by the engine.
public sealed record DocxResult(byte[] Bytes, System.Collections.Generic.IReadOnlyDictionary<string, string> Map);
