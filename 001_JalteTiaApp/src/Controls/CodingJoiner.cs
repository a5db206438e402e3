namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class CodingJoiner
{
    public static string Sentence => nameof(Sentence);
}
