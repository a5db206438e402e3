namespace JalteTia.Rendering;

/// <summary>
/// A reusable backing array that one or more paths point their data into. Allocation is strict
/// bump-pointer: a request that doesn't fit simply takes a fresh array. Space is never freed
/// piecemeal; only the tail of the most recent allocation can be handed back.
/// </summary>
internal sealed class PoolBuffer(int defaultSize)
{
    /// <summary>
    /// Sizes count floats, so 32K floats is 128 KiB and 1M floats is 4 MiB.
    /// </summary>
    public const int MinSize = 32 * 1024;      // 128 KiB
    public const int MaxSize = 1024 * 1024;    // 4 MiB
    private readonly int DefaultSize = Math.Clamp(defaultSize, MinSize, MaxSize);
    private int Used;
    private float[] Data = [];

    /// <summary>
    /// Carves <paramref name="need"/> floats out of this buffer, starting a fresh array when the
    /// request doesn't fit.
    /// </summary>
    public int Allocate(int need, out float[] data)
    {
        // When a request does not fit, the rest of the current array is abandoned. Paths already
        // pointing into it keep their reference to that array.
        if (Used + need > Data.Length)
        {
            // The new array is uninitialized, so its contents are undefined until written. A
            // request larger than DefaultSize gets an array of exactly its size.
            Data = GC.AllocateUninitializedArray<float>(Math.Max(DefaultSize, need), false);
            Used = 0;
        }

        data = Data;
        int start = Used;
        Used += need;
        return start;
    }

    /// <summary>
    /// Extends the most recent allocation — <paramref name="data"/> ending at <paramref name="start"/>,
    /// which must be this buffer's bump pointer — by <paramref name="more"/> floats if the buffer
    /// still has room, so an in-progress path can accept more points in place. False when there is
    /// no room or (<paramref name="data"/>, <paramref name="start"/>) do not end the latest
    /// allocation; caller must then move the path elsewhere.
    /// </summary>
    public bool Grow(float[] data, int start, int more)
    {
        // Compares by reference: only the latest allocation in the current array can be extended.
        if (data != Data || start != Used || Used + more > Data.Length)
            return false;

        Used += more;
        return true;
    }

    /// <summary>
    /// Returns <paramref name="unused"/> floats of an allocation to the buffer if it is still the
    /// most recent one, so the next bump allocation reuses the space; a no-op otherwise.
    /// </summary>
    public void Truncate(float[] data, int start, int unused)
    {
        // Moving the bump pointer back lets the next allocation reuse the returned tail.
        if (unused > 0 && data == Data && start == Used)
            Used -= unused;
    }

}
