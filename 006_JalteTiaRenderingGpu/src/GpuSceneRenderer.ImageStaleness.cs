/*
 * Eviction tests on image cache entries: stale means last drawn over 120 frames ago, and the other
 * test excludes entries drawn this frame.
 */
using System.Collections.Generic;

using SkiaSharp;

namespace JalteTia.Rendering.Gpu
{

    public sealed partial class GpuSceneRenderer
    {
        private bool IsStaleImage(KeyValuePair<SKImage, (uint Texture, long Frame)> kv) => _frame - kv.Value.Frame > 120;
        private bool DrawnBeforeThisFrame(KeyValuePair<SKImage, (uint Texture, long Frame)> kv) => kv.Value.Frame < _frame;
    }
}
