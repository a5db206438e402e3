namespace Localization;

// Getters the Reurb files use and no table holds: each returns its own name.
internal partial class StringTable
{
    public static string ReurbEquipCmdEquipment() => nameof(ReurbEquipCmdEquipment);
    public static string ReurbEquipCmdEquipmentAlias() => nameof(ReurbEquipCmdEquipmentAlias);
    public static string ReurbEquipDescEquipment() => nameof(ReurbEquipDescEquipment);
    public static string ReurbEquipNoNucleus() => nameof(ReurbEquipNoNucleus);
    public static string ReurbEquipNoForms() => nameof(ReurbEquipNoForms);
    public static string ReurbEquipEquipmentsNone() => nameof(ReurbEquipEquipmentsNone);
    public static string ReurbEquipSeparator() => nameof(ReurbEquipSeparator);
    public static string ReurbEquipFormEquipTitle() => nameof(ReurbEquipFormEquipTitle);
    public static string ReurbEquipSave() => nameof(ReurbEquipSave);
    public static string ReurbEquipActionRemove() => nameof(ReurbEquipActionRemove);
    public static string ReurbEquipFormEquipRemove() => nameof(ReurbEquipFormEquipRemove);
    public static string ReurbEquipSummary() => nameof(ReurbEquipSummary);
    public static string ReurbEquipCurrentEquipment() => nameof(ReurbEquipCurrentEquipment);
    public static string ReurbEquipSectionCurrent() => nameof(ReurbEquipSectionCurrent);
    public static string ReurbEquipFormEquipList() => nameof(ReurbEquipFormEquipList);
    public static string ReurbEquipKind() => nameof(ReurbEquipKind);
    public static string ReurbEquipTypeLabel() => nameof(ReurbEquipTypeLabel);
    public static string ReurbEquipOptionalHint() => nameof(ReurbEquipOptionalHint);
    public static string ReurbEquipSectionEquipment() => nameof(ReurbEquipSectionEquipment);
    public static string ReurbEquipTitle() => nameof(ReurbEquipTitle);
    public static string ReurbEquipNameLabel() => nameof(ReurbEquipNameLabel);
    public static string ReurbEquipHintEquipment() => nameof(ReurbEquipHintEquipment);
    public static string ReurbEquipFormEquipName() => nameof(ReurbEquipFormEquipName);
    public static string ReurbEquipDescription() => nameof(ReurbEquipDescription);
    public static string ReurbEquipNotesLabel() => nameof(ReurbEquipNotesLabel);
    public static string ReurbEquipFormEquipNotes() => nameof(ReurbEquipFormEquipNotes);
    public static string ReurbEquipActionAdd() => nameof(ReurbEquipActionAdd);
    public static string ReurbEquipNoPoint() => nameof(ReurbEquipNoPoint);
    public static string ReurbEquipFormEquipAdd() => nameof(ReurbEquipFormEquipAdd);
    public static string ReurbEquipActionAddPoint() => nameof(ReurbEquipActionAddPoint);
    public static string ReurbEquipHasPoint() => nameof(ReurbEquipHasPoint);
    public static string ReurbEquipFormEquipPoint() => nameof(ReurbEquipFormEquipPoint);
    public static string ReurbEquipFormEquipPointTip() => nameof(ReurbEquipFormEquipPointTip);
    public static string ReurbEquipPromptEquipPoint() => nameof(ReurbEquipPromptEquipPoint);
    public static string ReurbEquipFormEquipEmpty() => nameof(ReurbEquipFormEquipEmpty);
    public static string ReurbEquipEquipmentsCleared() => nameof(ReurbEquipEquipmentsCleared);
    public static string ReurbEquipCountEquip() => nameof(ReurbEquipCountEquip);
    public static string ReurbEquipAddedSuffix() => nameof(ReurbEquipAddedSuffix);
    public static string ReurbEquipNucleusHint() => nameof(ReurbEquipNucleusHint);
    public static string ReurbEquipDash() => nameof(ReurbEquipDash);
    public static string ReurbEquipColonSpace() => nameof(ReurbEquipColonSpace);
    public static string ReurbEquipNotesOpen() => nameof(ReurbEquipNotesOpen);
    public static string ReurbEquipNotesClose() => nameof(ReurbEquipNotesClose);
    public static string ReurbEquipEastPrefix() => nameof(ReurbEquipEastPrefix);
    public static string ReurbEquipNorthPrefix() => nameof(ReurbEquipNorthPrefix);
    public static string ReurbLotCmd() => nameof(ReurbLotCmd);
    public static string ReurbLotTitle() => nameof(ReurbLotTitle);
    public static string ReurbLotHelp() => nameof(ReurbLotHelp);
    public static string EngineeringPlanDwg() => nameof(EngineeringPlanDwg);
    public static string ReurbDocsCmd() => nameof(ReurbDocsCmd);
    public static string ReurbDocsTitle() => nameof(ReurbDocsTitle);
    public static string ReurbDocsHelp() => nameof(ReurbDocsHelp);
    public static string ReurbDocsWorking() => nameof(ReurbDocsWorking);
}
