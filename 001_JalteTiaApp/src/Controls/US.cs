namespace JalteTia.App.Controls;

// Hidden-string table the in-place editor reads (no slice of it is in the source): returns its own name; nothing is decoded here.
internal static partial class US
{
    public const string C3748101e = nameof(C3748101e);
}
