namespace JalteTia.App;

// Text table the Units dialog reads for its buttons (no slice of it is in the source): each returns its own name; nothing is decoded here.
internal static partial class CadStrings
{
    public const string OK = nameof(OK);
    public const string Cancel = nameof(Cancel);
}
