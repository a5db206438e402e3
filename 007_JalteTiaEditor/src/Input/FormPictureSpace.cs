namespace JalteTia.Editor.Input
{
/// <summary>
/// Size, scale and colours for a picture drawn inside a dialog form.
/// </summary>
public readonly record struct FormPictureSpace(double Width, double Height, double Scale, uint Paper, uint Ink,
                                               uint Dim, uint Warn, bool Dark)
{
    /// <summary>
    /// Starts in Fit unless set.
    /// </summary>
    public FormPictureView View { get; init; } = FormPictureView.Fit;

    /// <summary>
    /// Empty unless set.
    /// </summary>
    public string Focus { get; init; } = string.Empty;

    /// <summary>Accent colour, ARGB.</summary>
    public uint Accent { get; init; } = 0xFF1C7FD6u;

    /// <summary>Error colour, ARGB.</summary>
    public uint Error { get; init; } = 0xFFB3261Eu;
}
}
