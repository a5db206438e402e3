/*
 * Reads chat composer text for @ mentions and slash commands, and drives the completion popup as
 * the user types. QueryAt inspects the text up to the caret and describes the word being typed.
 * Complete turns that description into candidates from the static Mentions and Commands lists, or
 * from a caller-supplied name lookup. Apply splices the chosen candidate into the text. At send
 * time, Parse collects the finished mentions, and ContextBlock renders them with their resolved
 * context. Every comparison goes through Fold, so matching ignores case and accents.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteTia.App.Services;

/// <summary>A slash command.</summary>
/// <param name="Name">The command name (without the slash).</param>
/// <param name="Usage">Usage, as shown in the popup.</param>
/// <param name="Description">Description.</param>
public sealed record SlashCommand(string Name, string Usage, string Description);

/// <summary>What the user is completing – if anything.</summary>
public sealed record CompletionQuery(CompletionKind Kind, string Prefix, int Start, int Length, MentionKind? Mention = null);

/// <summary>One completion candidate: what is shown, and what is inserted.</summary>
public sealed record CompletionItem(string Label, string Insert, string? Hint = null, bool Reopen = false);

/// <summary>Completion in the chat composer: mentions, slash commands, and parsing the typed text.</summary>
public static partial class ChatComposer
{
    /// <summary>The mention words and what they mean.</summary>
    public static readonly IReadOnlyList<MentionInfo> Mentions =
    [
        new("seleção", MentionKind.Selection, false, "a seleção atual do canvas"),
        new("camada", MentionKind.Layer, true, "uma camada"),
        new("bloco", MentionKind.Block, true, "um bloco"),
        new("anexo", MentionKind.Attachment, true, "um anexo"),
        new("desenho", MentionKind.Drawing, false, "o desenho no canvas (rasterizado)"),
        new("vista", MentionKind.View, false, "uma vista do desenho"),
    ];

    /// <summary>The slash commands (runnable tools).</summary>
    public static readonly IReadOnlyList<SlashCommand> Commands =
    [
        new("diagnosticar", "/diagnosticar [anexo]", "traduz mensagens de compilação em português claro"),
        new("preflight", "/preflight", "verifica o LaTeX do documento sem compilar"),
        new("compilar", "/compilar", "compila o documento, ao vivo no painel à direita"),
        new("materiais", "/materiais [comprimento]", "calcula os materiais de um perfil a partir das regras"),
        new("contadores", "/contadores [prefixo]", "desenha símbolos com número no canvas, sem salvar"),
        new("nomes", "/nomes [separador] [prefixo] [seq]", "separa (ou une) um bloco pelas camadas, com nomes em sequência"),
    ];

    /// <summary>Metadata for a mention kind.</summary>
    public static MentionInfo Info(MentionKind kind) =>
        Mentions.First(m => m.Kind == kind);

    /// <summary>The token inserted for a mention: <c>@camada "Quadro 302"</c>.</summary>
    public static string Token(MentionKind kind, string? name = null)
    {
        // Info uses First, so it throws for any kind that has no entry in Mentions.
        string word = "@" + Info(kind).Word;
        if (name is null)
        {
            return word;
        }

        // Names containing whitespace are wrapped in double quotes so MentionNameRegex reads them
        // back whole; Token(Layer, "Quadro 302") gives @camada "Quadro 302".
        return word + " " + (name.Any(char.IsWhiteSpace) ? "\"" + name + "\"" : name);
    }

    /// <summary>A complete mention word.</summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_@])@(seleção|selecao|camada|bloco|anexo|desenho|vista)(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MentionRegex();

    /// <summary>The name following a mention word, quoted or bare.</summary>
    [GeneratedRegex(@"\G\s+(?:""([^""]+)""|([^\s""]+))")]
    private static partial Regex MentionNameRegex();

    /// <summary>Parses all completed mentions in the text – in order.</summary>
    public static IReadOnlyList<ChatMention> Parse(string text)
    {
        var mentions = new List<ChatMention>();
        // The lookarounds reject words glued to letters, digits, underscores or @, so "x@bloco"
        // and "@blocos" are not mentions; matches come left to right, so the result is in text
        // order.
        foreach (Match match in MentionRegex().Matches(text))
        {
            // The regex accepts "selecao" in any case; folding both sides maps "@SELECAO" onto the
            // "seleção" entry.
            string word = Fold(match.Groups[1].Value);
            MentionInfo info = Mentions.First(m => Fold(m.Word) == word);
            if (!info.HasName)
            {
                mentions.Add(new(info.Kind, null, match.Index, match.Length));
                continue;
            }

            // The \G anchor makes the name start right at the end of the mention word, after
            // whitespace, and never further along the text.
            Match name = MentionNameRegex().Match(text, match.Index + match.Length);
            if (name.Success)
            {
                // Group 1 is quoted content without its quotes; group 2 is a bare run containing
                // no whitespace or quote.
                string raw = name.Groups[1].Success ? name.Groups[1].Value : name.Groups[2].Value;
                // Bare names lose trailing punctuation, so "@bloco Porta," yields "Porta"; quoted
                // names stay exactly as written.
                string value = name.Groups[1].Success ? raw : raw.TrimEnd(',', '.', ';', ':', '?', '!');
                // The span runs from the @ to the end of the name, minus the trimmed punctuation.
                // For "@bloco Porta," the name match spans 6..13 and one comma is trimmed, so the
                // length is 6+7-0-1=12, covering "@bloco Porta".
                mentions.Add(new(info.Kind, value, match.Index, name.Index + name.Length - match.Index - (raw.Length - value.Length)));
            }
            else
            {
                // A named kind with no name after it still counts as a mention, with a null name,
                // spanning only the word.
                mentions.Add(new(info.Kind, null, match.Index, match.Length));
            }
        }

        return mentions;
    }

    /// <summary>Parses a slash command <c>/diagnosticar qualquer coisa</c>. Null if this is not one.</summary>
    public static (string Command, string Args)? ParseCommand(string text)
    {
        // Leading whitespace is ignored here, so "  /compilar" still parses.
        text = text.TrimStart();
        // A letter must follow the slash, so "/" or "/1" return null.
        if (text.Length < 2 || text[0] != '/' || !char.IsLetter(text[1]))
        {
            return null;
        }

        int space = text.IndexOfAny([' ', '\t', '\r', '\n']);
        // For "/Materiais 3.5" the command becomes "materiais"; it is not checked against
        // Commands.
        string command = (space < 0 ? text[1..] : text[1..space]).ToLowerInvariant();
        // The slice starts at the whitespace and Trim removes it, giving args "3.5".
        string rest = space < 0 ? string.Empty : text[space..].Trim();
        return (Fold(command), rest);
    }

    /// <summary>A mention name being typed at the end of the text.</summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_@])@(camada|bloco|anexo)\s+(?:""([^""]*)|([^\s""]*))$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MentionNameQueryRegex();

    /// <summary>A mention word being typed at the end of the text.</summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_@])@([\p{L}]*)$")]
    private static partial Regex MentionKindQueryRegex();

    /// <summary>What is being written at the caret – a command, a mention kind, or a mention name.</summary>
    public static CompletionQuery? QueryAt(string text, int caret)
    {
        // The caret is clamped so the slices below never throw.
        caret = Math.Clamp(caret, 0, text.Length);
        string before = text[..caret];

        // The end extends over the rest of the word after the caret, so a completion replaces the
        // whole word, not just the typed part.
        int end = caret;
        while (end < text.Length && !char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        // Command completion applies only while the text before the caret starts with '/' and has
        // no whitespace, i.e. while the first word is still being typed.
        if (before.StartsWith('/') && !before.Any(char.IsWhiteSpace))
        {
            return new CompletionQuery(CompletionKind.Command, before[1..], 0, end);
        }

        Match name = MentionNameQueryRegex().Match(before);
        if (name.Success)
        {
            MentionKind kind = Mentions.First(m => Fold(m.Word) == Fold(name.Groups[1].Value)).Kind;
            bool quoted = name.Groups[2].Success;
            // For a quoted name, the start includes the opening quote, so the inserted candidate
            // replaces it.
            int start = quoted ? name.Groups[2].Index - 1 : name.Groups[3].Index;
            // For `@camada "Qua"` with the caret at 12, start is 8 and the closing quote is at 12,
            // so the length is 5, covering `"Qua"`; with no closing quote, the range stops at the
            // caret.
            int length = quoted ? text.IndexOf('"', caret) is var c && c >= 0 ? c + 1 - start : caret - start : end - start;
            return new CompletionQuery(CompletionKind.MentionName, quoted ? name.Groups[2].Value : name.Groups[3].Value, start, length, kind);
        }

        // "@" followed by letters only, at the caret; a lone "@" yields an empty prefix, which
        // lists every kind.
        Match kindQuery = MentionKindQueryRegex().Match(before);
        if (kindQuery.Success)
        {
            return new CompletionQuery(CompletionKind.MentionKind, kindQuery.Groups[1].Value, kindQuery.Index, end - kindQuery.Index);
        }

        // Null means nothing completable is at the caret.
        return null;
    }

    /// <summary>Candidates for the query: names come from <paramref name="names"/> (mention → names).</summary>
    public static IReadOnlyList<CompletionItem> Complete(
        CompletionQuery query, Func<MentionKind, IReadOnlyList<string>>? names, int max = 8)
    {
        string prefix = Fold(query.Prefix);
        switch (query.Kind)
        {
            case CompletionKind.Command:
                // Command names are compared unfolded, which works because every name listed is
                // lowercase and unaccented.
                return [.. Commands.Where(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)).Select(c =>
                    new CompletionItem(c.Usage, "/" + c.Name + " ", c.Description)).Take(max)];

            case CompletionKind.MentionKind:
                // Reopen marks kinds that still expect a name after insertion.
                return [.. Mentions.Where(m => Fold(m.Word).StartsWith(prefix, StringComparison.Ordinal)).Select(m =>
                    new CompletionItem("@" + m.Word, "@" + m.Word + " ", m.Hint, Reopen: m.HasName)).Take(max)];

            default:
                // Relies on QueryAt setting Mention for name queries; a null lookup yields no
                // candidates.
                IReadOnlyList<string> candidates = names?.Invoke(query.Mention!.Value) ?? [];
                // Prefix matches come first, then names containing the prefix elsewhere. For
                // prefix "por", "Porta" precedes "Aporte". Duplicates differing only in case keep
                // their first occurrence.
                return [.. candidates
                    .Where(n => Fold(n).StartsWith(prefix, StringComparison.Ordinal))
                    .Concat(candidates.Where(n => !Fold(n).StartsWith(prefix, StringComparison.Ordinal) && Fold(n).Contains(prefix, StringComparison.Ordinal)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => new CompletionItem(n, (n.Any(char.IsWhiteSpace) ? "\"" + n + "\"" : n) + " "))
                    .Take(max)];
        }
    }

    /// <summary>Inserts a candidate into the text; returns the new text and the caret position.</summary>
    public static (string Text, int Caret) Apply(string text, CompletionQuery query, CompletionItem item)
    {
        // The end is clamped in case the text is shorter than the stored range.
        int end = Math.Min(text.Length, query.Start + query.Length);
        string insert = item.Insert;
        // If a space already follows the range, the candidate's trailing space is dropped to avoid
        // a double space.
        if (end < text.Length && text[end] == ' ' && insert.EndsWith(' '))
        {
            insert = insert[..^1];
        }

        string result = text[..query.Start] + insert + text[end..];
        // For "/co rest" with range 0..3 and insert "/compilar ", the result is "/compilar rest"
        // and the caret lands at 10, just past the existing space.
        return (result, query.Start + insert.Length + (insert != item.Insert ? 1 : 0));
    }

    /// <summary>The context block that is sent along.</summary>
    public static string ContextBlock(
        IReadOnlyList<(ChatMention Mention, MentionContext Context)> items)
    {
        // With no mentions there is no block at all, not even the header.
        if (items.Count == 0)
        {
            return string.Empty;
        }

        var block = new StringBuilder("Contexto (resolvido do desenho, apenas leitura):\n");
        foreach (var (mention, ctx) in items)
        {
            block.Append(Token(mention.Kind, mention.Name)).Append(" → ");
            // Unresolved mentions still get a line with a placeholder, so every mention appears.
            block.Append(ctx?.Text ?? "(não resolvi este alvo)").Append('\n');
        }

        return block.Append("--- fim do contexto ---").ToString();
    }

    /// <summary>"Seleção" → "selecao" – accent-insensitive compare.</summary>
    public static string Fold(string text)
    {
        // FormD splits accented letters into a base letter plus combining marks; dropping the
        // NonSpacingMark characters turns "Seleção" into "selecao".
        string decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        // The folded string can differ in length from the input, so it is used only for
        // comparisons, never for indexes into the original text.
        return sb.ToString();
    }
}
