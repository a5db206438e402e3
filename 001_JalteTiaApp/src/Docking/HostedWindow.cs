namespace JalteTia.App.Docking;

/// <summary>Names the dock manager gives a panel's host.</summary>
internal static class HostedWindow
{
    /// <summary>Suffix of the id entry that marks the first showing of a panel in its host, so a
    /// tab brought to the front raises Shown again.</summary>
    public const string FirstOpenedHostSuffix = "#first-opened";
}
