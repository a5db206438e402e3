using Localization;

namespace JalteTia.Assistant.Engineering;

// The front-side choices of a quadra split, as the rules carry them: the two sides the quadra tools
// classify (GetString946 / GetString950), detection and back-to-back. Hidden strings no table holds
// return their own name.
internal static class H
{
    internal static class Descriptors
    {
        internal static class FrontSide
        {
            public static string Auto => nameof(Auto);
            public static string Both => nameof(Both);
            public static string Max => StringTable.GetString950();
            public static string Min => StringTable.GetString946();
        }
    }
}
