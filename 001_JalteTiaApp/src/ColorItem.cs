namespace JalteTia.App;

/// <summary>One entry of a colour drop-down: the text shown and the colour value it stands for.</summary>
internal sealed record ColorItem(string Label, string Artifact)
{
    public override string ToString() => Label;
}
