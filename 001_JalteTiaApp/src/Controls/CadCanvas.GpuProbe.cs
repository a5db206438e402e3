/*
 * Asks the compositor, asynchronously, whether OpenGL texture sharing with the UI thread is
 * available, and records the result and any failure reason. It then either requests a repaint or
 * raises SoftwareFallback.
 */
using Avalonia.Controls;
using Avalonia.OpenGL;
using Avalonia.Rendering.Composition;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace JalteTia.App.Controls;
public sealed partial class CadCanvas : Control {
    private async Task ProbeGpuShareAsync() {
        // Set before the first await, so it is already true while the probe is pending.
        _gpuProbeStarted = true;
        Compositor? compositor = ElementComposition.GetElementVisual(this)?.Compositor;
        try {
            // A missing compositor counts as no GPU share.
            _gpuShareAvailable = compositor is not null &&
            await compositor.TryGetRenderInterfaceFeature(typeof(IOpenGlTextureSharingRenderInterfaceContextFeature)) is not null;
            if (!_gpuShareAvailable && _gpuUnavailableReason is null) {
                _gpuUnavailableReason = "No UI-thread GPU share is available on this platform.";
            }
        } catch (Exception exception) {
            _gpuShareAvailable = false;
            // An earlier reason is kept rather than overwritten.
            _gpuUnavailableReason ??= exception.Message;
        }
        // If Skia is preferred, SoftwareFallback is raised even when sharing is available.
        if (_gpuShareAvailable && _rendererPreference is not Scene.RendererPreference.Skia) {
            RequestRepaint();
        } else {
            SoftwareFallback?.Invoke(this, EventArgs.Empty);
        }
    }
}
