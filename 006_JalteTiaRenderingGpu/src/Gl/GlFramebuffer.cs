using System.Runtime.InteropServices.Marshalling;
using DB = cc.db;

namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>
/// Offscreen render target: a color renderbuffer and a depth-stencil renderbuffer of one size.
///
/// When the target is multisampled, the scene renders into the multisample framebuffer and
/// <see cref="Resolve"/> blits it into a single-sample framebuffer. The single-sample framebuffer is what
/// <see cref="ReadPixels"/> and <see cref="Present"/> source from.
/// </summary>
public sealed class GlFramebuffer : IDisposable
{
    private const int GL_FRAMEBUFFER = 0x8D40;
    private const int GL_READ_FRAMEBUFFER = 0x8CA8;
    private const int GL_DRAW_FRAMEBUFFER = 0x8CA9;
    private const int GL_FRAMEBUFFER_COMPLETE = 0x8CD5;
    private const int GL_MAX_SAMPLES = 0x8D57;
    private const int GL_RGBA8 = 0x8058;
    private const int GL_DEPTH24_STENCIL8 = 0x88F0;
    private const int GL_COLOR_ATTACHMENT0 = 0x8CE0;
    private const int GL_DEPTH_STENCIL_ATTACHMENT = 0x821A;
    private const int GL_PACK_ALIGNMENT = 0x0D05;

    private readonly GlApi _gl;
    private uint _fbo, _colorFbo, _colorRb, _depthRb, _resolveRb;

    public GlFramebuffer(GlApi gl) => _gl = gl;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Samples { get; private set; }

    /// <summary>The framebuffer the scene renders into - the multisample target when a resolve is needed.</summary>
    public uint DrawFramebuffer => _fbo;

    /// <summary>The single-sample framebuffer <see cref="ReadPixels"/> and <see cref="Present"/> source from. Call <see cref="Resolve"/> first.</summary>
    public uint ReadFramebuffer => Samples > 1 ? _colorFbo : _fbo;

    /// <summary>Ensures the target size, rebuilding attachments on a size or sample-count change.</summary>
    public void Ensure(int width, int height, int samples)
    {
        // Sizes of zero or less become 1 because zero-sized renderbuffers cannot make a complete
        // framebuffer.
        width = Math.Max(width, 1); height = Math.Max(height, 1);
        // A request above the device limit is clamped; a queried limit of zero or less is treated
        // as 1.
        if (samples > 1) samples = Math.Min(samples, Math.Max(1, _gl.GetInteger(GL_MAX_SAMPLES)));
        // Every single-sample request is stored as 0, so 0 and 1 map to the same state and the
        // cache check does not rebuild needlessly.
        samples = samples > 1 ? samples : 0;
        if (_fbo != 0 && width == Width && height == Height && samples == Samples)
            return;

        // Any change of size or sample count recreates every attachment; the old objects are freed
        // first.
        Dispose();
        Width = width; Height = height; Samples = samples;

        _fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(GL_FRAMEBUFFER, _fbo);

        _colorRb = _gl.GenRenderbuffer();
        _gl.BindRenderbuffer(_colorRb);
        _gl.RenderbufferStorage(GL_RGBA8, width, height, samples);
        _gl.FramebufferRenderbuffer(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, _colorRb);

        _depthRb = _gl.GenRenderbuffer();
        _gl.BindRenderbuffer(_depthRb);
        _gl.RenderbufferStorage(GL_DEPTH24_STENCIL8, width, height, samples);
        _gl.FramebufferRenderbuffer(GL_FRAMEBUFFER, GL_DEPTH_STENCIL_ATTACHMENT, _depthRb);
        // When the check fails the attachments are released before the throw, leaving all handles
        // zero.
        AssertComplete();

        if (samples > 1)
        {
            // A single-sample resolve framebuffer with a color attachment only; readback and present source from it.
            _colorFbo = _gl.GenFramebuffer();
            _gl.BindFramebuffer(GL_FRAMEBUFFER, _colorFbo);
            _resolveRb = _gl.GenRenderbuffer();
            _gl.BindRenderbuffer(_resolveRb);
            _gl.RenderbufferStorage(GL_RGBA8, width, height, 0);
            _gl.FramebufferRenderbuffer(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, _resolveRb);
            AssertComplete();
        }

        // The renderbuffer binding is cleared, but the framebuffer binding stays on the last one
        // created.
        _gl.BindRenderbuffer(0);
    }

    private void AssertComplete()
    {
        int s = _gl.CheckFramebufferStatus(GL_FRAMEBUFFER);
        if (s != GL_FRAMEBUFFER_COMPLETE)
        {
            Dispose();
            throw new GpuUnavailableException($"{DB.Cw()}{s.ToString(DB.be())}{DB.bF()}");
        }
    }

    public void Present(uint target, int targetWidth, int targetHeight)
    {
        Resolve();
        _gl.BindFramebuffer(GL_READ_FRAMEBUFFER, ReadFramebuffer);
        _gl.BindFramebuffer(GL_DRAW_FRAMEBUFFER, target);
        // The blit covers only the overlap, for example 800x600 into 640x800 copies 640x600 from
        // the lower-left origin.
        _gl.BlitFramebuffer(Math.Min(Width, targetWidth), Math.Min(Height, targetHeight));
        // Leaves the target bound for both read and draw so later drawing goes to it.
        _gl.BindFramebuffer(GL_FRAMEBUFFER, target);
    }

    /// <summary>Resolves the multisample buffer to the single-sample color buffer. A no-op on a single-sample framebuffer.</summary>
    public void Resolve()
    {
        // Samples is never 1 after Ensure, so this returns exactly when there is no resolve
        // framebuffer.
        if (Samples <= 1) return;
        _gl.BindFramebuffer(GL_READ_FRAMEBUFFER, _fbo);
        _gl.BindFramebuffer(GL_DRAW_FRAMEBUFFER, _colorFbo);
        _gl.BlitFramebuffer(Width, Height);
    }

    /// <summary>Reads the single-sample color buffer as top-down RGBA.</summary>
    public byte[] ReadPixels()
    {
        Resolve();
        _gl.BindFramebuffer(GL_FRAMEBUFFER, ReadFramebuffer);
        // An alignment of 1 keeps the rows tightly packed at Width*4 bytes, which the stride
        // arithmetic below depends on.
        _gl.PixelStore(GL_PACK_ALIGNMENT, 1);
        byte[] buf = new byte[Width * Height * 4];
        _gl.ReadPixels(0, 0, Width, Height, buf);
        byte[] row = new byte[buf.Length];
        int stride = Width * 4;
        // GL returns the bottom row first; each row is copied to its mirrored position, for
        // example with Height 3 row 0 goes to row 2.
        for (int y = 0; y < Height; y++)
            Buffer.BlockCopy(buf, y * stride, row, (Height - 1 - y) * stride, stride);
        return row;
    }

    /// <summary>
    /// Deleting a zero handle is a no-op in GL, so this runs safely on partly built or already
    /// disposed targets.
    /// </summary>
    private void DisposeCore()
    {
        _gl.DeleteFramebuffer(_fbo);
        _gl.DeleteFramebuffer(_colorFbo);
        _gl.DeleteRenderbuffer(_colorRb);
        _gl.DeleteRenderbuffer(_depthRb);
        _gl.DeleteRenderbuffer(_resolveRb);
        _fbo = _colorFbo = _colorRb = _depthRb = _resolveRb = 0;
    }

    public void Dispose() => DisposeCore();
}
