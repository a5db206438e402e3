namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The app data names under which REURB records ride on their polylines.</summary>
public static class ReurbApps
{
    /// <summary>A public area's record (<see cref="ReurbAreaData"/>).</summary>
    public const string Area = ReurbStore.AreaKey;

    /// <summary>A crossing's record (<see cref="ReurbCrossingData"/>).</summary>
    public const string Crossing = ReurbStore.CrossingKey;
}
