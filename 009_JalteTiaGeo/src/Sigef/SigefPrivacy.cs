using System.Text.RegularExpressions;

namespace JalteTia.Geo.Sigef;

/// <summary>Keeps people's CPF numbers out of what the program shows and stores from SIGEF
/// files: only the middle six digits stay.</summary>
public static partial class SigefPrivacy
{
    /// <summary>A document masked when it is a CPF ("***.456.789-**"); a CNPJ (a company's,
    /// public) or anything else is returned trimmed.</summary>
    public static string Mask(string? document)
    {
        var text = (document ?? string.Empty).Trim();
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return digits.Length == 11 ? $"***.{digits[3..6]}.{digits[6..9]}-**" : text;
    }

    /// <summary>A text with every CPF in it masked.</summary>
    public static string MaskAll(string? text) =>
        CpfPattern().Replace(text ?? string.Empty, m => Mask(m.Value));

    [GeneratedRegex(@"(?<!\d)\d{3}\.?\d{3}\.?\d{3}-?\d{2}(?!\d)")]
    private static partial Regex CpfPattern();
}
