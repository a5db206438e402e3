using Localization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A marca corporativa de uma exportação – nome, CNPJ, site e logotipo da empresa que emite o
/// documento, lidos das propriedades da empresa do desenho.
///
/// <para>Sem nome próprio no desenho, a marca é a da fábrica; os campos vazios herdam os dela.</para>
/// </summary>
/// <param name="Name">Nome da empresa — título do bloco.</param>
/// <param name="Cnpj">CNPJ — linha logo abaixo do nome.</param>
/// <param name="Site">Site da empresa.</param>
/// <param name="LogoPath">Logotipo do cabeçalho (arquivo existente) ou nulo — então vale a imagem padrão
/// que a <c>HeaderImage</c> mostra.</param>
public sealed record DocBrand(string Name, string Cnpj, string Site, string LogoPath)
{
    /// <summary>Nome da marca de fábrica.</summary>
    public const string FactoryName = "CONTOSO GEOMATICA LTDA";
    /// <summary>
    /// IsFactory compares against these values, so changing them changes which brands count as the
    /// factory brand.
    /// </summary>
    public const string FactoryCnpj = "12.345.678/0001-95";
    public const string FactorySite = "contoso-geomatica.example";
    /// <summary>A tag do site do emitente.</summary>
    public const string SiteTag = "EMPRESA_SITE";
    /// <summary>Texto padrão do aviso LGPD — usado quando o desenho não traz um texto próprio.
    /// O marcador da empresa é trocado pelo nome na hora de emitir.</summary>
    public const string FactoryLgpd = "Em conformidade com a **Lei Geral de Proteção de Dados (Lei nº 13.709/2018),** a empresa **{empresa}** não se responsabiliza pela perda, divulgação indevida ou uso inadequado do presente documento. Recomendamos que os envolvidos adotem as medidas de segurança apropriadas para proteger as informações contidas neste documento e garantir a sua privacidade.";

    /// <summary>As tags de empresa conhecidas.</summary>
    public static IReadOnlyList<string> Tags => CompanyProfile.Tags;

    /// <summary>A marca de fábrica, sem logotipo próprio.</summary>
    public static DocBrand Factory { get; } = new DocBrand(FactoryName, FactoryCnpj, FactorySite, null);

    /// <summary>Razão social; em branco no desenho, recorre ao nome.</summary>
    public string? LegalName { get; init; } = FactoryName;

    /// <summary>Endereço.</summary>
    public string? Address { get; init; } = string.Empty;

    /// <summary>Cidade do endereço.</summary>
    public string? City { get; init; } = string.Empty;

    /// <summary>Telefone.</summary>
    public string? Phone { get; init; } = string.Empty;

    /// <summary>E-mail.</summary>
    public string? Email { get; init; } = string.Empty;

    /// <summary>Aviso LGPD — texto <b>customizado</b> do proprietário, ou nulo.</summary>
    public string? Lgpd { get; init; }

    /// <summary>Logotipo do rodapé (arquivo existente) ou nulo.</summary>
    public string? LgpdLogoPath { get; init; }

    /// <summary>Carimbo da planta.</summary>
    public string? PlanStamp { get; init; } = string.Empty;

    /// <summary>Cor da planta.</summary>
    public string? PlanColor { get; init; } = string.Empty;

    /// <summary>Se o desenho tem tags de empresa própria.</summary>
    public bool Own { get; init; }

    /// <summary>Sem logotipo próprio no cabeçalho.</summary>
    public bool FactoryLogo => LogoPath == null;

    /// <summary>Logotipo do rodapé, ou o do cabeçalho.</summary>
    public string? FooterLogo => LgpdLogoPath ?? LogoPath;

    /// <summary>Imagem do cabeçalho: o logotipo ou a imagem padrão.</summary>
    public string HeaderImage => LogoPath ?? BrandDefaults.Path(StringTable.LogoHeaderKey());

    /// <summary>Imagem do rodapé: o logotipo do rodapé ou a imagem padrão.</summary>
    public string FooterImage => FooterLogo ?? BrandDefaults.Path(StringTable.LogoFooterKey());

    /// <summary>A marca é exatamente a de fábrica, sem logotipos nem aviso próprios.</summary>
    public bool IsFactory => Name == FactoryName && Cnpj == FactoryCnpj && Site == FactorySite
        && LogoPath == null && LgpdLogoPath == null && Lgpd == null;

    /// <summary>Lê a marca das propriedades da empresa do <paramref name="document"/>.</summary>
    public static DocBrand Of(Document document)
    {
        // The tax ID and site are read before the name fallback so they can be filled from the
        // factory values once the name is settled.
        string name = Text(StringTable.CompanyNameKey());
        string cnpj = Text(StringTable.CompanyCnpjKey());
        string site = Text(StringTable.CompanySiteKey());
        // A drawing with no company name falls back to the factory brand; the check runs after
        // trimming, so a name of only spaces also counts as empty.
        if (name.Length == 0)
        {
            name = FactoryName;
        }
        // Only the factory name borrows the factory tax ID and site; any other name keeps them
        // blank when the drawing leaves them empty, so a custom brand never shows the factory's
        // numbers.
        if (name == FactoryName)
        {
            cnpj = cnpj.Length == 0 ? FactoryCnpj : cnpj;
            site = site.Length == 0 ? FactorySite : site;
        }
        // A null header logo makes FactoryLogo true and sends HeaderImage to the default picture,
        // even when the name is a custom one.
        string? logoPath = Image(StringTable.LogoHeaderKey());
        string legalName = Text(StringTable.LegalNameKey());
        string address = Text(StringTable.AddressKey());
        string city = Text(StringTable.CityKey());
        string phone = Text(StringTable.PhoneKey());
        string email = Text(StringTable.EmailKey());
        // An empty notice is stored as null below, so LgpdText falls back to the factory notice
        // and IsFactory can still hold.
        string lgpd = Text(StringTable.LgpdKey());
        // The footer logo is read separately; FooterLogo falls back to the header logo when this
        // is null.
        string? lgpdLogoPath = Image(StringTable.LogoFooterKey());
        string planStamp = Text(StringTable.PlanStampKey());
        string planColor = Text(StringTable.PlanColorKey());
        // LegalName falls back to the final name, which may be the factory name, and never stays
        // empty.
        return new DocBrand(name, cnpj, site, logoPath)
        {
            LegalName = string.IsNullOrEmpty(legalName) ? name : legalName,
            Address = address,
            City = city,
            Phone = phone,
            Email = email,
            Lgpd = string.IsNullOrEmpty(lgpd) ? null : lgpd,
            LgpdLogoPath = lgpdLogoPath,
            PlanStamp = planStamp,
            PlanColor = planColor,
            Own = CompanyProfile.OwnTags(document).Count > 0,
            DrawingPath = document.FilePath,
            Models = DocState.Read(document, StringTable.DocStateKey()).Models,
        };

        // Every text field is trimmed here, so all the emptiness checks below see trimmed values.
        string Text(string tag) => CompanyProfile.Value(document, tag).Trim();

        string? Image(string tag)
        {
            // A logo is used only when its file exists at read time; a path to a missing file
            // becomes null, and the header and footer then show the default images instead.
            string? path = CompanyProfile.ImagePath(document, tag);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            return path;
        }
    }

    /// <summary>Caminho do desenho de onde a marca foi lida.</summary>
    public string? DrawingPath { get; init; }

    /// <summary>O nível de modelo salvo no desenho para cada tipo de documento.</summary>
    public IReadOnlyDictionary<DocKind, DocModelLevel> Models { get; init; } =
        new Dictionary<DocKind, DocModelLevel>();

    /// <summary>Em qual nível o modelo de um <paramref name="kind"/> se aplica.</summary>
    public DocModelLevel ModelLevel(DocKind kind) => DocModels.InUse(kind, DrawingPath, Models.TryGetValue(kind, out var level) ? level : null);

    /// <summary>Bytes do modelo em uso para o <paramref name="kind"/>.</summary>
    public byte[] Model(DocKind kind) => DocModels.Bytes(ModelLevel(kind), kind, DrawingPath);

    /// <summary>O aviso LGPD usado na hora de emitir: o texto customizado ou o padrão, com o nome
    /// da empresa no lugar do marcador.</summary>
    public string LgpdText => (Lgpd ?? FactoryLgpd).Replace(StringTable.CompanyPlaceholder(), Name, StringComparison.Ordinal);

    /// <summary>Valor de um marcador de empresa, ou nulo se o marcador não é conhecido.</summary>
    public string? Marker(string name) => name switch
    {
        _ when name == StringTable.NameMarker() => Name,
        _ when name == StringTable.LegalNameMarker() => LegalName,
        _ when name == StringTable.CnpjMarker() => Cnpj,
        _ when name == StringTable.AddressMarker() => Address,
        _ when name == StringTable.CityMarker() => City,
        _ when name == StringTable.PhoneMarker() => Phone,
        _ when name == StringTable.EmailMarker() => Email,
        _ when name == StringTable.SiteMarker() => Site,
        _ => null,
    };
}
