namespace JalteTia.Assistant.Engineering;

// The project property keys the renumbering reads: hidden strings no table holds, each returning its
// own name.
internal static class PropertyName
{
    /// <summary>The project's credential (the surveyor's document code).</summary>
    public const string DDocumento = nameof(DDocumento);
}
