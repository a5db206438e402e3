namespace JalteTia.Assistant.Engineering.Reurb;

public sealed partial class ReurbCurbCommand
{
    /// <summary>A lot front that found a curb across it: its sidewalk has a measured width.</summary>
    private static bool IsFrontingSidewalk(ReurbSidewalk s) => s.Width is > 0;
}
