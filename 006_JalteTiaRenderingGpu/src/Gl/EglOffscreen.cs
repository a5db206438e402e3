/*
 * Sets up an offscreen OpenGL ES context through EGL functions imported from a native library,
 * rendering to a pbuffer surface instead of a window. Create loads that library once into a static
 * handle. GetProcAddress also falls back to that handle when resolving GL functions. Create turns
 * missing-library or missing-export errors into GpuUnavailableException. Callers bind the context
 * to their thread with MakeCurrent before issuing GL calls, unbind it with Release, and Dispose
 * destroys the context and surface.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using DB = cc.db;

namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>
/// An offscreen OpenGL ES context with a pbuffer surface, created through ANGLE's EGL.
/// </summary>
public sealed unsafe partial class EglOffscreen : IDisposable
{
    private const string Av_libglesv2 = "av_libglesv2";

    /// <summary>
    /// Handle to the native library, shared by all instances; 0 means not yet loaded. A failed
    /// TryLoad leaves it at 0, so the next Create tries to load it again.
    /// </summary>
    private static nint EglLibrary = 0;
    /// <summary>
    /// Terminates every EGL attribute list.
    /// </summary>
    private const int Egl_NONE = 12344;
    private const int Egl_PLATFORM_ANGLE_ANGLE = 0x3202;
    private const int Egl_PLATFORM_ANGLE_TYPE_ANGLE = 0x3203;
    private const int Egl_PLATFORM_ANGLE_TYPE_D3D11_ANGLE = 0x3208;
    private const int Egl_POWER_PREFERENCE_ANGLE = 0x3482;
    private const int Egl_LOW_POWER_ANGLE = 1;
    private const int Egl_HIGH_POWER_ANGLE = 2;
    private const int Egl_RED_SIZE = 0x3024;
    private const int Egl_GREEN_SIZE = 0x3023;
    private const int Egl_BLUE_SIZE = 0x3022;
    private const int Egl_ALPHA_SIZE = 0x3021;
    private const int Egl_DEPTH_SIZE = 0x3025;
    private const int Egl_STENCIL_SIZE = 0x3026;
    private const int Egl_SURFACE_TYPE = 0x3033;
    private const int Egl_PBUFFER_BIT = 0x0001;
    private const int Egl_RENDERABLE_TYPE = 0x3040;
    private const int Egl_OPENGL_ES3_BIT = 0x40;
    private const int Egl_WIDTH = 0x3057;
    private const int Egl_HEIGHT = 0x3056;
    private const int Egl_CONTEXT_CLIENT_VERSION = 0x3098;
    private const int Egl_OPENGL_ES_API = 0x30A0;
    private const int Egl_PLATFORM_ANGLE_DEVICE_ID_HIGH_ANGLE = 0x34D6;
    private const int Egl_PLATFORM_ANGLE_DEVICE_ID_LOW_ANGLE = 0x34D7;

    public static long? PreferredAdapterLuid { get; set; }

    /// <summary>
    /// Zero once disposed; Release and Dispose check it, so calling them on a disposed instance
    /// does nothing.
    /// </summary>
    private nint _display;
    private nint _surface;
    private nint _context;
    private readonly GlApi _gl;
    private readonly string _renderer;

    [DllImport(Av_libglesv2, EntryPoint = "EGL_GetPlatformDisplay", ExactSpelling = true)]
    private static extern nint EGLGetPlatformDisplay(int platform, nint nativeDisplay, nint* attribs);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_Initialize", ExactSpelling = true)]
    private static extern int EglInitialize(nint display, int* major, int* minor);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_BindAPI", ExactSpelling = true)]
    private static extern int EglBindApi(int api);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_ChooseConfig", ExactSpelling = true)]
    private static extern int EglChooseConfig(nint display, int* attribList, nint* configs, int config_size, int* num_config);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_CreatePbufferSurface", ExactSpelling = true)]
    private static extern nint EglCreatePbufferSurface(nint display, nint config, int *attribList);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_CreateContext", ExactSpelling = true)]
    private static extern nint EglCreateContext(nint display, nint config, nint share_context, int* attribList);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_MakeCurrent", ExactSpelling = true)]
    private static extern int EglMakeCurrent(nint display, nint draw, nint read, nint context);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_DestroyContext", ExactSpelling = true)]
    private static extern int EglDestroyContext(nint display, nint context);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_DestroySurface", ExactSpelling = true)]
    private static extern int EglDestroySurface(nint display, nint surface);

    [DllImport(Av_libglesv2, EntryPoint = "EGL_GetError", ExactSpelling = true)]
    private static extern int EglGetError();

    [DllImport(Av_libglesv2, EntryPoint = "EGL_GetProcAddress", ExactSpelling = true)]
    internal static extern nint EglGetProcAddress(byte* name);

    /// <summary>
    /// Only Create builds instances.
    /// </summary>
    private EglOffscreen(GlApi gl, string renderer)
    {
        _gl = gl;
        _renderer = renderer;
    }

    public GlApi Gl => _gl;
    public string Renderer => _renderer;

    /// <summary>GL entry-point lookup: EGL's procedure lookup first, then the exports of the loaded library.</summary>
    public static nint GetProcAddress(string name)
    {
        // EglLibrary stays 0 until Create has loaded the library, so before then only the EGL
        // lookup is tried. The method returns 0 when neither lookup finds the name.
        nint a = EglGetProcAddress(name);
        if (a != 0) return a;
        if (EglLibrary != 0 && NativeLibrary.TryGetExport(EglLibrary, name, out a)) return a;
        return 0;
    }

    public static EglOffscreen Create(bool? highPerformance = null)
    {
        try
        {
            // Loaded only on the first call. TryLoad reports failure through its return value
            // rather than by throwing, so a library that cannot be loaded here just leaves
            // EglLibrary at 0.
            if (EglLibrary == 0) NativeLibrary.TryLoad(DB.bC(), typeof(EglOffscreen).Assembly, null, out EglLibrary);
            // Create returns the result of CreateContext on this instance rather than the instance
            // itself.
            EglOffscreen a = new(null, DB.bc());
            return a.CreateContext(highPerformance);
        }
        catch (DllNotFoundException e)
        {
            // Load and lookup failures from the EGL imports are rethrown as
            // GpuUnavailableException, with the native message appended, so callers handle a
            // single exception type.
            throw new GpuUnavailableException($"{DB.bD()}{e.Message}");
        }
        catch (EntryPointNotFoundException e)
        {
            throw new GpuUnavailableException($"{DB.bd()}{e.Message}");
        }
    }

    public void MakeCurrent()
    {
        // EGL returns 0 on failure, and the code from EglGetError is formatted into the message.
        // The pbuffer serves as both the draw and the read surface.
        if (EglMakeCurrent(_display, _surface, _surface, _context) == 0)
            throw new GpuUnavailableException($"{DB.bg()}{EglGetError().ToString(DB.be())}{DB.bF()}");
    }

    public void Release()
    {
        // Unbinds the context from the calling thread without destroying anything, so MakeCurrent
        // can bind it again later.
        if (_display != 0) EglMakeCurrent(_display, 0, 0, 0);
    }

    public void Dispose()
    {
        if (_display == 0) return;
        // The context is unbound before it is destroyed, and the surface is destroyed after it.
        // Clearing _display makes a second Dispose a no-op.
        EglMakeCurrent(_display, 0, 0, 0);
        EglDestroyContext(_display, _context);
        EglDestroySurface(_display, _surface);
        _display = 0;
    }
}
