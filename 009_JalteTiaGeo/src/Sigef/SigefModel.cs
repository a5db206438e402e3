/*
 * Builds a model of a spreadsheet template from .ods bytes and answers lookups against it. Load
 * parses the bytes, creates the instance and runs Read, which finds six sheets by their A1 title
 * and then fills the lookup lists, the vertex parameters, the precision and exception tables and
 * the compatibility matrix. Any missing sheet, control, header or required cell raises
 * SigefModelException, so a returned model is fully populated. Default loads the embedded template
 * once and keeps it. Compatible, GroupPrecision, Precision and Accepts only read the loaded
 * tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;

namespace JalteTia.Geo.Sigef;

public sealed partial class SigefModel
{
    public const string IdentificationA1 = "Identificação do Serviço de Georreferenciamento";
    public const string PerimeterA1 = "Tabela de Perímetro";
    public const string ParamsVertexA1 = "Parâmetros para a tabela de Vértices";
    public const string ParamsImovelA1 = "Parâmetros para a validação de Imóveis";
    public const string ParamsVertexValidationA1 = "Parâmetros para a validação de vértices";
    public const string ParamsVertexExceptionA1 = "Parâmetros para a validação de vértices exceção";
    public static readonly IReadOnlyList<(string Sheet, string Control)> RequiredSheets =
    [
        (Sheet: StringTable.IdentificationSheet(), Control: StringTable.IdentificationCode()),
        (Sheet: StringTable.PerimeterSheet(), Control: StringTable.PerimeterCode()),
        (Sheet: StringTable.VertexParamsSheet(), Control: StringTable.VertexParamsCode()),
        (Sheet: StringTable.ImovelParamsSheet(), Control: StringTable.ImovelParamsCode()),
        (Sheet: StringTable.VertexValidationSheet(), Control: StringTable.VertexValidationCode()),
        (Sheet: StringTable.VertexExceptionSheet(), Control: StringTable.VertexExceptionCode())
    ];

    /// <summary>
    /// Cached result of Default; it stays null when loading fails, so the next access tries again.
    /// </summary>
    private static SigefModel? defaultModel;
    /// <summary>
    /// Raw bytes the model was read from, kept so callers can reuse the template as loaded.
    /// </summary>
    private readonly byte[] templateBytes;
    private readonly string name;
    private IReadOnlyList<string> naturezaServico = [];
    private IReadOnlyList<string> tipoPessoa = [];
    private IReadOnlyList<string> situacao = [];
    private IReadOnlyList<string> naturezaArea = [];
    private IReadOnlyList<string> tipoIdentificacao = [];
    private IReadOnlyList<string> municipios = [];
    private IReadOnlyList<string> lado = [];
    private IReadOnlyList<string> tipoCoordenada = [];
    private IReadOnlyList<string> meridianos = [];
    private IReadOnlyList<string> hemisferios = [];
    private IReadOnlyList<SigefPrecisionRow> precisionTable = [];
    private IReadOnlyList<SigefExceptionRow> exceptionTable = [];
    private IReadOnlyList<string> matrixSituacoes = [];
    private IReadOnlyList<string> matrixNaturezas = [];
    /// <summary>
    /// Indexed [nature, situation], matching the order of MatrixNaturezas and MatrixSituacoes.
    /// </summary>
    private bool[,] compatibility = new bool[0, 0];
    private SigefVertexParams? vertex;

    private SigefModel(byte[] bytes, string name) { templateBytes = bytes; this.name = name; }
    public byte[] TemplateBytes => templateBytes;
    public string Name => name;
    public IReadOnlyList<string> NaturezaServico { get => naturezaServico; private set => naturezaServico = value; }
    public IReadOnlyList<string> TipoPessoa { get => tipoPessoa; private set => tipoPessoa = value; }
    public IReadOnlyList<string> Situacao { get => situacao; private set => situacao = value; }
    public IReadOnlyList<string> NaturezaArea { get => naturezaArea; private set => naturezaArea = value; }
    public IReadOnlyList<string> TipoIdentificacao { get => tipoIdentificacao; private set => tipoIdentificacao = value; }
    public IReadOnlyList<string> Municipios { get => municipios; private set => municipios = value; }
    public IReadOnlyList<string> Lado { get => lado; private set => lado = value; }
    public IReadOnlyList<string> TipoCoordenada { get => tipoCoordenada; private set => tipoCoordenada = value; }
    public IReadOnlyList<string> Meridianos { get => meridianos; private set => meridianos = value; }
    public IReadOnlyList<string> Hemisferios { get => hemisferios; private set => hemisferios = value; }
    /// <summary>
    /// The null-forgiving operator holds because Load always runs Read, which sets Vertex, before
    /// handing out an instance.
    /// </summary>
    public SigefVertexParams Vertex { get => vertex!; private set => vertex = value; }
    public IReadOnlyList<SigefPrecisionRow> PrecisionTable { get => precisionTable; private set => precisionTable = value; }
    public IReadOnlyList<SigefExceptionRow> ExceptionTable { get => exceptionTable; private set => exceptionTable = value; }
    public IReadOnlyList<string> MatrixSituacoes { get => matrixSituacoes; private set => matrixSituacoes = value; }
    public IReadOnlyList<string> MatrixNaturezas { get => matrixNaturezas; private set => matrixNaturezas = value; }
    /// <summary>
    /// Each access splits the stored text on ';' again and returns a new array.
    /// </summary>
    public IReadOnlyList<string> VertexTypes => Vertex.TypesVertices.Split(';');
    public IReadOnlyList<string> Limits => Vertex.TypesLimites.Split(';');
    public IReadOnlyList<string> Methods => Vertex.TypesPosicionamentos.Split(';');

    public static SigefModel Default
    {
        get
        {
            if (defaultModel is not null) return defaultModel;

            // A missing embedded resource is reported as a model error instead of a null stream.
            using var stream = typeof(SigefModel).Assembly.GetManifestResourceStream(StringTable.TemplateResource())
                ?? throw new SigefModelException(StringTable.TemplateResourceMissing());
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The assignment caches the model only after Load has succeeded.
            return defaultModel = Load(memory.ToArray(), StringTable.TemplateName());
        }
    }

    /// <summary>
    /// Carrega o .ods do caminho informado.
    /// </summary>
    public static SigefModel Load(string path)
        => Load(File.ReadAllBytes(path), Path.GetFileName(path));

    public static SigefModel Load(byte[] bytes, string name)
    {
        // Parsing happens before the instance exists, so unreadable bytes never yield a partial
        // model.
        var doc = OdsDocument.Load(bytes);
        var modelo = new SigefModel(bytes, name);
        modelo.Read(doc);
        return modelo;
    }

    /// <summary>Compatibilidade Situação × Natureza. Null se a situação ou a natureza não constar da matriz.</summary>
    public bool? Compatible(string situacao, string natureza)
    {
        var i = IndexOf(MatrixSituacoes, situacao);
        var j = IndexOf(MatrixNaturezas, natureza);
        // The matrix rows are natures and its columns are situations, so the nature index comes
        // first.
        return i >= 0 && j >= 0 ? compatibility[j, i] : null;
    }

    /// <summary>
    /// Maior precisão do grupo informado, ignorando a chave do método.
    /// </summary>
    public double? GroupPrecision(string group, string vertexType = "P")
    {
        // Stays null when no row matches both group and vertex type, which the nullable return
        // passes on.
        double? max = null;
        foreach (var row in PrecisionTable)
        {
            if (!string.Equals(row.Group, group, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(row.VertexType, vertexType, StringComparison.OrdinalIgnoreCase))
                continue;
            // The method column is not checked, so rows for every method in the group compete for
            // the maximum.
            if (max is null || row.Precision > max) max = row.Precision;
        }
        return max;
    }

    /// <summary>
    /// Precisão pelo grupo do limite (dois primeiros caracteres, ou o limite inteiro) entre os
    /// grupos do método e do tipo de vértice. O flag indica que valeu a precisão do limite
    /// anterior. Zero quando nada se aplica.
    /// </summary>
    public (double Precision, bool Substituted) Precision(string method, string vertexType, string limit, string previousLimit)
    {
        // Built in step with PrecisionTable so that an index into groups is also an index into
        // values; rows for another method or vertex type hold an empty group and a zero value.
        var groups = new List<string>();
        var values = new List<double>();
        for (var i = 0; i < PrecisionTable.Count; i++)
        {
            var row = PrecisionTable[i];
            var match = row.Method == method && row.VertexType == vertexType;
            groups.Add(match ? row.Group : string.Empty);
            values.Add(match ? row.Precision : 0);
        }

        // Drops the trailing non-matching rows after the last real group, which shortens the lists
        // the lookups search.
        var lastRef = groups.FindLastIndex(g => g.Length > 0);
        groups = [.. groups.Take(lastRef + 1)];
        var useLast = FirstTwoChars(limit);
        var usePrevious = FirstTwoChars(previousLimit);
        var last = groups.IndexOf(useLast);
        var previous = groups.IndexOf(usePrevious);
        // The two-character prefix is tried first; if either limit has no prefix match, both are
        // looked up again by their full text.
        if (last == -1 || previous == -1)
        {
            last = groups.IndexOf(limit);
            previous = groups.IndexOf(previousLimit);
        }
        if (last >= 0 && previous >= 0)
            return last > previous ? (values[previous], true) : (values[last], false);
        return (0, false);
    }

    public bool Accepts(string method, string vertexType, string limit)
    {
        // An exact exception row rejects the combination even when the precision table would allow
        // it.
        if (ExceptionTable.Any(row => row.VertexType == vertexType && row.Method == method && row.Limit == limit))
            return false;
        // Accepted when the precision table has the limit's two-character prefix or the whole
        // limit as a group for this method and vertex type.
        return PrecisionHas(method, vertexType, FirstTwoChars(limit)) || PrecisionHas(method, vertexType, limit);
    }

    private bool PrecisionHas(string method, string vertexType, string group)
        => PrecisionTable.Any(row => row.VertexType == vertexType && row.Method == method && row.Group == group);

    /// <summary>
    /// Strings of two characters or fewer come back unchanged: "ABC" gives "AB", "AB" gives "AB".
    /// </summary>
    internal static string FirstTwoChars(string limit) => limit.Length > 2 ? limit[..2] : limit;

    private static int IndexOf(IReadOnlyList<string> values, string value)
    {
        for (var i = 0; i < values.Count; i++)
            if (values[i] == value) return i;
        return -1;
    }

    private void Read(OdsDocument doc)
    {
        // Looks a sheet up by its A1 title and takes the first hit; the error text names the
        // control code and the expected title.
        OdsSheet sheet(string name, string control)
        {
            var result = doc.SheetsWithA1(name).FirstOrDefault();
            if (result is null)
                throw new SigefModelException($"{StringTable.SheetMissingPrefix()}{control}{StringTable.SheetMissingMiddle()}{control}{StringTable.SheetMissingTitle()}{name}{StringTable.MessageClose()}");
            return result;
        }

        // Resolves a named control on the given sheet and returns the item list the document holds
        // for it.
        IReadOnlyList<string> items(OdsSheet target, string controlName)
        {
            var control = target.Control(controlName);
            if (control is null)
                throw new SigefModelException($"{StringTable.ControlMissingPrefix()}{controlName}{StringTable.ControlMissingMiddle()}{target.Name}{StringTable.MessageClose()}");
            return doc.Items(control);
        }

        // All six sheets are resolved before any list is read, so a missing sheet fails before any
        // property is assigned.
        var idSheet = sheet(StringTable.IdentificationSheet(), StringTable.IdentificationCode());
        var perimSheet = sheet(StringTable.PerimeterSheet(), StringTable.PerimeterCode());
        var paramsSheet = sheet(StringTable.VertexParamsSheet(), StringTable.VertexParamsCode());
        var imovelSheet = sheet(StringTable.ImovelParamsSheet(), StringTable.ImovelParamsCode());
        var precSheet = sheet(StringTable.VertexValidationSheet(), StringTable.VertexValidationCode());
        var excSheet = sheet(StringTable.VertexExceptionSheet(), StringTable.VertexExceptionCode());

        NaturezaServico = items(idSheet, StringTable.ControlNaturezaServico());
        TipoPessoa = items(idSheet, StringTable.ControlTipoPessoa());
        Situacao = items(idSheet, StringTable.ControlSituacao());
        NaturezaArea = items(idSheet, StringTable.ControlNaturezaArea());
        TipoIdentificacao = items(idSheet, StringTable.ControlTipoIdentificacao());
        Municipios = items(idSheet, StringTable.ControlMunicipios());

        Lado = items(perimSheet, StringTable.ControlLado());
        TipoCoordenada = items(perimSheet, StringTable.ControlTipoCoordenada());
        Meridianos = items(perimSheet, StringTable.ControlMeridiano());
        Hemisferios = items(perimSheet, StringTable.ControlHemisferio());

        ReadVertexParams(paramsSheet);

        var precBody = ReadRows(precSheet, 4)
            .Select(r => new SigefPrecisionRow(r[0].Data, r[1].Data, r[2].Data, r[3].Number ?? SigefBasic.CDbl(r[3].Data)));
        PrecisionTable = [.. precBody];
        var excBody = ReadRows(excSheet, 3).Select(r => new SigefExceptionRow(r[0].Data, r[1].Data, r[2].Data));
        ExceptionTable = [.. excBody];

        ReadCompatibilityMatrix(imovelSheet);
    }

    private void ReadVertexParams(OdsSheet sheet)
    {
        string limit(int row)
        {
            var text = sheet.Cell(row, 2).Text;
            if (!SigefBasic.IsDoubleLimit(text))
                throw new SigefModelException($"{StringTable.SheetMessagePrefix()}{sheet.Name}{StringTable.RowMessagePart()}{row + 1}{StringTable.InvalidLimitMessagePart()}{3}{StringTable.InvalidLimitMessageSuffix()}");
            return text;
        }

        // Checks zero-based rows 3 to 8 and 10 to 21 in column 2 for emptiness; row 9 is not read,
        // and messages report row + 1 and column 3 as a user sees them.
        foreach (var row in Enumerable.Range(3, 6).Concat(Enumerable.Range(10, 12)))
        {
            if (sheet.Cell(row, 2).Text.Length == 0)
                throw new SigefModelException($"{StringTable.SheetMessagePrefix()}{sheet.Name}{StringTable.RowMessagePart()}{row + 1}{StringTable.EmptyCellMessagePart()}{3}{StringTable.CellMessageSuffix()}");
        }
        // Rows 3, 8 and 10 to 13 become integers, rows 14 to 21 doubles, all after the
        // IsDoubleLimit check; rows 4 to 7 are kept as raw text.
        Vertex = new SigefVertexParams(
            SigefBasic.CInt(limit(3)),
            sheet.Cell(4, 2).Text,
            sheet.Cell(5, 2).Text,
            sheet.Cell(6, 2).Text,
            sheet.Cell(7, 2).Text,
            SigefBasic.CInt(limit(8)),
            SigefBasic.CInt(limit(10)),
            SigefBasic.CInt(limit(11)),
            SigefBasic.CInt(limit(12)),
            SigefBasic.CInt(limit(13)),
            SigefBasic.Convert2Dbl(limit(14)),
            SigefBasic.Convert2Dbl(limit(15)),
            SigefBasic.Convert2Dbl(limit(16)),
            SigefBasic.Convert2Dbl(limit(17)),
            SigefBasic.Convert2Dbl(limit(18)),
            SigefBasic.Convert2Dbl(limit(19)),
            SigefBasic.Convert2Dbl(limit(20)),
            SigefBasic.Convert2Dbl(limit(21)));
    }

    private static List<OdsCell[]> ReadRows(OdsSheet sheet, int width)
    {
        var rows = new List<OdsCell[]>();
        // Data starts at zero-based row 3 and stops at the first empty first-column cell, so at
        // most 101 rows are read.
        for (var r = 3; r <= 103; r++)
        {
            if (sheet.Cell(r, 0).Data.Length == 0) break;
            rows.Add([.. Enumerable.Range(0, width).Select(c => sheet.Cell(r, c))]);
        }
        return rows;
    }

    private void ReadCompatibilityMatrix(OdsSheet sheet)
    {
        // A negative result from FindRow means the header was not found and the sheet is rejected.
        var header = sheet.FindRow(0, StringTable.SituacaoHeader(), 100);
        if (header < 0)
            throw new SigefModelException($"{StringTable.SheetMessagePrefix()}{sheet.Name}{StringTable.HeaderMissingLeft()}{StringTable.SituacaoHeader()}{StringTable.HeaderMissingRight()}");

        var situations = new List<string>();
        // Situation names run right from column 2 of the header row until the first empty cell.
        for (var c = 2; c <= 101; c++)
        {
            var cell = sheet.Cell(header, c);
            if (cell.Data.Length == 0) break;
            situations.Add(cell.Data);
        }

        var natures = new List<string>();
        // Nature names run down column 1 from the row below the header until an empty cell or row
        // 100.
        for (var r = header + 1; r <= 100; r++)
        {
            var cell = sheet.Cell(r, 1);
            if (cell.Data.Length == 0) break;
            natures.Add(cell.Data);
        }

        var matrix = new bool[natures.Count, situations.Count];
        for (var row = 0; row < natures.Count; row++)
        {
            for (var col = 0; col < situations.Count; col++)
            {
                var cell = sheet.Cell(header + 1 + row, 2 + col);
                // A numeric cell is true when non-zero; otherwise its text must match one of the
                // two accepted true words, ignoring case.
                matrix[row, col] = cell.Number switch
                {
                    double v => v != 0,
                    null => cell.Data.Equals(StringTable.MatrixTrue(), StringComparison.OrdinalIgnoreCase) || cell.Data.Equals(StringTable.MatrixTrueAlternate(), StringComparison.OrdinalIgnoreCase)
                };
            }
        }
        // The three fields are assigned together only once the whole matrix is built, so they
        // always agree in size.
        MatrixSituacoes = situations;
        MatrixNaturezas = natures;
        compatibility = matrix;
    }
}
