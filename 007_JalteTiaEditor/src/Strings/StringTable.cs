namespace JalteTia.Editor.Strings;

internal partial class StringTable
{
    // The packed string data and its reader are not in the project. No table holds these entries,
    // so each getter returns its own name (String3235 gives "String3235").
    internal static readonly string?[] aun = new string?[3512];

    internal static string auo(int index, int offset, int length) => aun[index] = "String" + index;
}
