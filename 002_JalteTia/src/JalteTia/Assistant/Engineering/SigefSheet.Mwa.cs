namespace JalteTia.Assistant.Engineering;

public static partial class SigefSheet
{
    /// <summary>The central meridian's field key (see <see cref="PropertyFields"/>).</summary>
    public const string Central = "meridiano";
}
