/*
 * Checks a SIGEF workbook and gathers what it finds into one report. Check stops at a missing
 * sheet with a single structural error. Otherwise it runs the identification checks and then each
 * perimeter's checks, all adding to one shared issue list. It then reduces each area's errors to
 * one message. Perimeter issues also carry the sheet, vertex index, 1-based column and vertex
 * name.
 */
using System.Globalization;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Checks a SIGEF workbook the way the certification reads it, on the workbook alone: the
/// structure, the identification fields the situation requires, and each perimeter's header and
/// vertex rows. What needs the drawing is added by <see cref="SigefSheet"/>.
/// </summary>
public static class SigefValidator
{
    /// <summary>
    /// Titles of a vertex row's cells in order: VertexColumns[c] names cells[c], and issues report
    /// it as column c + 1.
    /// </summary>
    private static readonly string[] VertexColumns =
        ["código do vértice", "longitude/E", "sigma longitude", "latitude/N", "sigma latitude", "altitude", "sigma altitude",
         "método de posicionamento", "tipo de limite"];

    public static SigefReport Check(SigefWorkbook si)
    {
        // A missing sheet ends the check at once, so no identification or perimeter checks run;
        // the one error is also the report's structure message.
        if (si.MissingSheet is { } missing)
        {
            var text = $"A planilha não tem a aba \"{missing}\".";
            return new SigefReport
            {
                Issues = [new SigefIssue("aba_ausente", SigefSeverity.Error, SigefArea.Structure, text, "use o modelo de planilha do SIGEF")],
                StructureMessage = text,
            };
        }

        var issues = new List<SigefIssue>();
        Identification(si.Identification, issues);
        // An empty perimeter list is an error of its own; the identification issues gathered above
        // stay in the report.
        if (si.Perimeters.Count == 0)
            issues.Add(new SigefIssue("sem_perimetro", SigefSeverity.Error, SigefArea.Perimeter,
                "A planilha não tem nenhuma aba de perímetro.", "inclua o perímetro do imóvel"));
        foreach (var perimeter in si.Perimeters)
            Perimeter(perimeter, issues);

        // Reduces one area's errors to a message: null when there are none, that error's own
        // message when there is one, otherwise a count, e.g. three errors give "3 erros.".
        // Warnings are not counted.
        string? Message(SigefArea area)
        {
            var errors = issues.Count(i => i.Area == area && i.Severity == SigefSeverity.Error);
            return errors == 0 ? null : errors == 1 ? issues.First(i => i.Area == area && i.Severity == SigefSeverity.Error).Message
                : $"{errors} erros.";
        }

        return new SigefReport
        {
            Issues = issues,
            IdentificationMessage = Message(SigefArea.Identification),
            PerimetersMessage = Message(SigefArea.Perimeter),
        };
    }

    private static void Identification(SigefIdentification id, List<SigefIssue> issues)
    {
        void Required(string field, string value, string label)
        {
            // A field counts as required only when SigefIdentification.Applies accepts it for the
            // property's situação; a value of only spaces counts as empty.
            if (!SigefIdentification.Applies(field, id.Situacao) || value.Trim().Length > 0) return;
            issues.Add(new SigefIssue("campo_vazio", SigefSeverity.Error, SigefArea.Identification,
                $"A identificação não tem {label}.", $"preencha {label}") { Field = field });
        }

        Required(nameof(id.NaturezaServico), id.NaturezaServico, "a natureza do serviço");
        Required(nameof(id.TipoPessoa), id.TipoPessoa, "o tipo de pessoa");
        Required(nameof(id.Nome), id.Nome, "o nome do proprietário");
        Required(nameof(id.CpfCnpj), id.CpfCnpj, "o CPF/CNPJ");
        Required(nameof(id.Denominacao), id.Denominacao, "a denominação do imóvel");
        Required(nameof(id.Situacao), id.Situacao, "a situação do imóvel");
        Required(nameof(id.Natureza), id.Natureza, "a natureza da área");
        Required(nameof(id.Sncr), id.Sncr, "o código SNCR");
        Required(nameof(id.Cns), id.Cns, "o CNS do cartório");
        Required(nameof(id.TipoRegistro), id.TipoRegistro, "o tipo de registro");
        Required(nameof(id.Matricula), id.Matricula, "a matrícula");
        Required(nameof(id.Municipios), id.Municipios, "o município");

        // Everything but the digits is dropped before counting, so "123.456.789-09" counts 11. An
        // empty value was already reported above and is skipped here, and only the count of digits
        // is checked.
        var digits = new string(id.CpfCnpj.Where(char.IsDigit).ToArray());
        if (digits.Length > 0 && digits.Length != 11 && digits.Length != 14)
            issues.Add(new SigefIssue("cpf_cnpj_invalido", SigefSeverity.Error, SigefArea.Identification,
                $"O CPF/CNPJ \"{id.CpfCnpj.Trim()}\" não tem 11 nem 14 dígitos.", "confira o documento do proprietário")
                { Field = nameof(id.CpfCnpj) });
    }

    private static void Perimeter(SigefPerimeter p, List<SigefIssue> issues)
    {
        void Add(string code, string message, string fix, int? index = null, int? column = null, string vertex = "",
            SigefSeverity severity = SigefSeverity.Error)
            => issues.Add(new SigefIssue(code, severity, SigefArea.Perimeter, message, fix)
            {
                Sheet = p.SheetName, VertexIndex = index, Column = column, Vertex = vertex,
            });

        if (p.TipoCoordenada.Trim().Length == 0)
            Add("tipo_coordenada", $"{p.SheetName}: sem o tipo de coordenada.", "escolha UTM ou geográfica");
        // Meridian and hemisphere are required only for UTM coordinates.
        if (p.IsUtm && (p.Meridiano.Trim().Length == 0 || p.Hemisferio.Trim().Length == 0))
            Add("fuso", $"{p.SheetName}: coordenadas UTM sem o meridiano central ou o hemisfério.", "informe o fuso das coordenadas");

        // Blank rows are skipped but keep their original index, so messages number a vertex by its
        // row (i + 1), and the count of at least three leaves blanks out.
        var rows = p.Vertices.Select((v, i) => (v, i)).Where(x => !x.v.IsEmpty).ToList();
        if (rows.Count < 3)
            Add("poucos_vertices", $"{p.SheetName}: o perímetro tem {rows.Count} vértice(s); são precisos ao menos 3.", "inclua os vértices do perímetro");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (v, i) in rows)
        {
            var cells = v.Cells;
            // Each empty column of a filled row is a separate issue, located by row index and
            // column c + 1.
            for (var c = 0; c < VertexColumns.Length; c++)
                if (cells[c].Trim().Length == 0)
                    Add("celula_vazia", $"{p.SheetName}, vértice {i + 1}: falta {VertexColumns[c]}.", $"preencha {VertexColumns[c]}", i, c + 1, v.Name.Trim());

            // UTM coordinates and every sigma are numbers; geographic ones are written in degrees,
            // minutes and seconds and are only required above.
            var numeric = p.IsUtm ? new[] { 1, 2, 3, 4, 5, 6 } : new[] { 2, 4, 5, 6 };
            // Index 5 is the altitude, so altitude is checked as a number alongside the sigmas; an
            // empty cell was already reported above and is not checked again.
            foreach (var c in numeric)
                if (cells[c].Trim().Length > 0 && !IsNumber(cells[c]))
                    Add("numero_invalido", $"{p.SheetName}, vértice {i + 1}: {VertexColumns[c]} \"{cells[c].Trim()}\" não é um número.",
                        "use só algarismos e a vírgula decimal", i, c + 1, v.Name.Trim());

            // Names are trimmed and compared case-insensitively, so "V1" and " v1 " clash. The
            // repeat is a warning only, reported at the later row and pointed at column 1.
            if (v.Name.Trim().Length > 0 && !seen.Add(v.Name.Trim()))
                Add("vertice_repetido", $"{p.SheetName}: o vértice {v.Name.Trim()} aparece mais de uma vez.",
                    "cada vértice entra uma vez; o perímetro se fecha sozinho", i, 1, v.Name.Trim(), SigefSeverity.Warning);
        }
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal separator and an exponent but no thousands
    /// separator, so "1234,56" parses under pt-BR and "1234.56" under the invariant culture, while
    /// "1.234,56" fails both.
    /// </summary>
    private static bool IsNumber(string text)
    {
        var t = text.Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.GetCultureInfo("pt-BR"), out _)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }
}
