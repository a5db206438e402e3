using System.Collections.Generic;
using System.Threading;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Areas waiting for a new drawing. <c>Volatile</c> + <c>Interlocked</c>: set and taken on different threads.
/// </summary>
public static class AreaImportPending
{
    private static AreaImportRequest? pending;

    public static void Set(IReadOnlyList<Geo.Areas.AreaFeature> features)
        => Set(new AreaImportRequest(features));

    /// <summary>
    /// A later Set replaces any request not yet taken; only the last one survives.
    /// </summary>
    public static void Set(AreaImportRequest request) => Volatile.Write(ref pending, request);

    /// <summary>The last pending set, cleared. Null when nothing is pending.</summary>
    public static AreaImportRequest? Take() => Interlocked.Exchange(ref pending, null);

    /// <summary>
    /// Peek only: a Take on another thread can still win after this returns true.
    /// </summary>
    public static bool HasPending => Volatile.Read(ref pending) is not null;
}
