namespace aho
{
    internal static partial class aqe
    {
        // A getter whose name is a keyword; like the others it returns its own name.
        public static string @or() => nameof(@or);
    }
}
