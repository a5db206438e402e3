namespace JalteTia.App.Dialogs;

/// <summary>
/// Display settings for the navigation compass.
/// </summary>
public sealed record NavigationCompassSettings(
    bool Display,
    int Location,
    int Size,
    int Opacity,
    bool Compass,
    bool SnapDrag,
    bool ZoomExtents,
    bool FollowUcs);
