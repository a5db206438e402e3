namespace JalteTia.App.Dialogs;

/// <summary>Theme resource keys the stamp designer binds to that no table holds: each is its own
/// name.</summary>
internal static class UmbrellaResources
{
    public const string OccupancyOver = nameof(OccupancyOver);
    public const string OccupancyOk = nameof(OccupancyOk);
    public const string RaisedBackground = nameof(RaisedBackground);
    public const string AccentFramed = nameof(AccentFramed);
    public const string AccentBrushKey = nameof(AccentBrushKey);
}
