using JalteTia.Editor.Lots;
using System.Globalization;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Shared text for the Reurb/Modelo surfaces (pt-BR). The quantities and the
/// empty states belong here: each surface keeps its own context lines (what was opened,
/// what was selected) but not its own wording of the counters or the "define first"
/// steps, so the same number is written one way everywhere.</summary>
public static partial class ReurbText
{
    public const string NeedNucleus = "Defina o núcleo antes, em Dados do núcleo.";
    public const string NeedLots = "Nenhum lote cadastrado ainda: use Cadastrar lote.";

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Count with its unit: "12 lotes".</summary>
    public static string Done(int count, string one, string many) => $"{Number(count)} {Word(count, one, many)}";

    /// <summary>Singular/plural pick for a unit that is already in the caller's words.</summary>
    public static string Word(int count, string one, string many) => count == 1 ? one : many;

    /// <summary>
    /// At zero, the singular noun is used after "Nenhum" or "Nenhuma", for example "Nenhuma
    /// quadra". The feminine flag chooses the article.
    /// </summary>
    public static string Count(int count, string one, string many, bool feminine = false)
        => count == 0 ? $"{(feminine ? "Nenhuma" : "Nenhum")} {one}" : $"{Number(count)} {Word(count, one, many)}";

    /// <summary>
    /// Unlike Count, zero prints as the number, for example "0 lotes".
    /// </summary>
    public static string Plain(int count, string one, string many) => $"{Number(count)} {Word(count, one, many)}";

    /// <summary>pt-BR grouped integer: 1.234 for 1234.</summary>
    public static string Number(int count) => count.ToString("N0", Pt);

    public static string Lots(int count) => Count(count, "lote", "lotes");

    public static string Quadras(int count) => Count(count, "quadra", "quadras", feminine: true);

    public static string Occupants(int count) => Count(count, "ocupante", "ocupantes");

    public static string Errors(int count) => Count(count, "erro", "erros");

    public static string Warnings(int count) => Count(count, "aviso", "avisos");

    public static string Sides(int count) => Count(count, "testada", "testadas");

    public static string Files(int count) => Count(count, "arquivo", "arquivos");

    /// <summary>
    /// Written out in full because the adjective also agrees in number: "área pública" becomes
    /// "áreas públicas".
    /// </summary>
    public static string PublicAreas(int count) => count switch
    {
        1 => "1 área pública",
        0 => "nenhuma área pública",
        _ => $"{Number(count)} áreas públicas",
    };

    /// <summary>"2 erros e 1 aviso" — either part can be absent, none is the clean state.</summary>
    public static string Issues(int errors, int warnings)
        => errors == 0 && warnings == 0 ? "sem pendências"
            : errors != 0 && warnings != 0 ? $"{Errors(errors)} e {Warnings(warnings)}"
                : errors != 0 ? Errors(errors)
                    : Warnings(warnings);

    /// <summary>Two-decimal square metres, the rounding the quadro uses.</summary>
    public static string SquareMeters(double value) => Zero(value).ToString("N2", Pt) + " m²";

    /// <summary>
    /// Unlike the table cells, this format puts a space before the percent sign.
    /// </summary>
    public static string Percent(double value) => Zero(value).ToString("0.00", Pt) + " %";

    /// <summary>0,0000 prints as 0,00: rounding residue is not a percentage.</summary>
    public static double Zero(double value) => Math.Abs(value) < 0.005 ? 0 : value;

    /// <summary>Joins the trimmed non-blank parts with <paramref name="separator"/>.</summary>
    public static string Join(string separator, params string?[] parts)
        => string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
}
