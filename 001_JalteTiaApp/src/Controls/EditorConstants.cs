namespace JalteTia.App.Controls;

/// <summary>Names the dialog editors give their parts.</summary>
internal static class EditorConstants
{
    /// <summary>Joins a control's name and the key of one of its parts (as "section." + key does).</summary>
    public const string PosOfName = ".";

    /// <summary>Style class of a pictogram toggle button.</summary>
    public const string PickLocationWidget = nameof(PickLocationWidget);
}
