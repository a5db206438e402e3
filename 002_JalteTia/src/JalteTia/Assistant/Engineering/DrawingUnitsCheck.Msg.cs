namespace JalteTia.Assistant.Engineering;

// The words of the units repair prompt: hidden strings no table holds, each returning its own name;
// the keyword lists pair them as "yes/no".
internal static class Msg
{
    public static string Yes => nameof(Yes);
    public static string No => nameof(No);
    public static string Keywords => Yes + "/" + No;
    public static string KeywordsHelp => Yes + "/" + No;
    public static string IdTransform => nameof(IdTransform);
}
