/*
 * Fills the official SIGEF ODS template with a workbook. Build loads the template bytes, finds the
 * description and perimeter sheets by their A1 text, writes the identification, and then adds a
 * copy of the perimeter sheet for each extra perimeter before filling every block. Rows are
 * located by marker text in the first column, so a template that lacks a marker or sheet throws
 * SigefModelException instead of writing to the wrong place. Write runs the license check and then
 * serializes what Build returns.
 */
using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// Grava a pasta de trabalho sobre o ODS oficial: o documento é carregado do
/// modelo e nele se preenchem as células, os controles e os estilos de entrada.
/// </summary>
public static class SigefOdsWriter
{
    private const string DocumentFieldName = "fieldCPF";
    private const string GrayColor = "#999999";
    /// <summary>
    /// Row limit passed to FindRow when RequireRow searches column 0 for a marker.
    /// </summary>
    private const int HeaderSearchRows = 100;
    /// <summary>
    /// Columns written and styled for each vertex row; each vertex's Cells must have at least this
    /// many entries, or indexing throws.
    /// </summary>
    private const int VertexColumns = 12;

    public static byte[] Write(SigefWorkbook workbook, SigefModel model, bool umbrellaColors = false)
    {
        // The seal check lives only here, so calling Build directly skips it.
        JalteTia.Geo.Licenca.GeoSeal.Require(StringTable.GetString713());
        return Build(workbook, model, umbrellaColors).Save();
    }

    /// <summary>O documento editado, antes de serializar.</summary>
    public static OdsDocument Build(SigefWorkbook workbook, SigefModel model, bool umbrellaColors = false)
    {
        var document = OdsDocument.Load(model.TemplateBytes);

        // Sheets are matched by the text in A1, not by sheet name, and the first match wins.
        var description = document.SheetsWithA1(StringTable.GetString670()).FirstOrDefault()
            ?? throw new SigefModelException(StringTable.GetString714());
        WriteIdentification(description, workbook.Identification);

        var perimeter = document.SheetsWithA1(StringTable.GetString672()).FirstOrDefault()
            ?? throw new SigefModelException(StringTable.GetString715());
        var names = SheetNames(workbook, perimeter.Name, document);
        var blocks = new List<OdsSheet> { perimeter };
        // Index 0 uses the template sheet itself. The clones are made here, before the filling
        // loop, so every copy starts from the still-blank template rather than from a filled
        // block. Each copy is anchored on the block created just before it.
        for (var i = 1; i < workbook.Perimeters.Count; i++)
        {
            blocks.Add(document.CloneSheet(perimeter, names[i], blocks[blocks.Count - 1]));
        }

        // With an empty Perimeters list, nothing is written and the template perimeter sheet stays
        // as loaded.
        for (var i = 0; i < workbook.Perimeters.Count; i++)
        {
            WritePerimeter(blocks[i], workbook.Perimeters[i]);
        }

        // Só troca de cor no documento carregado: o modelo fica intacto.
        if (umbrellaColors)
        {
            SigefModelColors.ApplyUmbrella(document);
        }

        return document;
    }

    /// <summary>
    /// O nome de cada bloco: a planilha modelo fica com o primeiro, e os demais vêm
    /// do perímetro. Nomes vazios, já usados ou com caracteres proibidos caem num
    /// nome de reserva numerado.
    /// </summary>
    private static List<string> SheetNames(SigefWorkbook workbook, string firstName, OdsDocument document)
    {
        // The set is seeded with every existing sheet name and compares without case, so a name
        // that differs from a template sheet only in case is rejected.
        var used = new HashSet<string>(document.Sheets.Select(sheet => sheet.Name), StringComparer.OrdinalIgnoreCase);
        var names = new List<string> { firstName };
        for (var index = 1; index < workbook.Perimeters.Count; index++)
        {
            var name = workbook.Perimeters[index].SheetName;
            if (string.IsNullOrWhiteSpace(name) || used.Contains(name) || name.IndexOfAny(['.', ':', '\'', '[', ']', '*', '?', '/', '\\']) >= 0)
            {
                // Fallback numbering starts at the block's 1-based position. For example, a bad
                // name at index 2 tries the reserve prefix plus 3, then 4, and so on until a free
                // name is found.
                var number = index + 1;
                do
                {
                    name = $"{StringTable.GetString716()}{number++}";
                }
                while (used.Contains(name));
            }

            // Accepted and fallback names both join the set, so later perimeters cannot reuse
            // them.
            used.Add(name);
            names.Add(name);
        }

        return names;
    }

    private static void WriteIdentification(OdsSheet sheet, SigefIdentification identification)
    {
        var personRow = RequireRow(sheet, StringTable.GetString717());
        var registryRow = RequireRow(sheet, StringTable.GetString718());

        // Each value goes into column 1, beside its marker row.
        sheet.SetText(RequireRow(sheet, StringTable.GetString719()), 1, identification.NaturezaServico);
        sheet.SetText(personRow, 1, identification.TipoPessoa);
        sheet.SetText(RequireRow(sheet, StringTable.GetString720()), 1, identification.Denominacao);
        sheet.SetText(RequireRow(sheet, StringTable.GetString721()), 1, identification.Situacao);
        sheet.SetText(RequireRow(sheet, StringTable.GetString722()), 1, identification.Natureza);
        sheet.SetText(RequireRow(sheet, StringTable.GetString723()), 1, identification.Sncr);
        sheet.SetText(registryRow, 1, identification.Cns);

        // Only for this person type are the column-0 labels of the name and document rows (one and
        // two below the marker) rewritten; otherwise the template labels stay.
        if (identification.TipoPessoa == StringTable.GetString724())
        {
            sheet.SetText(personRow + 1, 0, StringTable.GetString725());
            sheet.SetText(personRow + 2, 0, StringTable.GetString726());
        }

        sheet.SetText(personRow + 1, 1, identification.Nome);
        sheet.SetText(personRow + 2, 1, identification.CpfCnpj);

        // An empty registry type keeps the template's label.
        if (identification.TipoRegistro.Length > 0)
        {
            sheet.SetText(registryRow + 1, 0, identification.TipoRegistro);
        }

        sheet.SetText(registryRow + 1, 1, identification.Matricula);
        // The municipalities sit three rows below the registry marker.
        sheet.SetText(registryRow + 3, 1, identification.Municipios);

        if (identification.TipoPessoa == StringTable.GetString724())
        {
            sheet.SetControlProperty(StringTable.GetString727(), StringTable.GetString728(), StringTable.GetString729());
            sheet.SetControlProperty(StringTable.GetString727(), StringTable.GetString730(), StringTable.GetString731());
            sheet.SetControlProperty(StringTable.GetString727(), StringTable.GetString732(), StringTable.GetString733());
        }

        // The form control receives the document only when it is non-empty, so an empty value
        // leaves the template control as it is.
        if (identification.CpfCnpj.Length > 0)
        {
            sheet.SetControlValue(StringTable.GetString727(), identification.CpfCnpj);
        }
    }

    private static void WritePerimeter(OdsSheet sheet, SigefPerimeter perimeter)
    {
        var coordinateRow = RequireRow(sheet, StringTable.GetString734());
        sheet.SetText(RequireRow(sheet, StringTable.GetString720()), 1, perimeter.Denominacao);
        sheet.SetText(RequireRow(sheet, StringTable.GetString735()), 1, perimeter.Parcela);
        sheet.SetText(RequireRow(sheet, StringTable.GetString736()), 1, perimeter.Lado);
        sheet.SetText(coordinateRow, 1, perimeter.TipoCoordenada);
        sheet.SetText(coordinateRow, 3, perimeter.Meridiano);
        sheet.SetText(coordinateRow, 5, perimeter.Hemisferio);

        WriteControls(sheet, perimeter, coordinateRow);

        // O estilo da primeira linha de vértice, de célula em célula: as linhas
        // preenchidas herdam o estilo da linha modelo.
        var headerRow = RequireRow(sheet, StringTable.GetString737());
        // The styles are read before any vertex is written, from the row just below the header; a
        // null style leaves that column's styling as it is.
        var styles = Enumerable.Range(0, VertexColumns).Select(column => sheet.StyleName(headerRow + 1, column)).ToArray();

        for (var index = 0; index < perimeter.Vertices.Count; index++)
        {
            var cells = perimeter.Vertices[index].Cells;
            var row = headerRow + 1 + index;
            for (var column = 0; column < VertexColumns; column++)
            {
                // A cell is written only if the new value is non-empty or the cell already holds
                // data. An empty value therefore clears stale text, but no empty cell is created
                // where none existed.
                if (cells[column].Length > 0 || sheet.Cell(row, column).Data.Length > 0)
                {
                    sheet.SetText(row, column, cells[column]);
                }

                var style = styles[column];
                if (style != null && sheet.StyleName(row, column) != style)
                {
                    sheet.SetStyle(row, column, style);
                }
            }
        }
    }

    private static void WriteControls(OdsSheet sheet, SigefPerimeter perimeter, int coordinateRow)
    {
        sheet.SelectOption(StringTable.GetString688(), perimeter.Lado);
        if (perimeter.Parcela.Length > 0)
        {
            sheet.SetControlValue(StringTable.GetString738(), perimeter.Parcela);
        }

        // Without a coordinate type, the type, meridian and hemisphere controls and the label
        // colors are left as in the template.
        if (perimeter.TipoCoordenada.Length == 0)
        {
            return;
        }

        var utm = perimeter.IsUtm;

        sheet.SelectOption(StringTable.GetString689(), perimeter.TipoCoordenada);
        sheet.SelectOption(StringTable.GetString690(), perimeter.Meridiano, utm);
        sheet.SelectOption(StringTable.GetString691(), perimeter.Hemisferio, utm);

        // Meridiano e hemisfério só valem em UTM: fora dela as células ficam
        // esmaecidas; em UTM seguem a cor da primeira célula da linha.
        var color = utm ? sheet.TextColor(coordinateRow, 0) ?? StringTable.GetString740() : StringTable.GetString739();
        sheet.SetTextColor(coordinateRow, 2, color);
        sheet.SetTextColor(coordinateRow, 4, color);
    }

    /// <summary>A linha da planilha que traz a referência de <paramref name="marker"/>.</summary>
    private static int RequireRow(OdsSheet sheet, string marker)
    {
        // A negative result means the marker was not found within HeaderSearchRows; the error
        // names both the marker and the sheet.
        var row = sheet.FindRow(0, marker, HeaderSearchRows);
        if (row < 0)
        {
            throw new SigefModelException(
                $"{StringTable.GetString741()}{marker}{StringTable.GetString742()}{sheet.Name}{StringTable.GetString703()}");
        }

        return row;
    }
}
