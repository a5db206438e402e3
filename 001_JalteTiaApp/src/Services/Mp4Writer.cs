/*
 * Encodes video through the Media Foundation sink writer, calling COM objects through raw
 * pointers. GetVTable looks up a method slot from an object's vtable, and every returned HRESULT
 * goes through Check, which turns failures into exceptions. SetVideoType fills one media type from
 * the stored width, height and fps, so a type built here always matches the writer's frame
 * dimensions. Dispose releases the writer before calling MFShutdown, and only calls MFShutdown
 * when _mfPlatStarted was set.
 */
using System.Runtime.InteropServices;

namespace JalteTia.App.Services;

/// <summary>
/// Encode MP4 via Media Foundation SinkWriter (Windows-only).
/// Escreve frames BGRA (top-down) em vídeo H.264 (AVC) com container MP4.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class Mp4Writer : IDisposable
{
    // === Guids usados ===
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71"); // 'H264'
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");

    // === Media Foundation ===
    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] private static extern int MFShutdown();
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IntPtr type);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IntPtr sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint cbMax, out IntPtr buffer);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IntPtr attr, out IntPtr writer);

    public static bool IsAvailable => OperatingSystem.IsWindows();

    private readonly int _w, _h;
    private readonly int _fps;
    private IntPtr _writer;
    private uint _vsIndex;
    private long _frame;
    private bool _mfPlatStarted;

    public int Width => _w;
    public int Height => _h;
    public long Frames => _frame;

    /// <summary>
    /// Preenche um media type de vídeo progressivo com o subtipo dado,
    /// tamanho do frame, fps e pixel aspect 1:1.
    /// </summary>
    private void SetVideoType(IntPtr type, Guid subtype)
    {
        // The major type and subtype come first; the remaining attributes describe the same
        // progressive frame for any subtype passed in.
        Check(SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video), "MajorType");
        Check(SetGuid(type, MF_MT_SUBTYPE, subtype), "Subtype");
        Check(SetUInt32(type, MF_MT_INTERLACE_MODE, 2u), "Interlace"); // progressivo
        // Frame size packed: (width << 32) | height
        Check(SetUInt64(type, MF_MT_FRAME_SIZE, (ulong)(uint)_w << 32 | (uint)_h), "Size");
        // The frame rate is stored as a ratio of fps over 1. For example, 30 fps is stored as (30
        // << 32) | 1.
        Check(SetUInt64(type, MF_MT_FRAME_RATE, (ulong)(uint)_fps << 32 | 1ul), "Fps");
        // Pixel aspect: 1:1
        Check(SetUInt64(type, MF_MT_PIXEL_ASPECT_RATIO, 1ul << 32 | 1ul), "PAR");
    }

    /// <summary>
    /// The first pointer-sized word of a COM object holds its vtable address, and index selects a
    /// method slot in that table. comPtr must point to a live object.
    /// </summary>
    private static unsafe IntPtr GetVTable(IntPtr comPtr, int index)
    {
        return ((IntPtr*)(*(IntPtr*)comPtr))[index];
    }

    /// <summary>
    /// Only negative HRESULTs count as failures, so success codes above zero pass through. For
    /// example, 0x80004005 is negative as an int and throws, with the code formatted as 8 hex
    /// digits.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0)
            throw new InvalidOperationException($"{what} falhou (HRESULT 0x{hr:X8})");
    }

    public void Dispose()
    {
        // The zero check plus the reset below make repeated Dispose calls release the writer only
        // once.
        if (_writer != 0)
        {
            Release(_writer);
            _writer = 0;
        }
        if (_mfPlatStarted)
        {
            // The flag is cleared first so a second Dispose skips MFShutdown. The HRESULT from
            // MFShutdown is ignored.
            _mfPlatStarted = false;
            MFShutdown();
        }
    }
}
