using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Localization;

namespace JalteTia.Assistant.Engineering;

// The cached filters and the lookup tables that the fill passes of DocxFill use.
public static partial class DocxFill
{
    /// <summary>The legacy paragraph wordings (normalized) and the marker each becomes.</summary>
    private static (string, string)[] FillPairs() =>
    [
        (NormalizeText(StringTable.LegacyGeneralText()), GeneralMarker),
        (NormalizeText(StringTable.LegacyNoteText()), NoteMarker),
        (NormalizeText(StringTable.LegacyLgpdText()), LgpdMarker),
    ];

    /// <summary>The SHA-256 hashes of the stock banner images and of the stock site QR images,
    /// each list split at ';'.</summary>
    private static (HashSet<string>, HashSet<string>) SplitSquareImageHashes() =>
        (new HashSet<string>(StringTable.BannerImageHashes().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase),
         new HashSet<string>(StringTable.SiteImageHashes().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase));

    private sealed class MarkerLookup
    {
        public string TargetKey = string.Empty;

        internal bool MatchesKey((string, string) pair) => string.Equals(pair.Item1, TargetKey, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MarkerMatchFilter
    {
        public DocumentContext SourceContent = null!;

        /// <summary>Brand markers were filled by the text pass; only the other tokens are left.</summary>
        internal bool HasNoMarker(Match match) => SourceContent.Content.Brand.Marker(match.Groups[1].Value) == null;
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();
        public static Func<OpenXmlElement, bool>? ElementNamespaceFilter;
        public static Func<Paragraph, bool>? PlainBodyParagraphFilter;

        /// <summary>A WordprocessingML text element: a typed Text, or one the SDK left unknown (as
        /// inside fallback content), whose content is then rewritten.</summary>
        internal bool IsNamedElementInNamespace(OpenXmlElement e) =>
            e.NamespaceUri == WordprocessingNamespace && e.LocalName == "t";

        /// <summary>A paragraph outside tables and text boxes.</summary>
        internal bool IsPlainBodyParagraph(Paragraph p) =>
            !p.Ancestors<TableCell>().Any() && !p.Ancestors<TextBoxContent>().Any();

        /// <summary>A blank rule to sign or fill by hand.</summary>
        internal bool ParagraphIsPlaceholder(Paragraph p) => BlankRuleRegex().IsMatch(TextOf(p));

        internal IEnumerable<Run> RunsOfParagraph(Paragraph p) => p.Elements<Run>();

        /// <summary>The run left holding the sketch token.</summary>
        internal bool RunTextEqualsSentinel(Run r) => r.InnerText == "{" + StringTable.BDe() + "}";

        /// <summary>A paragraph under a signature rule.</summary>
        internal bool ParagraphIsSelected(Paragraph p) => HasLeadingMarker(p);
    }
}
