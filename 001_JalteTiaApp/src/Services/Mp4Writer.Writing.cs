/*
 * Encodes a run of BGRA frames into an H.264 MP4 file through Media Foundation's sink writer,
 * calling each interface method by its vtable slot. The constructor starts the platform, creates
 * the writer, adds an H.264 output stream, sets an RGB32 input type on that stream and begins
 * writing. Each Write composes a frame with SkiaSharp, copies it into a media buffer wrapped in a
 * sample, stamps it from the frame counter and hands it to the writer. The order is fixed:
 * construct, Write any number of times, then Finish.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace JalteTia.App.Services;

/// <summary>
/// The writing half of <see cref="Mp4Writer"/>: opening the sink writer, one sample per frame
/// (scaled to the video size, captions drawn on top) and finalizing the file. The COM calls go
/// through the vtables of IMFAttributes, IMFMediaBuffer, IMFSample and IMFSinkWriter.
/// </summary>
public sealed partial class Mp4Writer
{
    // MF_VERSION = (MF_SDK_VERSION << 16) | MF_API_VERSION; MFSTARTUP_FULL = 0.
    private const uint MfVersion = 0x00020070;
    // eAVEncH264VProfile_Main.
    private const uint H264ProfileMain = 77;

    /// <summary>Opens <paramref name="path"/> for an H.264 video of the given size (made even, as
    /// the encoder requires) and frame rate.</summary>
    public Mp4Writer(string path, int width, int height, int fps)
    {
        // Clearing the low bit rounds an odd size down, so 1281 becomes 1280; every later stride,
        // buffer size and composed frame uses these values rather than the caller's.
        _w = width & ~1;
        _h = height & ~1;
        // A rate of zero or less becomes 1, so the per-frame duration in Write never divides by
        // zero.
        _fps = Math.Max(1, fps);

        Check(MFStartup(MfVersion, 0), "MFStartup");
        _mfPlatStarted = true;
        Check(MFCreateSinkWriterFromURL(path, 0, 0, out _writer), "SinkWriter");

        Check(MFCreateMediaType(out var output), "OutputType");
        try
        {
            // The output type is filled in before AddStream creates the stream from it. For the
            // bitrate, 1920×1080 at 30 fps gives 1920·1080·30/5 = 12,441,600 bits per second; the
            // product is computed in long so it cannot overflow int, and it is capped to the
            // UINT32 range.
            SetVideoType(output, MFVideoFormat_H264);
            // About 0.2 bit per pixel and frame.
            Check(SetUInt32(output, MF_MT_AVG_BITRATE, (uint)Math.Min(uint.MaxValue, (long)_w * _h * _fps / 5)), "Bitrate");
            Check(SetUInt32(output, MF_MT_MPEG2_PROFILE, H264ProfileMain), "Profile");
            // The stream index returned here is the one the input type and every WriteSample refer
            // to.
            Check(AddStream(_writer, output, out _vsIndex), "AddStream");
        }
        finally
        {
            Release(output);
        }

        Check(MFCreateMediaType(out var input), "InputType");
        try
        {
            SetVideoType(input, MFVideoFormat_RGB32);
            Check(SetInputMediaType(_writer, _vsIndex, input), "SetInputMediaType");
        }
        finally
        {
            Release(input);
        }

        Check(BeginWriting(_writer), "BeginWriting");
    }

    /// <summary>Adds one BGRA (top-down) frame with a one-line caption; an empty label draws none.</summary>
    public void Write(byte[] bgra, int width, int height, string label) =>
        Write(bgra, width, height, label.Length == 0 ? Array.Empty<string>() : new[] { label });

    /// <summary>Adds one BGRA (top-down) frame with its caption lines drawn at the bottom left.</summary>
    public void Write(byte[] bgra, int width, int height, IReadOnlyList<string> lines)
    {
        // Compose always returns _w × _h × 4 bytes, whatever the caller's frame size, so the copy
        // below can use the video stride.
        byte[] frame = Compose(bgra, width, height, lines);
        int stride = _w * 4;
        uint size = (uint)(stride * _h);

        Check(MFCreateMemoryBuffer(size, out var buffer), "Buffer");
        IntPtr sample = 0;
        try
        {
            // The buffer must be unlocked before its length is set and it joins a sample; with _h
            // = 720, source row 0 lands in row 719.
            Check(Lock(buffer, out var target), "Lock");
            // RGB32 samples are bottom-up, so the top-down rows are copied in reverse order.
            for (int y = 0; y < _h; y++)
                Marshal.Copy(frame, y * stride, target + (_h - 1 - y) * stride, stride);
            Check(Unlock(buffer), "Unlock");
            // A new memory buffer starts with a current length of zero, so the bytes written are
            // declared here.
            Check(SetCurrentLength(buffer, size), "SetCurrentLength");

            Check(MFCreateSample(out sample), "Sample");
            Check(AddBuffer(sample, buffer), "AddBuffer");
            // Times are in 100-nanosecond units.
            long duration = 10_000_000L / _fps;
            // At 30 fps the duration is 10,000,000/30 = 333,333 units after integer division, so
            // frame 3 starts at 999,999; times come from the counter, not the clock.
            Check(SetSampleTime(sample, _frame * duration), "SampleTime");
            Check(SetSampleDuration(sample, duration), "SampleDuration");
            Check(WriteSample(_writer, _vsIndex, sample), "WriteSample");
            // The counter advances only after WriteSample succeeds, so a failed frame leaves no
            // gap in the timestamps.
            _frame++;
        }
        finally
        {
            // The sample is still 0 when MFCreateSample was never reached, so only a created one
            // is released; the buffer is released in every case.
            if (sample != 0) Release(sample);
            Release(buffer);
        }
    }

    /// <summary>Finalizes the file; the writer can take no more frames after it.</summary>
    public void Finish()
    {
        if (_writer != 0)
            Check(FinalizeWriter(_writer), "Finalize");
    }

    /// <summary>The frame scaled to the video size, with the caption lines drawn over it.</summary>
    private byte[] Compose(byte[] bgra, int width, int height, IReadOnlyList<string> lines)
    {
        var info = new SKImageInfo(_w, _h, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Black);

        // The array is pinned because InstallPixels wraps its memory without copying; the bitmap
        // is disposed inside the try, before the pin is freed.
        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var source = new SKBitmap();
            source.InstallPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                handle.AddrOfPinnedObject(), width * 4);
            // The source is stretched to the full video rectangle, so a frame of another aspect
            // ratio is distorted, not letterboxed.
            canvas.DrawBitmap(source, new SKRect(0, 0, _w, _h));
        }
        finally
        {
            handle.Free();
        }

        var shown = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (shown.Count > 0)
        {
            // Text height follows the video height: 720 rows gives 20 px, and anything under 432
            // rows stays at the 12 px floor.
            using var font = new SKFont(SKTypeface.Default, Math.Max(12f, _h / 36f));
            using var text = new SKPaint { Color = SKColors.White, IsAntialias = true, TextSize = font.Size, Typeface = font.Typeface };
            using var backing = new SKPaint { Color = new SKColor(0, 0, 0, 150) };
            float lineHeight = font.Size * 1.3f;
            // With 720 rows, 20 px text and two lines, lineHeight is 26 and the block starts at
            // 720 − 10 − 52 = 658.
            float top = _h - 10f - lineHeight * shown.Count;
            float widest = shown.Max(l => text.MeasureText(l));
            // The translucent box reaches 6 px left of the text and 6 px past the widest line,
            // from 4 px above the first line to 6 px above the bottom.
            canvas.DrawRect(new SKRect(4f, top - 4f, 16f + widest, _h - 6f), backing);
            for (int i = 0; i < shown.Count; i++)
                canvas.DrawText(shown[i], 10f, top + lineHeight * i + font.Size, font, text);
        }

        var pixels = new byte[_w * _h * 4];
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            surface.ReadPixels(info, pinned.AddrOfPinnedObject(), _w * 4, 0, 0);
        }
        finally
        {
            pinned.Free();
        }
        return pixels;
    }

    // === COM vtable calls ===

    private static unsafe int Release(IntPtr unknown) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVTable(unknown, 2))(unknown);

    /// <summary>
    /// Each helper calls the method at its slot in the object's vtable and returns the HRESULT for
    /// Check; GUID keys are passed by address.
    /// </summary>
    private static unsafe int SetUInt32(IntPtr attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)GetVTable(attributes, 21))(attributes, &key, value);

    private static unsafe int SetUInt64(IntPtr attributes, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)GetVTable(attributes, 22))(attributes, &key, value);

    private static unsafe int SetGuid(IntPtr attributes, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)GetVTable(attributes, 24))(attributes, &key, &value);

    /// <summary>
    /// Lock also reports maximum and current lengths, which are read into locals and discarded.
    /// </summary>
    private static unsafe int Lock(IntPtr buffer, out IntPtr data)
    {
        IntPtr p;
        uint max, current;
        int hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, uint*, uint*, int>)GetVTable(buffer, 3))(buffer, &p, &max, &current);
        data = p;
        return hr;
    }

    private static unsafe int Unlock(IntPtr buffer) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVTable(buffer, 4))(buffer);

    private static unsafe int SetCurrentLength(IntPtr buffer, uint length) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)GetVTable(buffer, 6))(buffer, length);

    private static unsafe int SetSampleTime(IntPtr sample, long time) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)GetVTable(sample, 36))(sample, time);

    private static unsafe int SetSampleDuration(IntPtr sample, long duration) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)GetVTable(sample, 38))(sample, duration);

    private static unsafe int AddBuffer(IntPtr sample, IntPtr buffer) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)GetVTable(sample, 42))(sample, buffer);

    private static unsafe int AddStream(IntPtr writer, IntPtr type, out uint index)
    {
        uint i;
        int hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint*, int>)GetVTable(writer, 3))(writer, type, &i);
        index = i;
        return hr;
    }

    private static unsafe int SetInputMediaType(IntPtr writer, uint stream, IntPtr type) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, int>)GetVTable(writer, 4))(writer, stream, type, 0);

    private static unsafe int BeginWriting(IntPtr writer) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVTable(writer, 5))(writer);

    private static unsafe int WriteSample(IntPtr writer, uint stream, IntPtr sample) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int>)GetVTable(writer, 6))(writer, stream, sample);

    private static unsafe int FinalizeWriter(IntPtr writer) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVTable(writer, 11))(writer);
}
