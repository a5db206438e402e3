namespace JalteTia.Localization;

// Text table of the dialogs; the getters its callers use live in partial files beside it and return their own names.
internal static partial class D
{
}
