/*
 * Renders one DocChange as three document blocks: a header, a shaded before-line marked "- " and a
 * shaded after-line marked "+ ". All colours come from the shared DocCompareColors.
 */
namespace JalteTia.Assistant.Engineering;

public sealed record DocCompareSet(IReadOnlyDictionary<string, DocChange> Changes, DocCompareColors Colors)
{
    public IEnumerable<DocxBlock> Blocks(DocChange x)
    {
        yield return new DocxBlock(string.Empty) { Left = true, KeepNext = true, Spans = new[] { new DocxSpan(x.Header, true, false, null, Colors.Header) } };
        yield return new DocxBlock(string.Empty) { Left = true, KeepNext = true, Tight = true, Shade = Colors.RemovedBg, Spans = [new DocxSpan("- ", true, false, null, Colors.RemovedText), .. Spans(x.Diff.Before, DiffKind.Removed, Colors.RemovedWord, Colors.RemovedText)] };
        yield return new DocxBlock(string.Empty) { Left = true, KeepNext = true, Tight = true, Shade = Colors.AddedBg, Spans = [new DocxSpan("+ ", true, false, null, Colors.AddedText), .. Spans(x.Diff.After, DiffKind.Added, Colors.AddedWord, Colors.AddedText)] };
    }

    /// <summary>
    /// Only tokens of the given kind get the word style. An added word sets the first flag and a
    /// removed word sets the second. Other tokens keep the plain text colour.
    /// </summary>
    private static IEnumerable<DocxSpan> Spans(IEnumerable<DiffToken> tokens, DiffKind kind, string wordStyle, string text)
    {
        // Puts one space span between tokens but not before the first, so tokens "a","b" give
        // "a"," ","b" and an empty list gives nothing.
        bool first = true;
        foreach (DiffToken token in tokens)
        {
            if (!first)
            {
                yield return new DocxSpan(" ", false, false, null, text);
            }

            first = false;
            yield return token.Kind != kind
                ? new DocxSpan(token.Text, false, false, null, text)
                : new DocxSpan(token.Text, kind == DiffKind.Added, kind == DiffKind.Removed, wordStyle, text);
        }
    }
}
