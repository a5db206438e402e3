using System.Runtime;

namespace CadConversion;

/// <summary>
/// Holds a no-GC region for the length of an import and ends it on Dispose only when this guard
/// started it.
/// </summary>
internal sealed class NoGcRegionGuard : System.IDisposable
{
    internal const long DwgSizeThreshold = 1_500_000L;
    internal const long DxfSizeThreshold = 12_000_000L;
    internal const int DwgMemoryFactor = 40;
    internal const int DxfMemoryFactor = 10;

    private bool acquired;

    private NoGcRegionGuard(bool acquired) => this.acquired = acquired;

    /// <summary>
    /// Estimated peak working set of an import: the file length times a
    /// per-format factor plus a fixed floor. Files under the format's size
    /// threshold take the collector-configured path unchanged (0), and so does
    /// a budget above a third of the memory the collector reports available.
    /// </summary>
    internal static long ComputeNoGcBudget(long fileLength, JalteTia.IO.CadFileKind kind, long availableBytes)
    {
        (var threshold, var factor) = kind == JalteTia.IO.CadFileKind.Dxf
            ? (DxfSizeThreshold, DxfMemoryFactor)
            : (DwgSizeThreshold, DwgMemoryFactor);
        if (fileLength < threshold)
        {
            return 0;
        }

        // A 2,000,000-byte DWG gives 80,000,000 + 67,108,864 = 147,108,864 bytes.
        var budget = (fileLength * factor) + (64L << 20); // + 64 MiB fixed runtime/UI floor
        if (budget > availableBytes / 3)
        {
            return 0; // would starve the OS and the UI — collector, not region
        }

        return budget;
    }

    public static NoGcRegionGuard Begin(string path, JalteTia.IO.CadFileKind kind)
    {
        try
        {
            System.GCMemoryInfo info = System.GC.GetGCMemoryInfo();
            // Counts only the memory not already in use as available.
            var availableBytes = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
            FileInfo file = new(path);
            var budget = ComputeNoGcBudget(file.Length, kind, availableBytes);
            // Never nests a region: a region already active or a refused request leaves the guard
            // inactive.
            var regionStarted = budget > 0
                && !(System.Runtime.GCSettings.LatencyMode == GCLatencyMode.NoGCRegion
                    || !System.GC.TryStartNoGCRegion(budget));
            return new NoGcRegionGuard(regionStarted);
        }
        catch (System.Exception ex) when (
            ex is System.InvalidOperationException
            or System.ArgumentOutOfRangeException
            or System.IO.IOException
            or System.UnauthorizedAccessException)
        {
            // A missing or unreadable file or a rejected budget just means the import runs without
            // a region.
            return new NoGcRegionGuard(false);
        }
    }

    public void Dispose()
    {
        if (acquired == false)
        {
            return;
        }

        // Cleared first, so a second Dispose does nothing.
        acquired = false;
        try
        {
            // The region may already be gone, so it is ended only while still active.
            if (System.Runtime.GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
            {
                System.GC.EndNoGCRegion();
            }
        }
        catch (System.InvalidOperationException)
        {
            // Allocation pressure already ended the region for us.
        }
    }
}
