namespace JalteTia.App.Docking;

/// <summary>The window side a dock zone sits on.</summary>
public enum DockSide
{
    Left,
    Right,
    Top,
    Bottom,
}
