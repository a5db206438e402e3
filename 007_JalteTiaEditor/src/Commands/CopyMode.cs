namespace JalteTia.Editor.Commands;

/// <summary>Values of COPYMODE: whether COPY repeats until ended.</summary>
internal static class CopyMode
{
    public const int Multiple = 0;
    public const int Single = 1;
}
