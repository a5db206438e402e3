namespace JalteTia.App.Docking;

/// <summary>Where a panel is: docked in a zone, floating in its own window, folded into its
/// side's auto-hide strip, or hidden (it keeps its place for when it is shown again).</summary>
public enum PanelState
{
    Docked,
    Floating,
    AutoHide,
    Hidden,
}

/// <summary>What the pointer does to a floating palette after a MOVE or SIZE from its menu: the
/// palette follows the pointer until the next press.</summary>
public enum PalettePointerMode
{
    None,
    Move,
    Size,
}
