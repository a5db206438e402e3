namespace JalteTia.Assistant.Engineering;

public static partial class DocRender
{
    /// <summary>The model marker (and document field) whose text is drawn as a QR code.</summary>
    public const string CodeQr = "codigo_qr";
}
