using Avalonia;
using Avalonia.Controls;

namespace JalteTia.App;

/// <summary>
/// On Windows, answers the native hit test (WM_NCHITTEST) from the drawn title bar, so the system
/// does the caption drag and the resize borders; the window's buttons stay client controls.
/// </summary>
internal sealed class Win32TitleBar
{
    private const uint WmNcHitTest = 0x0084;
    private readonly MainWindow window;

    public Win32TitleBar(MainWindow window)
    {
        this.window = window;
        Win32Properties.AddWndProcHookCallback(window, WndProc);
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmNcHitTest) return IntPtr.Zero;
        // lParam packs the screen point: x in the low word, y in the high word, both signed.
        long packed = lParam.ToInt64();
        var screen = new PixelPoint((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));
        // The HT* codes of the Win32 API.
        int code = window.TitleBarHitTest(window.PointToClient(screen)) switch
        {
            TitleBarHit.Caption => 2,
            TitleBarHit.Left => 10,
            TitleBarHit.Right => 11,
            TitleBarHit.Top => 12,
            TitleBarHit.TopLeft => 13,
            TitleBarHit.TopRight => 14,
            TitleBarHit.Bottom => 15,
            TitleBarHit.BottomLeft => 16,
            TitleBarHit.BottomRight => 17,
            _ => 0,
        };
        if (code == 0) return IntPtr.Zero;
        handled = true;
        return code;
    }
}
