namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// How the occupants' personal data goes out: CPF digits, the formatted and the masked CPF,
/// the CPF check digits, and the short form of a name (LGPD).
/// </summary>
public static class ReurbPrivacy
{
    /// <summary>Only the digits of <paramref name="text"/>.</summary>
    public static string Digits(string? text) => new((text ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>"000.000.000-00" when the CPF has its 11 digits; otherwise the text as typed, trimmed.</summary>
    public static string FormatCpf(string? cpf)
    {
        var d = Digits(cpf);
        return d.Length == 11 ? $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}" : (cpf ?? string.Empty).Trim();
    }

    /// <summary>"***.456.789-**": only the middle six digits show; empty for an empty CPF.</summary>
    public static string MaskCpf(string? cpf)
    {
        var d = Digits(cpf);
        if (d.Length == 0) return string.Empty;
        return d.Length == 11 ? $"***.{d[3..6]}.{d[6..9]}-**" : new string('*', d.Length);
    }

    /// <summary>Whether the CPF has 11 digits, not all the same, and both check digits right.</summary>
    public static bool CpfValid(string? cpf)
    {
        var d = Digits(cpf);
        if (d.Length != 11 || d.All(c => c == d[0])) return false;
        for (var n = 9; n <= 10; n++)
        {
            var sum = 0;
            for (var i = 0; i < n; i++) sum += (d[i] - '0') * (n + 1 - i);
            var check = sum * 10 % 11 % 10;
            if (check != d[n] - '0') return false;
        }
        return true;
    }

    /// <summary>The first name and the initials of the others: "Maria da Silva Souza" → "Maria S. S.".</summary>
    public static string ShortName(string? name)
    {
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 1) return words.Length == 1 ? words[0] : string.Empty;
        // Connectives ("da", "de", "dos"...) are dropped from the initials.
        string[] connectives = ["da", "das", "de", "do", "dos", "e"];
        var initials = words.Skip(1).Where(w => !connectives.Contains(w.ToLowerInvariant())).Select(w => char.ToUpperInvariant(w[0]) + ".");
        return string.Join(' ', initials.Prepend(words[0]));
    }
}

/// <summary>The land kinds of the complementary areas, each with its own layer (<see cref="ReurbStore"/>).</summary>
public static class ReurbLotType
{
    public const string Public = ReurbLists.AreaStreet;
    public const string GreenArea = "area_verde";
    public const string Institutional = "institucional";
    public const string Service = "servico";
    public const string EventSpace = "festas";
    public const string Internal = "via_interna";
}
