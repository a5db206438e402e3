namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The CSS colors for showing a document comparison — background, word, and text for
/// each polarity, plus the header.
/// </summary>
public sealed record DocCompareColors(
    string RemovedBg,
    string RemovedWord,
    string RemovedText,
    string AddedBg,
    string AddedWord,
    string AddedText,
    string Header)
{
    /// <summary>
    /// Must be assigned before it is invoked; the property has no default factory.
    /// </summary>
    public static Func<DocCompareColors> Theme { get; set; }
}
