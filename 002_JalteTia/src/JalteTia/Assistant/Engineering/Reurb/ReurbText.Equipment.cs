/*
 * Supplies the wording of the public-equipment form as static properties. Every property except
 * Empty is an expression-bodied getter that calls its own Localization.StringTable method. The
 * text is therefore looked up anew on each read and follows whatever the table returns at that
 * moment, rather than being fixed when the class loads. Empty is the only compile-time constant
 * here, so it can be used where C# needs a constant, such as a default parameter value or a switch
 * case, which none of the looked-up properties can be.
 */
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The wording of the public-equipment form (<see cref="ReurbEquipmentCommand"/>): its keys, labels and messages.</summary>
public static partial class ReurbText
{
    /// <summary>
    /// The command name and its alias are separate lookups, so either can be changed in the table
    /// without touching the other or any code that reads them.
    /// </summary>
    public static string CmdEquipment => StringTable.ReurbEquipCmdEquipment();
    public static string CmdEquipmentAlias => StringTable.ReurbEquipCmdEquipmentAlias();
    public static string DescEquipment => StringTable.ReurbEquipDescEquipment();
    public static string NoNucleus => StringTable.ReurbEquipNoNucleus();
    public static string NoForms => StringTable.ReurbEquipNoForms();
    public static string EquipmentsNone => StringTable.ReurbEquipEquipmentsNone();
    public static string Separator => StringTable.ReurbEquipSeparator();
    public static string FormEquipTitle => StringTable.ReurbEquipFormEquipTitle();
    public static string Save => StringTable.ReurbEquipSave();
    public static string ActionRemove => StringTable.ReurbEquipActionRemove();
    public static string FormEquipRemove => StringTable.ReurbEquipFormEquipRemove();
    public static string Summary => StringTable.ReurbEquipSummary();
    public static string CurrentEquipment => StringTable.ReurbEquipCurrentEquipment();
    public static string SectionCurrent => StringTable.ReurbEquipSectionCurrent();
    public static string FormEquipList => StringTable.ReurbEquipFormEquipList();
    public static string Kind => StringTable.ReurbEquipKind();
    public static string TypeLabel => StringTable.ReurbEquipTypeLabel();
    public static string OptionalHint => StringTable.ReurbEquipOptionalHint();
    public static string SectionEquipment => StringTable.ReurbEquipSectionEquipment();
    public static string Title => StringTable.ReurbEquipTitle();
    public static string NameLabel => StringTable.ReurbEquipNameLabel();
    public static string HintEquipment => StringTable.ReurbEquipHintEquipment();
    public static string FormEquipName => StringTable.ReurbEquipFormEquipName();
    public static string Description => StringTable.ReurbEquipDescription();
    public static string NotesLabel => StringTable.ReurbEquipNotesLabel();
    public static string FormEquipNotes => StringTable.ReurbEquipFormEquipNotes();
    public static string ActionAdd => StringTable.ReurbEquipActionAdd();
    public static string NoPoint => StringTable.ReurbEquipNoPoint();
    public static string FormEquipAdd => StringTable.ReurbEquipFormEquipAdd();
    public static string ActionAddPoint => StringTable.ReurbEquipActionAddPoint();
    public static string HasPoint => StringTable.ReurbEquipHasPoint();
    public static string FormEquipPoint => StringTable.ReurbEquipFormEquipPoint();
    public static string FormEquipPointTip => StringTable.ReurbEquipFormEquipPointTip();
    /// <summary>
    /// Unlike its neighbours this is a const, not a lookup: its value is baked into every caller at
    /// compile time, so editing it means rebuilding those callers.
    /// </summary>
    public const string Empty = "";
    public static string PromptEquipPoint => StringTable.ReurbEquipPromptEquipPoint();
    public static string FormEquipEmpty => StringTable.ReurbEquipFormEquipEmpty();
    public static string EquipmentsCleared => StringTable.ReurbEquipEquipmentsCleared();
    public static string CountEquip => StringTable.ReurbEquipCountEquip();
    public static string AddedSuffix => StringTable.ReurbEquipAddedSuffix();
    public static string NucleusHint => StringTable.ReurbEquipNucleusHint();
    /// <summary>
    /// Dash, ColonSpace, NotesOpen, NotesClose and the east and north prefixes are short pieces
    /// read from the table like whole messages, so the separators and coordinate prefixes can vary
    /// with the table too.
    /// </summary>
    public static string Dash => StringTable.ReurbEquipDash();
    public static string ColonSpace => StringTable.ReurbEquipColonSpace();
    public static string NotesOpen => StringTable.ReurbEquipNotesOpen();
    public static string NotesClose => StringTable.ReurbEquipNotesClose();
    public static string EastPrefix => StringTable.ReurbEquipEastPrefix();
    public static string NorthPrefix => StringTable.ReurbEquipNorthPrefix();
}
