namespace JalteTia.Core.Text;

/// <summary>Values of the MText format codes that stand for "none".</summary>
internal static class MTextDefaults
{
    /// <summary>The tab-stop value of a <c>\p</c> code that clears the stops without adding one.</summary>
    public const string Sentinel = "0";
}
