using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JalteTia.Core.Model;

/// <summary>
/// Caixa central de carimbo + campos do symbol-block de imagem +
/// escala do projeto. As chaves fixas (Tag)
/// são os atributos dos blocos M0/M1 da biblioteca oficial; os
/// rótulos são exibidos na janela de cadastro.
/// </summary>
public sealed record ProjectField(string Tag, string Label);

public sealed class ProjectData
{
    /// <summary>Atributo do M0 que dirige a escala do desenho.</summary>
    public const string ScaleTag = "ESCALA_PROJETO";
    /// <summary>
    /// Credencial do autor, injetada apenas nos blocos da empresa (atributo
    /// descritivo correspondente no .dyn), nunca no carimbo do projeto.
    /// </summary>
    public const string CredentialTag = "CREDENCIADO";

    public static IReadOnlyList<ProjectField> Fields => _fields;

    /// <summary>
    /// Order here is the display order used by Filled; every key written through the indexer must
    /// appear in this list.
    /// </summary>
    private static readonly IReadOnlyList<ProjectField> _fields =
    [
        new("NOME_EMPRESA", "Empresa"),
        new("CNPJ", "CNPJ"),
        new("CREDENCIADO", "Credenciado"),
        new("CONSELHO", "Conselho"),
        new("LIMITACAO", "Qualificação"),
        new("ATITUDE", "Natureza"),
        new("ENDERECO", "Endereço"),
        new("COMPLEMENTO_ENDERECO", "Complemento"),
        new("BAIRRO", "Bairro"),
        new("CEP", "CEP"),
        new("MUNICIPIO_E_UF", "Município/UF"),
        new("TELEFONE", "Telefone"),
        new("E_MAIL", "E-mail"),
        new("CONTRATANTE", "Contratante"),
        new("TITULO_PESSOA", "Título"),
        new("TIPO_DOCUMENTO_PESSOA", "Documento (tipo)"),
        new("DOCUMENTO_PESSOA", "Documento (nº)"),
        new("CONSELHO_PESSOA", "Conselho (contratante)"),
        new("CREA_PESSOA", "CREA/AE"),
        new("CNPJ_PESSOA", "CNPJ (contratante)"),
        new("E_MAIL_PESSOA", "E-mail (contratante)"),
        new("TELEFONE_PESSOA", "Telefone (contratante)"),
        new("EMPREENDIMENTO", "Empreendimento"),
        new("ATIVIDADE", "Campo de atividade"),
        new("ENDERECO_EMPREENDIMENTO", "End. empreendimento"),
        new("COMPLEMENTO_EMPREENDIMENTO", "Compl. empreendimento"),
        new("BAIRRO_EMPREENDIMENTO", "Bairro empreendimento"),
        new("CIDADE_EMPREENDIMENTO", "Cidade empreendimento"),
        new("CEP_EMPREENDIMENTO", "CEP empreendimento"),
        new("QUADRA", "Quadra"),
        new("TRECHO", "Trecho"),
        new("LOTE", "Lote"),
        new("PROPRIETARIO", "Proprietário"),
        new("CHAVE_CADASTRAL", "Chave cadastral"),
        new("FOLHA", "Folha"),
        new("ORGAO_LICENCIADOR", "Órgão licenciador"),
        new("PROCESSO", "Processo / FID"),
        new("DATA", "Data"),
        new("FORMATO", "Formato (A1/A2)"),
        new("TITULO", "Título do desenho"),
        new("IMAGEM_DO_LOCAL_E_ENTORNO_IMEDIATO", "Img. local e entorno"),
        new("IMAGEM_DE_SITUACAO_NO_BAIRRO", "Img. situação no bairro"),
        new("IMAGEM_DESTAQUE_LOCALIZACAO_BAIRRO", "Img. destaque localização no bairro"),
        new("IMAGEM_DESTAQUE_LOCALIZACAO_CIDADE", "Img. destaque localização na cidade"),
        new("IMAGEM_DO_ESTADO", "Img. do estado"),
        new("IMAGEM_DO_BRASIL", "Img. do Brasil"),
        new(ScaleTag, "Escala"),
    ];

    /// <summary>Tags que correspondem a um bloco de imagem (BlockInserter.ImageTags).</summary>
    public static IReadOnlyList<string> ImageTags { get; } =
    [
        "IMAGEM_BRL_BRASIL", "IMAGEM_DE_ESTADO", "IMAGEM_CIDADES_BAIRRO",
        "IMAGEM_CIDADES3_DESTAQUE", "IMAGEM_CIDADES2_DESTAQUE",
        "IMAGEM_CIDADES1_DESTAQUE", "IMAGEM_CIDADES0_DESTAQUE", "IMAGEM_DO_LOCAL",
    ];

    /// <summary>
    /// Campos de IDENTIFICAÇÃO DA EMPRESA — replicados apenas nos
    /// blocos DEFSE que contêm atributo de mesmo Tag. Os blocos da
    /// empresa declaram só PARTE desses atributos (e variam de
    /// um bloco para outro), por isso a injeção é seletiva por
    /// bloco: nunca se inventa um atributo ausente.
    /// </summary>
    public static IReadOnlyList<string> CompanyOnlyTags { get; } =
    [
        "CONSELHO", "LIMITACAO", "ATITUDE",
        "ENDERECO", "COMPLEMENTO_ENDERECO", "BAIRRO", "CEP", "MUNICIPIO_E_UF",
        "TELEFONE", "E_MAIL", "CREDENCIADO",
    ];

    /// <summary>
    /// Case-insensitive keys match the lookup in Field; only canonical Tags are ever stored here.
    /// </summary>
    private readonly Dictionary<string, string> _values =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Escala do projeto como denominador numérico (1/100 → 100),
    /// para o motor geométrico. 0 = não informada.
    /// </summary>
    public int ScaleDenominator
    {
        // An empty or unparseable value reads as 0, the same as "not set".
        get => ParseScale(this[ScaleTag]);
        // Zero or negative clears the field instead of storing "1/0"; e.g. 250 is stored as
        // "1/250", which the getter parses back to 250.
        set => this[ScaleTag] = value > 0 ? "1/" + value.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>Interpreta "1/100", "1:100", "100" → 100; inválido → 0.</summary>
    public static int ParseScale(string text)
    {
        // Stripping "1/" and "1:" as substrings also hits them mid-text, so "11/50" becomes "150"
        // and parses as 150 rather than being rejected.
        string t = (text ?? string.Empty).Trim().Replace("1/", "", System.StringComparison.Ordinal)
            .Replace("1:", "", System.StringComparison.Ordinal);
        int sep = t.IndexOfAny(new[] { ':', '/' });
        if (sep >= 0)
        {
            // Anything left with a separator must still be a 1:N ratio; "2:100" returns 0 rather
            // than a guessed denominator.
            if (t[..sep] != "1") return 0;          // só denominador 1:N é válido
            t = t[(sep + 1)..];
        }
        // NumberStyles.None rejects signs, spaces, thousands separators and decimals, so "1.000"
        // and "-5" give 0; accepted values run from 1 to 10,000,000.
        return int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out int n)
               && n > 0 && n <= 10_000_000 ? n : 0;
    }

    /// <summary>Valor por Tag ou por rótulo (sem diferenciar caixa).</summary>
    public string this[string key]
    {
        get
        {
            // Unknown keys read as empty text instead of throwing, while the setter throws for
            // them.
            ProjectField? f = Field(key);
            return f is not null && _values.TryGetValue(f.Tag, out string? v) ? v : string.Empty;
        }
        set
        {
            // Values are stored only under the canonical Tag, so writing by label and reading by
            // Tag hit the same entry.
            ProjectField f = Field(key)
                ?? throw new System.ArgumentException($"Campo desconhecido: {key}", nameof(key));
            // Blank input removes the entry, keeping IsEmpty, Filled and SameAs free of
            // whitespace-only values.
            if (string.IsNullOrWhiteSpace(value)) _values.Remove(f.Tag);
            else _values[f.Tag] = value.Trim();
        }
    }

    public bool IsEmpty => _values.Count == 0;

    /// <summary>Campos preenchidos (Tag, valor) na ordem de exibição.</summary>
    public IEnumerable<(ProjectField Field, string Value)> Filled =>
        Fields.Where(f => _values.ContainsKey(f.Tag)).Select(f => (f, _values[f.Tag]));

    /// <summary>
    /// Tag and label are both matched case-insensitively and the first field in list order wins, so
    /// a label equal to another field's Tag would shadow that field. A null key throws on Trim.
    /// </summary>
    public static ProjectField? Field(string key) =>
        Fields.FirstOrDefault(f => string.Equals(f.Tag, key.Trim(), System.StringComparison.OrdinalIgnoreCase)
                                || string.Equals(f.Label, key.Trim(), System.StringComparison.OrdinalIgnoreCase));

    public ProjectData Clone()
    {
        ProjectData c = new();
        // Values are strings and the copy gets its own dictionary, so later edits to either object
        // do not affect the other.
        foreach ((string k, string v) in _values) c._values[k] = v;
        return c;
    }

    /// <summary>
    /// Compares stored values exactly by ordinal string equality; equal counts plus every key
    /// matching means the two sets are identical.
    /// </summary>
    public bool SameAs(ProjectData other) =>
        _values.Count == other._values.Count
        && _values.All(kv => other._values.TryGetValue(kv.Key, out string? v) && v == kv.Value);
}
