/*
 * Holds OpenGL ES entry points fetched through a ProcLoader delegate. LoadRequired throws
 * GpuUnavailableException naming any function the loader cannot resolve.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using DB = cc.db;

namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>OpenGL ES entry points, resolved through a procedure loader.</summary>
public sealed partial class GlApi
{
    /// <summary>
    /// Uploads only the first count elements of the array.
    /// </summary>
    public void BufferData<T>(int target, T[] data, int count, int usage) where T : unmanaged
        => BufferData<T>(target, new ReadOnlySpan<T>(data, 0, count), usage);

    private static nint LoadRequired(string name, ref ProcLoader loader)
    {
        nint a = loader.LoadProc(name);
        if (a == 0) throw new GpuUnavailableException($"{DB.CW()}{name}");
        return a;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ProcLoader
    {
        public Func<string, nint> LoadProc;
    }
}
