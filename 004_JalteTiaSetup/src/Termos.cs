using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteTia.Setup;

/// <summary>Contrato de licença, lido de um recurso de texto embutido no instalador.</summary>
public static class Termos
{
    public static string Texto()
    {
        Assembly asm = typeof(Termos).Assembly;
        using Stream? s = asm.GetManifestResourceStream("JalteTia.Setup.Termos.txt");
        // A missing resource yields empty text, which Paragrafos turns into an empty list.
        if (s == null)
            return "";
        using var leitor = new StreamReader(s, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return leitor.ReadToEnd();
    }

    /// <summary>Parágrafos prontos para exibição: a cláusula-título — "&lt;n&gt;. NOME EM MAIÚSCULAS" —
    /// ganha destaque, como a letra forte do documento original.</summary>
    public static IReadOnlyList<Paragrafo> Paragrafos(string texto)
    {
        var saida = new List<Paragrafo>();
        var atual = new StringBuilder();
        bool primeiro = true;

        // Emits the text gathered so far as one paragraph; the very first paragraph is always
        // highlighted because it holds the document title.
        void Fechar()
        {
            if (atual.Length == 0)
                return;
            string corpo = atual.ToString();
            saida.Add(new Paragrafo(corpo, primeiro || Clausula.IsMatch(corpo)));
            primeiro = false;                                  // o título é a primeira linha
            atual.Clear();
        }

        // Strips a leading BOM and normalises CRLF so only bare newlines split lines.
        foreach (string linha in texto.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n'))
        {
            string t = linha.Trim();
            if (t.Length == 0) { Fechar(); continue; }
            // A new numbered item, sub-item or lettered item starts a new paragraph even without a
            // blank line before it, e.g. "2.1." or "b)".
            if (Inicio.IsMatch(t) || Clausula.IsMatch(t))
                Fechar();
            if (atual.Length > 0)
                atual.Append(' ');
            atual.Append(t);
            // A clause heading such as "3. PAGAMENTO" is closed at once so the body text never
            // merges into it.
            if (Clausula.IsMatch(t))
                Fechar();                                     // título fica só, ganha destaque
        }
        Fechar();
        return saida;
    }

    /// <summary>
    /// Heading: number, dot, space, then an uppercase letter followed only by uppercase letters,
    /// spaces and , ; : -. One lowercase letter disqualifies it.
    /// </summary>
    private static readonly Regex Clausula = new(@"^\d+\.\s+\p{Lu}[\p{Lu}\s,;:-]+$");
    private static readonly Regex Inicio = new(@"^(\d+\.\d+\.|[a-z]\)|\d+\.\s)");

    public sealed class Paragrafo
    {
        public Paragrafo(string texto, bool titulo) { Texto = texto; Titulo = titulo; }
        public string Texto { get; }
        public bool Titulo { get; }
    }
}
