using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>
/// Folha ABNT NBR 10068 em milímetros: nome, largura e altura no retrato (A largura é o menor lado).
/// A margem padrão é 10 mm; a margem de encadernagem à esquerda é 20 mm.
/// </summary>
public sealed record AbntSheet(string Name, double Width, double Height)
{
    /// <summary>
    /// Formats custom sizes with a comma as the decimal separator, so 210.5 prints as "210,5",
    /// independent of the thread culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>As folhas de trabalho, da folha de índice A4 ao cartaz A0, na ordem de seleção.</summary>
    public static IReadOnlyList<AbntSheet> Series { get; } =
    [
        new AbntSheet("A4", 210, 297),
        new AbntSheet("A3", 297, 420),
        new AbntSheet("A2", 420, 594),
        new AbntSheet("A1", 594, 841),
        new AbntSheet("A0", 841, 1189),
    ];

    /// <summary>Nome dado às folhas personalizadas.</summary>
    public const string CustomName = "Personalizado";

    /// <summary>Margem de encadernagem à esquerda, em milímetros.</summary>
    public const double LeftMargin = 20;

    /// <summary>Menor lado aceito para um papel personalizado, em milímetros.</summary>
    public const double MinCustom = 148;

    /// <summary>Verdadeiro quando o nome não casa com nenhuma folha da série.</summary>
    public bool IsCustom => Series.All(c => c.Name != Name);

    /// <summary>Comprimento do retrato (maior lado), que dá a espessura da moldura.</summary>
    double Long => Math.Max(Width, Height);

    /// <summary>Margem, em milímetros, no topo, à direita e embaixo.</summary>
    public double Margin => 10;

    /// <summary>
    /// Espessura da moldura, em centésimos de milímetro: 100 a partir de 841 mm de maior lado,
    /// senão 70.
    /// </summary>
    public short FrameWeight => Long >= 841 ? (short)100 : (short)70;

    /// <summary>Largura e altura do papel, em milímetros, na orientação pedida.</summary>
    public (double Width, double Height) Size(bool landscape)
        => landscape ? (Long, Math.Min(Width, Height)) : (Math.Min(Width, Height), Long);

    /// <summary>
    /// Área da moldura: a margem de encadernagem de 20 mm à esquerda e <see cref="Margin"/>
    /// nos outros lados.
    /// </summary>
    public Rect2d Frame(bool landscape)
    {
        // Frame is given as left, bottom, right, top: an A4 landscape is 297×210, so the frame
        // spans 20..287 by 10..200.
        var (w, h) = Size(landscape);
        return new Rect2d(LeftMargin, Margin, w - Margin, h - Margin);
    }

    /// <summary>
    /// Custom sheets have no catalog paper; Apply then falls back to the millimetre size.
    /// </summary>
    public PaperSize? Paper => IsCustom ? null : PaperSizes.Named(Name);

    /// <summary>
    /// Catalog sheets show name and orientation; custom ones show the size as it lies in that
    /// orientation, e.g. "Personalizado 400×200 mm" in landscape.
    /// </summary>
    public string Describe(bool landscape)
    {
        if (!IsCustom) return $"{Name} {(landscape ? "Paisagem" : "Retrato")}";
        var (w, h) = Size(landscape);
        return $"{CustomName} {w.ToString(Br)}×{h.ToString(Br)} mm";
    }

    /// <summary>Configura o papel e a orientação: papel do catálogo, ou medida personalizada em milímetros.</summary>
    public void Apply(PageSetup page, bool landscape)
    {
        // Width and Height are already portrait here; landscape is applied afterwards, separately,
        // for both paper kinds.
        if (Paper is { } p) page.SetPaper(p);
        else page.SetCustomPaper(Width, Height);
        page.SetLandscape(landscape);
    }

    /// <summary>
    /// Matches only series names, trimmed and ignoring case, so " a3 " finds A3; null text or a
    /// custom name gives null.
    /// </summary>
    public static AbntSheet? Named(string text)
        => Series.FirstOrDefault(c => string.Equals(c.Name, text?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static AbntSheet Custom(double width, double height)
    {
        // Sides are sorted so the stored sheet is always portrait, whatever order the caller
        // passes.
        var (small, large) = (Math.Min(width, height), Math.Max(width, height));
        // Negated comparisons also reject NaN, which would pass a plain "small < MinCustom" test.
        if (!(small >= MinCustom) || !(large <= 5000))
            throw new ArgumentOutOfRangeException(nameof(width), $"Papel personalizado entre {MinCustom} e 5000 mm.");
        return new AbntSheet(CustomName, small, large);
    }
}
