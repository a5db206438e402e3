namespace JalteTia.Core.Text;

// Decodificação de códigos de controle e marcação de texto CAD:
// - código de controle em TEXTO (`%%c` diâmetro, `%%d` grau, `%%p` ±, `%%nnn` caractere por
//   código): o DXF entrega literal e a decodificação é do consumidor;
// - MTEXT: `\P` é QUEBRA DE LINHA, `\f…;` e demais códigos de formatação são descartados até
//   o `;`, chaves de grupo somem.
// Saída vai já decodificada: o renderizador desenha o caractere real, nunca o código.
public static class TextCodes
{
    public const char DiameterSign = '⌀';

    /// <summary>
    /// Codes match case-insensitively; a "%%" with fewer than one character after it is copied as
    /// is. Text without "%%" is returned unchanged, with no allocation.
    /// </summary>
    public static string DecodeSpecialCodes(string text)
    {
        if (!text.Contains("%%", StringComparison.Ordinal))
            return text;
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '%' && i + 2 < text.Length && text[i + 1] == '%')
            {
                char k = char.ToLowerInvariant(text[i + 2]);
                switch (k)
                {
                    case 'c': sb.Append('⌀'); i += 2; continue;   // diâmetro
                    case 'd': sb.Append('°'); i += 2; continue;   // grau
                    case 'p': sb.Append('±'); i += 2; continue;   // mais/menos
                    case '%': sb.Append('%'); i += 2; continue;   // % literal
                    case 'o': case 'u': case 'k': i += 2; continue; // sobre/subtraço/strike: marcas sem desenho
                    default:
                        if (char.IsDigit(k))                       // %%nnn → caractere por código
                        {
                            // At most three digits are read, so "%%1234" becomes the character for
                            // 123 followed by "4".
                            int j = i + 2;
                            while (j < text.Length && j < i + 5 && char.IsDigit(text[j])) j++;
                            if (int.TryParse(text.AsSpan(i + 2, j - i - 2), System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out int code))
                            { sb.Append((char)code); i = j - 1; continue; }
                        }
                        // An unknown code falls through and emits its first '%' as a literal; the
                        // loop then sees the second '%' on its own.
                        break;
                }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    // MTEXT → parágrafos já em texto final. `\P` separa parágrafos.
    public static System.Collections.Generic.List<string> MTextToParagraphs(string raw)
    {
        var paragraphs = new System.Collections.Generic.List<string>();
        var sb = new System.Text.StringBuilder(raw.Length);
        int i = 0;
        while (i < raw.Length)
        {
            char c = raw[i];
            if (c == '\\' && i + 1 < raw.Length)
            {
                char n = raw[i + 1];
                switch (n)
                {
                    // \P and \N both close the current paragraph, so an empty paragraph is kept
                    // between two consecutive breaks.
                    case 'P': paragraphs.Add(sb.ToString()); sb.Clear(); i += 2; continue; // \P quebra
                    case 'N': paragraphs.Add(sb.ToString()); sb.Clear(); i += 2; continue; // coluna ≈ linha
                    case '~': sb.Append('\u00A0'); i += 2; continue;                       // espaço fixo
                    case '\\': case '{': case '}': sb.Append(n); i += 2; continue;         // escapes
                    case 'S':                                                              // empilhado n^x ou n/x: vira n/x
                        {
                            // A stacked fraction with no ';' consumes the rest of the string as
                            // its body.
                            int semi = raw.IndexOf(';', i + 2);
                            if (semi < 0) semi = raw.Length;
                            string body = raw.Substring(i + 2, semi - (i + 2));
                            sb.Append(body.Replace('^', '/').Replace('#', '/'));
                            i = semi + 1; continue;
                        }
                    case 'f': case 'F': case 'H': case 'W': case 'T': case 'Q': case 'A': case 'C':
                    case 'p': case 't': case 'w': case 'h': case 'q': case 'c': case 'a': // fonte/altura/largura/rastreio/oblíqua/cor/alinh.
                        {
                            // A formatting code with no ';' drops everything after it.
                            int semi = raw.IndexOf(';', i + 2);
                            i = semi < 0 ? raw.Length : semi + 1; continue; // até o ";" — códigos de controle não desenham
                        }
                    case 'U':                                                              // \U+00B0
                        // Exactly four hex digits are required after "\U+"; anything shorter falls
                        // through and the backslash is kept as text.
                        if (i + 6 < raw.Length && raw[i + 2] == '+' && int.TryParse(raw.AsSpan(i + 3, 4),
                            System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int u))
                        { sb.Append((char)u); i += 7; continue; }
                        break;
                    case 'O': case 'o': case 'L': case 'l': case 'K': case 'k':
                        i += 2; continue; // sobre/subtraço/strike: marcas, sem glifo
                }
            }
            // Braces are dropped here only when unescaped, since the escaped forms were handled
            // above.
            if (c == '{' || c == '}') { i++; continue; } // chaves de grupo somem na decodificação
            if (c == '\r') { i++; continue; }
            if (c == '\n') { paragraphs.Add(sb.ToString()); sb.Clear(); i++; continue; }
            sb.Append(c); i++;
        }
        // The last paragraph is always added, so an empty input yields one empty paragraph.
        paragraphs.Add(sb.ToString());
        // %% codes are decoded per paragraph, after MTEXT codes are removed, so a \P can never
        // split a %% sequence.
        for (int k = 0; k < paragraphs.Count; k++) paragraphs[k] = DecodeSpecialCodes(paragraphs[k]);
        return paragraphs;
    }
}
