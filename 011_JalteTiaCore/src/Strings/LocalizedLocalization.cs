// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core.Localized;

/// <summary>
/// The formatting methods return their own names whatever arguments are passed, so
/// NetworkPondAbove(3) gives "NetworkPondAbove". NetworkReasonSeparator is the only real text.
/// </summary>
internal static class Localization
{
    public const string NetworkReasonSeparator = "; ";
    public static string NetworkPondAbove(params object?[] args) => nameof(NetworkPondAbove);
    public static string NetworkPondShallow(params object?[] args) => nameof(NetworkPondShallow);
    public static string NetworkJoinAbove(params object?[] args) => nameof(NetworkJoinAbove);
    public static string NetworkJoinTagon(params object?[] args) => nameof(NetworkJoinTagon);
    public static string NetworkMissedDepression(params object?[] args) => nameof(NetworkMissedDepression);
    public static string NetworkSpillsLifted(params object?[] args) => nameof(NetworkSpillsLifted);
    public static string NetworkMissedOutfall(params object?[] args) => nameof(NetworkMissedOutfall);
    public const string NetworkReachesNoBoundary = nameof(NetworkReachesNoBoundary);
    public static string DestinationRoute(params object?[] args) => nameof(DestinationRoute);
}
