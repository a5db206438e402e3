namespace JalteTia.Editor;

partial class EditorSession
{
    /// <summary>The session's translator of plain prompt text.</summary>
    internal TextTranslator Localization => TextTranslator.Instance;

    /// <summary>Translates the command texts written in the drawing language; no table holds translations, so a text stays as written.</summary>
    internal sealed class TextTranslator
    {
        public static readonly TextTranslator Instance = new();

        public string T(string text) => text;
    }
}
