using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteTia.Editor.Input;

/// <summary>What an in-place mtext edit produced – the new raw string and the selection to put
/// back afterwards, as ints so this stays UI-free and unit-testable.</summary>
public readonly record struct EditResult(string Text, int SelectionStart, int SelectionLength);

/// <summary>Pure string producers behind the in-place mtext editor and its toolbar formatting buttons –
/// the raw ↔ editor translation and every span edit. No UI.</summary>
public static class MTextEditorText
{
    /// <summary>
    /// Compiled once and shared; Bullets runs it on every line, and only its first group (the
    /// leading paragraph codes) is used.
    /// </summary>
    private static readonly Regex ParagraphCodes = new(Tokens.ParagraphPattern, RegexOptions.CultureInvariant);

    /// <summary>The list marker a bullet/number/letter toolbar command puts in front of each selected line.</summary>
    public enum BulletKind
    {
        /// <summary>No list marker.</summary>
        Off,
        Bullet,
        Number,
        Letter
    }

    /// <summary>Raw form → editor form: each \P becomes a real newline, every other escape pair is copied unchanged.</summary>
    public static string ToEditor(string raw)
    {
        var result = new StringBuilder(raw.Length);

        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];

            // A backslash as the last character has no partner, so it falls through and is copied
            // alone.
            if (c == '\\' && i + 1 < raw.Length)
            {
                if (raw[i + 1] == 'P')
                    result.Append('\n');
                else
                    result.Append(c).Append(raw[i + 1]);
                // Skips the partner character, so an escaped backslash followed by P is copied as
                // a pair and never becomes a newline.
                i++;

                continue;
            }

            result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>Editor form → raw form: line breaks back to \P, every other escape preserved as-is.</summary>
    public static string FromEditor(string text) =>
        text.Replace(Tokens.Nel, Tokens.Lf, StringComparison.Ordinal).Replace('\r', '\n')
            .Replace(Tokens.Lf, Tokens.Np, StringComparison.Ordinal);

    /// <summary>Wraps the selected range in a formatting group with the given code and selects the original text
    /// inside it.</summary>
    /// <param name="text">Full mtext body (raw, with \P escapes)</param>
    /// <param name="start">Selection start index</param>
    /// <param name="length">Selection length</param>
    /// <param name="code">Escape code without the backslash</param>
    /// <returns>The new text, with the original text selected just after the group opener and the code.</returns>
    public static EditResult Wrap(string text, int start, int length, string code)
    {
        (start, length) = Clamp(text, start, length);
        var control = text.Substring(start, length);
        // The selection keeps its characters; only the group opener, the code and the closer are
        // added around it.
        var wrapped = $"{text[..start]}{Tokens.Cd}{code}{control}{Tokens.Ce}{text[(start + length)..]}";
        // The original text starts after the opener and the code; for code "L" and start 4 it is
        // selected from 4 + opener length + 1.
        return new EditResult(wrapped, start + Tokens.Cd.Length + code.Length, length);
    }

    /// <summary>Stacks a selection. Returns null when the selection has no '/', '#' or '^' after its first character
    /// or spans a line break.</summary>
    /// <param name="text">Full mtext body (raw, with \P escapes)</param>
    /// <param name="start">Selection start index</param>
    /// <param name="length">Selection length</param>
    public static EditResult? Stack(string text, int start, int length)
    {
        (start, length) = Clamp(text, start, length);
        var control = text.Substring(start, length);

        // A separator at index 0 counts as absent, so "/2" is refused while "1/2" is stacked.
        if (control.IndexOfAny(['/', '#', '^']) < 1 || control.Contains('\n', StringComparison.Ordinal))
            return null;

        // Terminator characters inside the selection are swapped before the closing terminator is
        // added, so they cannot end the stack code early.
        var wrapped = $"{Tokens.Sc}{control.Replace(Tokens.E, Tokens.Cr, StringComparison.Ordinal)}{Tokens.E}";
        return new EditResult($"{text[..start]}{wrapped}{text[(start + length)..]}", start, wrapped.Length);
    }

    /// <summary>Sets the alignment of the paragraph (line) containing the caret. An alignment code already at the front
    /// of that paragraph is replaced by the new one.</summary>
    /// <param name="text">Full mtext body (raw, with \P escapes)</param>
    /// <param name="caret">Caret offset</param>
    /// <param name="alignment">The alignment character written into the code</param>
    public static EditResult AlignParagraph(string text, int caret, char alignment)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        // Searching from caret - 1 finds the newline just before the caret, so a caret sitting
        // right after a newline belongs to the new line.
        var lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var align = $"{Tokens.A}{alignment}{Tokens.E}";
        var removeLength = AlignIntroducerLength(text, lineStart);
        var withAlignment = $"{text[..lineStart]}{align}{text[(lineStart + removeLength)..]}";

        // The caret moves by the difference between the new and the removed code lengths, so it
        // stays on the same character.
        return new EditResult(withAlignment, caret - removeLength + align.Length, 0);
    }

    /// <summary>The height escape code for a new height.</summary>
    public static string HeightCode(double height) =>
        Tokens.H + height.ToString(Tokens.Round, CultureInfo.InvariantCulture) + Tokens.E;

    /// <summary>The color escape code for a color index.</summary>
    public static string ColorCode(int index) =>
        $"{Tokens.C}{index.ToString(CultureInfo.InvariantCulture)}{Tokens.E}";

    /// <summary>The font escape code for a font – an SHX name, or a TrueType face with bold and italic flags.</summary>
    public static string FontCode(string font, bool shx, bool bold = false, bool italic = false)
    {
        if (shx)
            return $"{Tokens.F}{font}{Tokens.E}";

        static string Bit(bool on) => on ? Tokens.On : Tokens.Off;

        return $"{Tokens.Ttf}{font}{Tokens.Bar}{Bit(bold)}{Tokens.Ii}{Bit(italic)}{Tokens.E}";
    }

    /// <summary>Stacks the selection as a superscript or subscript. Returns null for an empty selection or one that
    /// spans a line break.</summary>
    /// <param name="text">Full mtext body (raw, with \P escapes)</param>
    /// <param name="start">Selection start index</param>
    /// <param name="length">Selection length</param>
    /// <param name="superscript">true to superscript; false to subscript</param>
    public static EditResult? Script(string text, int start, int length, bool superscript)
    {
        (start, length) = Clamp(text, start, length);
        var control = text.Substring(start, length);

        if (control.Length == 0 || control.Contains('\n', StringComparison.Ordinal))
            return null;

        var safe = control.Replace(Tokens.E, Tokens.Cr, StringComparison.Ordinal);
        // The separator goes after the text for superscript and before it for subscript.
        var wrapped = $"{Tokens.Sc}{(superscript ? $"{safe}{Tokens.X}" : $"{Tokens.X}{safe}")}{Tokens.E}";
        return new EditResult($"{text[..start]}{wrapped}{text[(start + length)..]}", start, wrapped.Length);
    }

    /// <summary>Upper- or lower-cases the selection – only the characters of words inside the range.</summary>
    public static EditResult ChangeCase(string text, int start, int length, bool upper)
    {
        (start, length) = Clamp(text, start, length);
        var chars = text.ToCharArray();

        // Only letters inside words change; escape codes and %% sequences are skipped by Words, so
        // their code letters keep their case.
        foreach (var (ws, wl) in Words(text).Select(w => (w.Start, w.Length)))
            for (var i = Math.Max(ws, start); i < Math.Min(ws + wl, start + length); i++)
                chars[i] = upper
                    ? char.ToUpper(chars[i], CultureInfo.GetCultureInfo(Tokens.Culture))
                    : char.ToLower(chars[i], CultureInfo.GetCultureInfo(Tokens.Culture));

        return new EditResult(new string(chars), start, length);
    }

    /// <summary>Inserts a value at the position, or over the selection, and puts the caret after it.</summary>
    public static EditResult Insert(string text, int start, int length, string value)
    {
        (start, length) = Clamp(text, start, length);
        // A value replaces the whole selection; an empty value just deletes it, with the caret
        // left at start.
        return new EditResult($"{text[..start]}{value}{text[(start + length)..]}", start + value.Length, 0);
    }

    /// <summary>The words' (start, length, text), in order, skipping escapes and %% codes.</summary>
    public static IEnumerable<(int Start, int Length, string Text)> Words(string text)
    {
        var i = 0;

        while (i < text.Length)
        {
            var c = text[i];

            if (c == '\\' && i + 1 < text.Length)
            {
                if (Tokens.Introducers.Contains(text[i + 1], StringComparison.Ordinal))
                {
                    // A code with an argument runs to its ';'; with no ';' left the rest of the
                    // text counts as code and yields no words.
                    var semi = text.IndexOf(';', i + 2);
                    i = semi < 0 ? text.Length : semi + 1;
                }
                else
                    i += 2;

                continue;
            }

            var bv32 = c == '%' && i + 2 < text.Length && text[i + 1] == '%';

            if (bv32)
            {
                // A digit after %% is taken as %%nnn, five characters, shortened at the end of the
                // text; any other is a three-character code.
                i += char.IsDigit(text[i + 2]) ? Math.Min(5, text.Length - i) : 3;
                continue;
            }

            if (!char.IsLetter(c))
            {
                i++;
                continue;
            }

            var start = i;

            i++;

            // An apostrophe or hyphen stays in the word only between letters, so "don't" is one
            // word but a trailing "-" is not.
            while (i < text.Length && (char.IsLetter(text[i])
                                       || (text[i] is '\'' or '-' && i + 1 < text.Length &&
                                           char.IsLetter(text[i + 1]) && i > start)))
                i++;

            yield return (start, i - start, text.Substring(start, i - start));
        }
    }

    /// <summary>The index of the next match from a position, wrapping to the top; -1 if there is none.</summary>
    public static int FindNext(string text, string query, int from, bool matchCase, bool wholeWord)
    {
        if (query.Length == 0)
            return -1;

        // Case-insensitive search follows the current culture, so results can differ between
        // machines.
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;

        // Search forward from there, then wrap to the top and try again.
        foreach (var regionStart in new[] { Math.Clamp(from, 0, text.Length), 0 })
        {
            // The second pass starts at 0 and also rescans the first region; it can only return a
            // hit found there if that hit failed the whole-word test, which it fails again.
            var hit = text.IndexOf(query, regionStart, comparison);

            while (hit >= 0)
            {
                if (!wholeWord || WholeWord(text, hit, query.Length))
                    return hit;

                // Steps one character at a time, so overlapping candidates are tried when the
                // first is rejected.
                hit = hit + 1 < text.Length ? text.IndexOf(query, hit + 1, comparison) : -1;
            }
        }

        return -1; // no match at all
    }

    /// <summary>Replace-all: every match replaced, with the number of replacements.</summary>
    public static (string Text, int Count) ReplaceAll(string text, string query, string replacement, bool matchCase,
        bool wholeWord)
    {
        if (query.Length == 0)
            return (text, 0);

        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
        var result = new StringBuilder();
        var replaced = 0;
        var copied = 0;

        var hit = text.IndexOf(query, comparison);

        while (hit >= 0)
        {
            if (!wholeWord || WholeWord(text, hit, query.Length))
            {
                result.Append(text, copied, hit - copied).Append(replacement);
                copied = hit + query.Length;
                replaced++;
            }

            // After any hit, including one rejected as not a whole word, the search resumes past
            // its full length, so matches never overlap.
            hit = hit + query.Length <= text.Length ? text.IndexOf(query, hit + query.Length, comparison) : -1;
        }

        result.Append(text, copied, text.Length - copied);
        return (result.ToString(), replaced);
    }

    /// <summary>Removes formatting codes and group braces from the selection, or from the whole text when nothing is
    /// selected. The cleaned part is selected afterwards.</summary>
    /// <param name="text">Mtext body (raw, with \P escapes)</param>
    /// <param name="start">Selection start</param>
    /// <param name="length">Selection length; 0 cleans the whole text</param>
    public static EditResult StripFormatting(string text, int start, int length)
    {
        (start, length) = Clamp(text, start, length);

        if (length == 0)
            // An empty selection cleans the whole text.
        {
            length = text.Length;
            start = 0;
        }

        var facet = text.Substring(start, length);
        var kept = new StringBuilder(facet.Length);

        for (var i = 0; i < facet.Length; i++)
        {
            var c = facet[i];

            // Every brace in the range goes, including ones whose partner lies outside it.
            if (c is '{' or '}')
                continue;

            if (c != '\\' || i + 1 >= facet.Length)
            {
                kept.Append(c);
                continue;
            }

            var code = facet[i + 1];

            // These toggles have no argument, so only the two characters are dropped.
            if (code is 'K' or 'L' or 'O' or 'k' or 'l' or 'o')
            {
                i++;
                continue;
            }

            if (code is 'A' or 'C' or 'c' or 'F' or 'f' or 'H' or 'Q' or 'T' or 'W')
            {
                var semi = facet.IndexOf(';', i + 2);
                // Lands on the ';', and the loop's i++ skips it; with no ';' the rest of the range
                // is dropped.
                i = semi < 0 ? facet.Length : semi;
                continue;
            }

            // Any other escape, such as \P or an escaped brace, is kept as a pair so the text it
            // stands for survives.
            kept.Append(c).Append(code);
            i++;
        }

        var cleaned = kept.ToString();
        return new EditResult(text[..start] + cleaned + text[(start + length)..], start, cleaned.Length);
    }

    /// <summary>Puts a bullet, number or letter (or nothing) at the front of each line the selection touches, after the
    /// line's leading paragraph codes. Numbers count from 1 and letters run a–z.</summary>
    public static EditResult Bullets(string text, int start, int length, BulletKind kind)
    {
        (start, length) = Clamp(text, start, length);

        var allStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        // The range grows to whole lines: from the start of the first touched line to the end of
        // the last.
        var endPoint = text.IndexOf('\n', start + length);
        var allEnd = endPoint < 0 ? text.Length : endPoint;

        var updated = text.Substring(allStart, allEnd - allStart).Split('\n')
            .Select((line, index) =>
            {
                string prefix;
                var specification = ParagraphCodes.Match(line);

                if (specification.Success)
                    prefix = specification.Groups[1].Value;
                else if (line.StartsWith(Tokens.A, StringComparison.Ordinal) && line.IndexOf(';') is var semi && semi > 0)
                    prefix = line[..(semi + 1)];
                else
                    prefix = string.Empty;

                // The regex match may be longer than its first group; the text the match spans but
                // the group omits is dropped from the line.
                var rest = specification.Success ? line[specification.Length..] : line[prefix.Length..];

                // Off writes no marker, and markers already on a line are not removed, so repeated
                // use adds another marker each time.
                var marker = kind switch
                {
                    BulletKind.Bullet => Tokens.Hy,
                    BulletKind.Number => $"{(index + 1).ToString(CultureInfo.InvariantCulture)}{Tokens.ListSuffix}",
                    BulletKind.Letter => $"{(char)('a' + index % 26)}{Tokens.ListSuffix}",
                    _ => string.Empty
                };

                return prefix + marker + rest;
            });

        var replacement = string.Join('\n', updated);
        var wrapped = $"{text[..allStart]}{replacement}{text[allEnd..]}";
        return new EditResult(wrapped, allStart, replacement.Length);
    }

    /// <summary>The length of the alignment code at the start of the line, or 0 if there isn't one – so changing a
    /// paragraph's alignment swaps the code rather than stacking another on top of it.</summary>
    private static int AlignIntroducerLength(string text, int lineStart)
    {
        foreach (var align in new[] { Tokens.A, Tokens.Ap })
            if (string.CompareOrdinal(text, lineStart, align, 0, align.Length) == 0)
            {
                // The code counts only if its ';' falls on the same line; otherwise nothing is
                // replaced and a new code is added in front.
                var semi = text.IndexOf(';', lineStart + align.Length);
                var newline = text.IndexOf('\n', lineStart);

                if (semi > 0 && (newline < 0 || semi < newline))
                    return semi + 1 - lineStart;
            }

        return 0;
    }

    /// <summary>Whether the range is bounded by characters that are not letters or digits.</summary>
    private static bool WholeWord(string text, int start, int length)
    {
        // Text edges count as boundaries, and underscores count as non-word characters.
        return (start == 0 || !char.IsLetterOrDigit(text[start - 1])) &&
               (start + length >= text.Length || !char.IsLetterOrDigit(text[start + length]));
    }

    /// <summary>The selection, clamped to the text's bounds.</summary>
    private static (int Start, int Length) Clamp(string text, int start, int length)
    {
        start = Math.Clamp(start, 0, text.Length);
        // Start is clamped first, so length never runs past the end.
        length = Math.Clamp(length, 0, text.Length - start);
        return (start, length);
    }
}
