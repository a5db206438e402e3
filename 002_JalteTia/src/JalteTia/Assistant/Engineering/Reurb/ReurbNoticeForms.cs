namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Keys of the fields of the notice-letters form.</summary>
public static class ReurbNoticeForms
{
    /// <summary>The output folder.</summary>
    public const string FolderKey = "pasta";

    /// <summary>One file per confrontant instead of a single file.</summary>
    public const string SplitKey = "separar";

    /// <summary>Only the confrontants that have an address.</summary>
    public const string NeedsAddressKey = "com_endereco";
}
