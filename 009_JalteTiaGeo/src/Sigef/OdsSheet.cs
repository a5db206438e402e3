/*
 * Reads and edits one worksheet of an ODS spreadsheet held as LINQ to XML elements: form controls,
 * cell values, cell text and cell styles. Reads go through a lazily built dictionary that maps a
 * packed row and column key to the cell element covering that position. Edits go through CellSlot,
 * which splits repeated rows and cells so the target becomes its own element, and then drop that
 * dictionary so the next Cell call rebuilds it. Control edits find the element by form:name and
 * change its form attributes in place. Text colour changes ask the owning document for a derived
 * style and assign it through SetStyle.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// Worksheet of an <see cref="OdsDocument"/>: control listing, control mutation and cell
/// addressing. Holds live element references of the document.
/// </summary>
public sealed class OdsSheet
{
    private readonly OdsDocument document;
    /// <summary>
    /// Cache from Key(row, col) to the filled cell element covering that position; null means
    /// stale. Cell builds it on demand, and SetStyle and SetText reset it after they change the
    /// layout.
    /// </summary>
    private Dictionary<long, XElement>? cellIndex;
    private readonly XElement element;

    internal OdsSheet(OdsDocument doc, XElement element)
    {
        document = doc;
        this.element = element;
    }

    /// <summary>The underlying table:table element.</summary>
    public XElement Element => element;

    /// <summary>Sheet name (table:name).</summary>
    public string Name => (string)Element.Attribute(OdsDocument.Table + "name") ?? string.Empty;

    /// <summary>All form controls on this sheet in document order.</summary>
    public IReadOnlyList<OdsControl> Controls
    {
        get
        {
            // The list is rebuilt from the XML on every access, so it reflects edits made through
            // SelectOption and the other setters.
            List<OdsControl> res = new();
            // Only elements in the form namespace that carry a form:name count as controls;
            // form:form and form:properties containers are skipped.
            res.AddRange(Element.Elements(OdsDocument.Office + "forms").Descendants()
                .Where(f => f.Name.Namespace == OdsDocument.Form &&
                    f.Attribute(OdsDocument.Form + "name") != null && f.Name.LocalName != "properties" &&
                    f.Name.LocalName != "form")
                .Select(ParseControl));
            return [.. res];
        }
    }

    /// <summary>Control by name or null when missing.</summary>
    public OdsControl? Control(string name)
    {
        // Parses every control, then picks the first whose name matches exactly by ordinal
        // comparison; with duplicate names the earliest in document order wins.
        return Controls.FirstOrDefault(c => c.Name == name);
    }

    /// <summary>Resolve a control element by it's name, searching all forms.</summary>
    private XElement? Find(string name)
    {
        // Unlike Controls, only form:properties is excluded here, so the first form-namespace
        // element anywhere under office:forms with a matching form:name is returned.
        return Element.Elements(OdsDocument.Office + "forms").Descendants()
            .FirstOrDefault(f => f.Name.Namespace == OdsDocument.Form && f.Name.LocalName != "properties" &&
                (string)f.Attribute(OdsDocument.Form + "name") == name);
    }

    /// <summary>
    /// Selects an option of a list box / combo box (and optionally enables/disables
    /// the control).
    /// </summary>
    public void SelectOption(string control, string label, bool? enabled = default)
    {
        XElement? eleCtrl = Find(control);
        if (eleCtrl == null)
        {
            // An unknown control name is a silent no-op.
            return;
        }
        // Taken once so the reset loop and the label lookup work on the same set of options.
        List<XElement> items = eleCtrl.Elements(OdsDocument.Form + "option").ToList();
        XElement? eleItem = items.FirstOrDefault(o => (string)o.Attribute(OdsDocument.Form + "label") == label);
        // When no option has that label, the selection stays unchanged but the enabled flag below
        // is still applied.
        if (eleItem != null)
        {
            // reset all selected flags, then set
            foreach (XElement o in items)
            {
                // Clearing every flag first leaves at most one option selected; ParseControl
                // reports the first option marked "true".
                o.Attribute(OdsDocument.Form + "current-selected")?.Remove();
            }
            eleItem.SetAttributeValue(OdsDocument.Form + "current-selected", "true");
        }
        if (enabled.HasValue)
        {
            // Passing null to SetAttributeValue removes form:disabled, so enabled true deletes the
            // attribute and false writes "true"; a null argument leaves the control untouched.
            eleCtrl.SetAttributeValue(OdsDocument.Form + "disabled", enabled.Value ? null : "true");
        }
    }

    /// <summary>Set the data value of a check box / text box control.</summary>
    public void SetControlValue(string control, string value)
    {
        XElement? eleCtrl = Find(control);
        // Does nothing when the control is missing.
        eleCtrl?.SetAttributeValue(OdsDocument.Form + "current-value", value);
    }

    /// <summary>
    /// Sets a form property (time format, number format, ...) of the control.
    /// </summary>
    public void SetControlProperty(string control, string property, string value)
    {
        // Each step is null-conditional, so a missing control, connection-resource or named
        // property makes the call a no-op; a property that does not exist yet is never created.
        XElement? eleCtrl = Find(control);
        XElement? eleConn = eleCtrl?.Element(OdsDocument.Form + "connection-resource");
        XElement? eleProp = eleConn?.Elements(OdsDocument.Form + "property")
            .FirstOrDefault(p => (string)p.Attribute(OdsDocument.Form + "property-name") == property);
        eleProp?.SetAttributeValue(OdsDocument.Office + "string-value", value);
    }

    /// <summary>Style name of a cell (null when default).</summary>
    public string? StyleName(int row, int col)
    {
        // Walks the rows itself instead of using cellIndex, because the index only holds filled
        // cells while empty cells can still carry a style. Example: a first row with
        // number-rows-repeated="3" covers rows 0 to 2, so row 4 starts looking in the second row
        // element with currentRow 3.
        int currentRow = 0;
        foreach (XElement ele in Rows(Element))
        {
            int nRepRow = RepeatCount(ele, "number-rows-repeated");
            if (row < currentRow + nRepRow)
            {
                int curCol = 0;
                foreach (XElement cell in Cells(ele))
                {
                    int nCol = RepeatCount(cell, "number-columns-repeated");
                    if (col < curCol + nCol)
                    {
                        return (string?)cell.Attribute(OdsDocument.Table + "style-name");
                    }
                    curCol += nCol;
                }
                // The row exists but the column lies past its last cell.
                return null;
            }
            currentRow += nRepRow;
        }
        return null;
    }

    /// <summary>Replaces the style of a cell.</summary>
    public void SetStyle(int row, int col, string style)
    {
        // CellSlot splits repeated rows and cells first, so only this one position gets the new
        // style.
        XElement cell = CellSlot(row, col);
        cell.SetAttributeValue(OdsDocument.Table + "style-name", style);
        cellIndex = null; // column layout may have been split
    }

    /// <summary>Text color attribute of a cell's style (fo:color) or null.</summary>
    public string? TextColor(int row, int col)
    {
        // Null when the cell has no style name, the document has no such style, or the style has
        // no fo:color in its text-properties.
        string? style = StyleName(row, col);
        if (style == null)
        {
            return null;
        }
        XElement? styleEle = document.StyleOf(style);
        return styleEle?.Element(OdsDocument.Style + "text-properties")
            ?.Attribute(OdsDocument.Fo + "color")?.Value;
    }

    /// <summary>Cloned cell style with a new text color.</summary>
    public void SetTextColor(int row, int col, string color)
    {
        string? baseStyle = StyleName(row, col);
        // Skipping an unchanged colour avoids creating another derived style.
        if (TextColor(row, col) == color)
        {
            return;
        }
        // The callback edits the style element it receives: it makes sure text-properties exists,
        // sets fo:color and drops style:use-window-font-color so that setting does not override
        // the explicit colour.
        SetStyle(row, col, document.DeriveStyle(baseStyle, "color", color,
            styleEle =>
            {
                XElement tp = styleEle.Element(OdsDocument.Style + "text-properties")
                    ?? new XElement(OdsDocument.Style + "text-properties");
                // A null parent means the text-properties element was just created above and still
                // has to be attached.
                if (tp.Parent == null)
                {
                    styleEle.Add(tp);
                }
                tp.SetAttributeValue(OdsDocument.Fo + "color", color);
                tp.Attribute(OdsDocument.Style + "use-window-font-color")?.Remove();
            }));
    }

    /// <summary>Value and type of the cell addressed by row and column index.</summary>
    public OdsCell Cell(int row, int col)
    {
        // Built on first use; every position a repeated filled cell covers maps to the same
        // element, so all copies read the same value.
        cellIndex ??= BuildIndex();
        // Positions with no filled cell, including those beyond the table, yield OdsCell.Empty.
        return cellIndex.TryGetValue(Key(row, col), out XElement? ele) ? Parse(ele) : OdsCell.Empty;
    }

    /// <summary>
    /// Row of the first cell holding a string <paramref name="value"/> in the column,
    /// searching from row 0 on; -1 when not found.
    /// </summary>
    public int FindRow(int col, string value, int maxRow = 100)
    {
        // maxRow is inclusive, so the default scans rows 0 to 100. It compares OdsCell.Data, so
        // numeric cells are matched against their SigefBasic.CStr text.
        for (int row = 0; row <= maxRow; row++)
        {
            if (Cell(row, col).Data == value)
            {
                return row;
            }
        }
        return -1;
    }

    /// <summary>
    /// Write a text value into a (possibly repeated) cell, resetting previous content.
    /// Every line of text is turned into a text:p, line breaks (\n) renew the paragraph,
    /// tabs and blanks become text:tab / text:s elements.
    /// </summary>
    public void SetText(int row, int col, string value)
    {
        // Isolates the target position from any repeated row or cell range, appending rows and
        // cells when needed.
        XElement cell = CellSlot(row, col);
        // Every typed value attribute is removed so an old number, date or formula cannot outlive
        // the new text.
        foreach (string attr in new[] { "value", "boolean-value", "date-value",
                                        "time-value", "string-value", "currency", "value-type" })
        {
            cell.Attribute(OdsDocument.Office + attr)?.Remove();
        }
        cell.Attribute(OdsDocument.Calcext + "value-type")?.Remove();
        cell.Attribute(OdsDocument.Table + "formula")?.Remove();
        // Only paragraphs and headings are removed; other child elements of the cell stay.
        cell.Elements(OdsDocument.TextNs + "p").Remove();
        cell.Elements(OdsDocument.TextNs + "h").Remove();
        // An empty string leaves the cell with no value-type and no paragraph, so IsFilled is
        // false and Cell returns OdsCell.Empty for it.
        if (value.Length > 0)
        {
            cell.SetAttributeValue(OdsDocument.Office + "value-type", "string");
            // The calcext copy of the type is written only when the root already declares the
            // calcext prefix, so other documents get no calcext attribute.
            if (cell.Document?.Root?.GetNamespaceOfPrefix("calcext") != null)
            {
                cell.SetAttributeValue(OdsDocument.Calcext + "value-type", "string");
            }
            // CRLF is normalised first so no carriage return is left in the text; "a\r\nb" gives
            // two text:p elements, "a" and "b".
            foreach (string line in value.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n'))
            {
                cell.Add(ParagraphElement(line));
            }
        }
        // The layout may have changed, so the cached index is dropped.
        cellIndex = null;
    }

    /// <summary>
    /// Builds one text:p for a line. Text accumulates in the builder and Flush turns it into an
    /// XText node right before a tab or space element is added, which keeps the text and elements
    /// in order.
    /// </summary>
    private static XElement ParagraphElement(string line)
    {
        XElement p = new(OdsDocument.TextNs + "p");
        StringBuilder text = new();

        void Flush()
        {
            if (text.Length > 0)
            {
                p.Add(new XText(text.ToString()));
                text.Clear();
            }
        }

        int i = 0;
        while (i < line.Length)
        {
            char ch = line[i];
            if (ch == '\t')
            {
                Flush();
                p.Add(new XElement(OdsDocument.TextNs + "tab"));
                i++;
            }
            else if (ch == ' ')
            {
                int start = i;
                int n = 0;
                while (i < line.Length && line[i] == ' ')
                {
                    n++;
                    i++;
                }
                // A run of spaces between other characters keeps one literal blank and encodes the
                // rest as text:s; runs at the start or end of the line are encoded entirely.
                // Example: "a   b" gives "a ", text:s with c="2", then "b"; "a b" adds no element
                // because n drops to 0.
                if (start > 0 && i < line.Length)
                {
                    text.Append(' ');
                    n--;
                }
                if (n > 0)
                {
                    Flush();
                    XElement s = new(OdsDocument.TextNs + "s");
                    // The count attribute is left off for a single space, which PlainText reads
                    // back as one blank.
                    if (n > 1)
                    {
                        s.SetAttributeValue(OdsDocument.TextNs + "c", n);
                    }
                    p.Add(s);
                }
            }
            else
            {
                text.Append(ch);
                i++;
            }
        }
        Flush();
        return p;
    }

    /// <summary>
    /// Packs the row above bit 20 and the column in the low 20 bits. Example: row 2, column 5 gives
    /// 2 * 1048576 + 5 = 2097157.
    /// </summary>
    private static long Key(int row, int col)
    {
        return ((long)row << 20) | (uint)col;
    }

    /// <summary>Table rows, including those nested in header rows, row sets and row groups.</summary>
    private static IEnumerable<XElement> Rows(XElement table)
    {
        // Recurses into header rows, row sets and row groups so nested rows are yielded in
        // document order; any other child of the table is skipped.
        foreach (XElement ele in table.Elements())
        {
            if (ele.Name == OdsDocument.Table + "table-row")
            {
                yield return ele;
            }
            else if (ele.Name == OdsDocument.Table + "table-header-rows" ||
                     ele.Name == OdsDocument.Table + "table-rows" ||
                     ele.Name == OdsDocument.Table + "table-row-group")
            {
                foreach (XElement row in Rows(ele))
                {
                    yield return row;
                }
            }
        }
    }

    /// <summary>Table cells of a row: table:table-cell and table:covered-table-cell.</summary>
    private static IEnumerable<XElement> Cells(XElement row)
    {
        // Covered cells of merged areas are counted so column positions stay aligned with the
        // visible grid.
        return row.Elements().Where(e => e.Name == OdsDocument.Table + "table-cell" ||
                                         e.Name == OdsDocument.Table + "covered-table-cell");
    }

    /// <summary>
    /// A missing, unparsable or non-positive count, as well as 1, gives 1. Example: "3" gives 3.
    /// </summary>
    private static int RepeatCount(XElement ele, string attribute)
    {
        return int.TryParse((string?)ele.Attribute(OdsDocument.Table + attribute),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
               && n > 1
            ? n : 1;
    }

    /// <summary>
    /// Only filled cells are entered. Repeats are expanded into separate keys, capped at 10000 rows
    /// and 1024 columns per element, while the counters still advance by the full count so later
    /// positions stay correct. Example: a filled cell repeated 3 times in a row repeated 2 times
    /// yields 6 keys.
    /// </summary>
    private Dictionary<long, XElement> BuildIndex()
    {
        Dictionary<long, XElement> res = new();
        int currentRow = 0;
        foreach (XElement ele in Rows(Element))
        {
            int nRepRow = RepeatCount(ele, "number-rows-repeated");
            int curCol = 0;
            foreach (XElement cell in Cells(ele))
            {
                int nCol = RepeatCount(cell, "number-columns-repeated");
                if (IsFilled(cell))
                {
                    for (int r = 0; r < Math.Min(nRepRow, 10000); r++)
                    {
                        for (int c = 0; c < Math.Min(nCol, 1024); c++)
                        {
                            res[Key(currentRow + r, curCol + c)] = cell;
                        }
                    }
                }
                curCol += nCol;
            }
            currentRow += nRepRow;
        }
        return res;
    }

    /// <summary>
    /// A cell counts as filled when it has a value type or at least one text:p paragraph.
    /// </summary>
    private static bool IsFilled(XElement cell)
    {
        return cell.Attribute(OdsDocument.Office + "value-type") != null ||
               cell.Elements(OdsDocument.TextNs + "p").Any();
    }

    /// <summary>
    /// The text joins the plain text of all paragraphs and headings with "\n". Numeric types parse
    /// office:value with the invariant culture and fall back to 0; a boolean is 1 for "true" in any
    /// case, otherwise its numeric parse or 0; every other type has no value.
    /// </summary>
    private static OdsCell Parse(XElement eleCell)
    {
        string text = string.Join("\n", eleCell.Elements()
            .Where(e => e.Name == OdsDocument.TextNs + "p" || e.Name == OdsDocument.TextNs + "h")
            .Select(PlainText));
        string type = (string?)eleCell.Attribute(OdsDocument.Office + "value-type") ?? string.Empty;
        double? value = type switch
        {
            "float" or "percentage" or "currency" => double.TryParse(
                (string?)eleCell.Attribute(OdsDocument.Office + "value"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0,
            "boolean" => string.Equals((string?)eleCell.Attribute(OdsDocument.Office + "boolean-value"), "true", StringComparison.OrdinalIgnoreCase)
                ? 1 : double.TryParse((string?)eleCell.Attribute(OdsDocument.Office + "boolean-value"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double b) ? b : 0,
            _ => (double?)null,
        };
        // A cell without a value type yields empty data even if it holds text. The numeric and
        // boolean branches always set value above, so value!.Value holds. Strings prefer
        // office:string-value over the paragraph text, and all other types, such as dates, fall
        // back to that text.
        string data = type switch
        {
            "" => string.Empty,
            "float" or "percentage" or "currency"
                or "boolean" => SigefBasic.CStr(value!.Value),
            "string" => (string?)eleCell.Attribute(OdsDocument.Office + "string-value") ?? text,
            _ => text,
        };
        return new OdsCell(text, data, type, value);
    }

    /// <summary>
    /// The reverse of ParagraphElement: text:s expands to c blanks (default 1), text:tab to a tab
    /// and text:line-break to "\n". Office annotations are skipped, and any other element, such as
    /// a span, contributes its own text recursively.
    /// </summary>
    private static string PlainText(XElement ele)
    {
        StringBuilder sb = new();
        foreach (XNode node in ele.Nodes())
        {
            if (node is XText t)
            {
                sb.Append(t.Value);
            }
            else if (node is XElement child)
            {
                if (child.Name == OdsDocument.TextNs + "s")
                {
                    sb.Append(' ', int.TryParse((string?)child.Attribute(OdsDocument.TextNs + "c"),
                                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
                        ? n : 1);
                }
                else if (child.Name == OdsDocument.TextNs + "tab")
                {
                    sb.Append('\t');
                }
                else if (child.Name == OdsDocument.TextNs + "line-break")
                {
                    sb.Append('\n');
                }
                else if (child.Name.Namespace != OdsDocument.Office || child.Name.LocalName != "annotation")
                {
                    sb.Append(PlainText(child));
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cell element addressed by row and column index. Row repetitions and covered cells of
    /// merges are resolved, the target cell is split out of repeated ranges on demand.
    /// Missing rows and cells are appended.
    /// </summary>
    private XElement CellSlot(int row, int col)
    {
        // Finds or creates the row. Past the last row, a new row with one empty cell is added
        // after the last existing row, preceded by a gap row repeated for the skipped rows.
        // Example: with rows 0 to 4, row 7 gives missing = 2, so the gap covers rows 5 and 6. A
        // table without rows throws InvalidOperationException.
        XElement table = FindChild(Rows(Element), row, "number-rows-repeated",
            missing =>
            {
                XElement last = Rows(Element).LastOrDefault()
                    ?? throw new InvalidOperationException("no table row");
                XElement added = new(OdsDocument.Table + "table-row",
                    new XElement(OdsDocument.Table + "table-cell"));
                last.AddAfterSelf(added);
                if (missing > 0)
                {
                    XElement gap = new(OdsDocument.Table + "table-row",
                        new XElement(OdsDocument.Table + "table-cell"));
                    SetRepeat(gap, "number-rows-repeated", missing);
                    added.AddBeforeSelf(gap);
                }
                return added;
            });
        // Columns work the same way inside the row. Example: with three cells, column 5 appends a
        // gap cell repeated twice for columns 3 and 4, then the new cell.
        return FindChild(Cells(table), col, "number-columns-repeated",
            missing =>
            {
                if (missing > 0)
                {
                    XElement gap = new(OdsDocument.Table + "table-cell");
                    SetRepeat(gap, "number-columns-repeated", missing);
                    table.Add(gap);
                }
                XElement cell = new(OdsDocument.Table + "table-cell");
                table.Add(cell);
                return cell;
            });
    }

    /// <summary>
    /// Returns the element at a logical index and splits repeated ranges around it. Example: an
    /// element starting at current = 10 with repeat 5, asked for index 12, gets a copy repeated 2
    /// before it, a copy repeated 2 after it, and keeps repeat 1 itself. The copies are deep, so a
    /// split row carries copies of its cells.
    /// </summary>
    private static XElement FindChild(IEnumerable<XElement> items, int index, string repeatAttr,
        Func<int, XElement> add)
    {
        int current = 0;
        // A snapshot is iterated because the splits insert siblings during the loop.
        foreach (XElement ele in items.ToList())
        {
            int current_ = RepeatCount(ele, repeatAttr);
            if (index < current + current_)
            {
                int before = index - current;
                int after = current_ - before - 1;
                if (before > 0)
                {
                    XElement clone = new(ele);
                    SetRepeat(clone, repeatAttr, before);
                    ele.AddBeforeSelf(clone);
                }
                if (after > 0)
                {
                    XElement clone = new(ele);
                    SetRepeat(clone, repeatAttr, after);
                    ele.AddAfterSelf(clone);
                }
                SetRepeat(ele, repeatAttr, 1);
                return ele;
            }
            current += current_;
        }
        // Past the end, add receives the number of positions between the last covered index and
        // the requested one.
        return add(index - current);
    }

    /// <summary>
    /// A count of 1 or less removes the attribute, matching RepeatCount's default of 1.
    /// </summary>
    private static void SetRepeat(XElement ele, string attribute, int count)
    {
        ele.SetAttributeValue(OdsDocument.Table + attribute,
            count > 1 ? count.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// The options list takes labels from both form:option and form:item children. The value is the
    /// label of the first option marked current-selected="true", otherwise form:current-value,
    /// otherwise empty. A control counts as enabled unless form:disabled is exactly "true", the
    /// same attributes SelectOption and SetControlValue write.
    /// </summary>
    private OdsControl ParseControl(XElement ele)
    {
        string sheet = Name;
        string name = (string?)ele.Attribute(OdsDocument.Form + "name") ?? string.Empty;
        string kind = ele.Name.LocalName;
        string index = (string?)ele.Attribute(OdsDocument.Form + "tab-index") ?? string.Empty;
        string source = (string?)ele.Attribute(OdsDocument.Form + "value-source") ?? string.Empty;
        var options = new List<string>(ele.Elements()
            .Where(e => e.Name == OdsDocument.Form + "option" || e.Name == OdsDocument.Form + "item")
        .Select(o => (string?)o.Attribute(OdsDocument.Form + "label") ?? string.Empty));
        string value = (string?)ele.Elements(OdsDocument.Form + "option")
                .FirstOrDefault(o => (string?)o.Attribute(OdsDocument.Form + "current-selected") == "true")
                ?.Attribute(OdsDocument.Form + "label")
            ?? (string?)ele.Attribute(OdsDocument.Form + "current-value") ?? string.Empty;
        bool enabled = (string?)ele.Attribute(OdsDocument.Form + "disabled") != "true";
        return new OdsControl(sheet, name, kind, index, source, [.. options],
            value, enabled);
    }
}
