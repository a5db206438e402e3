using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The REURB spreadsheets (.xlsx): one header row with the <see cref="ReurbColumn"/> titles, then one
/// row per record, every cell as text. A column with a <see cref="ReurbColumn.List"/> gets a dropdown
/// of its values. Reading gives back the header and the rows as a <see cref="ReurbTable"/>.
/// </summary>
public static class ReurbSheets
{
    /// <summary>Writes one sheet named <paramref name="sheet"/>.</summary>
    public static void Write(string path, string sheet, IReadOnlyList<ReurbColumn> columns, IReadOnlyList<IReadOnlyList<string>> rows)
        => Write(path, [(sheet, columns, rows)]);

    /// <summary>Writes every sheet, in order, into one workbook (replacing the file).</summary>
    public static void Write(string path, IEnumerable<(string, IReadOnlyList<ReurbColumn>, IReadOnlyList<IReadOnlyList<string>>)> sheets)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook();
        var list = wb.Workbook.AppendChild(new Sheets());
        uint id = 1;
        foreach (var (name, columns, rows) in sheets)
        {
            var part = wb.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            data.Append(Row(1, columns.Select(c => c.Title).ToList()));
            uint r = 2;
            foreach (var row in rows) data.Append(Row(r++, row));

            var ws = new Worksheet();
            if (columns.Count > 0)
                ws.Append(new Columns(columns.Select((c, i) => new Column
                {
                    Min = (uint)i + 1, Max = (uint)i + 1, Width = c.Width > 0 ? c.Width : 10, CustomWidth = true,
                })));
            ws.Append(data);
            var lists = columns.Select((c, i) => (c, i)).Where(x => x.c.List is { Count: > 0 } l && string.Join(",", l).Length < 255).ToList();
            if (lists.Count > 0)
            {
                var dv = new DataValidations { Count = (uint)lists.Count };
                foreach (var (c, i) in lists)
                {
                    dv.Append(new DataValidation
                    {
                        Type = DataValidationValues.List, AllowBlank = !c.Required, ShowErrorMessage = false,
                        SequenceOfReferences = new ListValue<StringValue> { InnerText = $"{ColumnName(i)}2:{ColumnName(i)}1048576" },
                        Formula1 = new Formula1("\"" + string.Join(",", c.List!).Replace("\"", "\"\"") + "\""),
                    });
                }
                ws.Append(dv);
            }
            part.Worksheet = ws;
            list.Append(new Sheet { Id = wb.GetIdOfPart(part), SheetId = id++, Name = SheetName(name) });
        }
        wb.Workbook.Save();
    }

    /// <summary>
    /// Reads the sheet named <paramref name="sheet"/> (the first one when null): its first row is the
    /// header, the rest the rows. A named sheet the workbook lacks reads as an empty table.
    /// </summary>
    public static ReurbTable Read(string path, string? sheet = null)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var doc = SpreadsheetDocument.Open(stream, false);
        var wb = doc.WorkbookPart ?? throw new InvalidDataException(path);
        var sheets = wb.Workbook.Sheets?.Elements<Sheet>().ToList() ?? [];
        var found = sheet is null ? sheets.FirstOrDefault()
            : sheets.FirstOrDefault(s => string.Equals(s.Name?.Value, SheetName(sheet), StringComparison.OrdinalIgnoreCase));
        if (found?.Id?.Value is not { } rid) return new ReurbTable([], []);
        var ws = ((WorksheetPart)wb.GetPartById(rid)).Worksheet;
        var shared = wb.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(i => i.InnerText).ToList() ?? [];

        var lines = new List<IReadOnlyList<string>>();
        foreach (var row in ws.Descendants<Row>())
        {
            var cells = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                // Empty cells may be left out of the file, so the reference places each value.
                var col = cell.CellReference?.Value is { } rf ? ColumnIndex(rf) : cells.Count;
                while (cells.Count < col) cells.Add(string.Empty);
                cells.Add(Text(cell, shared));
            }
            while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
            lines.Add(cells);
        }
        while (lines.Count > 0 && lines[^1].Count == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0) return new ReurbTable([], []);
        return new ReurbTable(lines[0], lines.Skip(1).ToList());
    }

    /// <summary>The spreadsheet letter of a zero-based column: 0 is A, 25 is Z, 26 is AA.</summary>
    public static string ColumnName(int index)
    {
        var name = string.Empty;
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    private static int ColumnIndex(string reference)
    {
        var n = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter))
            n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return n - 1;
    }

    private static string Text(Cell cell, IReadOnlyList<string> shared)
    {
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.InnerText ?? string.Empty;
        var raw = cell.CellValue?.Text ?? string.Empty;
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(raw, out var i) && i >= 0 && i < shared.Count)
            return shared[i];
        return raw;
    }

    private static Row Row(uint index, IReadOnlyList<string> values)
    {
        var row = new Row { RowIndex = index };
        for (var i = 0; i < values.Count; i++)
        {
            row.Append(new Cell
            {
                CellReference = ColumnName(i) + index, DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(values[i] ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }),
            });
        }
        return row;
    }

    /// <summary>Sheet names hold at most 31 characters and none of : \ / ? * [ ].</summary>
    private static string SheetName(string name)
    {
        var clean = new string(name.Select(c => ":\\/?*[]".Contains(c) ? ' ' : c).ToArray()).Trim();
        if (clean.Length == 0) clean = "Planilha";
        return clean.Length > 31 ? clean[..31] : clean;
    }
}
