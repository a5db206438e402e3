/*
 * Draws a lidar terrain mesh through three OpenGL ES 3 shader programs: a lit surface, optional
 * contour lines, and an alpha-blended flow overlay. Callers upload data with SetMesh, and
 * optionally SetImage and SetOverlay, then call Render each frame with an orbit camera.
 * ViewProjection turns that camera into one column-major matrix shared by all three programs.
 * Heights stay unscaled in the buffers: every vertex shader multiplies z by the exaggeration
 * uniform, and the camera target's z is scaled the same way so the orbit stays centred. GPU
 * handles are created on first upload and reused, and Dispose deletes them with the programs.
 */
using JalteTia.Rendering.Gpu.Gl;
using GlConstants = JalteTia.Rendering.Gpu.Gl.GlConst;

namespace JalteTia.Rendering.Gpu;

/// <summary>
/// Native 3D terrain viewer: a lidar mesh seen through an orbit camera, tinted by height or draped with an
/// image, shaded by a sun, with contour lines and an animated flow overlay whose current frame is
/// uploaded to the GPU when it changes.
/// </summary>
public sealed class TerrainRenderer3D : IDisposable
{
    // ---------------------------------------------------------------------------------------
    //  Shaders.
    // ---------------------------------------------------------------------------------------
    private const string TerrainVs = @"#version 300 es
precision highp float;
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
uniform mat4 uMvp;
uniform float uExag;
out vec3 vNormal;
out vec2 vUv;
out float vZ;
void main() {
    vec3 p = vec3(aPos.xy, aPos.z * uExag);
    gl_Position = uMvp * vec4(p, 1.0);
    vNormal = normalize(vec3(aNormal.xy, aNormal.z / max(uExag, 0.001)));
    vUv = aUv;
    vZ = aPos.z;
}";

    /// <summary>
    /// t maps the raw, unexaggerated height into 0..1 over the mesh's z range, and the 0.001 floor
    /// keeps a flat mesh from dividing by zero. hypso blends five colours over four bands; for
    /// example t = 0.45 gives mix(c1, c2, 0.5). Light is ambient plus the remainder scaled by the
    /// clamped normal·sun dot, so with ambient 0.35 a slope facing away from the sun still gets
    /// 0.35.
    /// </summary>
    private const string TerrainFs = @"#version 300 es
precision highp float;
in vec3 vNormal;
in vec2 vUv;
in float vZ;
uniform vec4 uSun;
uniform float uAmbient;
uniform int uMode;
uniform vec4 uZRange;
uniform sampler2D uImage;
out vec4 color;
vec3 hypso(float t) {
    vec3 c0 = vec3(0.10, 0.59, 0.25);
    vec3 c1 = vec3(0.65, 0.85, 0.42);
    vec3 c2 = vec3(1.00, 1.00, 0.75);
    vec3 c3 = vec3(0.65, 0.38, 0.10);
    vec3 c4 = vec3(0.95, 0.95, 0.95);
    if (t < 0.35) return mix(c0, c1, t / 0.35);
    if (t < 0.55) return mix(c1, c2, (t - 0.35) / 0.20);
    if (t < 0.80) return mix(c2, c3, (t - 0.55) / 0.25);
    return mix(c3, c4, (t - 0.80) / 0.20);
}
void main() {
    float t = clamp((vZ - uZRange.x) / max(uZRange.y - uZRange.x, 0.001), 0.0, 1.0);
    vec3 base = uMode == 1 ? texture(uImage, vUv).rgb : hypso(t);
    float light = uAmbient + (1.0 - uAmbient) * max(dot(normalize(vNormal), normalize(uSun.xyz)), 0.0);
    color = vec4(base * light, 1.0);
}";

    /// <summary>
    /// Applies the same exaggeration and matrix as the terrain shader, so contour vertices land on
    /// the drawn surface.
    /// </summary>
    private const string LineVs = @"#version 300 es
precision highp float;
layout(location = 0) in vec3 aPos;
uniform mat4 uMvp;
uniform float uExag;
void main() { gl_Position = uMvp * vec4(aPos.xy, aPos.z * uExag, 1.0); }";

    /// <summary>
    /// Every contour fragment gets the single colour from uColor.
    /// </summary>
    private const string LineFs = @"#version 300 es
precision mediump float;
uniform vec4 uColor;
out vec4 color;
void main() { color = uColor; }";

    /// <summary>
    /// The per-vertex RGBA is passed through untouched; its alpha drives the blending set up in
    /// Render.
    /// </summary>
    private const string FlowVs = @"#version 300 es
precision highp float;
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec4 aColor;
uniform mat4 uMvp;
uniform float uExag;
out vec4 vColor;
void main() { gl_Position = uMvp * vec4(aPos.xy, aPos.z * uExag, 1.0); vColor = aColor; }";

    private const string FlowFs = @"#version 300 es
precision mediump float;
in vec4 vColor;
out vec4 color;
void main() { color = vColor; }";

    private readonly GlApi _gl;
    private readonly uint _terrainProgram;
    private readonly uint _lineProgram;
    private readonly uint _flowProgram;

    /// <summary>
    /// Uniform locations belong to one program, so uMvp and uExag are looked up separately for the
    /// terrain, line and flow programs.
    /// </summary>
    private readonly int _uMvpLoc;
    private readonly int _uExagLoc;
    private readonly int _uSunLoc;
    private readonly int _uAmbientLoc;
    private readonly int _uModeLoc;
    private readonly int _uZRangeLoc;
    private readonly int _uImageLoc;
    private readonly int _uLMvpLoc;
    private readonly int _uLExagLoc;
    private readonly int _uLColorLoc;
    private readonly int _uFMvpLoc;
    private readonly int _uFExagLoc;

    /// <summary>
    /// A handle of 0 means the object has not been created yet; SetMesh, SetImage and SetOverlay
    /// test for 0 to create objects only once.
    /// </summary>
    private uint _terrainVao;
    private uint _terrainVbo;
    private uint _terrainEbo;
    private uint _imageTexture;
    /// <summary>
    /// Stays 0 until a mesh is uploaded, and Render draws nothing while it is 0.
    /// </summary>
    private int _indexCount;

    private uint _lineVao;
    private uint _lineVbo;
    private int _contourVertexCount;

    private uint _flowVao;
    private uint _flowVbo;
    private uint _flowEbo;
    private int _flowIndexCount;
    /// <summary>
    /// Index of the overlay frame currently held in _flowVbo; -1 forces the next Render to upload
    /// whichever frame is current.
    /// </summary>
    private int _uploadedFrame = -1;

    public TerrainRenderer3D(GlApi gl)
    {
        _gl = gl;
        // The attribute names are listed in the same order as the shaders' layout locations 0, 1
        // and 2.
        _terrainProgram = gl.LinkProgram(TerrainVs, TerrainFs, ["aPos", "aNormal", "aUv"]);
        _lineProgram = gl.LinkProgram(LineVs, LineFs, ["aPos"]);
        _flowProgram = gl.LinkProgram(FlowVs, FlowFs, ["aPos", "aColor"]);

        _uMvpLoc = gl.GetUniformLocation(_terrainProgram, "uMvp");
        _uExagLoc = gl.GetUniformLocation(_terrainProgram, "uExag");
        _uSunLoc = gl.GetUniformLocation(_terrainProgram, "uSun");
        _uAmbientLoc = gl.GetUniformLocation(_terrainProgram, "uAmbient");
        _uModeLoc = gl.GetUniformLocation(_terrainProgram, "uMode");
        _uZRangeLoc = gl.GetUniformLocation(_terrainProgram, "uZRange");
        _uImageLoc = gl.GetUniformLocation(_terrainProgram, "uImage");
        _uLMvpLoc = gl.GetUniformLocation(_lineProgram, "uMvp");
        _uLExagLoc = gl.GetUniformLocation(_lineProgram, "uExag");
        _uLColorLoc = gl.GetUniformLocation(_lineProgram, "uColor");
        _uFMvpLoc = gl.GetUniformLocation(_flowProgram, "uMvp");
        _uFExagLoc = gl.GetUniformLocation(_flowProgram, "uExag");
    }

    /// <summary>Vertical exaggeration applied to heights in the shaders.</summary>
    public float Exaggeration { get; set; } = 1f;

    /// <summary>
    /// Read on every Render and turned into a direction vector there, so replacing it takes effect
    /// on the next frame.
    /// </summary>
    public SunLight Sun { get; set; } = new();

    public bool ShowContours { get; set; } = true;

    /// <summary>When true and an image was supplied, the terrain is textured instead of tinted by height.</summary>
    public bool Draped { get; set; }

    /// <summary>
    /// Used as the clear colour, which Render applies even when no mesh is loaded.
    /// </summary>
    public (float R, float G, float B) Background { get; set; } = (0.13f, 0.15f, 0.18f);

    public TerrainOverlay3D? Overlay { get; private set; }

    public TerrainMesh3D? Mesh { get; private set; }

    // ---------------------------------------------------------------------------------------
    //  Data upload.
    // ---------------------------------------------------------------------------------------
    public void SetMesh(TerrainMesh3D mesh)
    {
        // Mesh is assigned before upload; Render needs both Mesh and a non-zero index count before
        // it draws.
        Mesh = mesh;
        // All five terrain and contour objects are created together on the first call; later calls
        // refill the same buffers.
        if (_terrainVao == 0)
        {
            _terrainVao = _gl.GenVertexArray();
            _terrainVbo = _gl.GenBuffer();
            _terrainEbo = _gl.GenBuffer();
            _lineVao = _gl.GenVertexArray();
            _lineVbo = _gl.GenBuffer();
        }

        // Interleaved vertex: position(3) + normal(3) + uv(2), 32 bytes.
        _gl.BindVertexArray(_terrainVao);
        _gl.BindBuffer(GlConstants.ArrayBuffer, _terrainVbo);
        // Stride 32 is eight floats: position at offset 0, normal at 12 and uv at 24, matching
        // attribute locations 0, 1 and 2.
        _gl.BufferData<float>(GlConstants.ArrayBuffer, mesh.Vertices, GlConstants.StaticDraw);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 3, GlConstants.Float, false, 32, 0);
        _gl.EnableVertexAttribArray(1);
        _gl.VertexAttribPointer(1, 3, GlConstants.Float, false, 32, 12);
        _gl.EnableVertexAttribArray(2);
        _gl.VertexAttribPointer(2, 2, GlConstants.Float, false, 32, 24);

        // Binding the element buffer while the terrain vertex array is bound records it in that
        // array, so Render needs only BindVertexArray.
        _gl.BindBuffer(GlConstants.ElementArrayBuffer, _terrainEbo);
        _gl.BufferData<uint>(GlConstants.ElementArrayBuffer, mesh.Indices, GlConstants.StaticDraw);
        _indexCount = mesh.Indices.Length;

        _gl.BindVertexArray(_lineVao);
        _gl.BindBuffer(GlConstants.ArrayBuffer, _lineVbo);
        // An empty contour array is replaced by one zero vertex so the buffer is filled with data;
        // the count below stays 0, so nothing is drawn.
        _gl.BufferData<float>(GlConstants.ArrayBuffer,
            mesh.Contours.Length > 0 ? mesh.Contours : new float[3], GlConstants.StaticDraw);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 3, GlConstants.Float, false, 12, 0);
        _contourVertexCount = mesh.Contours.Length / 3;
        // Unbinding keeps later buffer binds elsewhere from changing either vertex array.
        _gl.BindVertexArray(0);
    }

    /// <summary>An RGBA8 texture for the drape mode.</summary>
    public unsafe void SetImage(byte[] rgba, int width, int height)
    {
        // The texture is created once, and later calls replace its pixels in place.
        if (_imageTexture == 0) _imageTexture = _gl.GenTexture();
        _gl.BindTexture(GlConstants.Texture2D, _imageTexture);
        // An alignment of 1 reads rows as tightly packed bytes.
        _gl.PixelStore(GlConstants.UnpackAlignment, 1);
        // The array is pinned so the pointer stays valid while TexImage2D reads width × height × 4
        // bytes.
        fixed (byte* pixels = rgba)
        {
            _gl.TexImage2D(GlConstants.Texture2D, 0, GlConstants.Rgba8, width, height, GlConstants.Rgba,
                GlConstants.UnsignedByte, pixels);
        }

        // The mipmap levels have to exist for the LinearMipmapLinear minification filter; without
        // them the texture would be incomplete.
        _gl.GenerateMipmap(GlConstants.Texture2D);
        _gl.TexParameter(GlConstants.Texture2D, GlConstants.TextureMinFilter, GlConstants.LinearMipmapLinear);
        _gl.TexParameter(GlConstants.Texture2D, GlConstants.TextureMagFilter, GlConstants.Linear);
        // Clamping stops uv values at the mesh edge from wrapping the image around.
        _gl.TexParameter(GlConstants.Texture2D, GlConstants.TextureWrapS, GlConstants.ClampToEdge);
        _gl.TexParameter(GlConstants.Texture2D, GlConstants.TextureWrapT, GlConstants.ClampToEdge);
        _gl.BindTexture(GlConstants.Texture2D, 0);
    }

    public void SetOverlay(TerrainOverlay3D? overlay)
    {
        Overlay = overlay;
        // With no overlay or no frames the index count is zeroed so Render skips the flow pass;
        // existing buffers are kept for reuse.
        if (overlay is null || overlay.Frames.Count == 0)
        {
            _flowIndexCount = 0;
            return;
        }

        if (_flowVao == 0)
        {
            _flowVao = _gl.GenVertexArray();
            _flowVbo = _gl.GenBuffer();
            _flowEbo = _gl.GenBuffer();
        }

        _gl.BindVertexArray(_flowVao);
        // Indices are uploaded once and shared by every frame; the per-frame vertices are uploaded
        // in Render.
        _gl.BindBuffer(GlConstants.ElementArrayBuffer, _flowEbo);
        _gl.BufferData<uint>(GlConstants.ElementArrayBuffer, overlay.Indices, GlConstants.StaticDraw);
        _flowIndexCount = overlay.Indices.Length;
        _gl.BindVertexArray(0);
        // Resetting to -1 forces an upload even if the new overlay's current frame index equals
        // the old one.
        _uploadedFrame = -1;
    }

    // ---------------------------------------------------------------------------------------
    //  Camera.
    // ---------------------------------------------------------------------------------------
    /// <summary>
    /// Builds the view-projection matrix (column-major, ready for uMvp) for an orbit camera. Z-up, matching the
    /// engine's own 3D axes; the camera frame is built specifically so "azimuth" means compass azimuth.
    /// </summary>
    public static float[] ViewProjection(OrbitCamera cam, float aspect, float exaggeration = 1f)
    {
        // Spherical -> cartesian. Elevation is clamped shy of the poles so the view never flips.
        float az = cam.Azimuth * MathF.PI / 180f;
        // Azimuth 0 at elevation 0 gives (0, 1, 0), and azimuth 90 gives (1, 0, 0).
        float el = Math.Clamp(cam.Elevation, -89.9f, 89.9f) * MathF.PI / 180f;
        float cx = MathF.Sin(az) * MathF.Cos(el);
        float cy = MathF.Cos(az) * MathF.Cos(el);
        float cz = MathF.Sin(el);

        // Target z is scaled by the same exaggeration the shaders apply, so the orbit centres on
        // the drawn surface.
        var target = (cam.TargetX, cam.TargetY, cam.TargetZ * exaggeration);
        // The eye sits behind the target along (cx, cy) and above it by cz; at azimuth 0 the
        // camera is south of the target looking north, and looking down for positive elevation.
        var eye = (target.Item1 - cx * cam.Distance, target.Item2 - cy * cam.Distance, target.Item3 + cz * cam.Distance);

        var view = Look(eye, target, (0, 0, 1));
        // For a distance of 500 this gives near 0.5 and far 10000; the 0.01 floor keeps very close
        // orbits from a zero near plane.
        float near = Math.Max(cam.Distance * 0.001f, 0.01f);
        float far = cam.Distance * 20f;
        var proj = Perspective(cam.FieldOfView * MathF.PI / 180f, aspect, near, far);
        return Multiply(proj, view);
    }

    private static float[] Look((float X, float Y, float Z) eye, (float X, float Y, float Z) target,
        (float X, float Y, float Z) up)
    {
        // Builds a right-handed look-at frame; the camera looks down its negative z axis, which is
        // why -forward appears in the matrix.
        var forward = Normalize((target.X - eye.X, target.Y - eye.Y, target.Z - eye.Z));
        var right = Normalize(Cross(forward, up));
        // When forward is parallel to up their cross product is zero, and Normalize then divides
        // by zero and yields NaN.
        if (float.IsNaN(right.X))
            // Looking straight down the up-axis: fall back to a fixed right so the frame never collapses.
            right = (1f, 0f, 0f);
        // Recomputed from right and forward so the three axes are mutually perpendicular even
        // though the requested up is not.
        var trueUp = Cross(right, forward);

        // View matrix in column-major form: rows of the rotation are the camera axes.
        return
        [
            right.X, trueUp.X, -forward.X, 0,
            right.Y, trueUp.Y, -forward.Y, 0,
            right.Z, trueUp.Z, -forward.Z, 0,
            -Dot(right, eye), -Dot(trueUp, eye), Dot(forward, eye), 1
        ];
    }

    private static float[] Perspective(float fovY, float aspect, float near, float far)
    {
        // f is the cotangent of half the field of view; a 90° field gives f = 1.
        float f = 1f / MathF.Tan(fovY / 2f);
        // Column-major.
        return
        [
            f / aspect, 0, 0, 0,
            0, f, 0, 0,
            0, 0, (far + near) / (near - far), -1,
            0, 0, 2 * far * near / (near - far), 0
        ];
    }

    /// <summary>
    /// Matrices are column-major with element (row, col) at col*4+row, and the result is a·b, so
    /// Multiply(proj, view) applies the view first.
    /// </summary>
    public static float[] Multiply(float[] a, float[] b)
    {
        var result = new float[16];
        for (var col = 0; col < 4; col++)
        {
            for (var row = 0; row < 4; row++)
            {
                float sum = 0;
                for (var k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
                result[col * 4 + row] = sum;
            }
        }

        return result;
    }

    private static (float X, float Y, float Z) Cross((float X, float Y, float Z) a,
        (float X, float Y, float Z) b) => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static float Dot((float X, float Y, float Z) a, (float X, float Y, float Z) b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static (float X, float Y, float Z) Normalize((float X, float Y, float Z) v)
    {
        // A zero vector gives NaN components, which Look tests for.
        float len = MathF.Sqrt(Dot(v, v));
        return (v.X / len, v.Y / len, v.Z / len);
    }

    // ---------------------------------------------------------------------------------------
    //  Render.
    // ---------------------------------------------------------------------------------------
    public void Render(OrbitCamera camera, int width, int height)
    {
        var gl = _gl;
        gl.Viewport(0, 0, width, height);
        gl.ClearColor(Background.R, Background.G, Background.B, 1f);
        gl.Clear(GlConstants.ColorBufferBit | GlConstants.DepthBufferBit);
        if (Mesh is null || _indexCount == 0) return;

        // Height is floored at 1 so a collapsed viewport does not divide by zero.
        var mvp = ViewProjection(camera, (float)width / Math.Max(1, height), Exaggeration);

        gl.Enable(GlConstants.DepthTest);
        // LessEqual lets contour lines at exactly the terrain's depth pass the depth test.
        gl.DepthFunc(GlConstants.LessEqual);
        gl.DepthMask(true);
        gl.Disable(GlConstants.Blend);

        gl.Enable(GlConstants.PolygonOffsetFill);
        // The offset pushes terrain fragments slightly deeper so coplanar lines and overlay win
        // the depth test.
        gl.PolygonOffset(1f, 1f);

        // Terrain.
        gl.UseProgram(_terrainProgram);
        gl.UniformMatrix4(_uMvpLoc, mvp);
        gl.Uniform1(_uExagLoc, Exaggeration);
        // Uses the same sin/cos convention as the camera; the default azimuth 315 and altitude 45
        // give roughly (-0.5, 0.5, 0.707), a northwest sun above the horizon.
        var az = Sun.Azimuth * MathF.PI / 180f;
        var altitude = Sun.Altitude * MathF.PI / 180f;
        gl.Uniform4(_uSunLoc,
            MathF.Sin(az) * MathF.Cos(altitude), MathF.Cos(az) * MathF.Cos(altitude), MathF.Sin(altitude), 0);
        gl.Uniform1(_uAmbientLoc, Sun.Ambient);
        // Drape mode needs an uploaded image as well as the flag; otherwise the height tint is
        // used.
        bool drape = Draped && _imageTexture != 0;
        gl.Uniform1(_uModeLoc, drape ? 1 : 0);
        // The raw MinZ and MaxZ are passed because the fragment shader compares unexaggerated
        // heights.
        gl.Uniform4(_uZRangeLoc, Mesh.MinZ, Mesh.MaxZ, 0, 0);
        if (drape)
        {
            gl.ActiveTexture(GlConstants.Texture0);
            gl.BindTexture(GlConstants.Texture2D, _imageTexture);
            // The sampler reads texture unit 0, the unit activated above.
            gl.Uniform1(_uImageLoc, 0);
        }

        gl.BindVertexArray(_terrainVao);
        gl.DrawElements(GlConstants.Triangles, _indexCount, GlConstants.UnsignedInt, 0);

        // Disabled right after the terrain so lines and overlay are drawn at their true depth.
        gl.Disable(GlConstants.PolygonOffsetFill);

        // Contours; the terrain's polygon offset keeps them on top of the surface.
        if (ShowContours && _contourVertexCount > 0)
        {
            gl.UseProgram(_lineProgram);
            gl.UniformMatrix4(_uLMvpLoc, mvp);
            gl.Uniform1(_uLExagLoc, Exaggeration);
            gl.Uniform4(_uLColorLoc, 0.35f, 0.2f, 0.08f, 1f);
            gl.BindVertexArray(_lineVao);
            gl.DrawArrays(GlConstants.Lines, 0, _contourVertexCount);
        }

        // Flow network + the animatable mudflow frame.
        var overlay = Overlay;
        if (overlay is not null && _flowIndexCount > 0)
        {
            // An out-of-range Frame shows the first or last frame instead of indexing past the
            // list.
            var frame = Math.Clamp(overlay.Frame, 0, overlay.Frames.Count - 1);
            // Vertices are uploaded only when the shown frame changes, so a paused animation costs
            // no uploads.
            if (frame != _uploadedFrame)
            {
                gl.BindVertexArray(_flowVao);
                gl.BindBuffer(GlConstants.ArrayBuffer, _flowVbo);
                gl.BufferData<float>(GlConstants.ArrayBuffer, overlay.Frames[frame], GlConstants.DynamicDraw);
                gl.EnableVertexAttribArray(0);
                // Stride 28 is seven floats, position then RGBA at offset 12; the pointers are set
                // here because the vertex buffer is first filled here, and they are recorded in
                // the flow vertex array.
                gl.VertexAttribPointer(0, 3, GlConstants.Float, false, 28, 0);
                gl.EnableVertexAttribArray(1);
                gl.VertexAttribPointer(1, 4, GlConstants.Float, false, 28, 12);
                _uploadedFrame = frame;
            }

            gl.Enable(GlConstants.Blend);
            // Colour is blended by source alpha, while destination alpha accumulates with factor
            // One.
            gl.BlendFuncSeparate(GlConstants.SrcAlpha, GlConstants.OneMinusSrcAlpha, GlConstants.One,
                GlConstants.OneMinusSrcAlpha);
            // Depth writes are off so overlapping translucent triangles do not hide each other,
            // while the depth test still hides them behind terrain.
            gl.DepthMask(false);
            gl.UseProgram(_flowProgram);
            gl.UniformMatrix4(_uFMvpLoc, mvp);
            gl.Uniform1(_uFExagLoc, Exaggeration);
            gl.BindVertexArray(_flowVao);
            gl.DrawElements(GlConstants.Triangles, _flowIndexCount, GlConstants.UnsignedInt, 0);
            gl.DepthMask(true);
            gl.Disable(GlConstants.Blend);
        }

        // State is left unbound and depth testing off, so other drawing on the same context starts
        // from a known state.
        gl.BindVertexArray(0);
        gl.Disable(GlConstants.DepthTest);
    }

    public void Dispose()
    {
        // Buffers, vertex arrays and programs are deleted unconditionally, including handles still
        // 0 when SetMesh or SetOverlay never ran; only the texture is checked.
        _gl.DeleteBuffer(_terrainVbo);
        _gl.DeleteBuffer(_terrainEbo);
        _gl.DeleteBuffer(_lineVbo);
        _gl.DeleteBuffer(_flowVbo);
        _gl.DeleteBuffer(_flowEbo);
        _gl.DeleteVertexArray(_terrainVao);
        _gl.DeleteVertexArray(_lineVao);
        _gl.DeleteVertexArray(_flowVao);
        if (_imageTexture != 0) _gl.DeleteTexture(_imageTexture);
        _gl.DeleteProgram(_terrainProgram);
        _gl.DeleteProgram(_lineProgram);
        _gl.DeleteProgram(_flowProgram);
    }
}
