namespace JalteTia.Editor.Input;

/// <summary>
/// Máscara curinga no estilo do AutoCAD: uma máscara
/// simples, ou várias separadas por vírgula; letras ignoram caixa.
/// <list type="bullet">
///     <item><c>*</c> — qualquer texto (até vazio).</item>
///     <item><c>?</c> — exatamente um qualquer caractere.</item>
///     <item><c>#</c> — exatamente um dígito (0‑9).</item>
///     <item><c>@</c> — exatamente uma letra.</item>
///     <item><c>.</c> — um caractere que não é letra nem dígito.</item>
///     <item><c>[abc]</c> — um caractere do conjunto; <c>[a-z]</c> um intervalo.</item>
///     <item><c>[~abc]</c> — a negação: qualquer caractere <i>fora</i> do conjunto.</item>
///     <item><c>`x</c> — o caractere literal <c>x</c> (útil para <c>*</c> ou <c>~</c> reais).</item>
///     <item><c>~pat</c> — (prefixo) NÃO casar o padrão.</item>
///     <item>vírgula — separa padrões alternativos dentro da mesma máscara.</item>
/// </list>
/// </summary>
public static class WildcardPattern
{
    /// <summary>Se <paramref name="text"/> casa o padrão inteiro (case-insensitive).</summary>
    public static bool IsMatch(string text, string spec)
    {
        // An empty mask matches nothing, not even empty text.
        if (spec.Length == 0) return false;
        // The text and the mask are both upper-cased, so letters compare without regard to case.
        string s = text.ToUpperInvariant();
        // cada padrão da máscara, separado por vírgula (fora de `)
        foreach (string pat in Split(spec.ToUpperInvariant()))
        {
            bool neg = pat.StartsWith('~');
            bool ok = Match(s, 0, neg ? pat[1..] : pat, 0);
            // Returns on the first alternative that decides. A plain pattern counts when it
            // matches, and a "~" pattern counts when it does not. For example, "~TEMP*" accepts
            // "WALL" but not "TEMP1".
            if (neg != ok) return true;
        }
        return false;
    }

    // Separa em vírgulas respeitando `c.
    private static IEnumerable<string> Split(string p)
    {
        int start = 0;
        for (int i = 0; i < p.Length; i++)
        {
            // Skips the escaped character so that "`," stays inside a pattern. The backtick is
            // kept, and Match consumes it later.
            if (p[i] == '`') { i++; continue; }
            if (p[i] == ',') { yield return p[start..i]; start = i + 1; }
        }
        yield return p[start..];
    }

    private static bool Match(string s, int i, string p, int j)
    {
        while (j < p.Length)
        {
            char c = p[j];
            if (c == '*')
            {
                // k runs up to s.Length so that "*" can also match the empty tail.
                for (int k = i; k <= s.Length; k++)
                    if (Match(s, k, p, j + 1)) return true;
                return false;
            }
            if (i >= s.Length) return false;
            char ch = s[i];
            switch (c)
            {
                case '?': break;
                case '#': if (!char.IsDigit(ch)) return false; break;
                case '@': if (!char.IsLetter(ch)) return false; break;
                case '.': if (char.IsLetterOrDigit(ch)) return false; break;
                case '[':
                {
                    // The first "]" closes the set. An unterminated "[" makes the whole pattern
                    // fail.
                    int close = p.IndexOf(']', j + 1);
                    if (close < 0 || !Class(ch, p[(j + 1)..close])) return false;
                    j = close;
                    break;
                }
                // A trailing backtick with nothing after it falls through to default and must
                // equal the text character literally.
                case '`' when j + 1 < p.Length:
                    j++;
                    if (p[j] != ch) return false;
                    break;
                default:
                    if (c != ch) return false;
                    break;
            }
            i++;
            j++;
        }
        // The whole text must be consumed; a pattern that only matches a prefix fails.
        return i == s.Length;
    }

    private static bool Class(char ch, string set)
    {
        // A leading "~" inverts the set, so "[~0-9]" accepts any character that is not a digit.
        bool neg = set.StartsWith('~');
        if (neg) set = set[1..];
        bool inside = false;
        for (int k = 0; k < set.Length; k++)
        {
            // A range needs a character on both sides of "-". With "[A-C]", "B" is inside. In
            // "[A-]", the "-" is an ordinary member.
            if (k + 2 < set.Length && set[k + 1] == '-')
            {
                inside |= ch >= set[k] && ch <= set[k + 2];
                k += 2;
            }
            else inside |= ch == set[k];
        }
        return inside != neg;
    }
}
