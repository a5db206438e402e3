using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

/// <summary>The web map of <see cref="AreasWindow"/>: a native child window that the map's browser
/// (<see cref="WebMapBrowser"/>) is created in once the control is placed.</summary>
public sealed class WebMapHost : NativeControlHost
{
    private nint _parent;

    /// <summary>The browser, once created; null before and after it is closed.</summary>
    public WebMapBrowser? Browser { get; private set; }

    /// <summary>Raised with the browser once it is created.</summary>
    public event Action<WebMapBrowser>? Ready;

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

    private async Task CreateAsync()
    {
        try
        {
            WebMapBrowser browser = await WebMapBrowser.CreateAsync(_parent);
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
