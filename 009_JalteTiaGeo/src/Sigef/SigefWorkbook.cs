/*
 * Reads a SIGEF workbook back from an ODS document. The identification sheet and the perimeter
 * sheets are found by the text in their A1 cell. Within a sheet, each value is found by a marker
 * text in column 0 within the first rows: it sits in column 1 of the marker's row, or a fixed
 * number of rows below. A missing marker gives blank fields rather than an error. MissingSheet is
 * set when the identification sheet is absent, which stops the read, or when no perimeter sheet is
 * found.
 */
using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// The content of a SIGEF workbook (the official ODS): the identification sheet and one or more
/// perimeter sheets. <see cref="SigefOdsWriter"/> writes it into the template; <see cref="Read"/>
/// reads it back by the same sheet and row markers.
/// </summary>
public sealed record SigefWorkbook
{
    /// <summary>
    /// Markers are looked for only in this many leading rows; a marker further down counts as
    /// absent, and the code treats a negative row as not found.
    /// </summary>
    private const int HeaderSearchRows = 100;
    private const int VertexColumns = 12;

    public SigefIdentification Identification { get; init; } = new();
    public List<SigefPerimeter> Perimeters { get; init; } = [];
    /// <summary>The sheet the document lacks, or null when it has all.</summary>
    public string? MissingSheet { get; init; }

    /// <summary>Reads the identification and every perimeter sheet of a document.</summary>
    public static SigefWorkbook Read(OdsDocument document)
    {
        // Only the first sheet whose A1 matches is read as the identification; any later ones are
        // ignored.
        var description = document.SheetsWithA1(StringTable.GetString670()).FirstOrDefault();
        if (description is null)
            return new SigefWorkbook { MissingSheet = StringTable.GetString670() };

        // The person block starts at its marker: the person type is on the marker row, the name
        // one row below and the document two rows below. The registry block has the CNS on its
        // marker row, the register type and registration on the next row, and the municipalities
        // three rows below.
        var personRow = description.FindRow(0, StringTable.GetString717(), HeaderSearchRows);
        var registryRow = description.FindRow(0, StringTable.GetString718(), HeaderSearchRows);
        // Gives the cell just right of the marker, or blank when the marker is not found.
        string Value(OdsSheet sheet, string marker)
        {
            var row = sheet.FindRow(0, marker, HeaderSearchRows);
            return row < 0 ? string.Empty : sheet.Cell(row, 1).Text;
        }
        string At(OdsSheet sheet, int row, int col) => row < 0 ? string.Empty : sheet.Cell(row, col).Text;

        // Offsets from a block's marker row are guarded by testing the marker row itself: a
        // missing marker (-1) plus 1 would be row 0, a real row.
        var identification = new SigefIdentification
        {
            NaturezaServico = Value(description, StringTable.GetString719()),
            TipoPessoa = At(description, personRow, 1),
            Nome = personRow < 0 ? string.Empty : At(description, personRow + 1, 1),
            CpfCnpj = personRow < 0 ? string.Empty : At(description, personRow + 2, 1),
            Denominacao = Value(description, StringTable.GetString720()),
            Situacao = Value(description, StringTable.GetString721()),
            Natureza = Value(description, StringTable.GetString722()),
            Sncr = Value(description, StringTable.GetString723()),
            Cns = At(description, registryRow, 1),
            TipoRegistro = registryRow < 0 ? string.Empty : At(description, registryRow + 1, 0),
            Matricula = registryRow < 0 ? string.Empty : At(description, registryRow + 1, 1),
            Municipios = registryRow < 0 ? string.Empty : At(description, registryRow + 3, 1),
        };

        var perimeters = new List<SigefPerimeter>();
        foreach (var sheet in document.SheetsWithA1(StringTable.GetString672()))
        {
            // The coordinate row holds the coordinate kind in column 1, the meridian in column 3
            // and the hemisphere in column 5.
            var coordinateRow = sheet.FindRow(0, StringTable.GetString734(), HeaderSearchRows);
            var headerRow = sheet.FindRow(0, StringTable.GetString737(), HeaderSearchRows);
            var vertices = new List<SigefVertexRow>();
            // A sheet without the vertex header still yields a perimeter, with no vertices.
            if (headerRow >= 0)
            {
                // Rows are read until the first blank one.
                for (var row = headerRow + 1; ; row++)
                {
                    // Only the twelve vertex columns are read, so a row with text only beyond them
                    // counts as blank and ends the list.
                    var vertex = SigefVertexRow.FromCells([.. Enumerable.Range(0, VertexColumns).Select(c => sheet.Cell(row, c).Text)]);
                    if (vertex.IsEmpty) break;
                    vertices.Add(vertex);
                }
            }
            perimeters.Add(new SigefPerimeter
            {
                SheetName = sheet.Name,
                Denominacao = Value(sheet, StringTable.GetString720()),
                Parcela = Value(sheet, StringTable.GetString735()),
                Lado = Value(sheet, StringTable.GetString736()),
                TipoCoordenada = At(sheet, coordinateRow, 1),
                Meridiano = At(sheet, coordinateRow, 3),
                Hemisferio = At(sheet, coordinateRow, 5),
                Vertices = vertices,
            });
        }
        // When no perimeter sheet is found, the identification is still returned, but MissingSheet
        // names the perimeter marker.
        return new SigefWorkbook
        {
            Identification = identification,
            Perimeters = perimeters,
            MissingSheet = perimeters.Count == 0 ? StringTable.GetString672() : null,
        };
    }
}
