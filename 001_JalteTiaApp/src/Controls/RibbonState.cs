namespace JalteTia.App.Controls;

/// <summary>The ribbon's minimize states, cycled Full → PanelButtons → PanelTitles → Tabs.</summary>
public enum RibbonState { Full, PanelButtons, PanelTitles, Tabs }
