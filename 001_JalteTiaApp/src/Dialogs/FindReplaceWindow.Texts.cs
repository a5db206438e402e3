/*
 * Holds three tables of string constants for the find-and-replace dialog: DialogText for labels
 * and messages, ControlNames for control names, and AppText for the command name. Because each one
 * is a const equal to its own name, its value is compiled into the code that reads it and can
 * serve as a switch case label or an attribute argument.
 */
namespace JalteTia.App.Dialogs;

// The texts and control names the find-and-replace dialog reads and no table holds: each is its own name.
internal static class DialogText
{
    public const string AttributeText = nameof(AttributeText);
    public const string Close = nameof(Close);
    public const string Ellipsis = nameof(Ellipsis);
    public const string Find = nameof(Find);
    public const string FindLabel = nameof(FindLabel);
    public const string FindReplaceTitle = nameof(FindReplaceTitle);
    public const string MatchCase = nameof(MatchCase);
    public const string MatchesFound = nameof(MatchesFound);
    public const string NoMatches = nameof(NoMatches);
    public const string Options = nameof(Options);
    public const string ReplaceAll = nameof(ReplaceAll);
    public const string ReplaceLabel = nameof(ReplaceLabel);
    /// <summary>
    /// ReplacedSuffix, like MatchesFound and NoMatches, gives only its own name, so a status built
    /// from it shows that word.
    /// </summary>
    public const string ReplacedSuffix = nameof(ReplacedSuffix);
    public const string Results = nameof(Results);
    public const string SelectAllMatches = nameof(SelectAllMatches);
    public const string WholeWords = nameof(WholeWords);
}

/// <summary>
/// Every control name starts with FindReplace. A lookup by Name must match the whole string, case
/// included, so FindReplaceFind and FindReplaceFindText name two different controls.
/// </summary>
internal static class ControlNames
{
    public const string FindReplace = nameof(FindReplace);
    public const string FindReplaceAttributes = nameof(FindReplaceAttributes);
    public const string FindReplaceClose = nameof(FindReplaceClose);
    public const string FindReplaceFind = nameof(FindReplaceFind);
    public const string FindReplaceFindText = nameof(FindReplaceFindText);
    public const string FindReplaceMatchCase = nameof(FindReplaceMatchCase);
    public const string FindReplaceReplaceAll = nameof(FindReplaceReplaceAll);
    public const string FindReplaceReplaceText = nameof(FindReplaceReplaceText);
    public const string FindReplaceResults = nameof(FindReplaceResults);
    public const string FindReplaceSelectAll = nameof(FindReplaceSelectAll);
    public const string FindReplaceStatus = nameof(FindReplaceStatus);
    public const string FindReplaceWholeWords = nameof(FindReplaceWholeWords);
}

/// <summary>
/// Has one member; CommandFindReplace reads as that word itself.
/// </summary>
internal static class AppText
{
    public const string CommandFindReplace = nameof(CommandFindReplace);
}
