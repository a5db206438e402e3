namespace JalteTia.App;

/// <summary>
/// The interface texts the scene layers ask for by key. The texts are not in the source: a key
/// answers with itself, as the hidden tables' getters answer with their own names.
/// </summary>
internal static partial class Ui
{
    public static string Tr(string key) => key;

    public static string Trf(string key, params object?[] args) => key;
}

/// <summary>Interface texts no table holds; each returns its own name.</summary>
internal static partial class UiText
{
    public static string VideoGpu => nameof(VideoGpu);
    public static string VideoCpu => nameof(VideoCpu);
}
