namespace JalteTia.App.Dialogs;

/// <summary>What a <see cref="GeoPanelAction"/> asks the parent window to do.</summary>
public enum GeoPanelActionKind
{
    Edit,
    Remove,
    Merge,
    MergeConfrontante,
    Fill,
    RemoveStretch,
}
