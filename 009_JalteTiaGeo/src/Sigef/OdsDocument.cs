namespace JalteTia.Geo.Sigef;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

/// <summary>An OpenDocument spreadsheet package: its <c>content.xml</c>, its sheets in document order, its other parts,
/// and operations that copy and remove sheets and derive cell styles on the XML.</summary>
public sealed class OdsDocument
{
    /// <summary>The OpenDocument <c>office</c> namespace.</summary>
    public static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    /// <summary>The OpenDocument <c>table</c> namespace.</summary>
    public static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    /// <summary>The OpenDocument <c>text</c> namespace.</summary>
    public static readonly XNamespace TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    /// <summary>The OpenDocument <c>form</c> namespace.</summary>
    public static readonly XNamespace Form = "urn:oasis:names:tc:opendocument:xmlns:form:1.0";

    /// <summary>The OpenDocument <c>draw</c> namespace.</summary>
    public static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";

    /// <summary>The LibreOffice <c>calcext</c> namespace.</summary>
    public static readonly XNamespace Calcext = "urn:org:documentfoundation:names:experimental:calc:xmlns:calcext:1.0";

    /// <summary>The OpenDocument <c>style</c> namespace.</summary>
    public static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";

    /// <summary>The OpenDocument <c>fo</c> namespace.</summary>
    public static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";

    /// <summary>The <c>xml</c> namespace.</summary>
    public static readonly XNamespace Xml = XNamespace.Xml;
    private readonly List<OdsSheet> sheets = new List<OdsSheet>();
    private readonly List<(string Name, byte[] Bytes)> entries;
    private readonly XDocument content;
    private readonly Dictionary<(string Base, string Kind, string Value), string> derivedStyles = new Dictionary<(string Base, string Kind, string Value), string>();
    private OdsDocument(List<(string Name, byte[] Bytes)> entries, XDocument d)
    {
        this.entries = entries;
        this.content = d;
        // Each table element under the spreadsheet becomes a sheet, in document order.
        foreach (var e in this.Spreadsheet.Elements(Table + "table"))
        {
            this.sheets.Add(new OdsSheet(this, e));
        }
    }
    /// <summary>Gets the parsed <c>content.xml</c>.</summary>
    /// <value>The content document.</value>
    public XDocument Content => this.content;
    /// <summary>Gets the sheets in document order.</summary>
    /// <value>The sheets.</value>
    public IReadOnlyList<OdsSheet> Sheets => this.sheets;
    private XElement Spreadsheet => this.Content.Root?.Element(Office + "body")?.Element(Office + "spreadsheet") ?? throw new InvalidDataException("not an OpenDocument spreadsheet");
    /// <summary>Loads a document from a file.</summary>
    /// <param name="path">The path argument.</param>
    /// <returns>The loaded document.</returns>
    public static OdsDocument Load(string path)
    {
        return Load(File.ReadAllBytes(path));
    }
    /// <summary>Loads a document from the bytes of an <c>.ods</c> archive.</summary>
    /// <param name="bytes">The bytes argument.</param>
    /// <returns>The loaded document.</returns>
    public static OdsDocument Load(byte[] bytes)
    {
        var entries = new List<(string Name, byte[] Bytes)>();
        XDocument? content = null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var data = buffer.ToArray();
                entries.Add((entry.FullName, data));
                // Whitespace is preserved because spaces inside text cells are meaningful and
                // would otherwise be lost on save.
                if (entry.FullName == "content.xml") content = XDocument.Load(new MemoryStream(data), LoadOptions.PreserveWhitespace);
            }
        }
        catch (InvalidDataException e)
        {
            // Errors from reading the archive are wrapped with a short reason while keeping the
            // inner exception.
            throw new InvalidDataException("corrupt zip", e);
        }
        if (content == null) throw new InvalidDataException("does not contain a content.xml");
        return new OdsDocument(entries, content);
    }
    /// <summary>Creates an <c>.ods</c> archive with the loaded parts, <c>mimetype</c> first and uncompressed, writing the current
    /// <c>Content</c> for <c>content.xml</c> and every other part's stored bytes unchanged.</summary>
    /// <returns>The archive bytes.</returns>
    public byte[] Save()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // The mimetype part is written first and uncompressed because OpenDocument readers
            // detect the format from the start of the archive; the sort is stable, so the other
            // parts keep their loaded order.
            foreach (var (name, bytes) in this.entries.OrderBy(e => e.Name == "mimetype" ? 0 : 1))
            {
                var entry = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                using var output = entry.Open();
                if (name == "content.xml")
                {
                    // UTF-8 is written without a byte-order mark and without added indentation, so
                    // whitespace kept by PreserveWhitespace on load is not altered.
                    var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
                    using var writer = XmlWriter.Create(output, settings);
                    this.Content.Save(writer);
                    // The stored content.xml bytes are skipped, so edits made to Content are what
                    // gets saved.
                    continue;
                }
                output.Write(bytes);
            }
        }
        return stream.ToArray();
    }
    /// <summary>Gets the bytes of the package part identified by <c>name</c>; for <c>content.xml</c> the current <c>Content</c> is serialized.</summary>
    /// <param name="name">A stored part name.</param>
    /// <returns>The loaded bytes of the part, the current <c>content.xml</c> bytes, or <c>null</c> when no part has the name.</returns>
    public byte[]? Part(string name)
    {
        return name == "content.xml" ? ToBytes() : this.entries.FirstOrDefault(e => e.Name == name).Bytes;

        // Unlike Save, this uses XDocument's default save settings, so the bytes may differ from
        // the saved content.xml in encoding declaration or formatting.
        byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            this.Content.Save(stream);
            return stream.ToArray();
        }
    }
    /// <summary>Gets the loaded package part names in loading order.</summary>
    /// <value>The loaded package part names.</value>
    public IEnumerable<string> PartNames => this.entries.Select(e => e.Name);
    /// <summary>Finds the sheet with the given name.</summary>
    /// <param name="name">The name argument.</param>
    /// <returns>The found sheet, or <c>null</c> if no match is found.</returns>
    public OdsSheet? Sheet(string name)
    {
        return this.sheets.FirstOrDefault(d => d.Name == name);
    }
    /// <summary>Finds the sheets whose cell A1 holds the given text.</summary>
    /// <param name="a1">The a1 argument.</param>
    /// <returns>The matching sheets.</returns>
    public IEnumerable<OdsSheet> SheetsWithA1(string a1)
    {
        // A sheet whose A1 cell is empty matches the empty string.
        return this.sheets.Where(d => d.Cell(0, 0).Text == a1);
    }
    /// <summary>Gets the controls of all sheets.</summary>
    /// <value>The controls.</value>
    public IEnumerable<OdsControl> Controls => this.sheets.SelectMany(e => e.Controls);
    /// <summary>Finds the first control with the given name.</summary>
    /// <param name="name">The name argument.</param>
    /// <returns>The found control, or <c>null</c> if no match is found.</returns>
    public OdsControl? Control(string name)
    {
        return this.Controls.FirstOrDefault(d => d.Name == name);
    }
    /// <summary>Gets the items of a control: its declared options when it has no source range, else the texts of its source range.</summary>
    /// <param name="control">The control argument.</param>
    /// <returns>The control's items.</returns>
    public IReadOnlyList<string> Items(OdsControl control)
    {
        // A control with a source range ignores its declared options.
        return control.SourceRange.Length == 0 ? control.Options : this.RangeTexts(control.SourceRange, control.Sheet);
    }
    /// <summary>Collects every cell text in the range in row-then-column order, using the first corner's sheet prefix
    /// or the default sheet for a bare reference.</summary>
    /// <param name="range">The range argument.</param>
    /// <param name="defaultSheet">The default sheet argument.</param>
    /// <returns>The cell texts, or an empty list when the sheet does not exist.</returns>
    public IReadOnlyList<string> RangeTexts(string range, string defaultSheet)
    {
        // Absolute markers and brackets are stripped, so "[$Data.$A$1:.$B$3]" is read as
        // "Data.A1:.B3".
        var parts = range.Replace("$", string.Empty, StringComparison.Ordinal).Replace("[", string.Empty, StringComparison.Ordinal).Replace("]", string.Empty, StringComparison.Ordinal).Split(':');
        var (from, fromRow, fromCol) = ParseRef(parts[0], defaultSheet);
        int toRow, toCol;
        if (parts.Length > 1)
        {
            // A second corner without a sheet prefix falls back to the first corner's sheet, not
            // to the default sheet.
            var (t, tr, tc) = ParseRef(parts[1], from);
            toRow = tr;
            toCol = tc;
        }
        else
        {
            (toRow, toCol) = (fromRow, fromCol);
        }
        var sheet = this.Sheet(from);
        var cells = new List<string>();
        if (sheet == null) return cells;
        // Min and Max let the corners come in either order; a range from B3 to A1 still reads A1,
        // B1, A2, ... B3.
        for (var row = Math.Min(fromRow, toRow); row <= Math.Max(fromRow, toRow); row++)
        {
            for (var col = Math.Min(fromCol, toCol); col <= Math.Max(fromCol, toCol); col++)
            {
                cells.Add(sheet.Cell(row, col).Text);
            }
        }
        return cells;
    }
    /// <summary>Parses a cell reference into its sheet and zero-based row and column.</summary>
    /// <param name="reference">The reference argument.</param>
    /// <param name="defaultSheet">The default sheet argument.</param>
    /// <returns>The parsed reference.</returns>
    public static (string Sheet, int Row, int Column) ParseRef(string reference, string defaultSheet)
    {
        var dot = reference.LastIndexOf('.');
        (var sheetPart, var cellPart) = (dot > 0 ? reference[..dot] : defaultSheet, dot >= 0 ? reference[(dot + 1)..] : reference);
        var col = 0;
        var i = 0;
        while (i < cellPart.Length && char.IsAsciiLetter(cellPart[i]))
        {
            // Letters are read as a base-26 number with A as 1, so "AB" gives 1*26+2 = 28, then
            // column 27 after the final minus one.
            col = col * 26 + (char.ToUpperInvariant(cellPart[i]) - 'A' + 1);
            i++;
        }
        // A missing or unreadable row number counts as row 1, so "C" yields row 0, column 2; a
        // reference with no letters yields column -1.
        return (sheetPart, (int.TryParse(cellPart.AsSpan(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber) ? rowNumber : 1) - 1, col - 1);
    }
    /// <summary>Returns the column name for the specified column.</summary>
    /// <param name="col">The zero-based column.</param>
    /// <returns>The requested column name.</returns>
    public static string ColumnName(int col)
    {
        var name = string.Empty;
        // Shifting to one-based makes this bijective base 26 with no zero digit; for example 27
        // becomes 28, which gives "A" then "B", so "AB".
        col++;
        while (col > 0)
        {
            var rest = (col - 1) % 26;
            name = (char)('A' + rest) + name;
            col = (col - rest - 1) / 26;
        }
        return name;
    }
    /// <summary>Copies a sheet under a new name after another sheet, giving the copied ids fresh values.</summary>
    /// <param name="source">The source argument.</param>
    /// <param name="name">The name argument.</param>
    /// <param name="after">The after argument.</param>
    /// <returns>The copied sheet.</returns>
    public OdsSheet CloneSheet(OdsSheet source, string name, OdsSheet after)
    {
        var copy = new XElement(source.Element);
        copy.SetAttributeValue(Table + "name", name);
        // Ids are collected from the whole content, not only the source sheet, so fresh ids never
        // clash with any other sheet.
        var used = new HashSet<string>(Content.Descendants().Attributes().Where(d => d.Name == Xml + "id" || d.Name == Form + "id").Select(d => d.Value), StringComparer.Ordinal);
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attr in copy.Descendants().Attributes().Where(d => d.Name == Xml + "id" || d.Name == Form + "id").ToList())
        {
            // An id met twice in the copy gets the same fresh value both times, so references
            // inside the copied sheet stay paired.
            if (!renamed.TryGetValue(attr.Value, out var fresh))
            {
                int n = 1;
                // Suffixes "-copy1", "-copy2", ... are tried until one is unused anywhere in the
                // document, so an id "ctl" becomes "ctl-copy1" unless that already exists.
                do { fresh = attr.Value + "-copy" + (n++); } while (used.Contains(fresh));
                used.Add(fresh);
                renamed[attr.Value] = fresh;
            }
            attr.Value = fresh;
        }
        foreach (var attr in copy.Descendants().Attributes().Where(d => d.Name == Draw + "control"))
        {
            // A draw:control link that points to one of the renamed form ids is redirected to
            // the fresh id; any other value is left as it is.
            if (renamed.TryGetValue(attr.Value, out var fresh)) attr.Value = fresh;
        }
        foreach (var attr in copy.Descendants().Attributes().Where(d => d.Name == Form + "cell-range-address" || d.Name == Form + "source-cell-range-address"))
        {
            // Only addresses prefixed with the source sheet name and a dot are rewritten; links to
            // other sheets and bare references keep pointing where they did.
            attr.Value = attr.Value.Replace(source.Name + ".", name + ".", StringComparison.Ordinal);
        }
        after.Element.AddAfterSelf(copy);
        var sheet = new OdsSheet(this, copy);
        // The sheet list is kept in step with the XML order by inserting right after the anchor
        // sheet.
        this.sheets.Insert(this.sheets.IndexOf(after) + 1, sheet);
        return sheet;
    }
    /// <summary>Removes the specified sheet.</summary>
    /// <param name="sheet">The sheet argument.</param>
    public void RemoveSheet(OdsSheet sheet)
    {
        sheet.Element.Remove();
        this.sheets.Remove(sheet);
    }
    /// <summary>Derives or reuses a cell style: the base style (or a new default table-cell style) is copied, renamed and
    /// changed by the action, and one name is cached per base, kind and value.</summary>
    /// <param name="baseName">The base name argument.</param>
    /// <param name="kind">The kind argument.</param>
    /// <param name="value">The value argument.</param>
    /// <param name="change">The change argument.</param>
    /// <returns>The name of the derived style.</returns>
    public string DeriveStyle(string? baseName, string kind, string value, Action<XElement> change)
    {
        // The cache key includes the base, so the same kind and value on different base styles
        // yields distinct derived styles.
        if (this.derivedStyles.TryGetValue((baseName, kind, value), out var hit)) return hit;
        var template = baseName == null ? null : this.StyleOf(baseName);
        var style = template == null
            ? new XElement(Style + "style",
                new XAttribute(Style + "family", "table-cell"),
                new XAttribute(Style + "parent-style-name", "Default"))
            : new XElement(template);
        // Names are checked only against automatic styles, trying grd1, grd2, ... until one is
        // free.
        var names = new HashSet<string>(this.AutomaticStyles.Elements(Style + "style").Select(e => (string?)e.Attribute(Style + "name") ?? string.Empty), StringComparer.Ordinal);
        string name;
        var n = 1;
        do { name = $"grd{n++}"; } while (names.Contains(name));
        style.SetAttributeValue(Style + "name", name);
        change(style);
        if (template != null)
        {
            // The copy is placed right after its template, so related styles stay together.
            template.AddAfterSelf(style);
        }
        else
        {
            this.AutomaticStyles.Add(style);
        }
        this.derivedStyles[(baseName, kind, value)] = name;
        return name;
    }
    private XElement AutomaticStyles
    {
        get
        {
            var root = this.Content.Root ?? throw new InvalidDataException("not an OpenDocument spreadsheet");
            var node = root.Element(Office + "automatic-styles");
            if (node == null)
            {
                node = new XElement(Office + "automatic-styles");
                // When automatic-styles is missing it is added before the body, matching the
                // element order OpenDocument expects in content.xml.
                root.Element(Office + "body")?.AddBeforeSelf(node);
            }
            return node;
        }
    }
    /// <summary>Finds the automatic table-cell style with the given name.</summary>
    /// <param name="name">The name argument.</param>
    /// <returns>The style element, or <c>null</c> if none matches.</returns>
    public XElement? StyleOf(string name)
    {
        // Only table-cell styles match, so a column or row style with the same name is never used
        // as a template.
        return AutomaticStyles.Elements(Style + "style").FirstOrDefault(d => (string?)d.Attribute(Style + "name") == name && (string?)d.Attribute(Style + "family") == "table-cell");
    }
}
