/*
 * Wraps OpenGL ES 3 functions as unmanaged function pointers, resolved once in the constructor
 * from a caller-supplied name lookup. Each public method forwards to its pointer, converting bools
 * to GL's 1/0 bytes, spans and arrays to pinned pointers, and strings to null-terminated UTF-8.
 * The single-object Gen and Delete helpers pass a count of 1 with one id on the stack. LinkProgram
 * drives CompileShader and InfoLog: it compiles both stages, attaches them, binds attribute
 * positions, links and then drops the shader objects. Any failed compile or link becomes a
 * GpuUnavailableException carrying the driver's log. Calls go straight to native code, so a GL
 * context must be current on the calling thread.
 */
using System.Runtime.InteropServices;
using System.Text;
using static JalteTia.Rendering.Gpu.Gl.GlConst;

namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>The OpenGL ES 3 wrappers the renderers call, each on an entry point the loader resolves.</summary>
public sealed unsafe partial class GlApi
{
    /// <summary>
    /// Fields are grouped by native signature. Each cast in the constructor must match its field's
    /// signature exactly, because an unmanaged function pointer carries no runtime type check.
    /// </summary>
    private readonly delegate* unmanaged<int, void> _activeTexture, _enable, _disable, _clear, _depthFunc, _generateMipmap,
        _readBuffer, _stencilMask, _clearStencil;
    private readonly delegate* unmanaged<int, uint, void> _bindBuffer, _bindFramebuffer, _bindTexture, _bindRenderbuffer;
    private readonly delegate* unmanaged<uint, void> _bindVertexArray, _useProgram, _deleteProgram, _deleteShader, _enableVertexAttribArray;
    /// <summary>
    /// The gen and delete entry points share the shape (count, pointer to ids), so the Gen and
    /// Delete helpers accept any of them.
    /// </summary>
    private readonly delegate* unmanaged<int, uint*, void> _genBuffers, _genTextures, _genVertexArrays, _genFramebuffers,
        _genRenderbuffers, _deleteBuffers, _deleteTextures, _deleteVertexArrays, _deleteFramebuffers, _deleteRenderbuffers;
    private readonly delegate* unmanaged<int, nint, void*, int, void> _bufferData;
    private readonly delegate* unmanaged<int, nint, nint, void*, void> _bufferSubData;
    /// <summary>
    /// Both pointers take nine arguments. For the image call the sixth is the border, and for the
    /// sub-image call the third and fourth are the x and y offsets.
    /// </summary>
    private readonly delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void> _texImage2D, _texSubImage2D;
    private readonly delegate* unmanaged<int, int, int, void> _texParameteri, _drawArrays, _stencilFunc;
    private readonly delegate* unmanaged<int, int, void> _pixelStorei;
    /// <summary>
    /// Instanced drawing sits in the four-int group: mode, first, count, instances.
    /// </summary>
    private readonly delegate* unmanaged<int, int, int, int, void> _viewport, _scissor, _blendFuncSeparate, _stencilOpSeparate, _drawArraysInstanced;
    private readonly delegate* unmanaged<float, float, float, float, void> _clearColor;
    private readonly delegate* unmanaged<float, float, void> _polygonOffset;
    /// <summary>
    /// GLboolean is a byte; the wrappers pass 1 for true and 0 for false.
    /// </summary>
    private readonly delegate* unmanaged<byte, void> _depthMask;
    private readonly delegate* unmanaged<byte, byte, byte, byte, void> _colorMask;
    private readonly delegate* unmanaged<void> _finish;
    /// <summary>
    /// The last argument is a byte offset into the bound element array buffer, not a client
    /// pointer.
    /// </summary>
    private readonly delegate* unmanaged<int, int, int, nint, void> _drawElements;
    private readonly delegate* unmanaged<uint, int, int, byte, int, nint, void> _vertexAttribPointer;
    private readonly delegate* unmanaged<uint, int, int, int, nint, void> _vertexAttribIPointer;
    private readonly delegate* unmanaged<uint, uint, void> _vertexAttribDivisor, _attachShader;
    private readonly delegate* unmanaged<int, int*, void> _getIntegerv;
    /// <summary>
    /// Returns a pointer to a string owned by GL; GetString copies it at once.
    /// </summary>
    private readonly delegate* unmanaged<int, byte*> _getString;
    private readonly delegate* unmanaged<int, int> _checkFramebufferStatus;
    private readonly delegate* unmanaged<int, uint> _createShader;
    private readonly delegate* unmanaged<uint> _createProgram;
    /// <summary>
    /// Takes an array of source pointers and an array of their lengths.
    /// </summary>
    private readonly delegate* unmanaged<uint, int, byte**, int*, void> _shaderSource;
    private readonly delegate* unmanaged<uint, void> _compileShader, _linkProgram;
    private readonly delegate* unmanaged<uint, int, int*, void> _getShaderiv, _getProgramiv;
    private readonly delegate* unmanaged<uint, int, int*, byte*, void> _getShaderInfoLog, _getProgramInfoLog;
    private readonly delegate* unmanaged<uint, uint, byte*, void> _bindAttribLocation;
    private readonly delegate* unmanaged<uint, byte*, int> _getUniformLocation;
    private readonly delegate* unmanaged<int, int, void> _uniform1i;
    private readonly delegate* unmanaged<int, float, void> _uniform1f;
    private readonly delegate* unmanaged<int, float, float, float, float, void> _uniform4f;
    /// <summary>
    /// The byte argument is the transpose flag.
    /// </summary>
    private readonly delegate* unmanaged<int, int, byte, float*, void> _uniformMatrix4fv;
    private readonly delegate* unmanaged<int, int, int, int, int, int, void*, void> _readPixels;
    private readonly delegate* unmanaged<int, int, int, int, int, void> _renderbufferStorageMultisample;
    private readonly delegate* unmanaged<int, int, int, uint, void> _framebufferRenderbuffer;
    private readonly delegate* unmanaged<int, int, int, uint, int, void> _framebufferTexture2D;
    private readonly delegate* unmanaged<int, int, int, int, int, int, int, int, int, int, void> _blitFramebuffer;
    private readonly delegate* unmanaged<int, int*, void> _drawBuffers;

    /// <summary>Resolves every entry point through <paramref name="getProcAddress"/>; a missing one throws <see cref="GpuUnavailableException"/>.</summary>
    public GlApi(Func<string, nint> getProcAddress)
    {
        // The same loader is passed by reference to every lookup. The fields are readonly, so all
        // of them are set here, and the first failing name aborts construction before a partly
        // loaded GlApi can escape.
        var l = new ProcLoader { LoadProc = getProcAddress };
        _activeTexture = (delegate* unmanaged<int, void>)LoadRequired("glActiveTexture", ref l);
        _enable = (delegate* unmanaged<int, void>)LoadRequired("glEnable", ref l);
        _disable = (delegate* unmanaged<int, void>)LoadRequired("glDisable", ref l);
        _clear = (delegate* unmanaged<int, void>)LoadRequired("glClear", ref l);
        _depthFunc = (delegate* unmanaged<int, void>)LoadRequired("glDepthFunc", ref l);
        _generateMipmap = (delegate* unmanaged<int, void>)LoadRequired("glGenerateMipmap", ref l);
        _readBuffer = (delegate* unmanaged<int, void>)LoadRequired("glReadBuffer", ref l);
        _stencilMask = (delegate* unmanaged<int, void>)LoadRequired("glStencilMask", ref l);
        _clearStencil = (delegate* unmanaged<int, void>)LoadRequired("glClearStencil", ref l);
        _bindBuffer = (delegate* unmanaged<int, uint, void>)LoadRequired("glBindBuffer", ref l);
        _bindFramebuffer = (delegate* unmanaged<int, uint, void>)LoadRequired("glBindFramebuffer", ref l);
        _bindTexture = (delegate* unmanaged<int, uint, void>)LoadRequired("glBindTexture", ref l);
        _bindRenderbuffer = (delegate* unmanaged<int, uint, void>)LoadRequired("glBindRenderbuffer", ref l);
        _bindVertexArray = (delegate* unmanaged<uint, void>)LoadRequired("glBindVertexArray", ref l);
        _useProgram = (delegate* unmanaged<uint, void>)LoadRequired("glUseProgram", ref l);
        _deleteProgram = (delegate* unmanaged<uint, void>)LoadRequired("glDeleteProgram", ref l);
        _deleteShader = (delegate* unmanaged<uint, void>)LoadRequired("glDeleteShader", ref l);
        _enableVertexAttribArray = (delegate* unmanaged<uint, void>)LoadRequired("glEnableVertexAttribArray", ref l);
        _genBuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glGenBuffers", ref l);
        _genTextures = (delegate* unmanaged<int, uint*, void>)LoadRequired("glGenTextures", ref l);
        _genVertexArrays = (delegate* unmanaged<int, uint*, void>)LoadRequired("glGenVertexArrays", ref l);
        _genFramebuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glGenFramebuffers", ref l);
        _genRenderbuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glGenRenderbuffers", ref l);
        _deleteBuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glDeleteBuffers", ref l);
        _deleteTextures = (delegate* unmanaged<int, uint*, void>)LoadRequired("glDeleteTextures", ref l);
        _deleteVertexArrays = (delegate* unmanaged<int, uint*, void>)LoadRequired("glDeleteVertexArrays", ref l);
        _deleteFramebuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glDeleteFramebuffers", ref l);
        _deleteRenderbuffers = (delegate* unmanaged<int, uint*, void>)LoadRequired("glDeleteRenderbuffers", ref l);
        _bufferData = (delegate* unmanaged<int, nint, void*, int, void>)LoadRequired("glBufferData", ref l);
        _bufferSubData = (delegate* unmanaged<int, nint, nint, void*, void>)LoadRequired("glBufferSubData", ref l);
        // Both texture upload calls are cast to the nine-argument shape declared for them.
        _texImage2D = (delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void>)LoadRequired("glTexImage2D", ref l);
        _texSubImage2D = (delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void>)LoadRequired("glTexSubImage2D", ref l);
        _texParameteri = (delegate* unmanaged<int, int, int, void>)LoadRequired("glTexParameteri", ref l);
        _drawArrays = (delegate* unmanaged<int, int, int, void>)LoadRequired("glDrawArrays", ref l);
        _stencilFunc = (delegate* unmanaged<int, int, int, void>)LoadRequired("glStencilFunc", ref l);
        _pixelStorei = (delegate* unmanaged<int, int, void>)LoadRequired("glPixelStorei", ref l);
        _viewport = (delegate* unmanaged<int, int, int, int, void>)LoadRequired("glViewport", ref l);
        _scissor = (delegate* unmanaged<int, int, int, int, void>)LoadRequired("glScissor", ref l);
        _blendFuncSeparate = (delegate* unmanaged<int, int, int, int, void>)LoadRequired("glBlendFuncSeparate", ref l);
        _stencilOpSeparate = (delegate* unmanaged<int, int, int, int, void>)LoadRequired("glStencilOpSeparate", ref l);
        _drawArraysInstanced = (delegate* unmanaged<int, int, int, int, void>)LoadRequired("glDrawArraysInstanced", ref l);
        _clearColor = (delegate* unmanaged<float, float, float, float, void>)LoadRequired("glClearColor", ref l);
        _polygonOffset = (delegate* unmanaged<float, float, void>)LoadRequired("glPolygonOffset", ref l);
        _depthMask = (delegate* unmanaged<byte, void>)LoadRequired("glDepthMask", ref l);
        _colorMask = (delegate* unmanaged<byte, byte, byte, byte, void>)LoadRequired("glColorMask", ref l);
        _finish = (delegate* unmanaged<void>)LoadRequired("glFinish", ref l);
        _drawElements = (delegate* unmanaged<int, int, int, nint, void>)LoadRequired("glDrawElements", ref l);
        _vertexAttribPointer = (delegate* unmanaged<uint, int, int, byte, int, nint, void>)LoadRequired("glVertexAttribPointer", ref l);
        _vertexAttribIPointer = (delegate* unmanaged<uint, int, int, int, nint, void>)LoadRequired("glVertexAttribIPointer", ref l);
        _vertexAttribDivisor = (delegate* unmanaged<uint, uint, void>)LoadRequired("glVertexAttribDivisor", ref l);
        _attachShader = (delegate* unmanaged<uint, uint, void>)LoadRequired("glAttachShader", ref l);
        _getIntegerv = (delegate* unmanaged<int, int*, void>)LoadRequired("glGetIntegerv", ref l);
        _getString = (delegate* unmanaged<int, byte*>)LoadRequired("glGetString", ref l);
        _checkFramebufferStatus = (delegate* unmanaged<int, int>)LoadRequired("glCheckFramebufferStatus", ref l);
        _createShader = (delegate* unmanaged<int, uint>)LoadRequired("glCreateShader", ref l);
        _createProgram = (delegate* unmanaged<uint>)LoadRequired("glCreateProgram", ref l);
        _shaderSource = (delegate* unmanaged<uint, int, byte**, int*, void>)LoadRequired("glShaderSource", ref l);
        _compileShader = (delegate* unmanaged<uint, void>)LoadRequired("glCompileShader", ref l);
        _linkProgram = (delegate* unmanaged<uint, void>)LoadRequired("glLinkProgram", ref l);
        _getShaderiv = (delegate* unmanaged<uint, int, int*, void>)LoadRequired("glGetShaderiv", ref l);
        _getProgramiv = (delegate* unmanaged<uint, int, int*, void>)LoadRequired("glGetProgramiv", ref l);
        _getShaderInfoLog = (delegate* unmanaged<uint, int, int*, byte*, void>)LoadRequired("glGetShaderInfoLog", ref l);
        _getProgramInfoLog = (delegate* unmanaged<uint, int, int*, byte*, void>)LoadRequired("glGetProgramInfoLog", ref l);
        _bindAttribLocation = (delegate* unmanaged<uint, uint, byte*, void>)LoadRequired("glBindAttribLocation", ref l);
        _getUniformLocation = (delegate* unmanaged<uint, byte*, int>)LoadRequired("glGetUniformLocation", ref l);
        _uniform1i = (delegate* unmanaged<int, int, void>)LoadRequired("glUniform1i", ref l);
        _uniform1f = (delegate* unmanaged<int, float, void>)LoadRequired("glUniform1f", ref l);
        _uniform4f = (delegate* unmanaged<int, float, float, float, float, void>)LoadRequired("glUniform4f", ref l);
        _uniformMatrix4fv = (delegate* unmanaged<int, int, byte, float*, void>)LoadRequired("glUniformMatrix4fv", ref l);
        _readPixels = (delegate* unmanaged<int, int, int, int, int, int, void*, void>)LoadRequired("glReadPixels", ref l);
        // Only the multisample storage call is loaded; single-sample storage goes through it with
        // zero samples.
        _renderbufferStorageMultisample = (delegate* unmanaged<int, int, int, int, int, void>)LoadRequired("glRenderbufferStorageMultisample", ref l);
        _framebufferRenderbuffer = (delegate* unmanaged<int, int, int, uint, void>)LoadRequired("glFramebufferRenderbuffer", ref l);
        _framebufferTexture2D = (delegate* unmanaged<int, int, int, uint, int, void>)LoadRequired("glFramebufferTexture2D", ref l);
        _blitFramebuffer = (delegate* unmanaged<int, int, int, int, int, int, int, int, int, int, void>)LoadRequired("glBlitFramebuffer", ref l);
        _drawBuffers = (delegate* unmanaged<int, int*, void>)LoadRequired("glDrawBuffers", ref l);
    }

    /// <summary>
    /// These wrappers pass values straight through, and callers supply GL enum constants such as
    /// those in GlConst.
    /// </summary>
    public void ActiveTexture(int unit) => _activeTexture(unit);
    public void Enable(int cap) => _enable(cap);
    public void Disable(int cap) => _disable(cap);
    public void Clear(int mask) => _clear(mask);
    public void DepthFunc(int func) => _depthFunc(func);
    public void GenerateMipmap(int target) => _generateMipmap(target);
    public void ReadBuffer(int source) => _readBuffer(source);
    public void StencilMask(int mask) => _stencilMask(mask);
    public void ClearStencil(int value) => _clearStencil(value);
    public void BindBuffer(int target, uint buffer) => _bindBuffer(target, buffer);
    public void BindFramebuffer(int target, uint framebuffer) => _bindFramebuffer(target, framebuffer);
    public void BindTexture(int target, uint texture) => _bindTexture(target, texture);
    /// <summary>
    /// The target is fixed to Renderbuffer, so callers pass only the name.
    /// </summary>
    public void BindRenderbuffer(uint renderbuffer) => _bindRenderbuffer(Renderbuffer, renderbuffer);
    public void BindVertexArray(uint array) => _bindVertexArray(array);
    public void UseProgram(uint program) => _useProgram(program);
    public void DeleteProgram(uint program) => _deleteProgram(program);
    public void EnableVertexAttribArray(uint index) => _enableVertexAttribArray(index);

    /// <summary>
    /// Each Gen method asks GL for exactly one new object name.
    /// </summary>
    public uint GenBuffer() => Gen(_genBuffers);
    public uint GenTexture() => Gen(_genTextures);
    public uint GenVertexArray() => Gen(_genVertexArrays);
    public uint GenFramebuffer() => Gen(_genFramebuffers);
    public uint GenRenderbuffer() => Gen(_genRenderbuffers);
    public void DeleteBuffer(uint id) => Delete(_deleteBuffers, id);
    public void DeleteTexture(uint id) => Delete(_deleteTextures, id);
    public void DeleteVertexArray(uint id) => Delete(_deleteVertexArrays, id);
    public void DeleteFramebuffer(uint id) => Delete(_deleteFramebuffers, id);
    public void DeleteRenderbuffer(uint id) => Delete(_deleteRenderbuffers, id);

    /// <summary>
    /// The address of a stack local serves as a one-element array that GL fills with the new name.
    /// </summary>
    private static uint Gen(delegate* unmanaged<int, uint*, void> gen)
    {
        uint id;
        gen(1, &id);
        return id;
    }

    /// <summary>
    /// The parameter's own address is the one-element array. GL silently ignores name 0, so
    /// deleting an unset id does nothing.
    /// </summary>
    private static void Delete(delegate* unmanaged<int, uint*, void> delete, uint id) => delete(1, &id);

    public void BufferData<T>(int target, ReadOnlySpan<T> data, int usage) where T : unmanaged
    {
        // The byte size is the element count times sizeof(T), widened to nint before multiplying
        // so large spans cannot overflow int. For example, 1000 floats give 4000 bytes.
        fixed (T* p = data) _bufferData(target, (nint)data.Length * sizeof(T), p, usage);
    }

    /// <summary>
    /// The raw overload allows a null data pointer, which makes GL allocate storage of the given
    /// size without uploading anything.
    /// </summary>
    public void BufferData(int target, nint size, void* data, int usage) => _bufferData(target, size, data, usage);

    public void BufferSubData<T>(int target, nint offset, ReadOnlySpan<T> data) where T : unmanaged
    {
        // The offset is in bytes and the size is computed as in BufferData. GL requires offset
        // plus size to fit inside the buffer's existing storage.
        fixed (T* p = data) _bufferSubData(target, offset, (nint)data.Length * sizeof(T), p);
    }

    public void TexImage2D(int target, int level, int internalFormat, int width, int height, int format, int type, void* pixels) =>
        _texImage2D(target, level, internalFormat, width, height, 0, format, type, pixels);

    public void TexSubImage2D(int target, int level, int x, int y, int width, int height, int format, int type, void* pixels) =>
        _texSubImage2D(target, level, x, y, width, height, format, type, pixels);

    public void TexParameter(int target, int name, int value) => _texParameteri(target, name, value);
    public void DrawArrays(int mode, int first, int count) => _drawArrays(mode, first, count);
    public void DrawArraysInstanced(int mode, int first, int count, int instances) => _drawArraysInstanced(mode, first, count, instances);
    /// <summary>
    /// The int offset is widened to nint and read by GL as a byte offset into the bound element
    /// array buffer.
    /// </summary>
    public void DrawElements(int mode, int count, int type, int offset) => _drawElements(mode, count, type, offset);
    public void StencilFunc(int func, int reference, int mask) => _stencilFunc(func, reference, mask);
    public void StencilOpSeparate(int face, int fail, int depthFail, int pass) => _stencilOpSeparate(face, fail, depthFail, pass);
    public void PixelStore(int name, int value) => _pixelStorei(name, value);
    public void Viewport(int x, int y, int width, int height) => _viewport(x, y, width, height);
    public void Scissor(int x, int y, int width, int height) => _scissor(x, y, width, height);
    public void BlendFuncSeparate(int srcRgb, int dstRgb, int srcAlpha, int dstAlpha) => _blendFuncSeparate(srcRgb, dstRgb, srcAlpha, dstAlpha);
    public void ClearColor(float r, float g, float b, float a) => _clearColor(r, g, b, a);
    public void PolygonOffset(float factor, float units) => _polygonOffset(factor, units);
    /// <summary>
    /// GL's depth-write flag is a byte, so true maps to 1 and false to 0.
    /// </summary>
    public void DepthMask(bool write) => _depthMask(write ? (byte)1 : (byte)0);
    /// <summary>
    /// Each channel flag is mapped to 1 or 0 separately.
    /// </summary>
    public void ColorMask(bool r, bool g, bool b, bool a) => _colorMask(r ? (byte)1 : (byte)0, g ? (byte)1 : (byte)0, b ? (byte)1 : (byte)0, a ? (byte)1 : (byte)0);
    public void Finish() => _finish();

    public void VertexAttribPointer(uint index, int size, int type, bool normalized, int stride, nint offset) =>
        _vertexAttribPointer(index, size, type, normalized ? (byte)1 : (byte)0, stride, offset);

    /// <summary>
    /// Integer attributes reach the shader as integers without conversion to float. The stride and
    /// offset are in bytes.
    /// </summary>
    public void VertexAttribIPointer(uint index, int size, int type, int stride, nint offset) =>
        _vertexAttribIPointer(index, size, type, stride, offset);

    /// <summary>
    /// A divisor of 0 advances the attribute per vertex, 1 per instance, and n every n instances.
    /// </summary>
    public void VertexAttribDivisor(uint index, uint divisor) => _vertexAttribDivisor(index, divisor);

    /// <summary>
    /// Only one int of space is supplied, so this suits only queries that yield a single integer.
    /// </summary>
    public int GetInteger(int name)
    {
        int value;
        _getIntegerv(name, &value);
        return value;
    }

    /// <summary>
    /// The GL string is decoded as UTF-8, and a null pointer becomes the empty string instead of
    /// null.
    /// </summary>
    public string GetString(int name) => Marshal.PtrToStringUTF8((nint)_getString(name)) ?? string.Empty;
    /// <summary>
    /// Returns GL's status enum for the framebuffer bound to the target.
    /// </summary>
    public int CheckFramebufferStatus(int target) => _checkFramebufferStatus(target);

    /// <summary>Compiles both stages and links them, binding each attribute name to its position in <paramref name="attributes"/>.</summary>
    public uint LinkProgram(string vertexSource, string fragmentSource, params string[] attributes)
    {
        // The vertex stage is compiled first. A compile failure throws before any program object
        // is created.
        uint vs = CompileShader(VertexShader, vertexSource), fs = CompileShader(FragmentShader, fragmentSource);
        uint program = _createProgram();
        _attachShader(program, vs);
        _attachShader(program, fs);
        // The attribute at array index i gets location i; for ("position", "color"), position gets
        // 0 and color gets 1. The bindings must precede the link, because GL applies them at link
        // time.
        for (int i = 0; i < attributes.Length; i++)
        {
            // GL needs a null-terminated name, so "\0" is appended before UTF-8 encoding.
            fixed (byte* name = Encoding.UTF8.GetBytes(attributes[i] + "\0")) _bindAttribLocation(program, (uint)i, name);
        }
        _linkProgram(program);
        // Shaders deleted while attached are only flagged, and GL frees them together with the
        // program.
        _deleteShader(vs);
        _deleteShader(fs);
        int ok;
        // A zero link status means failure. The log is read before the program is deleted, and
        // then the exception carries that log.
        _getProgramiv(program, LinkStatus, &ok);
        if (ok == 0)
        {
            string log = InfoLog(program, _getProgramInfoLog);
            _deleteProgram(program);
            throw new GpuUnavailableException(log);
        }
        return program;
    }

    /// <summary>
    /// One source string is passed with its explicit byte length, so it needs no null terminator.
    /// </summary>
    private uint CompileShader(int kind, string source)
    {
        uint shader = _createShader(kind);
        byte[] bytes = Encoding.UTF8.GetBytes(source);
        fixed (byte* p = bytes)
        {
            // GL takes an array of string pointers, so the pinned pointer is copied into a local
            // whose address forms a one-element array.
            byte* s = p;
            int length = bytes.Length;
            _shaderSource(shader, 1, &s, &length);
        }
        _compileShader(shader);
        int ok;
        _getShaderiv(shader, CompileStatus, &ok);
        // A nonzero status means success. On failure the log is read first, then the shader is
        // deleted before throwing.
        if (ok != 0) return shader;
        string log = InfoLog(shader, _getShaderInfoLog);
        _deleteShader(shader);
        throw new GpuUnavailableException(log);
    }

    private static string InfoLog(uint id, delegate* unmanaged<uint, int, int*, byte*, void> get)
    {
        // The log is read into a fixed 2048-byte stack buffer. GL writes at most 2047 characters
        // plus a terminator and reports the length without it, so longer logs are cut off.
        byte* buffer = stackalloc byte[2048];
        int length;
        get(id, 2048, &length, buffer);
        return Encoding.UTF8.GetString(buffer, length);
    }

    public int GetUniformLocation(uint program, string name)
    {
        // Returns -1 for a name that is not an active uniform, and GL silently ignores uniform
        // calls at location -1.
        fixed (byte* p = Encoding.UTF8.GetBytes(name + "\0")) return _getUniformLocation(program, p);
    }

    /// <summary>
    /// The overloads are chosen by the value's C# type: int goes to glUniform1i, float to
    /// glUniform1f.
    /// </summary>
    public void Uniform1(int location, int value) => _uniform1i(location, value);
    public void Uniform1(int location, float value) => _uniform1f(location, value);
    public void Uniform4(int location, float x, float y, float z, float w) => _uniform4f(location, x, y, z, w);

    public void UniformMatrix4(int location, float[] matrix)
    {
        // Uploads one matrix with transpose 0, so GL reads the first 16 floats in column-major
        // order; the array must hold at least 16.
        fixed (float* p = matrix) _uniformMatrix4fv(location, 1, 0, p);
    }

    /// <summary>Reads RGBA bytes from the bound read framebuffer.</summary>
    public void ReadPixels(int x, int y, int width, int height, byte[] buffer)
    {
        // Four bytes per pixel, rows bottom-up from the lower-left corner: 100×50 needs 20000
        // bytes. Since each pixel is 4 bytes, rows always meet GL's default 4-byte pack alignment.
        fixed (byte* p = buffer) _readPixels(x, y, width, height, Rgba, UnsignedByte, p);
    }

    /// <summary>Reads RGBA floats from the bound read framebuffer.</summary>
    public void ReadPixelsFloat(int x, int y, int width, int height, float[] buffer)
    {
        // Four floats per pixel: 100×50 needs 20000 floats, which is 80000 bytes.
        fixed (float* p = buffer) _readPixels(x, y, width, height, Rgba, Float, p);
    }

    /// <summary>Storage for the bound renderbuffer; zero samples gives a single-sample buffer.</summary>
    public void RenderbufferStorage(int format, int width, int height, int samples) =>
        _renderbufferStorageMultisample(Renderbuffer, samples, format, width, height);

    public void FramebufferRenderbuffer(int target, int attachment, uint renderbuffer) =>
        _framebufferRenderbuffer(target, attachment, Renderbuffer, renderbuffer);

    /// <summary>Attaches a 2D texture as colour attachment <paramref name="index"/> of the bound framebuffer.</summary>
    public void FramebufferColorTexture(int index, uint texture) =>
        _framebufferTexture2D(Framebuffer, ColorAttachment0 + index, Texture2D, texture, 0);

    /// <summary>Copies the colour of the read framebuffer's lower-left rectangle to the draw framebuffer.</summary>
    public void BlitFramebuffer(int width, int height) =>
        _blitFramebuffer(0, 0, width, height, 0, 0, width, height, ColorBufferBit, Nearest);

    public void DrawBuffers(ReadOnlySpan<int> buffers)
    {
        // The span's length is the buffer count; for example, [ColorAttachment0, ColorAttachment0
        // + 1] routes fragment outputs 0 and 1 to the first two colour attachments.
        fixed (int* p = buffers) _drawBuffers(buffers.Length, p);
    }
}
