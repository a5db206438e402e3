using System.Globalization;
using System.Text;

namespace JalteTia.Geo.Cadastro;

/// <summary>Text rules of the register: documents (CPF/CNPJ) by their digits, names folded for
/// searching, and the field labels (each label reads as its own name).</summary>
public static class CadastroText
{
    /// <summary>The digits of a text, in order.</summary>
    public static string Digits(string? text) => new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>A name as searched: lower case, without accents, single spaces, trimmed.</summary>
    public static string Fold(string? text)
    {
        var decomposed = (text ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
            else sb.Append(c);
        }
        return sb.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Whether a text holds a CPF (11 digits) or a CNPJ (14 digits).</summary>
    public static bool LooksLikeDocument(string? text) => Digits(text).Length is 11 or 14;

    /// <summary>Whether every word of a folded query starts some word of a folded name.</summary>
    public static bool MatchesWords(string foldedName, string foldedQuery)
    {
        var words = foldedName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return foldedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(q => words.Any(w => w.StartsWith(q, StringComparison.Ordinal)));
    }

    /// <summary>The last four digits of a document, the only part kept in plain text.</summary>
    public static string Tail(string? document)
    {
        var digits = Digits(document);
        return digits.Length <= 4 ? digits : digits[^4..];
    }

    /// <summary>A document shown by its tail only: "***.***.*89-01" for a CPF,
    /// "**.***.***/**01-23" for a CNPJ; empty without a tail.</summary>
    public static string Mask(string? tail, bool company)
    {
        var t = Digits(tail);
        if (t.Length == 0) return string.Empty;
        t = t.PadLeft(4, '*');
        return company ? $"**.***.***/**{t[..2]}-{t[2..]}" : $"***.***.*{t[..2]}-{t[2..]}";
    }

    /// <summary>A CPF or CNPJ with its dots, slash and dash; any other text trimmed.</summary>
    public static string Format(string? document)
    {
        var d = Digits(document);
        return d.Length switch
        {
            11 => $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}",
            14 => $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}",
            _ => (document ?? string.Empty).Trim(),
        };
    }

    public static string Q1 => nameof(Q1);
    public static string Q2 => nameof(Q2);
    public static string Q3 => nameof(Q3);
    public static string Q4 => nameof(Q4);
    public static string Q5 => nameof(Q5);
    public static string Q6 => nameof(Q6);
    public static string Q7 => nameof(Q7);
    public static string Q9 => nameof(Q9);
    public static string Q10 => nameof(Q10);
    public static string Q11 => nameof(Q11);
    public static string Q12 => nameof(Q12);
    public static string Q13 => nameof(Q13);
    public static string Q14 => nameof(Q14);
    public static string Q15 => nameof(Q15);
    public static string Q16 => nameof(Q16);
    public static string Q17 => nameof(Q17);
    public static string Q18 => nameof(Q18);
    public static string Q19 => nameof(Q19);
    public static string Q20 => nameof(Q20);
    public static string Q64 => nameof(Q64);
    public static string Q65 => nameof(Q65);
    public static string Q66 => nameof(Q66);
    public static string Q67 => nameof(Q67);
    public static string Q68 => nameof(Q68);
    public static string Q69 => nameof(Q69);
    public static string Q18B => nameof(Q18B);
}
