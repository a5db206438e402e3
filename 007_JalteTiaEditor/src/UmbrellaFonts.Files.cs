namespace JalteTia.Editor;

public static partial class UmbrellaFonts
{
    /// <summary>The single-line font file (the embedded one).</summary>
    public const string SingleLineFileName = Embedded;

    /// <summary>The family a text is probed with when it uses the single-line font; no table holds its name, so it is its own.</summary>
    public const string SingleLineProbeFamily = nameof(SingleLineProbeFamily);

    /// <summary>The basic SHX font a style without a font file uses.</summary>
    public const string BaseShxName = "txt" + ShxExtension;

    public const string ShxExtension = ".shx";
}
