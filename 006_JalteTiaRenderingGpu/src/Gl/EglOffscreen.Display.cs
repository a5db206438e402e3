/*
 * Creates an offscreen OpenGL ES 3 context through ANGLE's EGL on Direct3D 11 and loads the GL
 * functions through it. CreateContext opens and initializes the display, picks a config, creates a
 * 1×1 pbuffer and a context, and makes them current. It then hands GetProcAddress to GlApi. The
 * string overload of EglGetProcAddress supplies the null-terminated ASCII name that the native
 * lookup reads.
 */
using System.Text;

namespace JalteTia.Rendering.Gpu.Gl;

public sealed unsafe partial class EglOffscreen
{
    /// <summary>The string form of EGL's procedure lookup that <see cref="GetProcAddress"/> calls.</summary>
    internal static nint EglGetProcAddress(string name)
    {
        fixed (byte* p = Encoding.ASCII.GetBytes(name + "\0")) return EglGetProcAddress(p);
    }

    /// <summary>
    /// Opens ANGLE's D3D11 display (on the preferred adapter when one is set, with the power
    /// preference asked for), creates an ES 3 pbuffer context, makes it current and loads the GL
    /// entry points through it.
    /// </summary>
    private EglOffscreen CreateContext(bool? highPerformance)
    {
        // The attributes are key/value pairs closed by Egl_NONE; the power pair and the adapter
        // pair are added only when those settings are present.
        var attribs = new List<int> { Egl_PLATFORM_ANGLE_TYPE_ANGLE, Egl_PLATFORM_ANGLE_TYPE_D3D11_ANGLE };
        if (highPerformance is { } high)
            attribs.AddRange([Egl_POWER_PREFERENCE_ANGLE, high ? Egl_HIGH_POWER_ANGLE : Egl_LOW_POWER_ANGLE]);
        // The adapter LUID is split into two ints, high 32 bits then low: 0x1_000000A0 gives high
        // 1 and low 0xA0.
        if (PreferredAdapterLuid is { } luid)
            attribs.AddRange([Egl_PLATFORM_ANGLE_DEVICE_ID_HIGH_ANGLE, (int)(luid >> 32), Egl_PLATFORM_ANGLE_DEVICE_ID_LOW_ANGLE, (int)luid]);
        attribs.Add(Egl_NONE);
        nint display;
        fixed (int* a = attribs.ToArray()) display = EGLGetPlatformDisplay(Egl_PLATFORM_ANGLE_ANGLE, 0, (nint*)a);
        int major, minor;
        // Short-circuit order: initialization runs only on a non-zero display, and any failure
        // reports EGL's last error code.
        if (display == 0 || EglInitialize(display, &major, &minor) == 0 || EglBindApi(Egl_OPENGL_ES_API) == 0)
            throw new GpuUnavailableException(EglGetError().ToString());

        int* configAttribs = stackalloc int[]
        {
            Egl_RED_SIZE, 8, Egl_GREEN_SIZE, 8, Egl_BLUE_SIZE, 8, Egl_ALPHA_SIZE, 8, Egl_DEPTH_SIZE, 24, Egl_STENCIL_SIZE, 8,
            Egl_SURFACE_TYPE, Egl_PBUFFER_BIT, Egl_RENDERABLE_TYPE, Egl_OPENGL_ES3_BIT, Egl_NONE,
        };
        nint config;
        int count;
        if (EglChooseConfig(display, configAttribs, &config, 1, &count) == 0 || count == 0)
            throw new GpuUnavailableException(EglGetError().ToString());
        int* surfaceAttribs = stackalloc int[] { Egl_WIDTH, 1, Egl_HEIGHT, 1, Egl_NONE };
        int* contextAttribs = stackalloc int[] { Egl_CONTEXT_CLIENT_VERSION, 3, Egl_NONE };
        nint surface = EglCreatePbufferSurface(display, config, surfaceAttribs);
        nint context = EglCreateContext(display, config, 0, contextAttribs);
        // The context must be current before GlApi is built, because the GetString query below
        // goes through the current context.
        if (surface == 0 || context == 0 || EglMakeCurrent(display, surface, surface, context) == 0)
            throw new GpuUnavailableException(EglGetError().ToString());

        var gl = new GlApi(GetProcAddress);
        return new EglOffscreen(gl, gl.GetString(GlConst.Renderer)) { _display = display, _surface = surface, _context = context };
    }
}
