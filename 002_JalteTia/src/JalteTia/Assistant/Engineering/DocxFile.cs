namespace JalteTia.Assistant.Engineering;

// The fixed words of a DOCX model that DocxFill looks for: the data-protection clause (and its
// translations) a paragraph must hold to receive the notice, and the marker kind of that notice.
// Hidden strings no table holds: each returns its own name.
public static class DocxFile
{
    public static string LgpdClause => nameof(LgpdClause);
    public static string LgpdClauseFrench => nameof(LgpdClauseFrench);
    public static string LgpdClauseSpanish => nameof(LgpdClauseSpanish);
    public static string LgpdKind => nameof(LgpdKind);
}
