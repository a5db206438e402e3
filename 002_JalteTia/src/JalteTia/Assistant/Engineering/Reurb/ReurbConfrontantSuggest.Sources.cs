namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbConfrontantSuggest
{
    /// <summary>Where a suggestion came from, stored in <see cref="ReurbConfrontant"/>'s source beside "lot" and "nearby-area".</summary>
    public const string TextSource = "text";
    public const string WaterSource = "water";
    public const string BoundarySource = "boundary";
    public const string ExternalSource = "external";
    public const string RemainingSource = "remaining";

    /// <summary>The name of the remaining-area confrontant (<see cref="ReurbContext.Remaining"/>).</summary>
    public const string Remaining = ReurbContext.Remaining;
}
