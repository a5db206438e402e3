namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Where a lot's front came from, under the names the assistant's tools read (<see cref="ReurbLists.FrontOrigins"/>).</summary>
public static class ReurbFrontOrigin
{
    /// <summary>Found automatically, near a point given for it: not yet checked on the sheet.</summary>
    public const string AutoNear = ReurbLists.FrontAutomatic;
}
