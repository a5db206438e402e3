namespace JalteTia.App;

// Texts the docking reads that no table holds: each its own name; no text is decoded here.
internal static partial class Loc
{
    public const string UiCollapsePanel = nameof(UiCollapsePanel);
    public const string UiAutoCollapsePanel = nameof(UiAutoCollapsePanel);
    public const string UiDockMenu = nameof(UiDockMenu);
}
