/*
 * Supplies the documents panel's texts: suggestion texts, nine board texts in three groups of a, b
 * and c, One-named and plural-named pairs for changes and reveals, and a separator.
 */
namespace JalteTia.App.Commands;

// Texts the documents panel reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Res
{
    public const string DpOneSuggestion = nameof(DpOneSuggestion);
    public const string DpSuggestionsSuffix = nameof(DpSuggestionsSuffix);
    public const string DpBoard1a = nameof(DpBoard1a);
    public const string DpBoard1b = nameof(DpBoard1b);
    public const string DpBoard1c = nameof(DpBoard1c);
    public const string DpBoard2a = nameof(DpBoard2a);
    public const string DpBoard2b = nameof(DpBoard2b);
    public const string DpBoard2c = nameof(DpBoard2c);
    public const string DpBoard3a = nameof(DpBoard3a);
    public const string DpBoard3b = nameof(DpBoard3b);
    public const string DpBoard3c = nameof(DpBoard3c);
    public const string DpOneChange = nameof(DpOneChange);
    public const string DpChanges = nameof(DpChanges);
    /// <summary>
    /// Joining two texts with this separator puts its own name between them: joining "a" and "b"
    /// gives "aSepb".
    /// </summary>
    public const string Sep = nameof(Sep);
    public const string DpOneReveal = nameof(DpOneReveal);
    public const string DpReveals = nameof(DpReveals);
}
