using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

// Spreadsheet schema mirroring: strongly-typed records for the sigef property fields and the
// boundary rows, keyed by the SigefSheet keys (tab/label/col/row).

public sealed record SigefProperty
{
    public string NaturezaServico { get; init; } = SigefSheet.DefaultNaturezaServico;
    public string TipoPessoa { get; init; } = "";
    public string CpfCnpj { get; init; } = "";
    public string Denominacao { get; init; } = "";
    public string Situacao { get; init; } = "";
    public string Natureza { get; init; } = "";
    public string Sncr { get; init; } = "";
    public string Cns { get; init; } = "";
    public string TipoRegistro { get; init; } = SigefSheet.TipoRegistroDefault;
    public string Matricula { get; init; } = "";
    public string Municipios { get; init; } = "";
    public string Gleba { get; init; } = "";
    public string Parcela { get; init; } = "";
    public string Lado { get; init; } = "";
    public string TipoCoordenada { get; init; } = SigefSheet.TipoCoordenadaGeografica;
    public string Meridiano { get; init; } = "";
    public string Hemisferio { get; init; } = "";

    // Falls back to the value derived from the CPF/CNPJ: a formatted CNPJ is 18 characters long.
    public string TipoPessoaEfetivo => TipoPessoa.Length > 0
        ? TipoPessoa
        : CpfCnpj.Trim().Length != 18 ? "Física" : "Jurídica";

    // The JSON object view: keys are the SigefSheet keys, values the field text; values equal to
    // the defaults are omitted.
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // The output follows the order of PropertyFields. A field with an empty value still gets
        // its key when the default is not empty.
        foreach (var field in SigefSheet.PropertyFields)
        {
            var value = field.Get(this);
            // A field is written only when its value differs from the same field read from Empty,
            // so defaults such as NaturezaServico or TipoCoordenada never appear in the output,
            // and FromJson restores them.
            if (value != field.Get(Empty)) o[field.Key] = value;
        }
        return o;
    }

    // Starts from the defaults and applies every string value present in the body through the
    // field's setter; fields absent from the body keep the defaults.
    public static SigefProperty FromJson(JsonObject o)
    {
        // Empty is immutable, and each Set returns a new record, so starting from it never alters
        // the shared instance.
        var p = Empty;
        foreach (var field in SigefSheet.PropertyFields)
            if (o?[field.Key] is JsonValue v && v.TryGetValue<string>(out var text))
                p = field.Set(p, text);
        return p;
    }

    public static SigefProperty Empty { get; } = new();

    // The certification situations the sheet's free wording is mapped onto.
    public const string Certificado = "Certificado no SIGEF";
    public const string Certificando = "Temporariamente não certificado";
    public const string Publico = "Público";

    /// <summary>What a geographic coordinate type contains.</summary>
    public const string Geographic = "Geográfica";
}

// (tab, label, cell) -> the mirror key, and back to a property value.
public sealed record SigefField(
    string Key,
    string Label,
    string Tab,
    Func<SigefProperty, string> Get,
    // The in-parameters overlay (FromJson): applies the keyed-in text to the property.
    Func<SigefProperty, string, SigefProperty> Set,
    // Option set resolver; null for free text.
    Func<JalteTia.Geo.Sigef.SigefModel, IReadOnlyList<string>>? Options = null,
    // The sheet cells object key when it differs from the mirror key; null when the cells key
    // to the field Key.
    string? SheetField = null);

// One boundary row of the sigef lines sheet: the vertex, its side and the row's cells.
public sealed record SigefRow(
    int Index,
    GeoVertex Vertex,
    GeoSide Side,
    int Color,
    string Type,
    SigefVertexRow Cells,
    bool LimitAutomatic,
    bool DescritivoManual)
{
    /// <summary>
    /// Columns without their own case, Descritivo among them, fall through to the Descritivo cell.
    /// A newly added column therefore reads Descritivo until it gets a case.
    /// </summary>
    public string Value(SigefColumn c) => c switch
    {
        SigefColumn.Vertice      => Cells.Name,
        SigefColumn.Tipo         => Type,
        SigefColumn.E            => Cells.Long,
        SigefColumn.N            => Cells.Lat,
        SigefColumn.H            => Cells.H,
        SigefColumn.SigmaE       => Cells.SigmaLong,
        SigefColumn.SigmaN       => Cells.SigmaLat,
        SigefColumn.SigmaH       => Cells.SigmaH,
        SigefColumn.Metodo       => Cells.Method,
        SigefColumn.Limite       => Cells.Limit,
        SigefColumn.Confrontante => Side.Name,
        SigefColumn.Cns          => Cells.Cns,
        SigefColumn.Matricula    => Cells.Matricula,
        _                        => Cells.Descritivo,
    };
}
