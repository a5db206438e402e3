using Avalonia;

namespace JalteTia.App.Services;

/// <summary>The composition modes <see cref="PresentationSetup.Default"/> reads from its
/// composition-mode name.</summary>
internal sealed partial record PresentationSetup
{
    /// <summary>The usual native composition: WinUI, then DirectComposition, then the redirection surface.</summary>
    public const string DefaultNative = "nativo";

    /// <summary>The low-latency DXGI swap chain first, then the usual ones.</summary>
    public const string LowLatencyNative = "baixa-latencia";

    private static Win32CompositionMode[] CompositionModes(string? compositionMode) => compositionMode switch
    {
        LowLatencyNative =>
        [
            Win32CompositionMode.LowLatencyDxgiSwapChain, Win32CompositionMode.WinUIComposition,
            Win32CompositionMode.DirectComposition, Win32CompositionMode.RedirectionSurface,
        ],
        _ => [Win32CompositionMode.WinUIComposition, Win32CompositionMode.DirectComposition, Win32CompositionMode.RedirectionSurface],
    };
}
