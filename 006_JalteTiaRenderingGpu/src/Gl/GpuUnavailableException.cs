/*
 * Raised when the EGL library, a GL entry point or a GL object cannot be set up.
 */
namespace JalteTia.Rendering.Gpu.Gl;

public sealed class GpuUnavailableException : Exception
{
    public GpuUnavailableException(string message) : base(message)
    {
    }
}
