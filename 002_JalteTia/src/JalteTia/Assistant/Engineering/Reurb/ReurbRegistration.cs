/*
 * Pairs a polyline with its registration data and derives a display title.
 */
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbRegistration(
    Polyline Polyline,
    ReurbRegistrationData Data)
{
    /// <summary>
    /// A blank registration gives a fixed fallback title.
    /// </summary>
    public string Title =>
        Data.Registration.Trim().Length == 0
            ? "挨"
            : $"錘{Data.Registration.Trim()}";
}
