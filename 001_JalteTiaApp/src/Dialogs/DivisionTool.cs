namespace JalteTia.App.Dialogs;

/// <summary>The division panel's tools: split by area, through points, or into parts.</summary>
public enum DivisionTool
{
    Area,
    Points,
    Parts,
}

/// <summary>What the division panel asks for on one node of the division tree.</summary>
public enum DivisionNodeAction
{
    Select,
    Edit,
    Adjust,
    Lock,
    Unlock,
    Delete,
}
