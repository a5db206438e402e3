/*
 * Names each kind of open REURB issue and sorts issues into those kinds. A ReurbIssueGroup carries
 * a key, singular and plural words, a hint, an action, a command and a per-lot flag. Its Title
 * joins ReurbText.Number(count) and a space with whichever of the two words ReurbText.Word picks
 * for that count. ReurbIssueGroups keeps the fixed, ordered list of groups. Of finds the group
 * whose key matches an issue's kind, first folding a few kinds onto shared keys and falling back
 * to a blank group when no key matches. Split runs every issue through Of, bundles issues by
 * group, and orders the bundles so groups holding any error come first, then by their place in the
 * list, with groups outside the list after those in it.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using global::Localization;

/// <summary>One kind of open REURB issue, in ONE place: the questions and
/// directives to ask for, the words to name it by, and the command that
/// asks.</summary>
public sealed record ReurbIssueGroup(
    string Key,
    string One,
    string Many,
    string Hint,
    string Action = "",
    string Command = "",
    bool PerLot = false)
{
    /// <summary>How many open ones - "1 open citation", "2 open citations".</summary>
    public string Title(int count) => ReurbText.Number(count) + " " + ReurbText.Word(count, One, Many);
}

/// <summary>
/// What every group is, and which group an issue falls in.
/// </summary>
public static class ReurbIssueGroups
{
    /// <summary>
    /// Key of the confrontant group in Known. Of also redirects ReurbIssueTypes.NoConfrontant and
    /// one further kind to this key, so issues of all three kinds land in one group and share its
    /// words, hint and command.
    /// </summary>
    public const string Confrontants = "confrontante";
    /// <summary>
    /// Key of the occupant group in Known. Of maps ReurbIssueTypes.NoOccupant onto it, so issues of
    /// either kind are bundled, counted and titled together.
    /// </summary>
    public const string Occupants = "sem_ocupante";
    public const string Fronts = "frente";
    public const string Notices = "sem_notificacao";

    public const string ShowMissing = "@reurb:faltam-mostrar";

    /// <summary>The group for a kind no other group names.</summary>
    private static readonly ReurbIssueGroup Unnamed = new(
        "", "", "", "",
        Action: ReurbPt.No,
        Command: ReurbPt.No);

    /// <summary>
    /// Position in this list is the display order exposed by All and the tie-break that Split uses
    /// after the error flag. For example, if issues fall in the groups at positions 4 and 1 and
    /// only the position-4 group holds an error, Split returns position 4 first, then position 1.
    /// The blank fallback group is not in this list, so IndexOf gives -1, which maps to
    /// int.MaxValue and sorts it after both. Several entries reuse the same action and command
    /// pair. PerLot is true only where it is passed explicitly; every other entry keeps the
    /// record's default of false.
    /// </summary>
    private static readonly IReadOnlyList<ReurbIssueGroup> Known =
    [
        new(StringTable.GetString3157(), StringTable.ResolveText10972(), StringTable.ResolveText10973(),
            StringTable.ResolveText10974(), StringTable.ResolveText10975(), StringTable.ResolveText10976()),
        new(StringTable.GetString4263(), StringTable.ResolveText10977(), StringTable.ResolveText10978(),
            StringTable.ResolveText10979(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10134(), StringTable.ResolveText10980(), StringTable.ResolveText10981(),
            StringTable.ResolveText10982(), StringTable.ResolveText10854(), StringTable.ResolveText10983()),
        new(StringTable.ResolveText10984(), StringTable.ResolveText10985(), StringTable.ResolveText10986(),
            StringTable.ResolveText10987(), StringTable.ResolveText10854(), StringTable.ResolveText10983()),
        new(StringTable.ResolveText10988(), StringTable.ResolveText10989(), StringTable.ResolveText10990(),
            StringTable.ResolveText10991(), StringTable.ResolveText10992(), StringTable.ResolveText10993(), PerLot: true),
        new(StringTable.ResolveText10994(), StringTable.GetString10995(), StringTable.GetString10996(),
            StringTable.GetString10997(), StringTable.ResolveText10992(), StringTable.ResolveText10993(), PerLot: true),
        new(StringTable.ResolveText10816(), StringTable.GetString10998(), StringTable.GetString10999(),
            StringTable.GetString11000(), StringTable.ResolveText10992(), StringTable.ResolveText10993(), PerLot: true),
        new(StringTable.GetString10141(), StringTable.GetString11001(), StringTable.GetString11002(),
            StringTable.GetString11003(), StringTable.ResolveText10780(), StringTable.GetString11004()),
        new(StringTable.GetString10143(), StringTable.GetString11005(), StringTable.GetString11006(),
            StringTable.GetString11007(), StringTable.ResolveText10992(), StringTable.ResolveText10993(), PerLot: true),
        new(StringTable.GetString10105(), StringTable.GetString11008(), StringTable.GetString11009(),
            StringTable.GetString11010(), StringTable.ResolveText10780(), StringTable.GetString11004()),
        new(StringTable.GetString10145(), StringTable.GetString11011(), StringTable.GetString11012(),
            StringTable.GetString11013(), StringTable.GetString11014(), StringTable.GetString11015()),
        new(StringTable.GetString11016(), StringTable.GetString3280(), StringTable.GetString3281(),
            StringTable.GetString11017(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString11018(), StringTable.GetString11019(), StringTable.GetString11020(),
            StringTable.GetString11021(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10135(), StringTable.GetString11022(), StringTable.GetString11023(),
            StringTable.GetString11024(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10139(), StringTable.GetString11025(), StringTable.GetString11026(),
            StringTable.GetString11027(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10099(), StringTable.GetString11028(), StringTable.GetString11029(),
            StringTable.GetString11030(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString2758(), StringTable.GetString11031(), StringTable.GetString11032(),
            StringTable.GetString11033(), StringTable.GetString11034(), StringTable.GetString11035(), PerLot: true),
        new(Confrontants, StringTable.GetString11036(), StringTable.GetString11037(),
            StringTable.GetString11038(), StringTable.GetString11039(), StringTable.GetString11040()),
        new(StringTable.GetString10107(), StringTable.GetString11041(), StringTable.GetString11042(),
            StringTable.GetString11043(), StringTable.ResolveText10775(), StringTable.GetString11044(), PerLot: true),
        new(StringTable.GetString10123(), StringTable.GetString11045(), StringTable.GetString11046(),
            StringTable.GetString11047(), StringTable.ResolveText10775(), StringTable.GetString11044(), PerLot: true),
        new(Occupants, StringTable.GetString11048(), StringTable.GetString11049(),
            StringTable.GetString11050(), StringTable.GetString11051(), StringTable.GetString11052(), PerLot: true),
        new(StringTable.GetString3886(), StringTable.GetString11053(), StringTable.GetString11054(),
            StringTable.GetString11055(), StringTable.GetString11051(), StringTable.GetString11052(), PerLot: true),
        new(StringTable.GetString3292(), StringTable.GetString11056(), StringTable.GetString11057(),
            StringTable.GetString11058(), StringTable.GetString3301(), StringTable.GetString11059(), PerLot: true),
        new(StringTable.GetString10118(), StringTable.GetString11060(), StringTable.GetString11061(),
            StringTable.GetString11062(), StringTable.GetString11034(), StringTable.GetString11035(), PerLot: true),
        new(StringTable.GetString10120(), StringTable.GetString11063(), StringTable.GetString11064(),
            StringTable.GetString11065(), StringTable.GetString11034(), StringTable.GetString11035(), PerLot: true),
        new(StringTable.GetString10101(), StringTable.GetString11066(), StringTable.GetString11067(),
            StringTable.GetString11068(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10114(), StringTable.GetString11069(), StringTable.GetString11070(),
            StringTable.GetString11071(), ReurbPt.No, ReurbPt.No),
        new(StringTable.GetString10129(), StringTable.GetString11072(), StringTable.GetString11073(),
            StringTable.GetString11074(), StringTable.GetString5697(), StringTable.GetString11075()),
    ];

    /// <summary>Every kind, in the order they are shown.</summary>
    public static IReadOnlyList<ReurbIssueGroup> All => Known;

    /// <summary>The group for <paramref name="kind"/>, or the unnamed one
    /// when no group names it.</summary>
    public static ReurbIssueGroup Of(string kind) =>
        All.FirstOrDefault(g => g.Key == (kind == ReurbIssueTypes.NoConfrontant || kind == StringTable.GetString10127() ? Confrontants
            : kind == ReurbIssueTypes.NoOccupant ? Occupants : kind))
        ?? Unnamed;

    /// <summary>One group per kind there IS - the ONE finder, so the page
    /// and the text talk about the same things in the same order: those
    /// with errors first, then in the order of <see cref="All"/>.</summary>
    public static List<(ReurbIssueGroup Group, List<ReurbIssue> Items)> Split(
        IEnumerable<ReurbIssue> issues) =>
        issues
            .GroupBy(i => Of(i.Kind))
            .Select(g => (g.Key, g.ToList()))
            .OrderByDescending(g => g.Item2.Any(i => i.Error))
            .ThenBy(g => All.ToList().IndexOf(g.Key) is var at && at >= 0 ? at : int.MaxValue)
            .ToList();
}
