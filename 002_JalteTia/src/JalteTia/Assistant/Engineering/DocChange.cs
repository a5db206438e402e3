using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One tracked passage change — where it sits, who made it and when, whether it is still
/// pending, and the passage's text on either side.
/// </summary>
public sealed record DocChange(
    string ParagraphId,
    string DocumentId,
    string Piece,
    string Passage,
    DocOrigin Author,
    DateTime At,
    bool Pending,
    string Before,
    string After)
{
    /// <summary>The word diff of Before against After — <see cref="DocDiff.Compare"/>.</summary>
    public DocDiffResult Diff { get; } = DocDiff.Compare(Before, After);

    /// <summary>The author's label, used as text.</summary>
    public string AuthorText => Author switch
    {
        DocOrigin.Ai => StringTable.GetString5323(),
        DocOrigin.User => StringTable.GetString5322(),
        _ => StringTable.GetString1036(),
    };

    /// <summary>"<see cref="Piece"/>, <see cref="Passage"/>, <see cref="AuthorText"/>, <see cref="DocDiff.When"/>, <see cref="DocDiffResult.Counts"/>" with a tail when pending.</summary>
    public string Header =>
        Piece + StringTable.GetString3085() + Passage + StringTable.GetString3085() + AuthorText
        + StringTable.GetString3085() + DocDiff.When(At) + StringTable.GetString3085() + Diff.Counts
        + (Pending ? StringTable.GetString5324() : string.Empty);
}
