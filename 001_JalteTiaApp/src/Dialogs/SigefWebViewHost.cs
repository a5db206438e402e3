using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using JalteTia.App.Services.Sigef;

namespace JalteTia.App.Dialogs;

/// <summary>The embedded page of <see cref="SigefBrowserWindow"/>: a native child window that the
/// SIGEF site's browser (<see cref="SigefBrowser"/>) is created in once the control is placed.</summary>
public sealed class SigefWebViewHost : NativeControlHost
{
    private readonly SigefSite _site;
    private nint _parent;

    public SigefWebViewHost(SigefSite site) => _site = site;

    /// <summary>The browser, once created; null before and after it is closed.</summary>
    public SigefBrowser? Browser { get; private set; }

    /// <summary>Raised with the browser once it is created.</summary>
    public event Action<SigefBrowser>? Ready;

    /// <summary>Raised with the reason when the browser cannot be created.</summary>
    public event Action<string>? Failed;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        IPlatformHandle handle = base.CreateNativeControlCore(parent);
        _parent = handle.Handle;
        _ = CreateAsync();
        return handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        Browser?.Dispose();
        Browser = null;
        _parent = 0;
        base.DestroyNativeControlCore(control);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Size size = base.ArrangeOverride(finalSize);
        Fit(size);
        return size;
    }

    /// <summary>Closes the browser; with <paramref name="clear"/> its browsing data is wiped first.</summary>
    public async Task CloseBrowserAsync(bool clear)
    {
        if (Browser is not { } browser) return;
        Browser = null;
        await browser.CloseAsync(clear);
    }

    /// <summary>Creates a new browser in the same native window (after the old one was closed).</summary>
    public void Recreate()
    {
        if (Browser is null && _parent != 0) _ = CreateAsync();
    }

    private async Task CreateAsync()
    {
        try
        {
            SigefBrowser browser = await SigefBrowser.CreateAsync(_parent, _site);
            Browser = browser;
            Fit(Bounds.Size);
            Ready?.Invoke(browser);
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex.Message);
        }
    }

    /// <summary>The browser fills the control, in device pixels.</summary>
    private void Fit(Size size)
    {
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        Browser?.SetBounds((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale));
    }
}
